/*
 * Keeps short-lived machine-gun firing markers for each vehicle seat on clients and plays the
 * matching shot effects. A received fire package first calls MarkMGFire to stamp an expiry time
 * and aim. It then calls PlayMGShotFx for the muzzle FX, sound and laser line. IsMGFireActive,
 * HasAnyActiveForVehicle and TryGetMGAim all read the same shared dictionary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElreTix
{
    // Lightweight remote FX helpers:
    // - marks MG "firing now" per vehicle+seat on clients who receive a fire packet
    // - ticks a laser to match remote aiming
    public static class VehicleRemoteFx
    {
        private sealed class MGFireState
        {
            public float until;
            public Vector3 originW;
            public Vector3 dirW;
        }

        /// <summary>
        /// Keyed by Key(vehicleId, seat). Entries are only overwritten or cleared all at once,
        /// never removed one by one, so an expired marker keeps its last aim.
        /// </summary>
        private static readonly Dictionary<int, MGFireState> mgFireByKey = new Dictionary<int, MGFireState>();

        /// <summary>
        /// Clears all cached remote FX markers to avoid stale state.
        /// </summary>
        public static void ClearAll()
        {
            try { mgFireByKey.Clear(); } catch { }
        }

        /// <summary>
        /// Packs vehicle and seat into one int: vehicle 42, seat 3 gives 42003. Keys stay distinct
        /// only while seat stays between 0 and 999.
        /// </summary>
        private static int Key(int vehicleId, int seat) { return vehicleId * 1000 + seat; }

        public static void MarkMGFire(int vehicleId, int seat, float now)
        {
            int key = Key(vehicleId, seat);
            if (!mgFireByKey.TryGetValue(key, out var st) || st == null)
                mgFireByKey[key] = st = new MGFireState();
            // Each call moves the window to 0.12 s from now. For example, now = 10.00 gives until
            // = 10.12, and shots every 0.1 s keep the marker active without a gap.
            st.until = now + 0.12f;
        }

        public static void MarkMGFire(int vehicleId, int seat, float now, Vector3 originW, Vector3 dirW)
        {
            int key = Key(vehicleId, seat);
            if (!mgFireByKey.TryGetValue(key, out var st) || st == null)
                mgFireByKey[key] = st = new MGFireState();
            st.until = now + 0.12f;
            st.originW = originW;
            // A near-zero direction becomes world forward instead of normalizing a zero vector.
            st.dirW = (dirW.sqrMagnitude > 1e-6f) ? dirW.normalized : Vector3.forward;
        }


        public static bool HasAnyActiveForVehicle(int vehicleId)
        {
            float now = Time.time;
            foreach (var kv in mgFireByKey)
            {
                int key = kv.Key;
                // Integer division reverses Key: 42003 / 1000 gives 42.
                int vid = key / 1000;
                if (vid != vehicleId) continue;
                var st = kv.Value;
                if (st != null && st.until > now) return true;
            }
            return false;
        }

        public static bool IsMGFireActive(int vehicleId, int seat)
        {
            int key = Key(vehicleId, seat);
            return mgFireByKey.TryGetValue(key, out var st) && st != null && st.until > Time.time;
        }

        public static bool TryGetMGAim(int vehicleId, int seat, out Vector3 originW, out Vector3 dirW)
        {
            originW = Vector3.zero;
            dirW = Vector3.forward;
            int key = Key(vehicleId, seat);
            if (!mgFireByKey.TryGetValue(key, out var st) || st == null) return false;
            originW = st.originW;
            // Returns true even after the marker has expired, so the caller gets the last known
            // aim. Use IsMGFireActive to check whether it is current.
            dirW = (st.dirW.sqrMagnitude > 1e-6f) ? st.dirW : Vector3.forward;
            return true;
        }

        public static void PlayMGShotFx(World world, int vehicleId, int seat, Vector3 originW, Vector3 dirW)
        {
            // Client-only: play shot FX + laser using authoritative aim.
            var ev = world.GetEntity(vehicleId) as EntityVehicle;
            if (ev == null) return;
            if (!Weapon_MG.TryGetSeatCfg(ev, seat, out var cfg)) return;

            var vt = ev.transform;
            try { vt = ev.GetVehicle()?.GetMeshTransform() ?? ev.transform; } catch { }

            try { WeaponFireFX.Play(cfg, vt); } catch { }
            try
            {
                string snd = cfg.GetString("SndFire", "");
                if (!string.IsNullOrEmpty(snd)) ev.PlayOneShot(snd, true, false, false, null, 1f);
            }
            catch { }

            // Laser + flash line to match remote aiming, even if this client hasn't updated muzzle aim recently.
            try
            {
                string muzzleName = cfg.GetString("MuzzleNode", "mg_muzzle");
                var muzzle = GM_Hardpoints.FindNode(vt, muzzleName);
                if (muzzle == null) muzzle = vt;

                // Bitmask covering every layer except layer 21.
                int mask = ~(1 << 21);

                // Range defaults to 220 and is clamped to at least 5.
                float range = Mathf.Max(5f, cfg.GetFloat("Range", 220f));
                Vector3 dir = (dirW.sqrMagnitude > 1e-6f) ? dirW.normalized : muzzle.forward;
                Vector3 impactW = originW + (dir * range);
                // The laser end sits range units along the aim from the received origin. It is
                // then made relative to Origin.position before being passed to WeaponLaser.Tick.
                Vector3 dp = impactW - Origin.position;

                WeaponLaser.Tick(vehicleId, seat, cfg, muzzle, dp, mask, range);
            }
            catch { }
        }
    }
}
