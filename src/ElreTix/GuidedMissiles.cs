/*
 * Runs vehicle missile weapons for clients and the server. On the local driver's client it tracks
 * target lock, rack count, reload and ammo choice for each vehicle, and a trigger press sends a
 * fire request and spawns predicted visual missiles. The server checks the seat owner and the
 * ammo, deducts it, records each shot and broadcasts a visual spawn. Visual missiles are plain
 * Unity objects that fly, home and raycast on the client, then report an impact that the server
 * settles at most once per shot with an explosion, vehicle damage and a broadcast effect. Static
 * dictionaries keyed by shooter, owner, seat and fire sequence link these steps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ElreTix
{
    public static class GuidedMissiles
    {
        public const string MissileEntityClassName = "entity_guidedMissile";
        public const float DefaultFallbackDistance = 220f;
        public const float RayHitDist = 1.5f;

        /// <summary>
        /// Per-vehicle state on the local client, one instance per shooter entity id, created
        /// lazily by GetClient and removed only by ClearAll.
        /// </summary>
        private class ClientState
        {
            /// <summary>
            /// Lock progress from 0 to 1, moved each tick at rates set by acquireTime and loseTime;
            /// a target counts as locked only once this reaches exactly 1.
            /// </summary>
            public float lock01;
            /// <summary>
            /// Seconds held at full lock, capped at lockConfirmTime and reset to 0 whenever the
            /// lock drops below 1.
            /// </summary>
            public float lockConfirm;
            public bool wasLocked;
            public float beepTimer;
            /// <summary>
            /// Advanced by FIRESEQ_STRIDE on each trigger press, so bursts use 16, 32, 48 and so
            /// on; each missile in a burst takes this base plus its index.
            /// </summary>
            public int fireSeqBase;
            /// <summary>
            /// Time.time of the next config reload; setting it to 0 forces a reload on the next
            /// tick.
            /// </summary>
            public float nextCfgRefresh;
            public bool reloading;
            public float reloadEndTime;
            /// <summary>
            /// Index into the ammo list from GetAmmoList; it is clamped and repaired wherever it is
            /// read.
            /// </summary>
            public int ammoIndex;
            /// <summary>
            /// Throttle for long-press ammo cycling; TrySwitchAmmo pushes it 0.25 s ahead on each
            /// switch.
            /// </summary>
            public float nextAmmoSwitchTime;
            public bool ammoSwitchLongTriggered;
            /// <summary>
            /// Current lock target entity id; -1 means no target.
            /// </summary>
            public int targetId = -1;
            /// <summary>
            /// Refreshed in place by GM_Config and by ammo overrides, never replaced, so ammo
            /// choice and rack size carry across refreshes.
            /// </summary>
            public readonly MissileConfig cfg = new MissileConfig();
            /// <summary>
            /// -1 means the rack was never filled; the first tick or status query sets it to
            /// rackSize.
            /// </summary>
            public int rackRemaining = -1;
            /// <summary>
            /// Starts at -1 so the first tick counts as a seat change and resets lock, ammo index
            /// and config timer.
            /// </summary>
            public int lastSeatLocal = -1;
            /// <summary>
            /// Time.time when the ammo-switch key went down; -1 means no press is being timed.
            /// </summary>
            public float ammoSwitchHoldStart = -1f;
        }

        /// <summary>
        /// Client state keyed by the vehicle's entity id.
        /// </summary>
        private static readonly Dictionary<int, ClientState> clientByShooter = new Dictionary<int, ClientState>();
        private static readonly Dictionary<long, int> lastSeqByShooter = new Dictionary<long, int>(64);
        /// <summary>
        /// Highest visual fire sequence seen for each VisualSeqKey, used to drop late or repeated
        /// visual broadcasts.
        /// </summary>
        private static readonly Dictionary<long, int> lastVisualSeqByShooter = new Dictionary<long, int>(64);
        /// <summary>
        /// Holds only bundles this code loaded from disk itself, keyed by full file path; ClearAll
        /// unloads them with Unload(false) so spawned effect instances survive.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> _impactFxBundleCache = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Resolved effect prefabs keyed by "bundlePath?assetName", so a bundle is searched only on
        /// the first use of each reference.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _impactFxPrefabCache = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        // mp：
        // 1) 按 fireSeq 做了 ammo 扣减
        // 2) 本地 visual missile 生命周期由 ACK/超时管理
        private class PendingAmmo
        {
            /// <summary>
            /// Time.time when the ammo was taken from the bag; compared with ACK_TIMEOUT for refund
            /// and PENDING_CLEANUP_AFTER for removal.
            /// </summary>
            public float time;
            public string ammoName;
            public ItemValue ammoIV;
            /// <summary>
            /// Number of items taken from the bag for this burst and refunded on timeout.
            /// </summary>
            public int count;
            /// <summary>
            /// Set by MarkAck once the server's visual broadcast for this shot reaches the owner.
            /// </summary>
            public bool acked;
        }

        /// <summary>
        /// Keyed by Key(shooterId, fireSeqBase) on the firing client; one entry per burst, not per
        /// missile.
        /// </summary>
        private static readonly Dictionary<long, PendingAmmo> pendingAmmoByKey = new Dictionary<long, PendingAmmo>(256);
        /// <summary>
        /// Predicted visuals of one burst, under the same key as pendingAmmoByKey, so MarkAck and
        /// the rollback can reach them together.
        /// </summary>
        private static readonly Dictionary<long, List<MissileVisualMP>> localVisualsByKey = new Dictionary<long, List<MissileVisualMP>>(256);
        /// <summary>
        /// Also used as each visual's ackDeadline, so unconfirmed visuals remove themselves at
        /// about the time the rollback refunds their ammo.
        /// </summary>
        private const float ACK_TIMEOUT = 2.5f;
        /// <summary>
        /// How long an acknowledged pending entry is kept before TickPendingAmmoRollback drops it.
        /// </summary>
        private const float PENDING_CLEANUP_AFTER = 8f;

        // 发射 seq 按 (shooterId + ownerPlayerId + seatLocal) 隔离
        private const int FIRESEQ_STRIDE = 16;

        /// <summary>
        /// A press on the ammo-switch key held at least this long cycles ammo; a shorter press
        /// reloads on release.
        /// </summary>
        private const float AMMO_SWITCH_HOLD_SECONDS = 1.5f;

        // 服务器去重：同一 shot 只允许命中结算一次
        private static readonly Dictionary<long, float> serverFireTimeByKey = new Dictionary<long, float>(512);
        /// <summary>
        /// Set to false when a shot is recorded and to true when its impact is settled;
        /// ServerHandleImpact ignores a shot already marked true.
        /// </summary>
        private static readonly Dictionary<long, bool> serverImpactDoneByKey = new Dictionary<long, bool>(512);
        /// <summary>
        /// Ammo recorded for each shot at fire time; the impact uses it and ignores the ammo name
        /// sent with the impact.
        /// </summary>
        private static readonly Dictionary<long, string> serverAmmoByKey = new Dictionary<long, string>(512);

        /// <summary>
        /// Empties the outer class's tables and caches; each step sits inside one try, so a failure
        /// partway leaves the later tables untouched.
        /// </summary>
        public static void ClearAll()
        {
            try
            {
                clientByShooter.Clear();
                lastSeqByShooter.Clear();
                lastVisualSeqByShooter.Clear();
                pendingAmmoByKey.Clear();
                localVisualsByKey.Clear();
                serverFireTimeByKey.Clear();
                serverImpactDoneByKey.Clear();
                serverAmmoByKey.Clear();
                hardpointCache.Clear();
                _impactFxPrefabCache.Clear();
                // Bundles are unloaded before the cache is cleared, while their references are
                // still reachable.
                foreach (var kv in _impactFxBundleCache)
                {
                    try { kv.Value?.Unload(false); } catch { }
                }
                _impactFxBundleCache.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Server only: returns on clients and when no ConnectionManager exists, and drops any send
        /// error, so callers need no guard.
        /// </summary>
        private static void ServerBroadcastImpactFx(Vector3 impactWorldPos, string fxName)
        {
            if (string.IsNullOrEmpty(fxName)) return;
            ConnectionManager cm = null;
            try { cm = SingletonMonoBehaviour<ConnectionManager>.Instance; } catch { cm = null; }
            if (cm == null || !cm.IsServer) return;
            try
            {
                var pkg = NetPackageManager.GetPackage<NetPackageGuidedMissileImpactFX>()
                                           .Setup(impactWorldPos, fxName);
                cm.SendPackage(pkg);
            }
            catch { }
        }
        /// <summary>
        /// Spawns an impact effect on this machine, first straight from an asset bundle and
        /// otherwise through the game's named particle effects; subtracting Origin.position turns
        /// the world position into scene coordinates.
        /// </summary>
        public static void ClientSpawnImpactFx(Vector3 impactWorldPos, string fxName)
        {
            if (string.IsNullOrEmpty(fxName)) return;
            if (TrySpawnImpactFxDirect(impactWorldPos, fxName)) return;
            try
            {
                // Registers the effect asset by name before the first spawn, so the spawn call can
                // find it.
                if (!ParticleEffect.IsAvailable(fxName))
                    ParticleEffect.LoadAsset(fxName);
                Transform t = ParticleEffect.SpawnParticleEffect(
                    new ParticleEffect(fxName, Vector3.zero, 1f, Color.clear, null, null, false),
                    0, true, false);
                // The effect is spawned at zero and moved afterwards; a null result leaves nothing
                // to place.
                if (t != null)
                    t.position = impactWorldPos - Origin.position;
            }
            catch { }
        }
        /// <summary>
        /// Resolves a "bundle?asset" reference to a prefab and instantiates it at the impact.
        /// Search order: loaded bundles whose file name matches, then the same relative path under
        /// each loaded mod folder, reusing any already-loaded bundle of that name before loading
        /// from file. Returns false on any failure so the caller can fall back to named particle
        /// effects.
        /// </summary>
        private static bool TrySpawnImpactFxDirect(Vector3 impactWorldPos, string fxName)
        {
            try
            {
                string bundleRelPath;
                string assetName;
                if (!TryParseFxRef(fxName, out bundleRelPath, out assetName)) return false;
                if (string.IsNullOrEmpty(bundleRelPath) || string.IsNullOrEmpty(assetName)) return false;

                // Prefab cache key; the same asset in two different bundles gets two entries.
                string key = bundleRelPath + "?" + assetName;
                GameObject prefab;
                if (!_impactFxPrefabCache.TryGetValue(key, out prefab) || prefab == null)
                {
                    AssetBundle ab = null;
                    // Only the file name is compared, since loaded bundle names may carry a
                    // different folder part than the reference.
                    string wanted = System.IO.Path.GetFileName(bundleRelPath);
                    if (!string.IsNullOrEmpty(wanted))
                    {
                        var loaded = AssetBundle.GetAllLoadedAssetBundles();
                        for (int i = 0; i < loaded.Length; i++)
                        {
                            var b = loaded[i];
                            if (b == null) continue;
                            string n = "";
                            try { n = b.name ?? ""; } catch { n = ""; }
                            if (string.IsNullOrEmpty(n)) continue;
                            string f = System.IO.Path.GetFileName(n);
                            if (!string.Equals(f, wanted, StringComparison.OrdinalIgnoreCase)) continue;
                            prefab = LoadFxPrefabFromBundle(b, assetName);
                            if (prefab != null) { ab = b; break; }
                        }
                    }
                    // Falls back to mod folders only when no loaded bundle gave the prefab.
                    if (prefab == null)
                    {
                        var mods = ModManager.GetLoadedMods();
                        for (int i = 0; i < mods.Count; i++)
                        {
                            var mod = mods[i];
                            if (mod == null || string.IsNullOrEmpty(mod.Path)) continue;
                            // Forward slashes in the reference become the platform separator
                            // before the path is joined to the mod folder.
                            string abPath = System.IO.Path.Combine(mod.Path, bundleRelPath.Replace('/', System.IO.Path.DirectorySeparatorChar));
                            if (!System.IO.File.Exists(abPath)) continue;
                            if (!_impactFxBundleCache.TryGetValue(abPath, out ab) || ab == null)
                            {
                                // Unity will not load a bundle already loaded under that name, so
                                // an existing one is reused; fromLoaded keeps it out of the cache
                                // so ClearAll never unloads a bundle it did not load.
                                bool fromLoaded = false;
                                string wf = System.IO.Path.GetFileName(abPath);
                                var loaded2 = AssetBundle.GetAllLoadedAssetBundles();
                                for (int j = 0; j < loaded2.Length; j++)
                                {
                                    var b = loaded2[j];
                                    if (b == null) continue;
                                    string n = "";
                                    try { n = b.name ?? ""; } catch { n = ""; }
                                    if (string.Equals(System.IO.Path.GetFileName(n), wf, StringComparison.OrdinalIgnoreCase))
                                    {
                                        ab = b;
                                        fromLoaded = true;
                                        break;
                                    }
                                }
                                if (!fromLoaded)
                                {
                                    try { ab = AssetBundle.LoadFromFile(abPath); }
                                    catch { ab = null; }
                                }
                                if (ab != null && !fromLoaded) _impactFxBundleCache[abPath] = ab;
                            }
                            if (ab == null) continue;
                            prefab = LoadFxPrefabFromBundle(ab, assetName);
                            if (prefab != null) break;
                        }
                    }
                    if (prefab == null) return false;
                    // Only a found prefab is cached; a failed lookup is searched again on the next
                    // impact.
                    _impactFxPrefabCache[key] = prefab;
                }

                var go = UnityEngine.Object.Instantiate(prefab);
                if (go == null) return false;
                go.transform.position = impactWorldPos - Origin.position;
                try
                {
                    // Each particle system is stopped, cleared and played again, so the new
                    // instance starts from its beginning at the impact point.
                    var pss = go.GetComponentsInChildren<ParticleSystem>(true);
                    for (int i = 0; i < pss.Length; i++)
                    {
                        if (!pss[i]) continue;
                        pss[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        pss[i].Play(true);
                    }
                }
                catch { }
                try
                {
                    // The instance gets a TemporaryObject with an 8-second life, restarted so the
                    // count begins at spawn.
                    var tmp = go.GetOrAddComponent<TemporaryObject>();
                    tmp.life = 8f;
                    tmp.Restart();
                }
                catch { }
                return true;
            }
            catch
            {
                return false;
            }
        }
        private static bool TryParseFxRef(string fxName, out string bundleRelPath, out string assetName)
        {
            bundleRelPath = "";
            assetName = "";
            if (string.IsNullOrEmpty(fxName)) return false;
            string s = fxName.Trim();
            const string prefix = "#@modfolder:";
            if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                s = s.Substring(prefix.Length).Trim();
            int split = s.LastIndexOf('?');
            // Fails when there is no '?', when it is the first character (split 0 or -1) or when
            // it is the last, since either side would then be empty.
            if (split <= 0 || split >= s.Length - 1) return false;
            bundleRelPath = s.Substring(0, split).Trim();
            assetName = s.Substring(split + 1).Trim();
            return !string.IsNullOrEmpty(bundleRelPath) && !string.IsNullOrEmpty(assetName);
        }
        /// <summary>
        /// Returns the first loaded mod folder under which the relative bundle path exists as a
        /// file, or null when none has it or on error.
        /// </summary>
        private static string ResolveBundlePath(string bundleRelPath)
        {
            if (string.IsNullOrEmpty(bundleRelPath)) return null;
            try
            {
                var mods = ModManager.GetLoadedMods();
                for (int i = 0; i < mods.Count; i++)
                {
                    var mod = mods[i];
                    if (mod == null || string.IsNullOrEmpty(mod.Path)) continue;
                    string abPath = System.IO.Path.Combine(mod.Path, bundleRelPath.Replace('/', System.IO.Path.DirectorySeparatorChar));
                    if (System.IO.File.Exists(abPath)) return abPath;
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Tries three lookups in order: the asset name as given, the name with ".prefab" added,
        /// then any asset whose file name without extension equals it, ignoring case. Null when
        /// none loads as a GameObject.
        /// </summary>
        private static GameObject LoadFxPrefabFromBundle(AssetBundle ab, string assetName)
        {
            if (ab == null || string.IsNullOrEmpty(assetName)) return null;

            try
            {
                // 1) direct normalized name
                GameObject go = ab.LoadAsset<GameObject>(assetName);
                if (go != null) return go;

                // 2) append .prefab
                if (!assetName.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                {
                    go = ab.LoadAsset<GameObject>(assetName + ".prefab");
                    if (go != null) return go;
                }
            }
            catch { }

            try
            {
                // 3) alias matching (embedded path vs bundle path/name mismatch)
                string[] all = ab.GetAllAssetNames();
                if (all == null || all.Length == 0) return null;
                for (int i = 0; i < all.Length; i++)
                {
                    string p = all[i];
                    if (string.IsNullOrEmpty(p)) continue;
                    string f = System.IO.Path.GetFileNameWithoutExtension(p);
                    if (!string.Equals(f, assetName, StringComparison.OrdinalIgnoreCase)) continue;
                    GameObject go = ab.LoadAsset<GameObject>(p);
                    if (go != null) return go;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Client key for one burst: shooter id in the high 32 bits, sequence in the low 32.
        /// Example: shooter 5 with seq 32 gives 0x0000000500000020.
        /// </summary>
        private static long Key(int shooterId, int seq)
            => ((long)shooterId << 32) ^ (uint)seq;

        /// <summary>
        /// Owner id takes bits 16 to 31 and seat bits 0 to 15 below the shooter id. Example:
        /// shooter 7, owner 171, seat 1 gives (7 &lt;&lt; 32) | (171 &lt;&lt; 16) | 1; owner ids
        /// differing only above 16 bits share a key.
        /// </summary>
        private static long VisualSeqKey(int shooterId, int ownerPlayerId, int seatLocal)
        {
            // 兼容打包：visual seq 绑定 (shooter,owner,seat)，避免不同 owner 的同 shooter seq 互相吃掉
            return ((long)shooterId << 32) ^ ((long)(ownerPlayerId & 0xFFFF) << 16) ^ (uint)(seatLocal & 0xFFFF);
        }

        /// <summary>
        /// Same bit layout as VisualSeqKey.
        /// </summary>
        private static long ServerSeqKey(int shooterId, int ownerPlayerId, int seatLocal)
        {
            return ((long)shooterId << 32) ^ ((long)(ownerPlayerId & 0xFFFF) << 16) ^ (uint)(seatLocal & 0xFFFF);
        }

        /// <summary>
        /// Owner id above bit 40, shooter and shot sequence in 20 bits each. Example: owner 171,
        /// shooter 7, seq 33 gives (171 &lt;&lt; 40) ^ (7 &lt;&lt; 20) ^ 33; a sequence of 0x100021
        /// masks to 0x21 and shares that key.
        /// </summary>
        private static long ServerShotKey(int ownerPlayerId, int shooterId, int shotSeq)
        {
            // 服务端 impact 去重维度：owner + shooter + shotSeq
            return ((long)ownerPlayerId << 40) ^ ((long)(shooterId & 0xFFFFF) << 20) ^ (uint)(shotSeq & 0xFFFFF);
        }

        // ============================================================
        // Hardpoint cache：减少重复 FindWeaponHardpoints 扫描开销
        // key = shooterId + "::" + prefix + "::" + max
        // 缓存有较短 TTL
        // ============================================================
        private sealed class HardpointCacheEntry
        {
            /// <summary>
            /// Time.time when the scan ran; compared against HARDPOINT_CACHE_TTL.
            /// </summary>
            public float time;
            public List<Transform> list;
        }

        /// <summary>
        /// Prefix-based hardpoint scans keyed by shooter, prefix and max; explicit weaponNode lists
        /// are not stored here.
        /// </summary>
        private static readonly Dictionary<string, HardpointCacheEntry> hardpointCache = new Dictionary<string, HardpointCacheEntry>(128);
        private const float HARDPOINT_CACHE_TTL = 0.5f;

        /// <summary>
        /// Returns a scan younger than 0.5 s, otherwise rescans and stores the result. Null results
        /// are stored too, so a failing scan is not retried within the TTL.
        /// </summary>
        private static List<Transform> GetCachedHardpoints(int shooterId, Transform root, string prefix, int max)
        {
            if (root == null) return null;

            string k = shooterId.ToString() + "::" + prefix + "::" + max.ToString();
            HardpointCacheEntry e;
            if (hardpointCache.TryGetValue(k, out e))
            {
                if (e != null && (Time.time - e.time) <= HARDPOINT_CACHE_TTL)
                    return e.list;
            }

            List<Transform> hp = null;
            try { hp = GM_Hardpoints.FindWeaponHardpoints(root, prefix, max); }
            catch { hp = null; }

            try
            {
                hardpointCache[k] = new HardpointCacheEntry { time = Time.time, list = hp };
            }
            catch { }

            return hp;
        }

        /// <summary>
        /// Turns a burst's fire sequence into the hardpoint that starts it. Example: with 2
        /// hardpoints, base 16 gives burst 0 and index 0, 32 gives 1, 48 gives 0 again. Bases below
        /// 16 clamp to burst 0.
        /// </summary>
        private static int GetAlternateStartIndex(int fireSeqBase, int hardpointCount)
        {
            if (hardpointCount <= 0) return 0;
            int fireBurst = (fireSeqBase / FIRESEQ_STRIDE) - 1;
            if (fireBurst < 0) fireBurst = 0;
            return fireBurst % hardpointCount;
        }

        /// <summary>
        /// Uses the explicit node list in weaponNode when any listed node is found, otherwise the
        /// cached prefix scan. An exception while reading the list also falls through to the scan.
        /// </summary>
        private static List<Transform> GetHardpointsForConfig(int shooterId, Transform root, MissileConfig cfg)
        {
            if (root == null || cfg == null) return null;

            if (!string.IsNullOrEmpty(cfg.weaponNode))
            {
                try
                {
                    // Names may be separated by comma, semicolon or pipe; empty pieces are
                    // skipped.
                    string[] nodeNames = cfg.weaponNode.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
                    if (nodeNames != null && nodeNames.Length > 0)
                    {
                        List<Transform> explicitList = new List<Transform>(nodeNames.Length);
                        for (int i = 0; i < nodeNames.Length; i++)
                        {
                            string name = nodeNames[i]?.Trim();
                            if (string.IsNullOrEmpty(name)) continue;
                            Transform t = GM_Hardpoints.FindNode(root, name);
                            if (t == null) continue;
                            // A node listed twice, or two names resolving to one transform, fires
                            // from that transform once.
                            bool exists = false;
                            for (int j = 0; j < explicitList.Count; j++)
                            {
                                if (explicitList[j] == t) { exists = true; break; }
                            }
                            if (!exists) explicitList.Add(t);
                        }
                        if (explicitList.Count > 0) return explicitList;
                    }
                }
                catch { }
            }

            return GetCachedHardpoints(shooterId, root, cfg.weaponNodePrefix, cfg.weaponMax);
        }

        /// <summary>
        /// Copies each field the ammo entry marks as set onto cfg, so the ammo changes flight,
        /// lock, rack and sound settings. Clamps keep visualScale at least 0.001, rackSize at least
        /// 1 and reloadTime at least 0. A failed lookup leaves cfg as it was.
        /// </summary>
        private static void ApplyAmmoItemOverrides(MissileConfig cfg, string ammoName)
        {
            if (cfg == null) return;
            if (string.IsNullOrEmpty(ammoName)) return;

            try
            {
                GuidedMissileAmmoFx fx = GuidedMissileAmmo.Resolve(ammoName);
                if (fx.hasVisualModel && !string.IsNullOrEmpty(fx.visualModel)) cfg.visualModel = fx.visualModel;
                if (fx.hasVisualScale) cfg.visualScale = Mathf.Max(0.001f, fx.visualScale);
                if (fx.hasMaxSpeed) cfg.maxSpeed = fx.maxSpeed;
                if (fx.hasAccel) cfg.accel = fx.accel;
                if (fx.hasTurnRate) cfg.turnRate = fx.turnRate;
                if (fx.hasStartSpeed) cfg.startSpeed = fx.startSpeed;
                if (fx.hasArmingDelay) cfg.armingDelay = fx.armingDelay;
                if (fx.hasNoTargetGravity) cfg.noTargetGravity = fx.noTargetGravity;
                if (fx.hasMaxTravelDistance) cfg.maxTravelDistance = fx.maxTravelDistance;
                if (fx.hasFallbackDistance) cfg.fallbackDistance = fx.fallbackDistance;
                if (fx.hasLifeTime) cfg.lifeTime = fx.lifeTime;
                if (fx.hasGuided) cfg.guided = fx.guided;
                if (fx.hasWeaponNode && !string.IsNullOrEmpty(fx.weaponNode)) cfg.weaponNode = fx.weaponNode;
                if (fx.hasRackSize) cfg.rackSize = Mathf.Max(1, fx.rackSize);
                if (fx.hasReloadTime) cfg.reloadTime = Mathf.Max(0f, fx.reloadTime);
                if (fx.hasSndReload) cfg.sndReload = fx.sndReload ?? "";
                if (fx.hasLockRange) cfg.lockRange = fx.lockRange;
                if (fx.hasConeAngle) cfg.coneAngle = fx.coneAngle;
                if (fx.hasAcquireTime) cfg.acquireTime = fx.acquireTime;
                if (fx.hasLoseTime) cfg.loseTime = fx.loseTime;
                if (fx.hasLockConfirmTime) cfg.lockConfirmTime = fx.lockConfirmTime;
                if (fx.hasSndLaunch) cfg.sndLaunch = fx.sndLaunch ?? "";
                if (fx.hasAlternateFire) cfg.alternateFire = fx.alternateFire;
            }
            catch { }
        }
        // ============================================================
        // 客户端 Update：目标锁 + 发射
        // ============================================================

        private static ClientState GetClient(int shooterId)
        {
            // Creates and stores state on first use; a stored null is replaced too.
            ClientState st;
            if (!clientByShooter.TryGetValue(shooterId, out st) || st == null)
            {
                st = new ClientState();
                clientByShooter[shooterId] = st;
            }
            return st;
        }

        /// <summary>
        /// Clears only lock and beep state; rack, reload and ammo choice are kept.
        /// </summary>
        private static void ResetClientLock(ClientState st)
        {
            st.targetId = -1;
            st.lock01 = 0f;
            st.lockConfirm = 0f;
            st.wasLocked = false;
            st.beepTimer = 0f;
        }

        // ============================================================
        // MP：本地视觉 -> 服务器扣弹发射 -> 广播视觉 -> 服务器最终裁决
        // ============================================================

        // Fire / Visual（mp）
        private static void MarkAck(int shooterId, int fireSeqBase)
        {
            // Flags the pending ammo of a burst as acknowledged, so it is not refunded, and tells
            // each predicted visual it may report impacts.
            long k = Key(shooterId, fireSeqBase);
            PendingAmmo pa;
            if (pendingAmmoByKey.TryGetValue(k, out pa) && pa != null) pa.acked = true;
            List<MissileVisualMP> vis;
            if (localVisualsByKey.TryGetValue(k, out vis) && vis != null)
            {
                for (int i = 0; i < vis.Count; i++)
                {
                    MissileVisualMP mv = vis[i];
                    if (mv != null) mv.SetAcked();
                }
            }
        }

        /// <summary>
        /// Runs each client tick. An unacknowledged burst older than ACK_TIMEOUT has its ammo
        /// returned to the bag and its predicted visuals destroyed without impact; acknowledged
        /// entries are dropped after PENDING_CLEANUP_AFTER.
        /// </summary>
        private static void TickPendingAmmoRollback(EntityPlayerLocal lp)
        {
            if (lp == null) return;
            // Keys are collected and removed after the loop, because the dictionary cannot change
            // while it is being enumerated.
            List<long> remove = null;
            foreach (var kv in pendingAmmoByKey)
            {
                long k = kv.Key;
                PendingAmmo pa = kv.Value;
                if (pa == null)
                {
                    (remove ?? (remove = new List<long>())).Add(k);
                    continue;
                }
                // Example: a burst fired at time 10.0 and still unacknowledged at 12.5 reaches dt
                // 2.5 and is refunded.
                float dt = Time.time - pa.time;
                if (!pa.acked && dt >= ACK_TIMEOUT)
                {
                    // timeout：按预扣弹量回滚
                    try
                    {
                        // Refunds only when a real item type and a positive count were stored.
                        if (pa.ammoIV != null && pa.ammoIV.type > 0 && pa.count > 0)
                            lp.bag.AddItem(new ItemStack(pa.ammoIV, pa.count));
                    }
                    catch { }
                    List<MissileVisualMP> vis;
                    if (localVisualsByKey.TryGetValue(k, out vis) && vis != null)
                    {
                        for (int i = 0; i < vis.Count; i++)
                        {
                            try { if (vis[i] != null) vis[i].KillNoImpact(); } catch { }
                        }
                    }
                    localVisualsByKey.Remove(k);
                    (remove ?? (remove = new List<long>())).Add(k);
                }
                else if (pa.acked && dt >= PENDING_CLEANUP_AFTER)
                {
                    (remove ?? (remove = new List<long>())).Add(k);
                }
            }
            if (remove != null)
            {
                for (int i = 0; i < remove.Count; i++) pendingAmmoByKey.Remove(remove[i]);
            }
        }

        /// <summary>
        /// Server only: sends the accepted shot, with the server's own config, to clients, which
        /// rebuild the visuals from it.
        /// </summary>
        private static void ServerBroadcastVisual(int ownerPlayerId, int shooterId, int targetId, int seatLocal, int shots, Vector3 fallbackWorld, Vector3 aimWorld, int fireSeqBase, string ammoName, bool lockConfirmedAtFire, MissileConfig cfgFromServer)
        {
            ConnectionManager cm = null;
            try { cm = SingletonMonoBehaviour<ConnectionManager>.Instance; } catch { cm = null; }
            if (cm == null || !cm.IsServer) return;
            try
            {
                var pkg = NetPackageManager.GetPackage<NetPackageGuidedMissileVisualSpawn>()
                                           .Setup(ownerPlayerId, shooterId, targetId, seatLocal, shots, fallbackWorld, aimWorld, fireSeqBase, ammoName, lockConfirmedAtFire, cfgFromServer);
                cm.SendPackage(pkg);
            }
            catch { }
        }

        /// <summary>
        /// Client side of the visual broadcast. For the owner it acknowledges the shot and replaces
        /// the predicted visuals with ones built from server data. For others it drops a sequence
        /// not newer than the last seen for that shooter, owner and seat, then spawns visuals that
        /// need no acknowledgement.
        /// </summary>
        public static void ClientHandleVisualSpawn(World world, int ownerPlayerId, int shooterId, int targetId, int seatLocal, int shots, Vector3 fallbackWorld, Vector3 aimWorld, int fireSeqBase, string ammoName, bool lockConfirmedAtFire, MissileConfig cfgFromServerOrNull)
        {
            if (world == null) return;
            // host 自己不重复（host 自己发的时候会在 ServerHandleFire 里直接本地生成）
            if (!world.IsRemote()) return;
            EntityPlayerLocal lpOwn = null;
            try { lpOwn = world.GetPrimaryPlayer(); } catch { lpOwn = null; }
            // Only the player who fired has pending ammo and predicted visuals to settle.
            bool isOwn = lpOwn != null && lpOwn.entityId == ownerPlayerId;
            if (isOwn) MarkAck(shooterId, fireSeqBase);
            long vk = Key(shooterId, fireSeqBase);
            // hasLocal is true only for the owner with predicted visuals still alive, and in that
            // case the sequence check is skipped.
            bool hasLocal = localVisualsByKey.TryGetValue(vk, out List<MissileVisualMP> li) && li != null && li.Count > 0 && isOwn;
            if (hasLocal)
            {
                try
                {
                    for (int i = 0; i < li.Count; i++)
                    {
                        try { if (li[i] != null) li[i].KillNoImpact(); } catch { }
                    }
                }
                catch { }
                localVisualsByKey.Remove(vk);
            }

            long k = VisualSeqKey(shooterId, ownerPlayerId, seatLocal);
            // Example: after sequence 48 was recorded, a broadcast of 32 or 48 is ignored, unless
            // it replaces the owner's live prediction.
            if (!hasLocal && lastVisualSeqByShooter.TryGetValue(k, out int last) && fireSeqBase <= last) return;
            lastVisualSeqByShooter[k] = fireSeqBase;

            // The broadcast visuals belong to the server, so requireAck is false and they report
            // impacts at once.
            ClientOnRemoteFire(world, shooterId, targetId, seatLocal, shots, ammoName, fallbackWorld, aimWorld, ownerPlayerId, fireSeqBase, lockConfirmedAtFire, false, cfgFromServerOrNull);
        }

        // ------------------------------------------------------------
        // 服务端入口：客户端发 MissileImpact

        public static void ServerHandleImpact(World world, int ownerPlayerId, int shooterId, int shotSeq, Vector3 impactWorldPos, string ammoName, ClientInfo sender)
        {
            // Settles one missile's impact at most once. The request must match a shot recorded by
            // ServerHandleFire for this owner, shooter and sequence, arrive 0.05 to 20 s after
            // firing, and resolve to a real item. A null sender comes from the host calling in
            // directly.
            if (world == null || world.IsRemote()) return;

            // 可用 sender->ownerPlayerId 校验
            try
            {
                if (sender != null && sender.entityId != ownerPlayerId)
                {
                    // ignore spoof
                    return;
                }
            }
            catch { /* ignore */ }

            long sk = ServerShotKey(ownerPlayerId, shooterId, shotSeq);
            // Impacts already settled for this shot are ignored, so repeated or late packets do no
            // extra damage.
            if (serverImpactDoneByKey.TryGetValue(sk, out bool done) && done)
            {
                return;
            }
            // Only shots the server recorded when it accepted the fire can explode.
            if (!serverFireTimeByKey.TryGetValue(sk, out float st)) return;
            float dt = Time.time - st;
            if (dt < 0.05f) return;
            if (dt > 20f) return;

            // 弹种以服务器发射时记录的为准
            if (!serverAmmoByKey.TryGetValue(sk, out string firedAmmo) || string.IsNullOrEmpty(firedAmmo)) return;
            ammoName = firedAmmo;

            if (string.IsNullOrEmpty(ammoName)) return;
            GuidedMissileAmmoFx ammoFx;
            try { ammoFx = GuidedMissileAmmo.Resolve(ammoName); }
            catch { return; }

            // ItemValue：优先使用 attackingItem

            ItemValue iv = ItemValue.None;
            try { iv = ammoFx.attackingItem; } catch { iv = ItemValue.None; }
            if (iv == ItemValue.None || iv.type <= 0)
            {
                try { iv = ItemClass.GetItem(ammoName, true); } catch { iv = ItemValue.None; }
            }
            if (iv == ItemValue.None || iv.type <= 0)
            {
                return;
            }
            // Marked done before the explosion, so a second impact for this shot is refused even
            // if the explosion below throws.
            serverImpactDoneByKey[sk] = true;
            ExplosionData ed = new ExplosionData
            {
                BlastPower = ammoFx.blastPower > 0 ? ammoFx.blastPower : 200,
                BlockDamage = ammoFx.blockDamage,
                BlockRadius = ammoFx.blockRadius,
                EntityDamage = ammoFx.entityDamage,
                EntityRadius = Mathf.RoundToInt(Mathf.Max(0.1f, ammoFx.entityRadius)),
                ParticleIndex = Mathf.Max(0, ammoFx.particleIndex),
                IgnoreHeatMap = true,
                BlockTags = ""
            };

            if (!string.IsNullOrEmpty(ammoFx.fxExplode))
            {
                // A non-dedicated host plays the effect itself here, since the broadcast is for
                // clients.
                bool hasLocalSelfHandling = !GameManager.IsDedicatedServer && world != null && !world.IsRemote();
                if (hasLocalSelfHandling)
                    ClientSpawnImpactFx(impactWorldPos, ammoFx.fxExplode);
                ServerBroadcastImpactFx(impactWorldPos, ammoFx.fxExplode);
            }

            try { GameManager.Instance.ExplosionServer(impactWorldPos, World.worldToBlockPos(impactWorldPos), Quaternion.identity, ed, ownerPlayerId, 0.1f, false, iv); }
            catch { }

            // 额外载具点伤害：让 FX 的 vehicleDamage 在 MP 也有效
            try
            {
                if (ammoFx.vehicleDamage > 0)
                {
                    // Vehicle radius uses vehicleRadius above 0.1, else the entity radius floored
                    // at 0.1.
                    float vr = ammoFx.vehicleRadius > 0.1f ? ammoFx.vehicleRadius : Mathf.Max(0.1f, ammoFx.entityRadius);
                    DamageSource dsv = GM_Damage.CreateMissileDamageSource(ownerPlayerId, iv);
                    GM_Damage.ApplyVehicleDamage(world, impactWorldPos, vr, ammoFx.vehicleDamage, dsv);
                }
            }
            catch { }
        }

        // ------------------------------------------------------------
        // mp：服务器裁决发射
        public static void ServerHandleFire(World world, int ownerPlayerId, int shooterId, int targetId, Vector3 fallbackWorldPos, Vector3 aimWorldPos, int fireSeqBase, int shotsToFire, ClientInfo sender, string ammoName, bool lockConfirmedAtFire)
        {
            // Server decision on a fire request. It finds the seat and real owner, rebuilds config
            // from the vehicle, picks ammo the config allows, deducts one item per missile,
            // records every shot for impact checks, broadcasts visuals and, on a non-dedicated
            // host, spawns them locally. Any failed check returns before ammo is taken.
            if (world == null || world.IsRemote()) return;

            Entity shooter = world.GetEntity(shooterId);
            if (shooter == null) return;

            // First guess from the owner id; it is replaced below when a sender sits in the
            // vehicle.
            int seatLocal = ResolveSeatLocal(world, shooter, ownerPlayerId);

            // 权威：载具内武器按 sender 所在席位推导 owner，避免客户端误带
            try
            {
                if (sender != null)
                {
                    // For vehicles the owner is whoever sent the packet, and only if that player
                    // is attached to a seat; otherwise the request is dropped.
                    if (shooter is EntityVehicle vehSender)
                    {
                        int derivedSeat;
                        if (!TryGetVehicleSeatForPlayer(vehSender, sender.entityId, out derivedSeat))
                        {
                            return;
                        }
                        ownerPlayerId = sender.entityId;
                        seatLocal = derivedSeat;
                    }
                    else if (sender.entityId != ownerPlayerId)
                    {
                        return; // reject spoof
                    }
                }
                else if (shooter is EntityVehicle vehNoSender)
                {
                    // Without a sender, the local host path, the operator is resolved from the
                    // vehicle, seat and claimed owner.
                    ownerPlayerId = GM_Utils.ResolveVehicleOperatorEntityId(vehNoSender, ownerPlayerId, seatLocal);
                }
            }
            catch { return; }

            if (ownerPlayerId <= 0) return;
            EntityPlayer player = world.GetEntity(ownerPlayerId) as EntityPlayer;
            if (player == null) return;

            // A fresh config per request, so nothing the client sent shapes it beyond the ammo
            // name.
            MissileConfig cfg = new MissileConfig();
            GM_Config.RefreshConfigAuto(shooter, cfg, seatLocal);

            // client 请求的弹药名作为“偏好”，但服务器仍使用配置里的可用弹药列表进行权威校验。
            if (!string.IsNullOrEmpty(ammoName))
            {
                ammoName = ammoName.Trim();
                // The requested ammo replaces the default only when it matches an entry in the
                // allowed list, ignoring case.
                if (!string.IsNullOrEmpty(ammoName) && Array.Exists(GetAmmoList(cfg), a => string.Equals(a, ammoName, StringComparison.OrdinalIgnoreCase)))
                    cfg.ammoItem = ammoName;
            }

            ApplyAmmoItemOverrides(cfg, cfg.ammoItem);

            // Lock confirmation is dropped for unguided weapons.
            lockConfirmedAtFire = lockConfirmedAtFire && cfg.guided;

            // 选择权威弹药：优先使用请求中的弹药，不可用时回退到配置中第一种可用弹药。
            string useAmmoName = cfg.ammoItem;
            ItemValue useAmmoIV = GM_Utils.ResolveItemValue(useAmmoName);
            try
            {
                ItemValue tmpIv;
                // Only the resolved item value is kept here; a bag match found by name can replace
                // one from ResolveItemValue.
                int requestedCount = GetAmmoCountServer(player, useAmmoName, out tmpIv);
                if (tmpIv != null && tmpIv.type > 0) useAmmoIV = tmpIv;
            }
            catch { }

            // When the chosen ammo has no real item type, the first list entry that resolves is
            // used instead.
            if (useAmmoIV == null || useAmmoIV == ItemValue.None || useAmmoIV.type <= 0)
            {
                string[] list = GetAmmoList(cfg);
                for (int i = 0; i < list.Length; i++)
                {
                    string name = list[i];
                    if (string.IsNullOrEmpty(name)) continue;
                    ItemValue iv = GM_Utils.ResolveItemValue(name);
                    if (iv == null || iv.type <= 0) continue;
                    useAmmoName = name;
                    useAmmoIV = iv;
                    break;
                }
            }

            if (useAmmoIV == null || useAmmoIV == ItemValue.None || useAmmoIV.type <= 0) return; // 没药/没弹类型
            cfg.ammoItem = useAmmoName;
            // Applied again in case the fallback changed the ammo, since overrides can change
            // hardpoints and flight settings.
            ApplyAmmoItemOverrides(cfg, cfg.ammoItem);

            // 消耗弹药（按武器挂点数量批量消耗）

            int hardpointCount = 1;
            List<Transform> hp = null;
            try
            {
                hp = GetHardpointsForConfig(shooterId, shooter.transform, cfg);
                hardpointCount = Mathf.Max(1, hp?.Count ?? 1);
            }
            catch { hardpointCount = 1; hp = null; }

            // Example: a request for 6 missiles on 4 hardpoints fires 4; a request for 0 fires 1;
            // alternate fire always fires 1.
            shotsToFire = Mathf.Clamp(Mathf.Max(1, shotsToFire), 1, hardpointCount);
            if (cfg.alternateFire) shotsToFire = 1;

            // 仅允许消耗 ammoItem 对应物品（用 ItemValue.type），避免 AddItem 兜底替换为其他低级物品
            int have = 0;
            try { have = player.bag.GetItemCount(useAmmoIV); } catch { have = 0; }
            // The whole burst is refused when the bag holds fewer items than missiles.
            if (have < shotsToFire) return;
            try
            {
                player.bag.DecItem(useAmmoIV, shotsToFire);
            }
            catch { }

            // 解析目标：保证是 Entity（必须存在）
            if (targetId != -1)
            {
                // A target id that names no entity on the server becomes -1, so visuals fly to the
                // aim point.
                if (world.GetEntity(targetId) == null) targetId = -1;
            }

            // A zero aim point means none was sent, so the fallback point is used.
            Vector3 serverAim = (aimWorldPos != Vector3.zero) ? aimWorldPos : fallbackWorldPos;
            // One record per missile, capped at FIRESEQ_STRIDE so the sequences of one burst never
            // reach the next burst's base.
            int burstCount = Mathf.Clamp(shotsToFire, 1, FIRESEQ_STRIDE);
            for (int i = 0; i < burstCount; i++)
            {
                int shotSeqNow = fireSeqBase + i;
                long sk = ServerShotKey(ownerPlayerId, shooterId, shotSeqNow);
                serverFireTimeByKey[sk] = Time.time;
                serverImpactDoneByKey[sk] = false;
                serverAmmoByKey[sk] = cfg.ammoItem;
            }

            ServerBroadcastVisual(
                ownerPlayerId, shooterId, targetId, seatLocal,
                shotsToFire, fallbackWorldPos, serverAim,
                fireSeqBase, cfg.ammoItem,
                lockConfirmedAtFire,
                cfg
            );

            // host dedicated=false：host 直接本地生成（已消耗过弹药）
            bool hasLocalSelfHandling = !GameManager.IsDedicatedServer && world != null && !world.IsRemote();
            // The host already deducted ammo above; its visuals are spawned here because
            // ClientHandleVisualSpawn ignores broadcasts on the host.
            if (hasLocalSelfHandling)
            {
                try
                {
                    ClientOnRemoteFire(world, shooterId, targetId, seatLocal, shotsToFire, cfg.ammoItem, fallbackWorldPos, serverAim, ownerPlayerId, fireSeqBase, lockConfirmedAtFire, false, cfg);
                }
                catch { }
            }
        }

        // ------------------------------------------------------------
        // mp：普通玩家主入口（AirplanePro 的 Update 会调用这个）
        // ------------------------------------------------------------

        // 兼容旧调用：默认视为 seat=0
        public static void TickFromAirplanePro(
            int shooterEntityId,
            Transform shooterTransform,
            bool isRemoteVehicle,
            bool isLocalDriver)
        {
            // Calls the seat-aware overload with seat 0.
            TickFromAirplanePro(shooterEntityId, shooterTransform, isRemoteVehicle, isLocalDriver, 0);
        }

        // seat-aware 版本：支持坦克“全席位驾驶 + 侧席武器落点”
        public static void TickFromAirplanePro(
            int shooterEntityId,
            Transform shooterTransform,
            bool isRemoteVehicle,
            bool isLocalDriver,
            int seatLocal)
        {
            // Per-frame driver logic for one vehicle on the local client: ammo rollback, turret
            // follow, config refresh, ammo switching and reload, target lock with HUD, then
            // firing. Only the local driver passes; remote vehicles and passengers only hide the
            // HUD and clear lock.
            if (GameManager.IsDedicatedServer) return;
            if (isRemoteVehicle || !isLocalDriver)
            {
                // 远端载具：不算本地驾驶员，只处理 visual
                GuidedMissileHud.Hide(shooterEntityId);
                ResetClientLock(GetClient(shooterEntityId));
                return;
            }

            World world = GameManager.Instance.World;
            if (world == null) { GuidedMissileHud.Hide(shooterEntityId); return; }

            Entity shooter = world.GetEntity(shooterEntityId);
            if (shooter == null)
            {
                GuidedMissileHud.Hide(shooterEntityId);
                return;
            }

            EntityPlayerLocal lp = world.GetPrimaryPlayer();
            if (lp == null)
            {
                GuidedMissileHud.Hide(shooterEntityId);
                return;
            }

            // Pending-ammo rollback is needed only on a remote client, where the server's answer
            // can be lost.
            if (world.IsRemote())
                TickPendingAmmoRollback(lp);

            // 关键：指令瞄准轴必须是 FPCamera，而不是 transform.forward
            Transform camTf = GetCameraTransform(lp);
            if (camTf == null)
            {
                GuidedMissileHud.Hide(shooterEntityId);
                return;
            }

            // 坦克炮塔 yaw/pitch：跟随席位相机并同步网络广播
            if (TryGetTurretSeatCfgValidated(shooter, shooterTransform, seatLocal, out VW_SeatConfig vwSeatTur, out bool snapOnEnter))
            {
                // Turret yaw and pitch follow the seat camera, and angles are sent to the network
                // only when this call reports them.
                if (WeaponTurretRotation.TickFollowSeatCameraAndGetAngles(
                    shooterEntityId,
                    seatLocal,
                    shooterTransform,
                    vwSeatTur,
                    camTf,
                    out float yawTur,
                    out float pitTur,
                    snapOnEnter,
                    true))
                {
                    VehicleTurretNetSync.TickSendIfNeeded(shooterEntityId, seatLocal, yawTur, pitTur, 0.35f, 20f, 0.2f);
                }
            }

            // The main camera draws the lock box; without one, a camera on or under the aim
            // transform is used.
            Camera mainCam = Camera.main;
            if (mainCam == null && camTf != null)
            {
                try { mainCam = camTf.GetComponent<Camera>(); } catch { mainCam = null; }
                if (mainCam == null)
                {
                    try { mainCam = camTf.GetComponentInChildren<Camera>(true); } catch { mainCam = null; }
                }
            }

            // seat 换了就刷新配置 + 重置锁定
            var st = GetClient(shooterEntityId);
            // A seat change resets ammo index, lock and HUD and forces a config reload, since each
            // seat can carry different weapons.
            if (st.lastSeatLocal != seatLocal)
            {
                st.lastSeatLocal = seatLocal;
                st.nextCfgRefresh = 0f;
                st.ammoIndex = 0;
                st.nextAmmoSwitchTime = 0f;
                ResetClientLock(st);
                GuidedMissileHud.Hide(shooterEntityId);
            }

            // 节流刷新 cfg
            if (Time.time >= st.nextCfgRefresh)
            {
                // Reloaded at most every 0.5 s.
                st.nextCfgRefresh = Time.time + 0.5f;

                // The current ammo is remembered before the refresh and restored by name
                // afterwards, so the player's choice survives a reload of the list.
                string currentAmmo = st.cfg.ammoItem;
                int currentAmmoIndex = st.ammoIndex;

                GM_Config.RefreshConfigAuto(shooter, st.cfg, seatLocal);
                if (st.cfg.ammoItems != null && st.cfg.ammoItems.Length > 0)
                {
                    int restored = -1;
                    if (!string.IsNullOrEmpty(currentAmmo))
                    {
                        for (int i = 0; i < st.cfg.ammoItems.Length; i++)
                        {
                            if (string.Equals(st.cfg.ammoItems[i], currentAmmo, StringComparison.OrdinalIgnoreCase))
                            {
                                restored = i;
                                break;
                            }
                        }
                    }
                    // Example: with "B" selected at index 1, a new list [B, C] restores index 0;
                    // if "B" is missing from a 2-entry list and the index was 2, it clamps to 1.
                    st.ammoIndex = restored >= 0 ? restored : Mathf.Clamp(currentAmmoIndex, 0, st.cfg.ammoItems.Length - 1);
                    st.cfg.ammoItem = st.cfg.ammoItems[st.ammoIndex];
                }
            }

            // 换弹 / 切换弹种
            HandleAmmoSwitch(shooter, lp, st);

            // 弹药可用性/库存回退：
            // 库存不是“永远可用”的：用户可能把 ammoItem 换成不存在的物品，或库存为 0。
            string activeAmmoName = UpdateAmmoSelection(shooter, lp, st);
            // Ammo switching runs first, so a switch and its reload are set before this selection
            // check; GetCurrentAmmoName has already written the new ammo into cfg, so no second
            // reload starts. An empty name means the weapon has no ammo list.
            if (string.IsNullOrEmpty(activeAmmoName)) return;

            // Overrides from the active ammo are applied each tick, on top of the refreshed
            // config.
            ApplyAmmoItemOverrides(st.cfg, activeAmmoName);
            ItemValue ammoIV = GM_Utils.ResolveItemValue(activeAmmoName);
            if (ammoIV == null || ammoIV == ItemValue.None || ammoIV.type <= 0) return;

            // First fill of the rack, then a clamp in case a refresh made rackSize smaller.
            if (st.rackRemaining < 0)
                st.rackRemaining = st.cfg.rackSize;
            st.rackRemaining = Mathf.Clamp(st.rackRemaining, 0, st.cfg.rackSize);

            // Reload ends here, on the first tick at or after reloadEndTime; the rack is refilled
            // in full.
            if (st.reloading && Time.time >= st.reloadEndTime)
            {
                st.reloading = false;
                st.rackRemaining = st.cfg.rackSize;
            }

            // A disabled weapon still runs the ammo and reload bookkeeping above but never locks
            // or fires.
            if (!st.cfg.enabled)
            {
                GuidedMissileHud.Hide(shooterEntityId);
                ResetClientLock(st);
                return;
            }

            // ------------------------------
            // Target / Lock
            // ------------------------------
            bool lockConfirmed = false;
            // Lock runs only while auto guidance is on and the weapon is guided; otherwise any
            // lock is cleared below.
            if (autoGuidanceEnabled && st.cfg.guided)
            {
                // Best target for this frame, searched from the camera within lockRange and
                // coneAngle; -1 when none.
                int bestId = GM_Targeting.FindBestTarget(
                    world, shooterEntityId, lp.entityId,
                    camTf.position, camTf.forward,
                    st.cfg.lockRange, st.cfg.coneAngle
                );

                int curId = st.targetId;
                try
                {
                    if (curId != -1)
                    {
                        Entity ecur = world.GetEntity(curId);
                        if (ecur != null && !(ecur is EntityAlive ac && ac.IsDead()))
                        {
                            // Positions are compared in world space, so the camera position is
                            // shifted by Origin.position.
                            Vector3 tp = ecur.getHeadPosition() - (camTf.position + Origin.position);
                            float curDist = tp.magnitude;
                            float curAngle = Vector3.Angle(camTf.forward, tp);
                            // The current target stays valid out to 1.25 times the cone, so a
                            // target at the edge does not flicker. Example: a 20° cone keeps it to
                            // 25°.
                            bool curValid = (curDist <= st.cfg.lockRange) && (curAngle <= st.cfg.coneAngle * 1.25f);
                            if (bestId == -1 && curValid)
                            {
                                // Keep current if no fresh target this frame.
                                bestId = curId;
                            }
                            else if (bestId != -1 && bestId != curId && curValid)
                            {
                                // stickiness: prefer current while still valid
                                bestId = curId;
                            }
                        }
                    }
                }
                catch { }

                if (bestId == -1)
                {
                    // With no target, lock decays over loseTime seconds and the target is cleared
                    // once it reaches 0.
                    st.lock01 = Mathf.MoveTowards(st.lock01, 0f, Time.deltaTime / Mathf.Max(0.01f, st.cfg.loseTime));
                    if (st.lock01 <= 0f) st.targetId = -1;
                }
                else
                {
                    // A new target starts lock and confirmation from zero.
                    if (bestId != curId) ResetClientLock(st);
                    st.targetId = bestId;
                    // Example: acquireTime 2 at 60 frames per second adds about 1/120 each frame,
                    // reaching full lock in 2 s.
                    st.lock01 = Mathf.MoveTowards(st.lock01, 1f, Time.deltaTime / Mathf.Max(0.01f, st.cfg.acquireTime));
                }

                bool hasTarget = st.targetId != -1;
                bool lockedNow = hasTarget && st.lock01 >= 1f;
                // Confirmation time counts only while fully locked; any drop resets it.
                if (lockedNow && st.cfg.lockConfirmTime > 0f)
                    st.lockConfirm = Mathf.Min(st.cfg.lockConfirmTime, st.lockConfirm + Time.deltaTime);
                else
                    st.lockConfirm = 0f;
                lockConfirmed =
                    lockedNow
                    && (st.cfg.lockConfirmTime <= 0f || st.lockConfirm >= st.cfg.lockConfirmTime);

                // Beep timer and lock flag are passed by reference so the sound logic keeps its
                // state in the client state.
                GM_Config.UpdateBeepAndLockSounds(shooter, st.cfg, hasTarget, st.lock01, lockConfirmed, ref st.beepTimer, ref st.wasLocked);

                // 红框 HUD（overlay 相机）
                if (st.cfg.hudEnabled && mainCam != null && hasTarget)
                {
                    Entity te = world.GetEntity(st.targetId);
                    if (te != null)
                    {
                        // The box is placed 1.5 units plus hudOffsetY above the target position.
                        Vector3 worldPos = te.GetPosition() + Vector3.up * (1.5f + st.cfg.hudOffsetY);
                        Color col;
                        if (lockConfirmed) col = new Color(1f, 0f, 0f, 0.9f);
                        else
                        {
                            // Sine at 18 rad/s mapped to 0..1, so an unconfirmed lock pulses its
                            // alpha between 0.25 and 0.95 about three times a second.
                            float pulse = (Mathf.Sin(Time.time * 18f) * 0.5f + 0.5f);
                            col = new Color(1f, 1f, 0f, Mathf.Lerp(0.25f, 0.95f, pulse));
                        }
                        GuidedMissileHud.Set(shooterEntityId, mainCam, worldPos, col, st.cfg.hudPixels, st.cfg.hudThicknessPx);
                    }
                    else GuidedMissileHud.Hide(shooterEntityId);
                }
                else GuidedMissileHud.Hide(shooterEntityId);
            }
            else
            {
                // Reset only when something is set, to avoid needless writes each frame.
                if (st.targetId != -1 || st.lock01 != 0f || st.lockConfirm != 0f || st.wasLocked || st.beepTimer != 0f) ResetClientLock(st);
                GuidedMissileHud.Hide(shooterEntityId);
            }

            // ------------------------------
            // Input：键盘 / 手柄都支持
            // ------------------------------
            string vehType = shooter?.EntityClass?.entityClassName ?? "veh";
            // Firing needs a fresh press of the weapon key or joystick button 5 this frame;
            // holding does not repeat.
            bool fireDown = VehicleInput.GetDown(vehType, "Key", st.cfg.key, KeyCode.JoystickButton5);
            if (!fireDown) return;

            // Lock-before-fire gate:
            if (st.cfg.guided && st.cfg.requireLockToFire && !lockConfirmed) return;

            // Every hardpoint fires at once unless alternate fire is on; a lookup failure fires
            // one.
            int shotsToFire = 1;
            try
            {
                List<Transform> hp = GetHardpointsForConfig(shooterEntityId, shooterTransform, st.cfg);
                int count = Mathf.Max(1, hp?.Count ?? 1);
                shotsToFire = st.cfg.alternateFire ? 1 : count;
            }
            catch { shotsToFire = 1; }

            // 检查库存
            ItemValue iv = GM_Utils.ResolveItemValue(activeAmmoName);
            if (iv == null || iv == ItemValue.None || iv.type <= 0) return;

            int ammoInBag = 0;
            try { ammoInBag = lp.bag.GetItemCount(iv); } catch { ammoInBag = 0; }
            if (ammoInBag <= 0) return;
            // The burst is cut to the items in the bag. Example: 4 hardpoints with 2 items fires
            // 2.
            shotsToFire = Mathf.Min(shotsToFire, ammoInBag);

            // 弹仓消耗与自动换弹
            if (st.rackRemaining < shotsToFire)
            {
                // A partly empty rack fires what is left; an empty rack starts a reload and this
                // press fires nothing. Example: rackRemaining 1 with 2 hardpoints fires 1.
                if (st.rackRemaining > 0)
                {
                    shotsToFire = Mathf.Min(shotsToFire, st.rackRemaining);
                }
                else
                {
                    StartReloadMissile(shooter, st);
                    return;
                }
            }
            if (shotsToFire <= 0)
            {
                StartReloadMissile(shooter, st);
                return;
            }

            // Rack and sequence change only after every check passed, so refused presses use no
            // sequence number.
            st.rackRemaining -= shotsToFire;
            st.fireSeqBase += FIRESEQ_STRIDE;
            int fireSeq = st.fireSeqBase;
            if (!string.IsNullOrEmpty(st.cfg.sndLaunch))
            {
                try
                {
                    Patch_FlightGearSound.WeaponSoundPending = true;
                    shooter.PlayOneShot(st.cfg.sndLaunch, true, false, false, null, 1f);
                }
                catch {}
            }

            // ------------------------------
            // 瞄准点：屏幕中心射线（基于 FPCamera）
            // ------------------------------
            int rayMask = ~(1 << 21);
            // The aim ray is at least 800 units long, more when lockRange or fallbackDistance is
            // larger; layer 21 is left out of the mask.
            float rayMax = Mathf.Max(10f, Mathf.Max(st.cfg.lockRange, Mathf.Max(st.cfg.fallbackDistance, 800f)));
            Vector3 aimPointUnity = camTf.position + camTf.forward * rayMax;
            // With no hit, the aim point is the far end of the ray.
            if (Physics.Raycast(camTf.position, camTf.forward, out RaycastHit aimHit, rayMax, rayMask, QueryTriggerInteraction.Ignore))
                aimPointUnity = aimHit.point;
            Vector3 aimWorld = aimPointUnity + Origin.position;
            // The fallback point sent equals the aim point.
            Vector3 fallbackWorld = aimWorld;

            int ownerPlayerId = lp.entityId;
            string ammoNameToSend = activeAmmoName;
            // Sent lock confirmation is true only for a guided weapon with a confirmed lock.
            bool lockConfirmedNow = st.cfg.guided && lockConfirmed;

            if (world.IsRemote())
            {
                // mp：先发射请求等待服务端
                long pk = Key(shooterEntityId, fireSeq);
                // 预扣弹
                try
                {
                    // Ammo is taken from the bag now and remembered, so it can be refunded if the
                    // server never acknowledges the burst.
                    pendingAmmoByKey[pk] = new PendingAmmo
                    {
                        time = Time.time,
                        ammoName = ammoNameToSend,
                        ammoIV = iv,
                        count = shotsToFire,
                        acked = false
                    };
                    lp.bag.DecItem(iv, shotsToFire);
                }
                catch { }

                try
                {
                    ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                    // Asks the server to fire; the answer arrives as a visual broadcast handled by
                    // ClientHandleVisualSpawn.
                    cm.SendToServer(NetPackageManager.GetPackage<NetPackageGuidedMissileFire>().Setup(
                        ownerPlayerId, shooterEntityId, st.targetId,
                        fallbackWorld, aimWorld,
                        fireSeq, shotsToFire, ammoNameToSend, lockConfirmedNow
                    ));
                }
                catch { }

                // 本地先显示 visual（不扣弹、不结算伤害）
                try
                {
                    // Recording the sequence here means a broadcast arriving after the prediction
                    // timed out is ignored instead of spawning a second volley.
                    long vk = VisualSeqKey(shooterEntityId, ownerPlayerId, seatLocal);
                    lastVisualSeqByShooter[vk] = fireSeq;
                    // Predicted visuals need an acknowledgement before they can report impacts.
                    ClientOnRemoteFire(
                        world, shooterEntityId, st.targetId, seatLocal,
                        shotsToFire,
                        ammoNameToSend,
                        fallbackWorld, aimWorld,
                        ownerPlayerId, fireSeq,
                        lockConfirmedNow, requireAck: true, st.cfg
                    );
                }
                catch { }
            }
            else
            {
                // SP：直接本地处理发射包（消耗弹药 + ServerHandleFire）
                var pkg = NetPackageManager.GetPackage<NetPackageGuidedMissileFire>().Setup(
                    ownerPlayerId,
                    shooterEntityId,
                    st.targetId,
                    fallbackWorld,
                    aimWorld,
                    fireSeq,
                    shotsToFire,
                    ammoNameToSend,
                    lockConfirmedNow
                );
                // No pending record or prediction on this path; the package is processed on this
                // machine instead of being sent.
                pkg.ProcessPackage(world, GameManager.Instance);
            }
        }

        // 生成视觉导弹（本地预测 / 服务器广播 / host 本地）
        private static void ClientOnRemoteFire(World world, int shooterId, int targetId, int seatLocal, int shots, string ammoName, Vector3 fallbackWorld, Vector3 aimWorld, int ownerPlayerId, int fireSeqBase, bool lockConfirmedAtFire, bool requireAck, MissileConfig cfgOverride)
        {
            // Builds the visual missiles of one burst; used for local prediction, for broadcasts
            // on clients and on the host. Config comes from the caller when given, else from the
            // vehicle for the shot's ammo, and the shot's ammo overrides are always applied over
            // it.
            if (world == null) return;

            Entity shooter = null;
            try { shooter = world.GetEntity(shooterId); } catch { shooter = null; }
            if (shooter == null) return;

            MissileConfig cfg = null;

            // 优先使用服务器下发的配置（NetPackage 带过来）
            if (cfgOverride != null)
            {
                // The given config object is used and changed in place by the overrides below.
                cfg = cfgOverride;
            }
            else
            {
                cfg = new MissileConfig();
                cfg.ammoItem = ammoName ?? "";
                try
                {
                    GM_Config.RefreshConfigAuto(shooter, cfg, seatLocal);
                }
                catch { }
            }
            // In-flight lifetime must always match the ammo item for this shot.
            ApplyAmmoItemOverrides(cfg, ammoName);

            // 目标坐标：targetId 有效就用实体 HeadPos，否则用 aimWorld（屏幕中心射线落点），再不行 fallbackWorld
            Vector3 goalUnity;
            // Goal: target head if the target exists here, else the aim point, else the fallback
            // point, each turned into scene coordinates.
            if (targetId != -1)
            {
                Entity t = world.GetEntity(targetId);
                if (t != null)
                    goalUnity = t.getHeadPosition() - Origin.position;
                else
                    goalUnity = ((aimWorld != Vector3.zero) ? aimWorld : fallbackWorld) - Origin.position;
            }
            else
            {
                goalUnity = ((aimWorld != Vector3.zero) ? aimWorld : fallbackWorld) - Origin.position;
            }

            List<Transform> hardpoints = GetHardpointsForConfig(shooterId, shooter.transform, cfg);
            // No hardpoints means no visuals, and no prediction is recorded for acknowledgement.
            if (hardpoints == null || hardpoints.Count == 0) return;

            int maxShots = hardpoints.Count;
            // Missiles are capped by hardpoint count and by FIRESEQ_STRIDE, and at least one is
            // spawned.
            int shotCount = Mathf.Clamp(shots, 1, Mathf.Min(maxShots, FIRESEQ_STRIDE));
            int alternateStart = (cfg != null && cfg.alternateFire)
                ? GetAlternateStartIndex(fireSeqBase, hardpoints.Count)
                : 0;

            List<MissileVisualMP> createdList = null;

            for (int i = 0; i < shotCount; i++)
            {
                // Example: alternate fire with 3 hardpoints and start index 2 fires from hardpoint
                // 2; a 3-missile burst from start 1 uses 1, 2, 0.
                int hpIndex = (alternateStart + i) % hardpoints.Count;
                Transform tf = hardpoints[hpIndex];
                if (tf == null) continue;

                // 注意：导弹的“追踪方向”只依赖瞄准点；这里的 forward 仅作为初始朝向
                int shotSeq = fireSeqBase + i;
                // Each missile carries its own sequence, base plus index, matching the per-shot
                // records kept by the server.
                MissileVisualMP mv = MissileVisualMP.Spawn(
                    world,
                    tf.position,
                    tf.forward,
                    shooterId,
                    ownerPlayerId,
                    shotSeq,
                    ammoName,
                    targetId,
                    goalUnity,
                    cfg,
                    lockConfirmedAtFire,
                    requireAck
                );

                if (requireAck && mv != null)
                {
                    if (createdList == null) createdList = new List<MissileVisualMP>(shotCount);
                    createdList.Add(mv);
                }
            }

            // 记录本地等待 ack 的视觉集合（服务器 ACK 后会被 MarkAck 标记为 acked）
            if (requireAck && createdList != null && createdList.Count > 0)
            {
                // Only predictions needing acknowledgement are registered, under the burst key
                // used by MarkAck and the rollback.
                localVisualsByKey[Key(shooterId, fireSeqBase)] = createdList;
            }

            // 发射音效：仅远端/联机客户端。

            try
            {
                // Launch sound here plays only on remote worlds.
                if (world != null && world.IsRemote())
                {
                    if (cfg != null && !string.IsNullOrEmpty(cfg.sndLaunch))
                    {
                        Patch_FlightGearSound.WeaponSoundPending = true;
                        shooter.PlayOneShot(cfg.sndLaunch, true, false, false, null, 1f);
                    }
                }
            }
            catch { }
        }

        // ------------------------------------------------------------
        // 本地相机
        private static Transform GetCameraTransform(EntityPlayerLocal lp)
        {
            // Prefers the first-person camera, then the main camera, then the player's camera
            // transform; null only if all three are missing.
            Transform camTf = null;
            try
            {
                camTf = lp.m_vp_FPCamera != null ? lp.m_vp_FPCamera.transform : null;
            }
            catch { }
            if (camTf == null && Camera.main != null) camTf = Camera.main.transform;
            if (camTf == null)
            {
                // fallback：极少数情况 cameraTransform 为空
                try { camTf = lp.cameraTransform; } catch { }
            }
            return camTf;
        }

        // ============================================================
        // 换弹
        // ============================================================

        private static void StartReloadMissile(Entity shooter, ClientState st, float reloadTimeOverride = -1f, string reloadSoundOverride = null)
        {
            // No effect while a reload runs, so repeated calls do not push the end time back.
            if (st.reloading) return;

            st.reloading = true;
            float rt = reloadTimeOverride >= 0f ? reloadTimeOverride : st.cfg.reloadTime;
            // Reload lasts at least 0.05 s, so a zero time still passes through one reload tick.
            st.reloadEndTime = Time.time + Mathf.Max(0.05f, rt);
            string reloadSfx = string.IsNullOrEmpty(reloadSoundOverride) ? st.cfg.sndReload : reloadSoundOverride;
            if (!string.IsNullOrEmpty(reloadSfx))
            {
                try
                {
                    Patch_FlightGearSound.WeaponSoundPending = true;
                    shooter.PlayOneShot(reloadSfx, true, false, false, null, 1f);
                }
                catch { }
            }
        }

        /// <summary>
        /// Reads the ammo-switch key each tick. A hold of 1.5 s cycles ammo once per press;
        /// releasing before that starts a manual reload. With only one ammo type a long hold does
        /// nothing, not even a reload.
        /// </summary>
        private static void HandleAmmoSwitch(Entity shooter, EntityPlayerLocal lp, ClientState st)
        {
            if (st.cfg.ammoSwitchKey == KeyCode.None) return;
            string[] list = GetAmmoList(st.cfg);
            bool multi = list.Length > 1;

            if (Input.GetKeyDown(st.cfg.ammoSwitchKey))
            {
                st.ammoSwitchHoldStart = Time.time;
                st.ammoSwitchLongTriggered = false;
            }
            // Fires while the key is still held, as soon as the threshold passes, instead of
            // waiting for release.
            if (Input.GetKey(st.cfg.ammoSwitchKey) && !st.ammoSwitchLongTriggered && st.ammoSwitchHoldStart >= 0f)
            {
                if (Time.time - st.ammoSwitchHoldStart >= AMMO_SWITCH_HOLD_SECONDS)
                {
                    st.ammoSwitchLongTriggered = true;
                    if (multi) TrySwitchAmmo(shooter, lp, st, list);
                }
            }
            if (Input.GetKeyUp(st.cfg.ammoSwitchKey))
            {
                // A release without any timed press counts as short and reloads.
                bool longPressed = st.ammoSwitchLongTriggered || (st.ammoSwitchHoldStart >= 0f && (Time.time - st.ammoSwitchHoldStart >= AMMO_SWITCH_HOLD_SECONDS));
                st.ammoSwitchHoldStart = -1f;
                st.ammoSwitchLongTriggered = false;
                if (!longPressed)
                {
                    TriggerManualReload(shooter, st);
                }
            }
        }

        /// <summary>
        /// Empties the rack and restarts reload; clearing reloading first lets StartReloadMissile
        /// restart a reload already running. A zero reload time refills at once.
        /// </summary>
        private static void TriggerManualReload(Entity shooter, ClientState st)
        {
            if (st == null) return;

            // 短按切换键后立即进入换弹状态（不依赖弹药变化）
            st.rackRemaining = 0;
            st.reloading = false;

            if (st.cfg.reloadTime > 0f) StartReloadMissile(shooter, st);
            else st.rackRemaining = st.cfg.rackSize;
        }

        /// <summary>
        /// Cycles to the next ammo with stock, at most once per 0.25 s. The switch sound plays on
        /// every attempt, and a reload starts only if the ammo really changed.
        /// </summary>
        private static void TrySwitchAmmo(Entity shooter, EntityPlayerLocal lp, ClientState st, string[] list)
        {
            if (st == null || lp == null || list == null || list.Length <= 1) return;
            if (Time.time < st.nextAmmoSwitchTime) return;
            st.nextAmmoSwitchTime = Time.time + 0.25f;

            // reload trigger should be based on ammo type switch, so keep current for comparison
            string prevAmmo = GetCurrentAmmoName(lp, st);

            int cur = st.ammoIndex;
            for (int i = 0; i < list.Length; i++)
            {
                // Searches forward from the next index and wraps. Example: list [A, B, C] at index
                // 0 with B empty and C stocked selects 2; if none has stock the index stays.
                int idx = (cur + 1 + i) % list.Length;
                if (GetAmmoCount(lp, list[idx]) > 0)
                {
                    st.ammoIndex = idx;
                    break;
                }
            }

            string nowAmmo = GetCurrentAmmoName(lp, st);
            if (!string.IsNullOrEmpty(st.cfg.ammoSwitchSnd))
            {
                try
                {
                    Patch_FlightGearSound.WeaponSoundPending = true;
                    shooter.PlayOneShot(st.cfg.ammoSwitchSnd, true, false, false, null, 1f);
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(nowAmmo) && !string.Equals(prevAmmo, nowAmmo, StringComparison.OrdinalIgnoreCase))
            {
                ReloadOnAmmoChanged(shooter, st);
            }
        }

        /// <summary>
        /// Uses the ammo list when it has entries, else the single ammoItem, else an empty array;
        /// never null.
        /// </summary>
        private static string[] GetAmmoList(MissileConfig cfg)
        {
            if (cfg == null) return Array.Empty<string>();
            if (cfg.ammoItems != null && cfg.ammoItems.Length > 0) return cfg.ammoItems;
            if (!string.IsNullOrEmpty(cfg.ammoItem)) return new[] { cfg.ammoItem };
            return Array.Empty<string>();
        }
        /// <summary>
        /// Repairs an out-of-range index, moves to the first stocked ammo when the current one has
        /// none, and writes the result into cfg.ammoItem. With nothing in stock the index stays
        /// where it is.
        /// </summary>
        private static string GetCurrentAmmoName(EntityPlayerLocal lp, ClientState st)
        {
            var list = GetAmmoList(st.cfg);
            if (list.Length == 0) return "";
            if (st.ammoIndex < 0 || st.ammoIndex >= list.Length) st.ammoIndex = 0;

            // 冷启动修复：进载具时若当前弹种库存为0，自动选择首个可用弹种
            if (GetAmmoCount(lp, list[st.ammoIndex]) <= 0)
            {
                for (int i = 0; i < list.Length; i++)
                {
                    if (GetAmmoCount(lp, list[i]) > 0)
                    {
                        st.ammoIndex = i;
                        break;
                    }
                }
            }

            st.cfg.ammoItem = list[st.ammoIndex];
            return list[st.ammoIndex];
        }

        /// <summary>
        /// Zero when the player, name or item type is missing.
        /// </summary>
        private static int GetAmmoCount(EntityPlayerLocal lp, string ammoName)
        {
            if (lp == null || string.IsNullOrEmpty(ammoName)) return 0;
            ItemValue iv = GM_Utils.ResolveItemValue(ammoName);
            if (iv == null || iv.type <= 0) return 0;
            return lp.bag.GetItemCount(iv);
        }
        /// <summary>
        /// Counts ammo on the server. The item resolved by name is tried first; if it has no stock
        /// the bag's GetItems method and items property are read by reflection and every stack
        /// whose item name matches, ignoring case, is summed. bestIv gets the resolved item, else
        /// the first matching stack.
        /// </summary>
        private static int GetAmmoCountServer(EntityPlayer player, string ammoName, out ItemValue bestIv)
        {
            bestIv = ItemValue.None;
            if (player == null || string.IsNullOrEmpty(ammoName)) return 0;
            int fromExact = 0;
            try
            {
                ItemValue exact = GM_Utils.ResolveItemValue(ammoName);
                if (exact != null && exact.type > 0)
                {
                    bestIv = exact;
                    fromExact = player.bag.GetItemCount(exact);
                    if (fromExact > 0)
                        return fromExact;
                }
            }
            catch { }

            try
            {
                // Reflection reads the bag's contents whether the member is public or not.
                object bagObj = player.bag;
                if (bagObj == null) return fromExact;
                Type t = bagObj.GetType();
                object[] sources = new object[2];
                int sourceCount = 0;
                try
                {
                    var m = t.GetMethod("GetItems", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (m != null) sources[sourceCount++] = m.Invoke(bagObj, null);
                }
                catch { }
                try
                {
                    var p = t.GetProperty("items", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? t.GetProperty("Items", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p != null) sources[sourceCount++] = p.GetValue(bagObj, null);
                }
                catch { }

                int total = 0;
                for (int si = 0; si < sourceCount; si++)
                {
                    var items = sources[si] as System.Collections.IEnumerable;
                    if (items == null) continue;
                    foreach (var it in items)
                    {
                        var stack = it as ItemStack;
                        if (stack == null) continue;
                        ItemValue iv = stack.itemValue;
                        if (iv == null || iv == ItemValue.None || iv.type <= 0) continue;

                        string className = null;
                        try { className = iv.ItemClass?.GetItemName(); } catch { className = null; }
                        if (string.IsNullOrEmpty(className) || !className.Equals(ammoName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // A match only supplies the item value when the name lookup gave none.
                        if (bestIv == null || bestIv == ItemValue.None || bestIv.type <= 0)
                        {
                            try { bestIv = iv.Clone(); } catch { bestIv = iv; }
                        }
                        try { total += stack.count; } catch { }
                    }
                }
                if (total > 0) return total;
            }
            catch { }

            return fromExact;
        }

        /// <summary>
        /// Starts a reload when the ammo in use changed since the last tick, including automatic
        /// changes after the current ammo ran out.
        /// </summary>
        private static string UpdateAmmoSelection(Entity shooter, EntityPlayerLocal lp, ClientState st)
        {
            string before = st.cfg.ammoItem;
            string now = GetCurrentAmmoName(lp, st);

            if (!string.IsNullOrEmpty(now) && !string.Equals(before, now, StringComparison.OrdinalIgnoreCase))
                ReloadOnAmmoChanged(shooter, st);

            return now;
        }

        /// <summary>
        /// Empties the rack and reloads for the new ammo. ammoSwitchReloadTime is used when 0 or
        /// more, else reloadTime; a result of 0 refills at once. Example: switch time 0 with reload
        /// time 3 gives an instant refill.
        /// </summary>
        private static void ReloadOnAmmoChanged(Entity shooter, ClientState st)
        {
            st.rackRemaining = 0;
            st.reloading = false;
            float rt = st.cfg.ammoSwitchReloadTime >= 0f ? st.cfg.ammoSwitchReloadTime : st.cfg.reloadTime;
            if (rt > 0f)
                StartReloadMissile(shooter, st, rt, st.cfg.ammoSwitchReloadSnd);
            else
                st.rackRemaining = st.cfg.rackSize;
        }

        // ============================================================
        // seat 路由（坦克多人驾驶核心）
        // ============================================================
        private static int ResolveSeatLocal(World world, Entity shooter, int ownerPlayerId)
        {
            // Seat index of the owner in the vehicle; 0 for a shooter that is not a vehicle.
            EntityVehicle veh = shooter as EntityVehicle;
            if (veh == null) return 0;

            // Phase A: exact ownerPlayerId match in vehicle attach slots.
            try
            {
                EntityPlayer owner = world.GetEntity(ownerPlayerId) as EntityPlayer;
                if (owner != null)
                {
                    int found = veh.FindAttachSlot(owner);
                    if (found >= 0) return found;
                }
            }
            catch { }

            // Phase B: scan attach slots for an attached entity with ownerPlayerId.
            try
            {
                int max = veh.GetAttachMaxCount();
                for (int i = 0; i < max; i++)
                {
                    Entity att = veh.GetAttached(i);
                    if (att != null && att.entityId == ownerPlayerId) return i;
                }
            }
            catch { }

            // Phase C: if no exact match found, return 0 (driver seat) as safest default.
            return 0;
        }

        /// <summary>
        /// Finds the seat holding the given player; false when the player is on no seat or the id
        /// is not positive.
        /// </summary>
        private static bool TryGetVehicleSeatForPlayer(EntityVehicle veh, int playerEntityId, out int seatLocal)
        {
            seatLocal = -1;
            if (veh == null || playerEntityId <= 0) return false;

            try
            {
                int max = veh.GetAttachMaxCount();
                for (int i = 0; i < max; i++)
                {
                    Entity att = veh.GetAttached(i);
                    if (att != null && att.entityId == playerEntityId)
                    {
                        seatLocal = i;
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }


        // ============================================================
        // MH6 nativeWeapon：自动制导状态（UI 小触点按钮切换）
        // ============================================================

        private static bool autoGuidanceEnabled = true;

        /// <summary>
        /// Read each tick before lock searching.
        /// </summary>
        public static bool IsAutoGuidanceEnabled => autoGuidanceEnabled;

        /// <summary>
        /// Turning guidance off clears lock and hides the box on every vehicle at once.
        /// </summary>
        public static void SetAutoGuidanceEnabled(bool enabled)
        {
            autoGuidanceEnabled = enabled;

            // 关闭自动制导时：立即清锁并隐藏目标框
            if (!enabled)
            {
                foreach (var kv in clientByShooter)
                {
                    var st = kv.Value;
                    if (st == null) continue;
                    ResetClientLock(st);
                    GuidedMissileHud.Hide(kv.Key);
                }
            }
        }

        // ============================================================
        // MH6 QNative：本地状态快照（供 native weapon HUD 使用）
        // ============================================================
        // rackRemaining / rackSize / reloading / reloadSecondsLeft
        public static bool TryGetClientStatus(int shooterEntityId, out int rackRemaining, out int rackSize, out bool reloading, out float reloadSecondsLeft)
        {
            // Reports rack and reload state for a HUD; false when this vehicle has never ticked.
            // It fills an unset rack from rackSize, the same way the first tick does.
            rackRemaining = 0;
            rackSize = 0;
            reloading = false;
            reloadSecondsLeft = 0f;

            if (!clientByShooter.TryGetValue(shooterEntityId, out var st) || st == null) return false;

            rackSize = st.cfg != null ? st.cfg.rackSize : 0;
            if (st.rackRemaining < 0 && rackSize > 0)
                st.rackRemaining = rackSize;

            rackRemaining = st.rackRemaining;
            reloading = st.reloading;
            // Seconds left, never below 0; 0 when not reloading.
            reloadSecondsLeft = reloading ? Mathf.Max(0f, st.reloadEndTime - Time.time) : 0f;
            return true;
        }

        // activeAmmo / activeCount
        public static bool TryGetClientAmmoInfo(int shooterEntityId, out string activeAmmo, out int activeCount)
        {
            // Returns true whenever state exists, even when the count could not be read, leaving
            // activeCount at 0.
            activeAmmo = null;
            activeCount = 0;

            if (!clientByShooter.TryGetValue(shooterEntityId, out var st) || st == null) return false;

            activeAmmo = st.cfg != null ? st.cfg.ammoItem : null;
            if (string.IsNullOrEmpty(activeAmmo)) return true;

            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null) return true;

            EntityPlayerLocal lp = world.GetPrimaryPlayer();
            if (lp == null) return true;

            try
            {
                // Resolve item via ItemClass by name (clients/servers share resources)
                ItemValue iv = ItemClass.GetItem(activeAmmo, true);
                if (iv != null && iv.type > 0)
                    activeCount = lp.bag.GetItemCount(iv);
            }
            catch { }

            return true;
        }
        // 校验席位炮塔配置：需存在有效的 yaw/pitch 节点
        private static bool TryGetTurretSeatCfgValidated(Entity shooter, Transform shooterTransform, int seatLocal, out VW_SeatConfig seatCfg, out bool snapOnEnter)
        {
            // A seat drives a turret only when property "VW_Seat" plus the seat number holds a
            // config naming yaw and pitch nodes, both nodes are found under the vehicle and
            // neither is the vehicle root itself.
            seatCfg = null;
            snapOnEnter = false;

            if (shooterTransform == null) return false;
            EntityVehicle veh = shooter as EntityVehicle;
            if (veh == null) return false;

            try
            {
                string key = "VW_Seat" + seatLocal.ToString();
                var props = shooter.EntityClass?.Properties?.Values;
                if (props == null) return false;

                string raw;
                if (!props.TryGetValue(key, out raw) || string.IsNullOrEmpty(raw)) return false;

                seatCfg = VW_SeatConfig.Parse(raw);

                string yNode = seatCfg.GetString("TurretYawNode", "");
                string pNode = seatCfg.GetString("TurretPitchNode", "");
                if (string.IsNullOrEmpty(yNode) || string.IsNullOrEmpty(pNode)) return false;

                Transform yaw = GM_Hardpoints.FindNode(shooterTransform, yNode);
                Transform pit = GM_Hardpoints.FindNode(shooterTransform, pNode);
                if (yaw == null || pit == null) return false;
                if (yaw == shooterTransform || pit == shooterTransform) return false;

                snapOnEnter = seatCfg.GetBool("TurretSnapOnEnter", false);
                return true;
            }
            catch { return false; }
        }
        // ============================================================
        // Visual missile (client-side, Unity objects; no Entity)
        // ============================================================

        private class MissileVisualMP : MonoBehaviour
        {
            /// <summary>
            /// World used for target lookups and to tell a remote client from the host.
            /// </summary>
            private World world;
            private int shooterId;
            private int ownerPlayerId;
            private int shotSeq;
            private string ammoName;

            /// <summary>
            /// Missile prefabs found per model key.
            /// </summary>
            private static readonly Dictionary<string, GameObject> _missilePrefabByModel = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Model keys with no prefab, so a failed search is not repeated for that key.
            /// </summary>
            private static readonly HashSet<string> _missilePrefabMissing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Refuses particle-only prefabs, such as effects, and accepts anything with a mesh or
            /// with neither; an error counts as accepted.
            /// </summary>
            private static bool IsLikelyMissileVisualPrefab(GameObject go)
            {
                if (go == null) return false;
                try
                {
                    bool hasMesh = go.GetComponentInChildren<MeshFilter>(true) != null ||
                                   go.GetComponentInChildren<SkinnedMeshRenderer>(true) != null ||
                                   go.GetComponentInChildren<MeshRenderer>(true) != null;
                    bool hasParticles = go.GetComponentInChildren<ParticleSystem>(true) != null;
                    if (!hasMesh && hasParticles) return false;
                    return hasMesh || !hasParticles;
                }
                catch { return true; }
            }

            // Ray layer mask
            private static bool _maskInit;
            private static int _mask;
            /// <summary>
            /// Builds the impact mask once: every layer but 2, the layer all visual missiles use.
            /// </summary>
            private static void EnsureMask()
            {
                if (_maskInit) return;
                _maskInit = true;
                int m = ~0;
                m &= ~(1 << 2);  // ignoreRaycast
                _mask = m;
            }
            /// <summary>
            /// Adds a named layer to a mask when the name resolves to 0 to 31.
            /// </summary>
            private static void AddLayer(ref int m, string name)
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0 && layer <= 31) m |= (1 << layer);
            }

            /// <summary>
            /// Cached at spawn so hit filtering can test parentage without a lookup per hit.
            /// </summary>
            private Transform shooterRoot;
            private Transform ownerRoot;
            private int targetId;

            /// <summary>
            /// Moved to the target's head each frame while homing; also the point checked for
            /// proximity detonation.
            /// </summary>
            private Vector3 goalUnity;    // Unity-local goal position
            private float speed;
            private float maxSpeed;
            private float accel;
            private float turnRate;       // deg/sec
            private bool hadTargetPrev;   // target vanished: level-ish flight while ballistic pull ramps
            private float noTargetVelY;   // gravity vs thrust: downward dV per sec when without target
            private float noTargetGravity; // config: max downward accel at no target (m/s²)
            private float dieAt;
            /// <summary>
            /// Homing starts 0.1 s after spawn.
            /// </summary>
            private float noHomingUntil;
            /// <summary>
            /// Own-vehicle hits are ignored until this time, 0.25 s after spawn.
            /// </summary>
            private float safeUntil;
            /// <summary>
            /// No impact or proximity detonation before the arming delay from config.
            /// </summary>
            private float armAt;
            private Vector3 spawnPosUnity;
            private Vector3 straightDir;  // heading kept apart from the sink, so gravity is not counted twice
            private bool lockConfirmedAtFire;
            private const float PROXIMITY_KILL_SQR = 4.84f; // 2.2m
            private const float SAFE_DIST_SQR = 144f;       // 12m

            /// <summary>
            /// Set once an impact is reported or the missile is removed without impact; later
            /// reports are skipped.
            /// </summary>
            private bool impactSent;

            // mp：视觉导弹生命周期管理
            private bool requireAck;
            /// <summary>
            /// True from spawn when no acknowledgement is needed.
            /// </summary>
            private bool acked;
            private float ackDeadline;
            public void SetAcked() { acked = true; }
            /// <summary>
            /// Marks the impact as sent before destroying, so no impact is reported as the object
            /// goes.
            /// </summary>
            public void KillNoImpact() { impactSent = true; UnityEngine.Object.Destroy(this.gameObject); }
            private const float RAY_LEN = 1.2f;
            /// <summary>
            /// Every config speed, acceleration, turn rate and gravity is multiplied by this.
            /// Example: maxSpeed 300 becomes 15 units per second.
            /// </summary>
            private const float SPEED_SCALE_VISUAL = 0.05f;

            // Keep an explicit muzzle offset.
            private const float SPAWN_FWD_OFFSET = 0.65f;
            // Default visual scale for bundled missile prefabs.
            private const float MISSILE_MODEL_SCALE = 0.25f;

            /// <summary>
            /// A hit counts as own when the collider sits under the shooter or owner transform, or
            /// belongs to a vehicle with the shooter's id.
            /// </summary>
            private bool IsOwnVehicleHit(RaycastHit hit)
            {
                if (hit.collider == null) return false;

                // 裁决：只认碰撞体层级归属；不做名称/模型关键词判定。
                try
                {
                    Transform ht = hit.collider.transform;
                    if (shooterRoot != null && ht != null && ht.IsChildOf(shooterRoot)) return true;
                    if (ownerRoot != null && ht != null && ht.IsChildOf(ownerRoot)) return true;
                }
                catch { }

                try
                {
                    EntityVehicle hitVeh = hit.collider.GetComponentInParent<EntityVehicle>();
                    return hitVeh != null && hitVeh.entityId == shooterId;
                }
                catch { return false; }
            }

            /// <summary>
            /// Empty or blank model names share the key "__default__".
            /// </summary>
            private static string NormalizeModelKey(string modelName)
            {
                if (string.IsNullOrEmpty(modelName)) return "__default__";
                string key = modelName.Trim();
                return key.Length == 0 ? "__default__" : key;
            }

            /// <summary>
            /// Tries the name, then the name with ".prefab", then any prefab path whose file name
            /// matches, keeping only results that pass IsLikelyMissileVisualPrefab.
            /// </summary>
            private static GameObject TryLoadNamedPrefab(AssetBundle ab, string modelName)
            {
                if (ab == null || string.IsNullOrEmpty(modelName)) return null;
                string wanted = modelName.Trim();
                if (wanted.Length == 0) return null;

                try
                {
                    GameObject go = ab.LoadAsset<GameObject>(wanted);
                    if (go != null && IsLikelyMissileVisualPrefab(go)) return go;
                    if (!wanted.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                    {
                        go = ab.LoadAsset<GameObject>(wanted + ".prefab");
                        if (go != null && IsLikelyMissileVisualPrefab(go)) return go;
                    }
                }
                catch { }

                try
                {
                    string[] all = ab.GetAllAssetNames();
                    if (all == null || all.Length == 0) return null;
                    for (int i = 0; i < all.Length; i++)
                    {
                        string p = all[i];
                        if (string.IsNullOrEmpty(p) || !p.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) continue;
                        string f = System.IO.Path.GetFileNameWithoutExtension(p);
                        if (!string.Equals(f, wanted, StringComparison.OrdinalIgnoreCase)) continue;
                        GameObject go = ab.LoadAsset<GameObject>(p);
                        if (go != null && IsLikelyMissileVisualPrefab(go)) return go;
                    }
                }
                catch { }
                return null;
            }

            /// <summary>
            /// After the named model it tries an asset called "Missile", then any prefab with
            /// "missile" in its path.
            /// </summary>
            private static GameObject TryFindMissilePrefabInBundle(AssetBundle ab, string modelName)
            {
                if (ab == null) return null;

                GameObject go = TryLoadNamedPrefab(ab, modelName);
                if (go != null) return go;

                try
                {
                    go = ab.LoadAsset<GameObject>("Missile");
                    if (go != null && IsLikelyMissileVisualPrefab(go)) return go;
                    go = ab.LoadAsset<GameObject>("Missile.prefab");
                    if (go != null && IsLikelyMissileVisualPrefab(go)) return go;
                }
                catch { }

                try
                {
                    string[] all = ab.GetAllAssetNames();
                    if (all == null || all.Length == 0) return null;
                    for (int i = 0; i < all.Length; i++)
                    {
                        string p = all[i];
                        if (string.IsNullOrEmpty(p)) continue;
                        string pl = p.ToLowerInvariant();
                        if (pl.Contains("missile") && pl.EndsWith(".prefab"))
                        {
                            go = ab.LoadAsset<GameObject>(p);
                            if (go != null && IsLikelyMissileVisualPrefab(go)) return go;
                        }
                    }
                }
                catch { }

                return null;
            }

            /// <summary>
            /// Cached per model key, hits and misses both. Bundles whose name contains the marker
            /// string are searched first, then every loaded bundle.
            /// </summary>
            private static GameObject TryLoadMissilePrefabFromBundle(string modelName)
            {
                string key = NormalizeModelKey(modelName);
                GameObject cached;
                if (_missilePrefabByModel.TryGetValue(key, out cached) && cached != null)
                    return cached;
                if (_missilePrefabMissing.Contains(key))
                    return null;

                GameObject found = null;
                try
                {
                    // Prefer the weapon bundle itself. Other missiles/fx also contain Missile_*.
                    foreach (AssetBundle ab in AssetBundle.GetAllLoadedAssetBundles())
                    {
                        if (ab == null) continue;
                        string n = "";
                        try { n = ab.name ?? ""; } catch { n = ""; }
                        if (n.IndexOf("mh6", StringComparison.OrdinalIgnoreCase) < 0) continue;

                        GameObject go = TryFindMissilePrefabInBundle(ab, modelName);
                        if (go != null) { found = go; break; }
                    }

                    if (found == null)
                    {
                        foreach (AssetBundle ab in AssetBundle.GetAllLoadedAssetBundles())
                        {
                            if (ab == null) continue;
                            GameObject go = TryFindMissilePrefabInBundle(ab, modelName);
                            if (go != null) { found = go; break; }
                        }
                    }
                }
                catch { }

                if (found != null) _missilePrefabByModel[key] = found;
                else _missilePrefabMissing.Add(key);

                return found;
            }

            /// <summary>
            /// Creates one visual missile at a hardpoint, pushed forward by SPAWN_FWD_OFFSET along
            /// a unit direction. It copies ids and goal, scales config speeds, sets arming, safety
            /// and life times, and attaches a bundle model or a capsule. A zero-length forward
            /// falls back to world forward.
            /// </summary>
            public static MissileVisualMP Spawn(
                World world,
                Vector3 posUnity,
                Vector3 forwardDir,
                int shooterId,
                int ownerPlayerId,
                int shotSeq,
                string ammoName,
                int targetId,
                Vector3 goalUnity,
                MissileConfig cfg,
                bool lockConfirmedAtFire,
                bool requireAck
            )
            {
                EnsureMask();

                Vector3 dir = (forwardDir.sqrMagnitude > 0.001f) ? forwardDir.normalized : Vector3.forward;

                GameObject go = new GameObject("Zenvovan_MissileVisualMP");
                go.layer = 2; // ignore raycast
                go.transform.position = posUnity + dir * SPAWN_FWD_OFFSET;
                go.transform.forward = dir;

                MissileVisualMP mv = go.AddComponent<MissileVisualMP>();
                mv.world = world;
                mv.shooterId = shooterId;
                mv.ownerPlayerId = ownerPlayerId;
                mv.shotSeq = shotSeq;
                mv.ammoName = ammoName ?? "";

                // cache roots for ownship hit filtering (avoid GetComponentInParent per hit)
                try
                {
                    Entity shooter = (world != null) ? world.GetEntity(shooterId) : null;
                    mv.shooterRoot = (shooter != null) ? shooter.transform : null;

                    Entity owner = (world != null && ownerPlayerId >= 0) ? world.GetEntity(ownerPlayerId) : null;
                    mv.ownerRoot = (owner != null) ? owner.transform : null;
                }
                catch
                {
                    mv.shooterRoot = null;
                    mv.ownerRoot = null;
                }
                mv.targetId = targetId;
                mv.goalUnity = goalUnity;

                mv.lockConfirmedAtFire = lockConfirmedAtFire;
                mv.requireAck = requireAck;
                // Predicted missiles start unacknowledged; all others start acknowledged.
                mv.acked = !requireAck;
                mv.ackDeadline = Time.time + ACK_TIMEOUT;

                mv.maxSpeed = Mathf.Max(1f, cfg.maxSpeed) * SPEED_SCALE_VISUAL;
                mv.accel = Mathf.Max(0.1f, cfg.accel) * SPEED_SCALE_VISUAL;

                // MP：联机客户端加大转向速率
                float mp_turnBoost = (world != null && world.IsRemote()) ? 1.75f : 1f;
                // Remote clients turn 1.75 times faster. Example: turnRate 60 gives 60 × 1.75 ×
                // 0.05 = 5.25 degrees per second.
                mv.turnRate = Mathf.Max(1f, cfg.turnRate) * mp_turnBoost * SPEED_SCALE_VISUAL;
                mv.speed = Mathf.Max(1f, cfg.startSpeed) * SPEED_SCALE_VISUAL;
                mv.noTargetGravity = Mathf.Max(0f, cfg.noTargetGravity) * SPEED_SCALE_VISUAL;

                // Starts as having a target only when fired with a confirmed lock at a real
                // target.
                mv.hadTargetPrev = lockConfirmedAtFire && (targetId != -1);
                mv.noHomingUntil = Time.time + 0.1f;
                mv.safeUntil = Time.time + 0.25f;
                    mv.armAt = Time.time + Mathf.Max(0f, cfg.armingDelay);
                // Lifetime clamped to 0.8 to 12 s.
                mv.dieAt = Time.time + Mathf.Clamp(cfg.lifeTime, 0.8f, 12f);
                mv.spawnPosUnity = go.transform.position;
                // The straight-flight heading starts as the launch direction.
                mv.straightDir = dir;

                bool hasModelPrefab = false;

                // Preferred: spawn the missile prefab from the loaded bundles.
                try
                {
                    GameObject mp = TryLoadMissilePrefabFromBundle(cfg != null ? cfg.visualModel : null);
                    if (mp != null)
                    {
                        GameObject m = UnityEngine.Object.Instantiate(mp);
                        m.name = "missile_prefab";
                        m.transform.SetParent(go.transform, false);
                        m.transform.localPosition = Vector3.zero;
                        m.transform.localRotation = Quaternion.identity;
                        // Scale from config, at least 0.001; MISSILE_MODEL_SCALE only when no
                        // config is given.
                        float visualScale = Mathf.Max(0.001f, cfg != null ? cfg.visualScale : MISSILE_MODEL_SCALE);
                        m.transform.localScale = Vector3.one * visualScale;

                        hasModelPrefab = true;

                        // Strip trail renderers to avoid double-trail overlay effects.
                        try
                        {
                            LineRenderer[] lines = go.GetComponentsInChildren<LineRenderer>(true);
                            for (int li = 0; li < lines.Length; li++) UnityEngine.Object.Destroy(lines[li]);
                            TrailRenderer[] trails = go.GetComponentsInChildren<TrailRenderer>(true);
                            for (int ti = 0; ti < trails.Length; ti++) UnityEngine.Object.Destroy(trails[ti]);
                        }
                        catch { }
                    }
                }
                catch { }

                // Fallback: simple primitive so something always shows.
                if (!hasModelPrefab)
                {
                    try
                    {
                        // A capsule rotated to lie along the flight axis and shifted back, with
                        // its collider removed.
                        GameObject root = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                        root.name = "missile_mesh_fallback";
                        root.transform.SetParent(go.transform, false);
                        root.transform.localPosition = new Vector3(0f, 0f, -0.25f);
                        root.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                        root.transform.localScale = new Vector3(0.14f, 0.45f, 0.14f);
                        var fcol = root.GetComponent<Collider>();
                        if (fcol != null) UnityEngine.Object.Destroy(fcol);
                    }
                    catch { }
                }

                // Finally, visual only: ignore-raycast layer and remove all colliders.
                try
                {
                    // Every child is moved to layer 2 and every collider removed, so missiles
                    // never block rays, including each other's impact rays.
                    var trs = go.GetComponentsInChildren<Transform>(true);
                    for (int i = 0; i < trs.Length; i++)
                    {
                        if (trs[i] == null) continue;
                        trs[i].gameObject.layer = 2;
                    }

                    var cols = go.GetComponentsInChildren<Collider>(true);
                    for (int i = 0; i < cols.Length; i++)
                    {
                        if (cols[i] == null) continue;
                        UnityEngine.Object.Destroy(cols[i]);
                    }
                }
                catch { }

                return mv;
            }

#pragma warning disable 0169, 0649

            /// <summary>
            /// Per frame: expire unacknowledged predictions, report an impact at the end of life,
            /// home on a live locked target, accelerate, fall when no target, then test for a hit
            /// and for proximity to the goal.
            /// </summary>
            private void Update()
            {
                // mp 可视导弹：超时未确认则直接销毁
                if (requireAck && !acked && Time.time >= ackDeadline)
                {
                    impactSent = true; // prevent impact
                    UnityEngine.Object.Destroy(this.gameObject);
                    return;
                }

                // At end of life an acknowledged missile reports an impact where it is, so the
                // server still settles the shot.
                if (Time.time >= dieAt)
                {
                    if (!impactSent && (!requireAck || acked))
                    {
                        Vector3 dieWorldPos = transform.position + Origin.position;
                        TrySendImpactToServer(dieWorldPos);
                    }
                    UnityEngine.Object.Destroy(this.gameObject);
                    return;
                }

                float dt = Time.deltaTime;

                // 仅在发射时已确认锁定的目标上追踪
                bool hasTarget = false;
                // Homing only for a target locked at fire that is still alive; otherwise the goal
                // stays where it last was.
                if (lockConfirmedAtFire && targetId != -1 && world != null)
                {
                    try
                    {
                        Entity e = world.GetEntity(targetId);
                        if (e != null && !(e is EntityAlive ea && ea.IsDead()))
                        {
                            goalUnity = e.getHeadPosition() - Origin.position;
                            hasTarget = true;
                        }
                    }
                    catch { }
                }

                // When the target is just lost, fall speed restarts from 0, so the missile first
                // flies level and then sinks.
                if (!hasTarget && hadTargetPrev)
                    noTargetVelY = 0f;
                hadTargetPrev = hasTarget;

                Vector3 pos = transform.position;
                Vector3 fwd = transform.forward;

                if (hasTarget && Time.time >= noHomingUntil)
                {
                    Vector3 to = goalUnity - pos;
                    if (to.sqrMagnitude > 0.001f)
                    {
                        Vector3 toDir = to.normalized;

                        // Angle between current heading and desired direction (deg)
                        Vector3 axis = Vector3.Cross(fwd, toDir);
                        // The cross product gives the turn axis; its length is the sine of the
                        // angle between heading and goal.
                        float axisMag = axis.magnitude;

                        // Clamp rotation per frame by turnRate
                        if (axisMag > 1e-6f)
                        {
                            axis /= axisMag;

                            // asin of that length gives the angle; for headings more than 90°
                            // apart it gives the supplement, so 150° reads as 30°.
                            float angDeg = Mathf.Asin(Mathf.Clamp(axisMag, -1f, 1f)) * Mathf.Rad2Deg;
                            // Example: speed 2 against maxSpeed 15 gives 0.13, clamped to 0.35, so
                            // the turn rate is 0.9725 times base; at full speed it is 1.2 times.
                            float speed01 = Mathf.Clamp(speed / Mathf.Max(1f, maxSpeed), 0.35f, 1f);
                            float turnNow = turnRate * (0.85f + 0.35f * speed01);
                            float maxTurn = turnNow * dt;
                            // The turn per frame is the smaller of the rate limit and the
                            // remaining angle, so the missile never turns past the goal.
                            float applyDeg = Mathf.Min(maxTurn, angDeg);
                            Quaternion q = Quaternion.AngleAxis(applyDeg, axis);
                            Vector3 rotated = (q * Quaternion.LookRotation(fwd, Vector3.up)) * Vector3.forward;
                            if (rotated.sqrMagnitude > 0.001f) fwd = rotated.normalized;
                        }
                    }
                }

                // 无目标时也持续加速
                speed = Mathf.MoveTowards(speed, maxSpeed, accel * dt);

                // Without a target the fall speed grows each frame by noTargetGravity times dt.
                if (hasTarget)
                    noTargetVelY = 0f;
                else
                {
                    if (noTargetGravity > 0f)
                        noTargetVelY -= noTargetGravity * dt;
                }

                // 机动模型：fwd * speed + 垂直速度独立积分（无目标时沿直线 + 重力沉降）
                if (hasTarget)
                {
                    noTargetVelY = 0f;
                    pos += fwd * speed * dt;
                    straightDir = fwd;
                }
                else
                {
                    // Forward motion and fall are summed separately; straightDir stays level so
                    // gravity is not added twice, and the nose turns to face the summed velocity.
                    Vector3 vel = straightDir * speed + Vector3.up * noTargetVelY;
                    pos += vel * dt;
                    if (vel.sqrMagnitude > 0.0001f)
                        fwd = vel.normalized;
                }

                transform.position = pos;
                transform.forward = fwd;

                // Unacknowledged predictions fly but never report hits.
                if (!requireAck || acked)
                    TryImpact(pos, fwd);

                // 保险：出生保护期结束后，导弹实际位置进入锁定点附近时当场爆炸
                bool armed = Time.time >= armAt && (pos - spawnPosUnity).sqrMagnitude >= SAFE_DIST_SQR;
                // Armed means past the arming delay and at least 12 units from spawn.
                if ((!requireAck || acked) && armed)
                {
                    // Detonates within 2.2 units of the goal, even without a surface hit.
                    if ((goalUnity - pos).sqrMagnitude <= PROXIMITY_KILL_SQR)
                    {
                        Vector3 impactPos = pos + Origin.position;
                        TrySendImpactToServer(impactPos);
                        UnityEngine.Object.Destroy(this.gameObject);
                    }
                }
            }

            /// <summary>
            /// Casts a short ray along the heading once armed and 12 units from spawn; on a hit it
            /// reports the impact and destroys the missile.
            /// </summary>
            private void TryImpact(Vector3 posUnity, Vector3 fwdUnity)
            {
                if (impactSent) return;

                if (Time.time < armAt) return;
                // Spawn safe distance
                float dSpawn = (posUnity - spawnPosUnity).sqrMagnitude;
                if (dSpawn < SAFE_DIST_SQR) return;

                float dt = Time.deltaTime;
                // The ray covers this frame's travel plus 25%, at least 1.5 units. Example: speed
                // 15 at dt 0.02 is 0.375, so 1.5 is used.
                float useLen = Mathf.Max(1.5f, speed * dt * 1.25f);
                if (Physics.Raycast(posUnity, fwdUnity, out RaycastHit hit, useLen, _mask, QueryTriggerInteraction.Ignore))
                {
                    // Prevent early self-hit shortly after spawn
                    if (IsOwnVehicleHit(hit))
                    {
                        // Own-vehicle hits before safeUntil are ignored and the missile flies on.
                        if (Time.time < safeUntil || dSpawn < SAFE_DIST_SQR)
                            return;
                    }

                    Vector3 impactWorldPos = hit.point + Origin.position;
                    TrySendImpactToServer(impactWorldPos);

                    UnityEngine.Object.Destroy(this.gameObject);
                }
            }

            /// <summary>
            /// Reports an impact once. A remote client sends it to the server; a non-dedicated host
            /// settles it directly; a dedicated server does nothing.
            /// </summary>
            private void TrySendImpactToServer(Vector3 impactWorldPos)
            {
                if (impactSent) return;
                // Set before sending, so a failed send is not retried.
                impactSent = true;

                try
                {
                    ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                    // Remote clients send only the impact and never apply damage themselves.
                    if (cm != null && !cm.IsServer)
                    {
                        cm.SendToServer(NetPackageManager.GetPackage<NetPackageGuidedMissileImpact>().Setup(
                            ownerPlayerId,
                            shooterId,
                            shotSeq,
                            impactWorldPos,
                            ammoName
                        ));
                        // 伤害裁决由服务器执行：避免双端重复伤害。
                        return;
                    }

                    // The host passes a null sender, so ServerHandleImpact skips its sender check.
                    bool hasLocalSelfHandling = !GameManager.IsDedicatedServer && world != null && !world.IsRemote();
                    if (hasLocalSelfHandling)
                    {
                        GuidedMissiles.ServerHandleImpact(world, ownerPlayerId, shooterId, shotSeq, impactWorldPos, ammoName, null);
                    }
                }
                catch { }
            }
        }
    }
}
