/*
 * Adds a tow-hitch row to the vehicle keybind overlay and a look-to-loot action for vehicles. The
 * overlay postfix draws one extra row after the YawRight row when the local player's vehicle has
 * TowHitch set, calling the overlay's own row method through cached reflection.
 * VehicleLootArm.Tick acts only on a client whose local player is attached to the given vehicle.
 * It re-reads that vehicle's loot settings at most once a second and raycasts from the screen
 * center for a lootable tile entity in range. It then shows a key hint, and on a press opens the
 * loot window after in-use and lock checks. ClearAll drops the cached settings and the shared
 * cooldown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ElreTix
{
    [HarmonyPatch(typeof(VehicleKeybindOverlay), "DrawActionRow")]
    public class Patch_TowSystem_KeybindOverlayRow
    {
        private const string ACT = "TowHitchKey";
        private const string LAST = "YawRight";  // ultima key listada en Keybinds from base
        private static MethodInfo _mi;
        private static bool _ref;

        static void Postfix(VehicleKeybindOverlay __instance, string action, float uiScale, float innerWidth)
        {
            // Runs only after the YawRight row, so the tow row is drawn once, right after it.
            if (action != LAST) return;
            try
            {
                EntityPlayerLocal lp = GameManager.Instance?.World?.GetPrimaryPlayer();
                EntityVehicle veh = lp?.AttachedToEntity as EntityVehicle;
                if (veh == null) return;
                string towHitch = veh.vehicle?.Properties?.GetString("TowHitch") ?? "";
                // Same rule as the input patch: the row appears only when TowHitch is true after
                // trimming, in any case.
                if (!string.Equals(towHitch.Trim(), "true", StringComparison.OrdinalIgnoreCase)) return;

                if (!_ref)
                {
                    // The lookup happens once. If the method is not found, the row is never drawn.
                    // The row receives the label, the action name, the vehicle's XML key or H, no
                    // secondary key, and the caller's scale and width.
                    _ref = true;
                    _mi = typeof(VehicleKeybindOverlay).GetMethod("DrawActionRow",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
                if (_mi == null) return;

                // Calls DrawActionRow again from its own Postfix; the action is not LAST, so the
                // recursion stops after one level.
                _mi.Invoke(__instance, new object[] {
                    Localization.T("VK_ROW_TOW_HITCH"), ACT, Patch_TowSystem_PlayerInput.GetKey(veh), KeyCode.None, uiScale, innerWidth
                });
            }
            catch { }
        }
    }

    // tickea los entitys q arman el loot
    public static class VehicleLootArm
    {
        /// <summary>
        /// XML_REFRESH is the number of seconds between property re-reads per vehicle.
        /// INTERACT_COOLDOWN is the minimum gap between loot openings.
        /// </summary>
        const float XML_REFRESH = 1.0f;
        /// <summary>
        /// Shared by all vehicles, so an opening from one vehicle also delays the next one from any
        /// other.
        /// </summary>
        static float nextInteractTime;            // prevent anti spam
        static readonly float INTERACT_COOLDOWN = 0.35f;

        // per-veh cfg
        class Config
        {
            public float nextXmlRefresh;
            public bool enabled;
            public float range;
            public KeyCode key;
            public KeyCode padKey;
        }

        /// <summary>
        /// Settings keyed by entityId. Entries are created on a vehicle's first handled tick and
        /// removed only by ClearAll.
        /// </summary>
        static readonly Dictionary<int, Config> configs = new Dictionary<int, Config>(64);

        public static void ClearAll()
        {
            configs.Clear();
            nextInteractTime = 0f;
        }

        // tick por frame
        public static void Tick(EntityVehicle vehicle)
        {
            if (vehicle == null) return;
            if (GameManager.IsDedicatedServer) return; // cliente only - UI

            // Only the vehicle the local player is attached to is handled; every other vehicle
            // returns here each frame.
            EntityPlayerLocal lp = GetLocalPlayerInVehicle(vehicle);
            if (lp == null) return;

            // get cfg (lazy + XML refresh)
            Config cfg = GetConfig(vehicle);
            float now = Time.time;
            // nextXmlRefresh starts at 0, so the first tick reads the properties. After that,
            // reads happen at most once per XML_REFRESH.
            if (now >= cfg.nextXmlRefresh)
            {
                cfg.nextXmlRefresh = now + XML_REFRESH;
                RefreshConfig(vehicle, cfg);
            }

            if (!cfg.enabled) return;

            // key efectiva: la de VehicleKeybinds o la del XML por defecto
            string xmlName = vehicle.EntityClass?.entityClassName ?? "veh";
            // Bindings are looked up by entity class name, falling back to the XML keys. The pad
            // binding has its own action name.
            KeyCode keyEff = VehicleKeybinds.GetKey(xmlName, -1, "LootArm", cfg.key);
            KeyCode padEff = VehicleKeybinds.GetKey(xmlName, -1, "LootArm_Pad", cfg.padKey);

            Vector3i hitPos;
            ITileEntityLootable hitTe;
            bool found = TryFindLootTarget(lp, cfg.range, out hitPos, out hitTe);

            if (found)
            {
                // hint de la key visible en HUD
                string hk = keyEff.ToString();
                if (hk.Length == 1) hk = hk.ToUpper();
                GameManager.ShowTooltip(lp, "[" + hk + "] Loot", false, false, 0f);

                bool fire = false;
                // GetKeyDown, no GetKey: no repite mientras se mantiene
                if (keyEff != KeyCode.None && Input.GetKeyDown(keyEff)) fire = true;
                if (padEff != KeyCode.None && Input.GetKeyDown(padEff)) fire = true;

                // Either input can fire, and KeyCode.None turns that input off. For example, a
                // press at t=10.0 sets the next allowed opening to 10.35, and presses before then
                // do nothing.
                if (fire && now >= nextInteractTime)
                {
                    nextInteractTime = now + INTERACT_COOLDOWN;
                    OpenLootContainer(lp, hitPos, hitTe);
                }
            }
        }

        // raycast frontal del cam -> mira al block bajo el cursor
        static bool TryFindLootTarget(EntityPlayerLocal lp, float range,
                                      out Vector3i blockPos, out ITileEntityLootable te)
        {
            blockPos = Vector3i.zero;
            te = null;

            try
            {
                Camera cam = Camera.main;
                if (cam == null) return false;

                // The ray goes from the main camera through the screen center, so the target is
                // whatever the crosshair points at. Trigger colliders are ignored.
                Ray ray = cam.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
                int mask = -1; // all
                RaycastHit rh;
                if (!Physics.Raycast(ray, out rh, range, mask, QueryTriggerInteraction.Ignore))
                    return false;

                // retrocede 0.1 en la normal del punto de contacto para quedar dentro del block
                Vector3 interior = rh.point + Origin.position - rh.normal * 0.1f;
                blockPos = World.worldToBlockPos(interior);

                Vector3 lpPos = lp.GetPosition();
                Vector3 blockCenter = new Vector3(blockPos.x + 0.5f, blockPos.y + 0.5f, blockPos.z + 0.5f);
                float dist = Vector3.Distance(lpPos, blockCenter);
                // The ray range is measured from the camera, while this check measures from the
                // player to the block center. With range 8, a block whose center is 8.3 from the
                // player is rejected even if the ray hit at 7.5.
                if (dist > range) return false;

                // se confirma que existe TE lootable en esa pos
                World w = GameManager.Instance?.World;
                if (w == null) return false;
                TileEntity tile = w.GetTileEntity(blockPos);
                if (tile == null) return false;

                // Only tile entities implementing ITileEntityLootable count. Other tile entities
                // are ignored.
                te = tile as ITileEntityLootable;
                if (te == null) return false;

                return true;
            }
            catch { return false; }
        }

        // abre el UI de loot - replica del flow de Chest.OnBlockActivated
        static void OpenLootContainer(EntityPlayerLocal lp, Vector3i blockPos, ITileEntityLootable te)
        {
            try
            {
                World world = GameManager.Instance?.World;
                if (world == null) return;

                // chk ocupacion
                if (te.IsUserAccessing())
                {
                    GameManager.ShowTooltip(lp, "Container is in use", false, false, 0f);
                    return;
                }

                // chk lock
                TileEntityComposite comp = te as TileEntityComposite;
                // The lock check applies only to composite tile entities with a lockable feature.
                // A locked container opens only if the local user is allowed.
                TEFeatureLockable lockable = comp?.GetFeature<TEFeatureLockable>();
                if (lockable != null && lockable.IsLocked()
                    && !lockable.IsUserAllowed(Platform.PlatformManager.InternalLocalUserIdentifier))
                {
                    GameManager.ShowTooltip(lp, "Container is locked", false, false, 0f);
                    return;
                }

                lp.AimingGun = false;

                LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(lp);
                if (ui == null) return;

                // The container is marked as in use and set as the xui loot container before the
                // loot window is filled and opened.
                te.SetUserAccessing(true);
                ui.xui.LootContainer = te;
                XUiC_LootWindow lootWindow = ui.xui.GetWindowByType<XUiC_LootWindow>();
                if (lootWindow == null) return;

                // A null loot list name is passed as an empty string.
                lootWindow.SetTileEntityChest(te.lootListName ?? string.Empty, te, true);
                ui.windowManager.Open(lootWindow.WindowGroup, false);
            }
            catch (Exception e)
            {
                // Errors are logged rather than thrown, so the per-frame tick carries on.
                Log.Warning("[VehicleLootArm] OpenLootContainer error: " + e.Message);
            }
        }

        static EntityPlayerLocal GetLocalPlayerInVehicle(EntityVehicle vehicle)
        {
            try
            {
                World w = GameManager.Instance?.World;
                if (w == null) return null;
                EntityPlayerLocal lp = w.GetPrimaryPlayer();
                if (lp == null) return null;
                // Returns null if the player is not attached, or is attached to a different
                // entity.
                if (lp.AttachedToEntity == null) return null;
                if (lp.AttachedToEntity.entityId != vehicle.entityId) return null;
                return lp;
            }
            catch { return null; }
        }

        // === XML ===

        static Config GetConfig(EntityVehicle v)
        {
            Config cfg;
            if (!configs.TryGetValue(v.entityId, out cfg))
            {
                // These defaults match RefreshConfig's fallbacks. enabled stays false until the
                // properties are read.
                cfg = new Config
                {
                    nextXmlRefresh = 0f,
                    enabled = false,
                    range = 8f,
                    key = KeyCode.F,
                    padKey = KeyCode.JoystickButton0,
                };
                configs[v.entityId] = cfg;
            }
            return cfg;
        }

        static void RefreshConfig(EntityVehicle v, Config cfg)
        {
            cfg.enabled = GetBoolProp(v, "lootArm_enabled", false);
            // Range is clamped to 1..50, so 100 becomes 50 and 0.5 becomes 1. A missing or
            // unparsable value gives 8.
            cfg.range = Mathf.Clamp(GetFloatProp(v, "lootArm_range", 8f), 1f, 50f);

            // default: F en teclado y boton 0 en gamepad
            string keyStr = GetStringProp(v, "lootArm_key", "F");
            cfg.key = ParseKey(keyStr, KeyCode.F);
            string padStr = GetStringProp(v, "lootArm_padKey", "JoystickButton0");
            cfg.padKey = ParseKey(padStr, KeyCode.JoystickButton0);
        }

        static KeyCode ParseKey(string s, KeyCode fallback)
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            s = s.Trim();
            if (s.Length == 1) s = s.ToUpperInvariant();
            KeyCode kc;
            // Parsing ignores case. A numeric string parses as the KeyCode with that value, and an
            // unknown name returns the fallback.
            return Enum.TryParse<KeyCode>(s, true, out kc) ? kc : fallback;
        }

        // === helpers de lectura de props con defaults ===

        static bool GetBoolProp(EntityVehicle v, string key, bool def)
        {
            try
            {
                DynamicProperties dp = v?.vehicle?.Properties;
                if (dp == null) return def;
                string s = dp.GetString(key);
                if (string.IsNullOrEmpty(s)) return def;
                s = s.Trim();
                bool b;
                if (bool.TryParse(s, out b)) return b;
                // Besides true and false in any case, 0 and 1 are accepted. Anything else returns
                // the default.
                if (s == "0") return false;
                if (s == "1") return true;
            }
            catch { }
            return def;
        }

        static float GetFloatProp(EntityVehicle v, string key, float def)
        {
            try
            {
                DynamicProperties dp = v?.vehicle?.Properties;
                if (dp == null) return def;
                string s = dp.GetString(key);
                if (string.IsNullOrEmpty(s)) return def;
                s = s.Trim();
                float f;
                // Invariant culture means 2.5 parses, while 2,5 fails and the default is used.
                if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;
            }
            catch { }
            return def;
        }

        static string GetStringProp(EntityVehicle v, string key, string def)
        {
            try
            {
                DynamicProperties dp = v?.vehicle?.Properties;
                if (dp == null) return def;
                string s = dp.GetString(key);
                // An empty value falls back to the default; any other value is trimmed.
                return string.IsNullOrEmpty(s) ? def : s.Trim();
            }
            catch { return def; }
        }
    }
}
