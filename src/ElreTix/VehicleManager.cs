/*
 * Provides per-frame helpers for vehicle seats plus one network packet. Turret aim is throttled
 * per vehicle and seat. A remote client sends it to the server; a host broadcasts it after
 * checking that the local player really sits in that seat. The weapon laser builds, on demand, a
 * line with a pulsing dot and a camera-facing glow under each seat's muzzle, and redraws it every
 * tick from seat config values. Both helpers keep their state in static dictionaries keyed by
 * vehicle id and seat until their ClearAll is called, and the autopilot packet carries an on/off
 * flag from the server to remote clients.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using UnityEngine;

namespace ElreTix
{
    // ===============================================================
    // VEHICLE TURRET NET SYNC
    // ===============================================================
    public static class VehicleTurretNetSync
    {
        /// <summary>
        /// Combines vehicle and seat into one key, e.g. vehicle 42 seat 3 gives 42003. Keys stay
        /// distinct only while seat is between 0 and 999.
        /// </summary>
        static int Key(int vehicleId, int seat) => vehicleId * 1000 + seat;
        /// <summary>
        /// Last values sent for one vehicle seat, plus the earliest time the next send is allowed.
        /// </summary>
        class SendState
        {
            public float lastYaw;
            public float lastPitch;
            public float nextSend;
            public float lastAnySend;
            public bool hasSent;
        }
        static readonly Dictionary<int, SendState> st = new Dictionary<int, SendState>();
        public static void ClearAll() => st.Clear();
        /// <summary>
        /// Called every frame with the current aim. It sends at most sendHz times per second, and
        /// only when yaw or pitch moved more than minDeltaDeg or nothing was sent for
        /// maxSilenceSeconds, so a still turret is refreshed periodically. Example with defaults: a
        /// 0.2 degree change 0.1 s after the last send is skipped, while the same change at 0.2 s
        /// is sent.
        /// </summary>
        public static void TickSendIfNeeded(int vehicleId, int seat, float yaw, float pitch, float minDeltaDeg = 0.35f, float sendHz = 20f, float maxSilenceSeconds = 0.2f)
        {
            World world = GameManager.Instance?.World;
            if (world == null) return;
            int key = Key(vehicleId, seat);
            if (!st.TryGetValue(key, out SendState s) || s == null)
            {
                s = new SendState();
                st[key] = s;
            }
            float now = Time.time;
            // A sendHz below 1 is raised to 1, which caps the interval at one second; 20 Hz gives
            // 0.05 s.
            float minIntervalSec = 1f / Mathf.Max(1f, sendHz);
            if (now < s.nextSend) return;
            // DeltaAngle takes the shortest signed difference, so turning from 359 to 1 degrees
            // counts as 2 degrees.
            bool deltaEnough = Mathf.Abs(Mathf.DeltaAngle(s.lastYaw, yaw)) > minDeltaDeg ||
                Mathf.Abs(Mathf.DeltaAngle(s.lastPitch, pitch)) > minDeltaDeg;
            // The first call for a key always qualifies because nothing has been sent yet. The
            // silence window has a floor of 0.05 s.
            bool silenceExpired = !s.hasSent || (now - s.lastAnySend) >= Mathf.Max(0.05f, maxSilenceSeconds);
            if (!deltaEnough && !silenceExpired) return;
            // State is recorded before the send, so a send that fails or returns early still waits
            // out the interval.
            s.lastYaw = yaw;
            s.lastPitch = pitch;
            s.nextSend = now + minIntervalSec;
            s.lastAnySend = now;
            s.hasSent = true;
            try
            {
                ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                if (cm == null) return;
                // A remote client forwards the aim to the server; a host or server broadcasts it
                // itself instead.
                if (world.IsRemote())
                {
                    cm.SendToServer(NetPackageManager.GetPackage<NetPackageVehicleTurretRotSync>().Setup(vehicleId, seat, yaw, pitch), false);
                }
                else if (cm.IsServer)
                {
                    int senderId = -1;
                    int serverSeat = seat;
                    // On the host, the seat the local primary player actually occupies overrides
                    // the caller's seat, and nothing is sent if that player is not attached there.
                    // When the vehicle or the player cannot be found, the caller's seat is sent
                    // unchecked.
                    EntityPlayerLocal primaryPlayer = world.GetPrimaryPlayer();
                    EntityVehicle vehicle = world.GetEntity(vehicleId) as EntityVehicle;
                    if (primaryPlayer != null)
                        senderId = primaryPlayer.entityId;
                    if (vehicle != null && primaryPlayer != null)
                    {
                        int actualSeat = -1;
                        try
                        {
                            int maxSeats = vehicle.GetAttachMaxCount();
                            for (int i = 0; i < maxSeats; i++)
                            {
                                Entity att = vehicle.GetAttached(i);
                                if (att != null && att.entityId == primaryPlayer.entityId)
                                {
                                    actualSeat = i;
                                    break;
                                }
                            }
                        }
                        catch
                        {
                            actualSeat = -1;
                        }
                        // Uses the caller's seat when the scan finds no match or throws. That seat
                        // must still hold the player to pass the check below.
                        serverSeat = actualSeat >= 0 ? actualSeat : seat;
                        Entity currentAttached = vehicle.GetAttached(serverSeat);
                        if (currentAttached == null || currentAttached.entityId != primaryPlayer.entityId)
                            return;
                    }
                    NetPackageVehicleTurretRotSync pkg = NetPackageManager.GetPackage<NetPackageVehicleTurretRotSync>().Setup(vehicleId, serverSeat, yaw, pitch);
                    // Sent with the primary player's entity id as sender and with the vehicle id.
                    // Any exception from building or sending the package is swallowed.
                    cm.SendPackage(pkg, false, -1, senderId, vehicleId, null, 75, false);
                }
            }
            catch
            {
            }
        }
    }
    // WEAPON LASER
    // ===============================================================
    public static class WeaponLaser
    {
        /// <summary>
        /// Per-seat laser objects. A holder object parented to the muzzle carries the line, the
        /// sphere dot is its child, and the glow quad is the dot's child, so destroying the holder
        /// removes all three. Width, range and color are refreshed from seat config on every Tick.
        /// </summary>
        class LaserState
        {
            public LineRenderer lr;
            public GameObject go;
            public GameObject dot;
            public Material dotMat;
            public float dotPulseOffset;
            public float dotPulseSpeed = 10f;
            public GameObject dotGlow;
            public Material dotGlowMat;
            public Transform lastParent;
            public Color color = Color.red;
            public float width = 0.015f;
            public float maxDistance = 250f;
        }
        private static readonly Dictionary<int, LaserState> states = new Dictionary<int, LaserState>();
        static int Key(int vehicleId, int seat) => vehicleId * 1000 + seat;
        static LaserState Get(int vehicleId, int seat)
        {
            int key = Key(vehicleId, seat);
            if (!states.TryGetValue(key, out LaserState st) || st == null)
            {
                st = new LaserState();
                states[key] = st;
            }
            return st;
        }
        /// <summary>
        /// Only disables the line and dot. The objects are kept for reuse by the next Tick and are
        /// destroyed only by ClearAll.
        /// </summary>
        public static void Hide(int vehicleId, int seat)
        {
            int key = Key(vehicleId, seat);
            if (states.TryGetValue(key, out LaserState st) && st?.lr != null) st.lr.enabled = false;
            if (states.TryGetValue(key, out LaserState st2) && st2?.dot != null) st2.dot.SetActive(false);
        }
        /// <summary>
        /// Hides seats 0 to 15 of the vehicle.
        /// </summary>
        public static void HideVehicle(int vehicleId)
        {
            for (int seat = 0; seat < 16; seat++)
                Hide(vehicleId, seat);
        }
        /// <summary>
        /// Redraws one seat's laser for this frame. It does nothing on a dedicated server and hides
        /// the laser when the muzzle is missing or LaserEnabled is false. The line runs from the
        /// muzzle along the barrel or toward aimPointU and stops at the first non-trigger hit
        /// within range. Its end is then shifted sideways by LaserAimOffset plus LaserRaise.
        /// </summary>
        public static void Tick(int vehicleId, int seat, VW_SeatConfig seatCfg, Transform muzzle, Vector3 aimPointU, int physicsMask, float defaultMaxDistance)
        {
            if (GameManager.IsDedicatedServer) return;
            if (muzzle == null)
            {
                Hide(vehicleId, seat);
                return;
            }
            if (!seatCfg.GetBool("LaserEnabled", true))
            {
                Hide(vehicleId, seat);
                return;
            }
            LaserState st = Get(vehicleId, seat);
            // Width and range have floors of 0.001 and 1, so config values cannot shrink them to
            // nothing. A color string that fails to parse keeps the previous color.
            st.width = Mathf.Max(0.001f, seatCfg.GetFloat("LaserWidth", 0.015f));
            st.maxDistance = Mathf.Max(1f, seatCfg.GetFloat("LaserMaxDistance", defaultMaxDistance));
            string colorStr = seatCfg.GetString("LaserColor", "1,0,0,1");
            if (TryParseColor(colorStr, out Color c)) st.color = c;
            EnsureRenderer(st, vehicleId, seat, muzzle);
            if (st.lr == null) return;
            // Reparents the holder when the seat's muzzle transform changes, keeping its local
            // pose.
            if (st.lastParent != muzzle)
            {
                st.go.transform.SetParent(muzzle, false);
                st.lastParent = muzzle;
            }
            st.lr.startWidth = st.width;
            st.lr.endWidth = st.width;
            st.lr.endWidth = st.width * 1.5f;
            Vector3 origin = muzzle.position;
            float aimVertical = seatCfg.GetFloat("LaserAimOffset", 0f);
            float laserRaise = seatCfg.GetFloat("LaserRaise", 0.03f);
            float raiseMeters = aimVertical + laserRaise;
            bool clampToTurret = seatCfg.GetBool("LaserClampToTurret", true);
            Vector3 forward;
            // With LaserClampToTurret the beam follows the barrel. Otherwise it points at the aim
            // point, falling back to the barrel when the aim point sits on the muzzle.
            if (clampToTurret)
            {
                forward = muzzle.forward;
            }
            else
            {
                forward = aimPointU - origin;
                if (forward.sqrMagnitude < 0.000001f) forward = muzzle.forward;
            }
            forward.Normalize();
            Vector3 raiseDir = muzzle.up;
            // The offset is the part of the muzzle's up direction that is perpendicular to the
            // beam, or world up when the two are parallel, scaled to raiseMeters; with defaults
            // that is 0.03 m. It moves only the end point, not the start.
            Vector3 worldOffset = Vector3.ProjectOnPlane(raiseDir, forward);
            if (worldOffset.sqrMagnitude < 0.000001f) worldOffset = Vector3.ProjectOnPlane(Vector3.up, forward);
            worldOffset = worldOffset.normalized * raiseMeters;
            Vector3 start = origin;
            Vector3 end = origin + forward * st.maxDistance;
            if (Physics.Raycast(origin, forward, out RaycastHit hit, st.maxDistance, physicsMask, QueryTriggerInteraction.Ignore)) end = hit.point;
            end = end + worldOffset;
            // If the end lands on the start, e.g. a hit right at the muzzle with no offset, the
            // line is drawn at full range along the barrel instead.
            if ((end - start).sqrMagnitude < 0.0001f)
            {
                try { end = start + muzzle.forward * Mathf.Clamp(st.maxDistance, 1f, st.maxDistance); }
                catch { end = start + Vector3.forward * Mathf.Clamp(st.maxDistance, 1f, st.maxDistance); }
            }
            st.lr.enabled = true;
            st.lr.SetPosition(0, start);
            st.lr.SetPosition(1, end);
            st.lr.startColor = st.color;
            st.lr.endColor = st.color;
            if (st.dot != null)
            {
                st.dot.SetActive(true);
                st.dot.transform.position = end;
                Camera cam = Camera.main;
                // Dot size scales with camera distance: factor 1 at 15 m or more, down to 0.08
                // close by. E.g. 7.5 m and width 0.015 give baseScale 0.015 * 6 * 0.5 = 0.045.
                // pulse swings between 0.8 and 1 and noise adds up to 0.04 either way, so with
                // pulse 1 and no noise scaleFinal is 0.95 + 0.35 = 1.3 and the dot is about 0.059
                // wide.
                float dist = (cam != null) ? Vector3.Distance(cam.transform.position, end) : 10f;
                float distScale = Mathf.Clamp(dist / 15f, 0.08f, 1f);
                float baseScale = Mathf.Clamp(st.width * 6f * distScale, 0.004f, 0.12f);
                float pulse = 0.9f + 0.1f * Mathf.Sin(Time.time * st.dotPulseSpeed + st.dotPulseOffset);
                float noise = (Mathf.PerlinNoise(Time.time * 1.5f + st.dotPulseOffset, 0f) - 0.5f) * 0.08f;
                float scaleFinal = Mathf.Clamp(0.95f + 0.35f * pulse + noise, 0.7f, 1.35f);
                st.dot.transform.localScale = new Vector3(baseScale * scaleFinal, baseScale * scaleFinal, baseScale * scaleFinal);
                if (st.dotMat != null)
                {
                    // Brightness is clamped to at most 1, so the tint never exceeds the configured
                    // color; alpha stays as configured.
                    float lum = Mathf.Clamp01(0.95f + 0.15f * pulse + noise);
                    Color tint = new Color(Mathf.Clamp01(st.color.r * lum), Mathf.Clamp01(st.color.g * lum), Mathf.Clamp01(st.color.b * lum), st.color.a);
                    st.dotMat.color = tint;
                }
                if (st.dotGlow != null && st.dotGlowMat != null)
                {
                    if (cam != null)
                    {
                        // Turns the glow quad to face the camera.
                        st.dotGlow.transform.rotation = Quaternion.LookRotation(st.dotGlow.transform.position - cam.transform.position);
                    }
                    // Applied as local scale under the dot, so it multiplies the dot's own size.
                    // Continuing the example, 0.045 * 8 * 1.3 = 0.468. Glow alpha follows the
                    // pulse at 0.72 times scaleFinal.
                    float glowWorld = Mathf.Clamp(baseScale * 8f * scaleFinal, 0.02f, 3.0f);
                    st.dotGlow.transform.localScale = new Vector3(glowWorld, glowWorld, 1f);
                    try
                    {
                        st.dotGlowMat.color = new Color(st.color.r, st.color.g, st.color.b, 0.72f * scaleFinal);
                    }
                    catch
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Builds the objects once per state; later calls return at once while the line exists. If
        /// building the line throws, lr is reset to null, so Tick returns and the next Tick tries
        /// again. Failures in the dot or glow only leave the laser without them.
        /// </summary>
        static void EnsureRenderer(LaserState s, int vehicleId, int seat, Transform muzzle)
        {
            if (s.lr != null) return;
            try
            {
                var go = new GameObject($"MG_Laser_{vehicleId}_{seat}");
                s.go = go;
                s.go.transform.SetParent(muzzle, false);
                s.lastParent = muzzle;
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.numCapVertices = 2;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                lr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                lr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                // Tries the shaders in order and uses the first one found, with Diffuse as the
                // last resort.
                Shader sh = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
                lr.material = new Material(sh != null ? sh : Shader.Find("Diffuse"));
                s.lr = lr;
                try
                {
                    s.dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    if (s.dot != null)
                    {
                        // Removes the colliders the primitives come with, so the dot and glow take
                        // no part in physics.
                        try { var col = s.dot.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col); } catch { }
                        s.dot.transform.SetParent(s.go.transform, false);
                        s.dot.SetActive(false);
                        Shader shDot = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Diffuse");
                        s.dotMat = new Material(shDot != null ? shDot : Shader.Find("Diffuse"));
                        var dotRenderer = s.dot.GetComponent<MeshRenderer>();
                        if (dotRenderer != null) dotRenderer.material = s.dotMat;
                        if (dotRenderer != null)
                        {
                            dotRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            dotRenderer.receiveShadows = false;
                        }
                        // A random phase and a speed between 4 and 8 keep lasers on different
                        // seats from pulsing in step.
                        s.dotPulseOffset = UnityEngine.Random.value * 20f;
                        s.dotPulseSpeed = 4f + UnityEngine.Random.value * 4f;
                        try { s.dotMat.color = s.color; } catch { }
                        try
                        {
                            s.dotGlow = GameObject.CreatePrimitive(PrimitiveType.Quad);
                            if (s.dotGlow != null)
                            {
                                try { var col = s.dotGlow.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col); } catch { }
                                s.dotGlow.transform.SetParent(s.dot.transform, false);
                                s.dotGlow.transform.localPosition = Vector3.zero;
                                s.dotGlow.transform.localRotation = Quaternion.identity;
                                s.dotGlow.transform.localScale = Vector3.one * 1.5f;
                                Shader glowShader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Sprites/Default");
                                s.dotGlowMat = new Material(glowShader != null ? glowShader : Shader.Find("Diffuse"));
                                var glowRenderer = s.dotGlow.GetComponent<MeshRenderer>();
                                if (glowRenderer != null) glowRenderer.material = s.dotGlowMat;
                                if (glowRenderer != null)
                                {
                                    glowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                                    glowRenderer.receiveShadows = false;
                                }
                                try { s.dotGlowMat.color = new Color(s.color.r, s.color.g, s.color.b, 0.6f); } catch { }
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                Log.Warning("[WeaponLaser] EnsureRenderer error: " + ex.Message);
                s.lr = null;
            }
        }
        /// <summary>
        /// Parses "r,g,b" or "r,g,b,a" with invariant culture, so a period is always the decimal
        /// mark. Components are clamped to 0..1, e.g. "2,0.5,0" gives (1, 0.5, 0, 1). Fewer than
        /// three parts, or an unparsable r, g or b, returns false.
        /// </summary>
        static bool TryParseColor(string s, out Color c)
        {
            c = Color.red;
            if (string.IsNullOrEmpty(s)) return false;
            var parts = s.Split(',');
            if (parts.Length < 3) return false;
            if (!float.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float r)) return false;
            if (!float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float g)) return false;
            if (!float.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float b)) return false;
            float a = 1f;
            if (parts.Length >= 4) float.TryParse(parts[3].Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out a);
            c = new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), Mathf.Clamp01(a));
            return true;
        }
        /// <summary>
        /// Disables and destroys every holder object, which also destroys its child dot and glow,
        /// then empties the table so the next Tick builds fresh objects. Exceptions per object are
        /// swallowed, and the table is cleared even if the loop throws.
        /// </summary>
        public static void ClearAll()
        {
            try
            {
                var laserStates = new List<LaserState>(states.Values);
                for (int i = 0; i < laserStates.Count; i++)
                {
                    var s = laserStates[i];
                    if (s == null) continue;
                    if (s.lr != null) { try { s.lr.enabled = false; } catch { } }
                    if (s.dot != null) { try { s.dot.SetActive(false); } catch { } }
                    if (s.go != null) { try { UnityEngine.Object.Destroy(s.go); } catch { } }
                    s.lr = null; s.go = null; s.dot = null; s.dotMat = null; s.lastParent = null;
                }
            }
            catch { }
            states.Clear();
        }
    }
    // ===============================================================
    // AUTOPILOT
    // ===============================================================
    [UnityEngine.Scripting.Preserve]
    public class NetPackageVehicleAutopilotSync : NetPackage
    {
        int vehicleId;
        bool on;
        /// <summary>
        /// Only sent from the server to clients.
        /// </summary>
        public override NetPackageDirection PackageDirection => NetPackageDirection.ToClient;
        /// <summary>
        /// Payload size: a four-byte int plus a one-byte bool.
        /// </summary>
        public override int GetLength() => 5;
        /// <summary>
        /// Returns itself so it can be chained onto the package obtained from the package manager.
        /// </summary>
        public NetPackageVehicleAutopilotSync Setup(int vehicleId, bool on)
        {
            this.vehicleId = vehicleId;
            this.on = on;
            return this;
        }
        /// <summary>
        /// Field order must match read: vehicle id first, then the flag.
        /// </summary>
        public override void write(PooledBinaryWriter w)
        {
            base.write(w);
            w.Write(vehicleId);
            w.Write(on);
        }
        public override void read(PooledBinaryReader r)
        {
            vehicleId = r.ReadInt32();
            on = r.ReadBoolean();
        }
        /// <summary>
        /// Applies the flag only on remote clients. A world that is not remote, such as the
        /// server's, ignores the package.
        /// </summary>
        public override void ProcessPackage(World world, GameManager callbacks)
        {
            if (world == null || !world.IsRemote()) return;
            VehicleAutopilotManager.ClientSet(vehicleId, on);
        }
    }
}
