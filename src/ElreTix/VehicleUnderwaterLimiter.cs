/*
 * Holds a driven, opted-in vehicle's roof a set distance below the water surface and damps upward
 * motion when no water is found near it. Apply keeps a per-entity State, rereads sub_* XML
 * properties once a second and rescans the water column above the roof at its own cadence. When
 * water is found and the roof is above the surface minus the clearance, the vehicle is moved down
 * by the overshoot and its upward velocity is zeroed. When no water is found and anti-flight is
 * on, the engine is cut, upward velocity is zeroed and a downward acceleration is applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace ElreTix
{
    internal static class VehicleUnderwaterLimiter
    {
        /// <summary>
        /// Per-vehicle settings parsed from XML plus the cached result of the last water scan;
        /// hasWater and lastSurfaceY change only on scan ticks.
        /// </summary>
        private class State
        {
            public float nextXmlRefresh;
            public float nextCheck;

            public bool enabled;
            public float surfaceClearance;
            public float checkInterval;
            public int waterScanDown;
            public int waterScanUp;
            public bool cutEngineOnHit;

            // anti-flight
            public bool antiFlight;
            public float antiFlightDownAccel;

            // per-vehicle cached env
            public bool hasWater;
            public float lastSurfaceY;
        }

        /// <summary>
        /// Keyed by entityId and filled lazily by GetState.
        /// </summary>
        private static readonly Dictionary<int, State> states = new Dictionary<int, State>(256);

        private const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // refresh XML roughly 1/sec per vehicle
        private const float XML_REFRESH = 1.0f;

        // roof eps
        private const float ROOF_EPS_DOWN = 0.06f;

        /// <summary>
        /// Expected to be called every frame; remote copies of a vehicle are skipped, so only the
        /// locally simulated instance is moved.
        /// </summary>
        public static void Apply(EntityVehicle v)
        {
            if (v == null || v.world == null) return;
            if (!v.IsAlive()) return;
            if (v.isEntityRemote) return;

            State st = GetState(v);
            float now = Time.time;

            // refresh xml periodically
            if (now >= st.nextXmlRefresh)
            {
                // Clamped ranges: check interval at least 0.02 s, scan down 5 to 500 blocks, scan
                // up 5 to 800, down acceleration at least 0, clearance at least 0.01.
                st.nextXmlRefresh = now + XML_REFRESH;

                st.enabled = GetBoolProperty(v, "sub_enabled", false);

                // roof kept 0.8m below functional water surface (configurable)
                st.surfaceClearance = GetFloatProperty(v, "sub_surfaceClearance", 0.80f);

                // scan cadence
                st.checkInterval = Mathf.Max(1f / 50f, GetFloatProperty(v, "sub_checkInterval", 1f / 10f));

                // water scan config
                st.waterScanDown = GetIntProperty(v, "sub_waterScanDown", 80);
                if (st.waterScanDown < 5) st.waterScanDown = 5;
                if (st.waterScanDown > 500) st.waterScanDown = 500;

                st.waterScanUp = GetIntProperty(v, "sub_waterScanUp", 160);
                if (st.waterScanUp < 5) st.waterScanUp = 5;
                if (st.waterScanUp > 800) st.waterScanUp = 800;

                st.cutEngineOnHit = GetBoolProperty(v, "sub_cutEngineOnSurfaceHit", false);

                st.antiFlight = GetBoolProperty(v, "sub_antiFlight", true);
                st.antiFlightDownAccel = GetFloatProperty(v, "sub_antiFlightDownAccel", 25f);
                if (st.antiFlightDownAccel < 0f) st.antiFlightDownAccel = 0f;

                if (st.surfaceClearance < 0.01f) st.surfaceClearance = 0.01f;
            }

            // Disabled by default: sub_enabled must be set to true in the vehicle's properties.
            if (!st.enabled) return;

            // Only when someone is actually controlling/driving it.
            if (!HasDriver(v)) return;

            Rigidbody rb = v.vehicleRB;
            if (!rb) return;

            // scan cadence -> update env
            if (now >= st.nextCheck)
            {
                // The scan probes the box's top-centre, ROOF_EPS_DOWN below the roof, so the water
                // search starts inside the vehicle's own column.
                st.nextCheck = now + st.checkInterval;

                Bounds envB = GetWorldBounds(v);
                Vector3 envPos = new Vector3(envB.center.x, envB.max.y - ROOF_EPS_DOWN, envB.center.z);
                st.hasWater = TryFindTrueWaterSurfaceY(v, envPos, st.waterScanDown, st.waterScanUp, out st.lastSurfaceY);
            }

            // no water near vehicle => stop "flying off"
            if (!st.hasWater)
            {
                // This branch also runs for an enabled vehicle driven where the scan finds no
                // water within its range, cutting the engine there too.
                if (st.antiFlight)
                    ApplyAntiFlight(v, rb, st);
                return;
            }

            // current bounds might be local/relative in XML; getWorldBounds normalizes
            Bounds b = GetWorldBounds(v);
            // Bounds are read fresh each frame while the surface height comes from the last scan.
            float roofY = b.max.y - ROOF_EPS_DOWN;

            float maxRoofY = st.lastSurfaceY - st.surfaceClearance;
            // Example: surface 12.0 and clearance 0.8 give maxRoofY 11.2; a box top of 11.56 gives
            // roofY 11.5, so delta is -0.3 and the vehicle moves 0.3 down.
            if (roofY <= maxRoofY) return;

            // shift down
            float delta = (maxRoofY - roofY);
            TryShiftVehicleY(v, delta);

            // don't go up into surface
            Vector3 vel = rb.velocity;
            // Only the upward component is removed, keeping horizontal and downward motion.
            if (vel.y > 0f) vel.y = 0f;
            rb.velocity = vel;

            // With sub_cutEngineOnSurfaceHit set, the engine is switched off on each frame the
            // clamp acts.
            if (st.cutEngineOnHit)
            {
                try { v.IsEngineRunning = false; } catch { }
            }
        }

        // =========================
        // ANTI-FLIGHT (NO WATER)
        // =========================
        // Prevents upward lift from continuing without water contact.
        // - turns engine off
        // - clamps/zeros upward velocity (prevents hovering/ascending)
        // - optionally applies small downward accel
        private static void ApplyAntiFlight(EntityVehicle v, Rigidbody rb, State st)
        {
            // Try stopping engine first
            try { v.IsEngineRunning = false; } catch { }

            // Clamp upward motion (but keep horizontal glide)
            Vector3 vel = rb.velocity;
            // Horizontal velocity and downward velocity are left intact.
            if (vel.y > 0f) vel.y = 0f;
            rb.velocity = vel;

            // Optional gentle push-down (NO water needed)
            if (st.antiFlightDownAccel > 0.01f)
            {
                // Use acceleration (independent of mass) for consistent behavior
                rb.AddForce(Vector3.down * st.antiFlightDownAccel, ForceMode.Acceleration);
            }
        }

        // =========================
        // FUNCTIONAL WATER SURFACE
        // =========================
        private static bool TryFindTrueWaterSurfaceY(EntityVehicle v, Vector3 worldPos, int scanDown, int scanUp, out float surfaceY)
        {
            // Same column search as in UnderwaterEngineStop: the start block, then scanDown blocks
            // below, then 12 above, passing the first wet block to ScanUpToSurface; false when
            // nothing wet is found or a call throws.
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

                // Optional extra: emulate "above" for semi-submerged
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
        /// The surface is the top contiguous wet block's y plus its water percent; with water at 10
        /// and 11 and 11 holding 1.0, the result is 12.0.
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
        /// A box centre within 20 units of the entity on every axis is used as is; a farther centre
        /// is treated as an offset from the entity position.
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
        /// SetPosition is tried first; if it throws, the position field and transform are written
        /// directly, and any later exception is swallowed.
        /// </summary>
        private static void TryShiftVehicleY(EntityVehicle v, float deltaY)
        {
            try
            {
                Vector3 pos = v.GetPosition();
                pos.y += deltaY;

                try { v.SetPosition(pos, true); return; } catch { }

                v.position = pos;
                if (v.transform != null) v.transform.position = pos;
            }
            catch { }
        }

        // =========================
        // PROPERTIES
        // =========================
        private static bool GetBoolProperty(EntityVehicle v, string key, bool def)
        {
            try
            {
                var props = v?.vehicle?.Properties;
                if (props == null) return def;

                string s = props.GetString(key);
                if (string.IsNullOrEmpty(s)) return def;

                s = s.Trim();
                if (bool.TryParse(s, out var b)) return b;
                if (s == "0") return false;
                if (s == "1") return true;
            }
            catch { }

            return def;
        }

        /// <summary>
        /// Tries the invariant culture first, then the current culture, so "0.8" parses everywhere
        /// and "0,8" only under a comma-decimal culture.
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
                if (float.TryParse(s, out f)) return f;
            }
            catch { }

            return def;
        }

        /// <summary>
        /// Same two-culture parse for integers; the range limits are applied by the caller.
        /// </summary>
        private static int GetIntProperty(EntityVehicle v, string key, int def)
        {
            try
            {
                var props = v?.vehicle?.Properties;
                if (props == null) return def;

                string s = props.GetString(key);
                if (string.IsNullOrEmpty(s)) return def;

                s = s.Trim();
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
                if (int.TryParse(s, out i)) return i;
            }
            catch { }

            return def;
        }

        // =========================
        // DRIVER
        // =========================
        private static bool HasDriver(EntityVehicle v)
        {
            try
            {
                Type t = v.GetType();

                FieldInfo hd = t.GetField("hasDriver", BF);
                if (hd != null && hd.FieldType == typeof(bool)) return (bool)hd.GetValue(v);

                PropertyInfo hp = t.GetProperty("HasDriver", BF) ?? t.GetProperty("hasDriver", BF);
                if (hp != null && hp.PropertyType == typeof(bool)) return (bool)hp.GetValue(v, null);

                MethodInfo gd = t.GetMethod("GetDriver", BF, null, Type.EmptyTypes, null);
                if (gd != null)
                    return gd.Invoke(v, null) != null;

                MethodInfo cp = t.GetMethod("GetControllingPlayer", BF, null, Type.EmptyTypes, null);
                if (cp != null)
                    return cp.Invoke(v, null) != null;
            }
            catch { }

            // fallback: assume driven
            return true;
        }

        // =========================
        // STATE
        // =========================
        private static State GetState(EntityVehicle v)
        {
            // Defaults mirror the property defaults; nextXmlRefresh starts at 0, so the first
            // Apply call rereads the properties before using them.
            int id = v.entityId;
            if (!states.TryGetValue(id, out State st))
            {
                st = new State
                {
                    nextXmlRefresh = 0f,
                    nextCheck = 0f,

                    enabled = false,
                    surfaceClearance = 0.80f,
                    checkInterval = 1f / 10f,
                    waterScanDown = 80,
                    waterScanUp = 160,
                    cutEngineOnHit = false,

                    antiFlight = true,
                    antiFlightDownAccel = 25f,

                    hasWater = false,
                    lastSurfaceY = 0f
                };
                states[id] = st;
            }
            return st;
        }
    }
}
