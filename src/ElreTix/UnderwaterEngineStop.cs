/*
 * Stops a vehicle's engine once its roof has stayed fully under water for a configurable delay. A
 * Harmony postfix on EntityVehicle.Update calls UpdateVehicle every frame, which keeps a
 * per-entity State, rereads the vehicle's XML properties once a second and reruns the roof test
 * every 0.33 s. The roof test probes nine points across the top of the bounding box, each compared
 * with a water surface found by scanning block water levels in that point's column. When the delay
 * has passed, StopEngine tries a VPEngine part found by reflection first and otherwise clears
 * IsEngineRunning; the stop fires once per submersion and rearms when the roof comes out.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace ElreTix
{
    internal static class UnderwaterEngineStop
    {
        /// <summary>
        /// Per-vehicle timers and cached results; the next* fields hold Time.time deadlines, so a
        /// fresh State (all zero) refreshes on its first update.
        /// </summary>
        private class State
        {
            public bool roofAllUnderwater;
            public float nextCheck;

            public bool optOut;
            public float delaySeconds;
            public float nextXmlRefresh;

            public float submergedTimer;
            public bool engineStopped;

            public VPEngineHandle engineHandle;
            public float nextEngineRefresh;
        }

        /// <summary>
        /// Keyed by entityId and filled lazily by GetState; StopEngine's helpers read the same
        /// entry that UpdateVehicle writes.
        /// </summary>
        private static readonly Dictionary<int, State> states = new Dictionary<int, State>(256);

        private const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Seconds between roof tests, and between rereads of the XML properties and of the
        /// reflected engine handle.
        /// </summary>
        private const float CHECK_INTERVAL = 0.33f;
        private const float XML_REFRESH = 1.0f;
        private const float ENGINE_REFRESH = 1.0f;

        /// <summary>
        /// Seconds the roof must stay submerged before the engine is stopped, used when
        /// underwaterEngineDelay is absent or unusable.
        /// </summary>
        private const float DEFAULT_DELAY = 6f;

        // roof above
        private const float ROOF_EPS_UP = 0.05f;

        // surface epsilon
        private const float WATER_SURFACE_EPS = 0.01f;

        // water scan range
        private const int WATER_SCAN_DOWN = 24;
        /// <summary>
        /// Block counts for the water search: how far below the probe to look for water, and how
        /// far to climb from the first wet block to find the top.
        /// </summary>
        private const int WATER_SCAN_UP = 64;

        /// <summary>
        /// Runs once per frame per vehicle; dt is added to the submersion timer on every frame,
        /// while the roof flag it depends on is only recomputed every CHECK_INTERVAL.
        /// </summary>
        public static void UpdateVehicle(EntityVehicle v, float dt)
        {
            if (v == null || v.world == null) return;
            if (!v.IsAlive()) return;

            State st = GetState(v);
            float now = Time.time;

            // Vehicle properties are reread at most once a second; opting out by setting
            // underwaterEngineStop to false skips all later work for that vehicle.
            if (now >= st.nextXmlRefresh)
            {
                st.nextXmlRefresh = now + XML_REFRESH;

                bool enabledProp = GetBoolProperty(v, "underwaterEngineStop", true);
                st.optOut = !enabledProp;

                st.delaySeconds = GetFloatProperty(v, "underwaterEngineDelay", DEFAULT_DELAY);
                // Non-finite delays fall back to the default and negative ones clamp to 0, which
                // stops the engine on the first update after submersion is seen.
                if (float.IsNaN(st.delaySeconds) || float.IsInfinity(st.delaySeconds)) st.delaySeconds = DEFAULT_DELAY;
                if (st.delaySeconds < 0f) st.delaySeconds = 0f;
            }

            if (st.optOut) return;

            // Between checks the cached roofAllUnderwater value is reused.
            if (now >= st.nextCheck)
            {
                st.nextCheck = now + CHECK_INTERVAL;
                st.roofAllUnderwater = IsRoofFullyUnderwater_Grid3x3(v);
            }

            if (st.roofAllUnderwater)
            {
                st.submergedTimer += dt;

                // With a 6 s delay at 60 fps the timer reaches 6 after 360 frames; engineStopped
                // then blocks a repeat stop on later frames.
                if (!st.engineStopped && st.submergedTimer >= st.delaySeconds)
                {
                    StopEngine(v);
                    st.engineStopped = true;
                }
            }
            else
            {
                // Any frame where the roof is not fully submerged resets the timer and rearms the
                // stop, so the delay restarts from zero on the next dive.
                st.submergedTimer = 0f;
                st.engineStopped = false;
            }
        }

        /// <summary>
        /// Returns the existing entry for the entity id, or creates and stores one with defaults on
        /// first sight.
        /// </summary>
        private static State GetState(EntityVehicle v)
        {
            int id = v.entityId;
            if (!states.TryGetValue(id, out State st))
            {
                st = new State
                {
                    roofAllUnderwater = false,
                    nextCheck = 0f,

                    optOut = false,
                    delaySeconds = DEFAULT_DELAY,
                    nextXmlRefresh = 0f,

                    submergedTimer = 0f,
                    engineStopped = false,

                    engineHandle = null,
                    nextEngineRefresh = 0f
                };
                states[id] = st;
            }
            return st;
        }

        /// <summary>
        /// Accepts true/false (bool.TryParse ignores case) or 0/1 after trimming; missing
        /// properties, other text or any exception return def.
        /// </summary>
        private static bool GetBoolProperty(EntityVehicle v, string key, bool def)
        {
            try
            {
                var props = v?.vehicle?.Properties;
                if (props == null) return def;

                string s = props.GetString(key);
                if (string.IsNullOrEmpty(s)) return def;

                s = s.Trim();
                if (bool.TryParse(s, out bool b)) return b;
                if (s == "0") return false;
                if (s == "1") return true;
            }
            catch { }

            return def;
        }

        /// <summary>
        /// Parses with the invariant culture, so "6.5" is read as 6.5; unparsable text, a missing
        /// property or an exception returns def.
        /// </summary>
        private static float GetFloatProperty(EntityVehicle v, string key, float def)
        {
            try
            {
                var props = v?.vehicle?.Properties;
                if (props == null) return def;

                string s = props.GetString(key);
                if (string.IsNullOrEmpty(s)) return def;

                s = s.Trim();
                if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return f;
            }
            catch { }

            return def;
        }

        // =========================
        // ROOF TEST (3x3 grid, 9 pts)
        // =========================
        private static bool IsPointUnderwater(EntityVehicle v, Vector3 worldPos)
        {
            // A point counts as under water only if a surface was found and the point lies more
            // than WATER_SURFACE_EPS below it: with the surface at 12.0, y = 11.98 passes and y =
            // 11.995 does not.
            if (!TryFindTrueWaterSurfaceY(v, worldPos, WATER_SCAN_DOWN, WATER_SCAN_UP, out float surfaceY))
                return false;

            return worldPos.y < (surfaceY - WATER_SURFACE_EPS);
        }

        /// <summary>
        /// Finds the first wet block in the point's column, checking its own block, then up to
        /// scanDown blocks below, then up to 12 above, and hands that block to ScanUpToSurface;
        /// returns false if none of these blocks holds water or a call throws.
        /// </summary>
        private static bool TryFindTrueWaterSurfaceY(EntityVehicle v, Vector3 worldPos, int scanDown, int scanUp, out float surfaceY)
        {
            surfaceY = 0f;

            try
            {
                Vector3i startBelow = World.worldToBlockPos(worldPos);

                float waterAtStart = v.world.GetWaterPercent(startBelow);
                if (waterAtStart > 0f)
                {
                    return ScanUpToSurface(v, startBelow, scanUp, out surfaceY);
                }

                int minBelow = startBelow.y - Math.Max(1, scanDown);
                for (int y = startBelow.y; y >= minBelow; y--)
                {
                    Vector3i bp = new Vector3i(startBelow.x, y, startBelow.z);
                    float wp = v.world.GetWaterPercent(bp);
                    if (wp > 0f)
                    {
                        return ScanUpToSurface(v, bp, scanUp, out surfaceY);
                    }
                }

                int extraUp = 12;
                int maxAbove = startBelow.y + Math.Max(1, extraUp);
                for (int y = startBelow.y; y <= maxAbove; y++)
                {
                    Vector3i bp = new Vector3i(startBelow.x, y, startBelow.z);
                    float wp = v.world.GetWaterPercent(bp);
                    if (wp > 0f)
                    {
                        return ScanUpToSurface(v, bp, scanUp, out surfaceY);
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Climbs from a known wet block until the first dry block and reports the top wet block's
        /// y plus its water percent, e.g. top wet block 11 holding 0.5 gives 11.5; if the column is
        /// still wet at startY + scanUp, the last wet block is used.
        /// </summary>
        private static bool ScanUpToSurface(EntityVehicle v, Vector3i startWaterBlock, int scanUp, out float surfaceY)
        {
            surfaceY = 0f;

            try
            {
                int startY = startWaterBlock.y;
                int topScan = startY + Math.Max(1, scanUp);

                int lastWetY = startY;
                float lastWet = v.world.GetWaterPercent(startWaterBlock);
                // Returns false when the starting block itself reports no water.
                if (lastWet <= 0f) return false;

                for (int y = startY; y <= topScan; y++)
                {
                    Vector3i bp = new Vector3i(startWaterBlock.x, y, startWaterBlock.z);
                    float wp = v.world.GetWaterPercent(bp);

                    if (wp > 0f)
                    {
                        lastWetY = y;
                        lastWet = wp;
                    }
                    else
                    {
                        surfaceY = (lastWetY + lastWet);
                        return true;
                    }
                }

                surfaceY = (lastWetY + lastWet);
                return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Treats the bounding box as already in world space when its centre lies within 20 units
        /// of the entity on every axis; otherwise the centre is taken as an offset and added to the
        /// entity's position.
        /// </summary>
        private static Bounds GetWorldBounds(EntityVehicle v)
        {
            Bounds b = v.boundingBox;
            Vector3 pos = v.GetPosition();

            float dx = Mathf.Abs(b.center.x - pos.x);
            float dz = Mathf.Abs(b.center.z - pos.z);
            float dy = Mathf.Abs(b.center.y - v.position.y);

            bool centreNearEntity = dx < 20f && dz < 20f && dy < 20f;

            if (centreNearEntity)
            {
                return b;
            }

            Bounds world = b;
            world.center = new Vector3(pos.x + b.center.x, v.position.y + b.center.y, pos.z + b.center.z);
            return world;
        }

        /// <summary>
        /// Returns true only when all nine probes, at the corners, edge midpoints and centre of the
        /// box's top face, report water above them; the first dry probe returns false.
        /// </summary>
        private static bool IsRoofFullyUnderwater_Grid3x3(EntityVehicle v)
        {
            try
            {
                Bounds b = GetWorldBounds(v);

                // The probes sit ROOF_EPS_UP above the box top, so a roof that merely touches the
                // surface is not counted.
                float roofY = b.max.y + ROOF_EPS_UP;
                // Boxes under 0.2 units tall are never treated as submerged.
                if (b.size.y < 0.2f) return false;

                float minX = b.min.x;
                float maxX = b.max.x;
                float minZ = b.min.z;
                float maxZ = b.max.z;

                float midX = (minX + maxX) * 0.5f;
                float midZ = (minZ + maxZ) * 0.5f;

                // 3x3 grid
                // top row
                if (!IsPointUnderwater(v, new Vector3(minX, roofY, minZ))) return false;
                if (!IsPointUnderwater(v, new Vector3(midX, roofY, minZ))) return false;
                if (!IsPointUnderwater(v, new Vector3(maxX, roofY, minZ))) return false;

                // mid row
                if (!IsPointUnderwater(v, new Vector3(minX, roofY, midZ))) return false;
                if (!IsPointUnderwater(v, new Vector3(midX, roofY, midZ))) return false;
                if (!IsPointUnderwater(v, new Vector3(maxX, roofY, midZ))) return false;

                // bottom row
                if (!IsPointUnderwater(v, new Vector3(minX, roofY, maxZ))) return false;
                if (!IsPointUnderwater(v, new Vector3(midX, roofY, maxZ))) return false;
                if (!IsPointUnderwater(v, new Vector3(maxX, roofY, maxZ))) return false;

                return true;
            }
            catch { }

            return false;
        }

        // =========================
        // STOP ENGINE
        // =========================
        private static void StopEngine(EntityVehicle v)
        {
            // The VPEngine route is tried first; IsEngineRunning is set only if that route reports
            // false.
            if (TryStopByVPEngine(v)) return;

            try { v.IsEngineRunning = false; }
            catch { }
        }

        /// <summary>
        /// Returns true when the engine was already off or a stopEngine overload was invoked, and
        /// false when no usable VPEngine handle or stop method exists or a call throws.
        /// </summary>
        private static bool TryStopByVPEngine(EntityVehicle v)
        {
            try
            {
                State st = GetState(v);
                float now = Time.time;

                // The reflected handle is rebuilt at most once per ENGINE_REFRESH;
                // FindVPEngineHandle never returns null, so after the first lookup only the timer
                // triggers a rebuild.
                if (st.engineHandle == null || now >= st.nextEngineRefresh)
                {
                    st.nextEngineRefresh = now + ENGINE_REFRESH;
                    st.engineHandle = FindVPEngineHandle(v.vehicle);
                }

                var h = st.engineHandle;
                if (h == null || !h.valid || h.vpEngine == null) return false;

                bool running = GetVPEngineIsRunningSafe(h);
                // An engine that is already off counts as handled, so the fallback in StopEngine
                // is skipped.
                if (!running) return true;

                // The stopEngine(bool) overload is preferred and called with false; the
                // parameterless overload is used only when it is absent.
                if (h.miStopBool != null)
                {
                    h.miStopBool.Invoke(h.vpEngine, new object[] { false });
                    return true;
                }

                if (h.miStop0 != null)
                {
                    h.miStop0.Invoke(h.vpEngine, null);
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the engine's isRunning field when it exists and is a bool; in every other case it
        /// returns true so a stop is still attempted.
        /// </summary>
        private static bool GetVPEngineIsRunningSafe(VPEngineHandle h)
        {
            try
            {
                if (h?.fiIsRunning != null && h.fiIsRunning.FieldType == typeof(bool))
                    return (bool)h.fiIsRunning.GetValue(h.vpEngine);
            }
            catch { }

            // if unknown, try stopping anyway
            return true;
        }

        /// <summary>
        /// Looks for a part list under the field names parts, vehicleParts or listParts, in that
        /// order, and takes the first element whose runtime type is named exactly VPEngine.
        /// </summary>
        private static VPEngineHandle FindVPEngineHandle(object vehicleObj)
        {
            VPEngineHandle h = new VPEngineHandle { valid = false };

            try
            {
                if (vehicleObj == null) return h;

                Type vt = vehicleObj.GetType();

                FieldInfo fParts =
                    vt.GetField("parts", BF) ??
                    vt.GetField("vehicleParts", BF) ??
                    vt.GetField("listParts", BF);

                object arr = fParts != null ? fParts.GetValue(vehicleObj) : null;

                if (!(arr is System.Collections.IEnumerable en)) return h;

                object part = null;
                foreach (var p in en)
                {
                    if (p == null) continue;
                    Type pt = p.GetType();
                    // Only the exact type name matches, so subclasses with other names are
                    // skipped.
                    if (pt.Name != "VPEngine") continue;
                    part = p;
                    break;
                }

                if (part == null) return h;

                Type ptype = part.GetType();

                MethodInfo miStopBool = ptype.GetMethod("stopEngine", BF, null, new Type[] { typeof(bool) }, null);
                MethodInfo miStop0 = ptype.GetMethod("stopEngine", BF, null, Type.EmptyTypes, null);

                FieldInfo fIsRunning = ptype.GetField("isRunning", BF);

                h.vpEngine = part;
                h.miStopBool = miStopBool;
                h.miStop0 = miStop0;
                h.fiIsRunning = fIsRunning;
                // The handle is marked valid once a VPEngine part is found, even if neither
                // stopEngine overload or isRunning exists; TryStopByVPEngine checks those members
                // itself.
                h.valid = true;
                return h;
            }
            catch { }

            return h;
        }

        /// <summary>
        /// Reflected members of one vehicle's VPEngine part; valid stays false when no part list or
        /// VPEngine part was found.
        /// </summary>
        private class VPEngineHandle
        {
            public object vpEngine;
            public MethodInfo miStopBool;
            public MethodInfo miStop0;
            public FieldInfo fiIsRunning;
            public bool valid;
        }
    }

    /// <summary>
    /// Runs after every EntityVehicle.Update with that frame's deltaTime; exceptions are logged so
    /// they do not escape the game's update.
    /// </summary>
    [HarmonyPatch(typeof(EntityVehicle), "Update")]
    internal static class Patch_EntityVehicle_Update_UnderwaterEngineStop
    {
        public static void Postfix(EntityVehicle __instance)
        {
            try
            {
                UnderwaterEngineStop.UpdateVehicle(__instance, Time.deltaTime);
            }
            catch (Exception e)
            {
                Log.Out("[ElreTix] UnderwaterEngineStop err: " + e);
            }
        }
    }
}
