using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// When enabled=true on a vehicle and the vehicle is in water, we fully zero all movement.
    ///
    /// Major changes for 7D2D 2.x:
    /// - Water is accessed per block via world.GetWaterPercent(Vector3i)
    /// - Surface can be mid-block, so we SCAN UP until water ends and add the last water % to get true surface.
    ///
    /// This ensures deep water reports immersed so the hold logic will actually kick in.
    /// </summary>
    internal static class VehicleBuoyancy
    {
        private const float XML_REFRESH = 1.0f;        // refresh enabled flag ~1Hz

        // Coarse detection interval for "isInWater"
        private const float WATER_CHECK_INTERVAL = 0.10f;

        // IMPORTANT: keep small. This is just "are we under the surface" threshold.
        private const float WATER_SURFACE_EPS = 0.03f;

        // Scan the water column so mid-block surfaces work
        private const int WATER_SCAN_DOWN = 24;        // find any water at/under a probe point
        private const int WATER_SCAN_UP = 64;          // find top bound of water blocks

        private static readonly Dictionary<int, State> states = new Dictionary<int, State>(256);

        private class State
        {
            public float nextXmlRefresh;
            public bool enabled;

            public float nextWaterCheck;
            public bool isInWater;
        }

        public static void ClearAll()
        {
            states.Clear();
        }

        public static void HoldInPlace(EntityVehicle v, Rigidbody rb)
        {
            if (v == null || rb == null) return;

            var st = GetState(v);
            float t = Time.time;

            // The property is re-read at most once per XML_REFRESH seconds, so a changed setting
            // takes up to about a second to apply.
            if (t >= st.nextXmlRefresh)
            {
                st.nextXmlRefresh = t + XML_REFRESH;
                st.enabled = GetBoolProp(v, "buoyancy_enabled", false);
            }

            // While disabled the water state is neither updated nor used, so the first enabled
            // call checks water at once if its time has passed.
            if (!st.enabled) return;

            // Update water test at a modest rate (not per-frame heavy reads)
            if (t >= st.nextWaterCheck)
            {
                st.nextWaterCheck = t + WATER_CHECK_INTERVAL;
                st.isInWater = IsVehicleInWater(v);
            }

            if (!st.isInWater) return;

            // Neutralize gravity where the body has it, and damp all motion (no bobbing)
            if (rb.useGravity) rb.AddForce(-Physics.gravity, ForceMode.Acceleration);

            var vel = rb.velocity;
            // Above roughly 0.01 m/s the speed decays by Lerp; below it, it snaps to zero so it
            // does not creep forever. With a 0.02 s step the factor is 0.4, removing 40% each
            // step; a step of 0.05 s or more zeroes it in one call.
            if (vel.sqrMagnitude > 1e-4f)
            {
                rb.velocity = Vector3.Lerp(vel, Vector3.zero, 20.0f * Time.fixedDeltaTime);
            }
            else
            {
                rb.velocity = Vector3.zero;
            }

            var ang = rb.angularVelocity;
            if (ang.sqrMagnitude > 1e-4f)
            {
                rb.angularVelocity = Vector3.Lerp(ang, Vector3.zero, 20.0f * Time.fixedDeltaTime);
            }
            else
            {
                rb.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// One entry per entityId, kept until ClearAll; the zeroed times make the first call read
        /// both the property and the water state.
        /// </summary>
        private static State GetState(EntityVehicle v)
        {
            int id = v.entityId;
            if (!states.TryGetValue(id, out var st))
            {
                st = new State
                {
                    nextXmlRefresh = 0f,
                    enabled = false,
                    nextWaterCheck = 0f,
                    isInWater = false
                };
                states[id] = st;
            }
            return st;
        }

        // ------------------------
        // WATER DETECTION (MID-BLOCK FIX)
        // ------------------------

        private static bool IsVehicleInWater(EntityVehicle v)
        {
            try
            {
                if (v?.world == null) return false;

                Bounds b = GetWorldBounds(v);

                // Use a small offset above min.y
                float stationY = b.min.y + 0.20f;
                // Halfway between the bottom and the center, a second height so a vehicle whose
                // low probes miss water is still tested higher up.
                float midY = (b.min.y + b.center.y) * 0.5f;

                float left = b.min.x;
                float cx = b.center.x;
                float right = b.max.x;
                float rear = b.min.z;
                float cz = b.center.z;
                float front = b.max.z;

                // Probe a few points (center + corners) at two heights
                if (IsPointUnderwater(v, new Vector3(cx, stationY, cz))) return true;
                if (IsPointUnderwater(v, new Vector3(left, stationY, rear))) return true;
                if (IsPointUnderwater(v, new Vector3(right, stationY, rear))) return true;
                if (IsPointUnderwater(v, new Vector3(left, stationY, front))) return true;
                if (IsPointUnderwater(v, new Vector3(right, stationY, front))) return true;

                if (IsPointUnderwater(v, new Vector3(cx, midY, cz))) return true;
            }
            catch { }

            return false;
        }

        private static bool IsPointUnderwater(EntityVehicle v, Vector3 worldPos)
        {
            try
            {
                if (!TryFindTrueWaterSurfaceY(v, worldPos, WATER_SCAN_DOWN, WATER_SCAN_UP, out float surfaceY))
                    return false;

                // A point within WATER_SURFACE_EPS below the surface, or above it, counts as dry,
                // so a vehicle resting on the surface is not held.
                return worldPos.y < (surfaceY - WATER_SURFACE_EPS);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 2.x-friendly: per-block water percent via world.GetWaterPercent(Vector3i pos).
        ///
        /// Critically: surface may be MID-BLOCK, so we:
        /// 1) find any water at or below startYBlock within scanDown
        /// 2) SCAN UP from that water block until water disappears
        /// 3) surface = topWaterBlockY + lastWaterPercent
        /// </summary>
        private static bool TryFindTrueWaterSurfaceY(EntityVehicle v, Vector3 worldPos, int scanDown, int scanUp, out float surfaceY)
        {
            surfaceY = 0f;

            try
            {
                Vector3i startCell = World.worldToBlockPos(worldPos);

                // 1) Find a starting underwater block position (downward search)
                float p0 = v.world.GetWaterPercent(startCell);
                if (p0 > 0f)
                {
                    return ScanUpToSurface(v, startCell, scanUp, out surfaceY);
                }

                // Mathf.Max keeps at least one block of downward search even if scanDown is zero
                // or negative.
                int minY = startCell.y - Mathf.Max(1, scanDown);
                // Starting at startCell.y re-reads the cell already found dry; the first wet cell
                // below becomes the base of the upward scan.
                for (int y = startCell.y; y >= minY; y--)
                {
                    var waterCell = new Vector3i(startCell.x, y, startCell.z);
                    float p = v.world.GetWaterPercent(waterCell);
                    if (p > 0f)
                    {
                        return ScanUpToSurface(v, waterCell, scanUp, out surfaceY);
                    }
                }
            }
            catch { }

            return false;
        }

        private static bool ScanUpToSurface(EntityVehicle v, Vector3i startWaterBlock, int scanUp, out float surfaceY)
        {
            surfaceY = 0f;

            try
            {
                int bottomY = startWaterBlock.y;
                int maxY = bottomY + Mathf.Max(1, scanUp);
                int topYWithWater = bottomY;

                float lastPercent = v.world.GetWaterPercent(startWaterBlock);
                if (lastPercent <= 0f)
                    return false;

                // Walk upward while water exists in consecutive blocks
                for (int y = bottomY; y <= maxY; y++)
                {
                    var cell = new Vector3i(startWaterBlock.x, y, startWaterBlock.z);
                    float p = v.world.GetWaterPercent(cell);

                    if (p > 0f)
                    {
                        topYWithWater = y;
                        lastPercent = p; // may be partial fill (surface inside this block)
                    }
                    else
                    {
                        // First block WITHOUT water is air/empty
                        // Surface is within the previous water block: topYWithWater + lastPercent
                        surfaceY = topYWithWater + lastPercent;
                        return true;
                    }
                }

                // If we never hit air within scanUp, clamp to whatever we saw
                surfaceY = topYWithWater + lastPercent;
                return true;
            }
            catch { }

            return false;
        }

        // ------------------------
        // Helpers
        // ------------------------

        private static Bounds GetWorldBounds(EntityVehicle v)
        {
            Bounds b = v.boundingBox;
            Vector3 vp = v.GetPosition();

            float dx = Mathf.Abs(b.center.x - vp.x);
            float dz = Mathf.Abs(b.center.z - vp.z);
            // Only the y offset is taken from v.position rather than GetPosition(); x and z come
            // from GetPosition().
            float dy = Mathf.Abs(b.center.y - v.position.y);

            // Bounds whose center lies within 20 units of the entity on every axis are treated as
            // already in world space. Anything farther is treated as local and offset by the
            // position, e.g. center (0.5, 1, 0) with position (1000, 40, 2000) becomes (1000.5,
            // 41, 2000).
            bool centreNearEntity = (dx < 20f && dz < 20f && dy < 20f);
            if (centreNearEntity)
                return b;

            Bounds bw = b;
            bw.center = new Vector3(vp.x + b.center.x, v.position.y + b.center.y, vp.z + b.center.z);
            return bw;
        }

        private static bool GetBoolProp(EntityVehicle v, string key, bool defaultValue)
        {
            try
            {
                var props = v != null ? v.vehicle?.Properties : null;
                if (props == null) return defaultValue;

                string val = props.GetString(key);
                if (string.IsNullOrEmpty(val)) return defaultValue;

                val = val.Trim();
                if (bool.TryParse(val, out bool b)) return b;
                // After bool.TryParse, "0" and "1" are also accepted; any other text falls back to
                // the default.
                if (val == "0") return false;
                if (val == "1") return true;
            }
            catch { }

            return defaultValue;
        }
    }
}
