/*
 * Drives vehicle-mounted weapons on clients, at most once per frame per vehicle, using per-seat
 * settings read from the entity class properties VW_Seat0, VW_Seat1 and so on. Tick first shows or
 * hides every seat's VisualNode according to the installed mods. On the remote path, used when the
 * local player is not aboard, it animates all seats from replicated fire and aim state. On the
 * local path it resolves the player's seat, animates the other seats the same way, and dispatches
 * only that seat's weapon. The two maps, keyed by vehicle entity id, carry frame and last-seat
 * state between calls until ClearAll empties them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElreTix
{
    public static class VehicleWeapons
    {
        /// <summary>
        /// Holds the seat the local player had in each vehicle on the previous local tick; a
        /// different seat this tick triggers a spin and laser reset for that vehicle.
        /// </summary>
        private static readonly Dictionary<int, int> _lastSeatByVehicle = new Dictionary<int, int>();
        /// <summary>
        /// Holds the Unity frame number of the last Tick for each vehicle, so a second call in the
        /// same frame is ignored.
        /// </summary>
        private static readonly Dictionary<int, int> _tickFrameByVehicle = new Dictionary<int, int>();

        /// <summary>
        /// Empties both maps, so the next Tick for any vehicle runs in full and sees no previous
        /// seat.
        /// </summary>
        public static void ClearAll()
        {
            _lastSeatByVehicle.Clear();
            _tickFrameByVehicle.Clear();
        }

        public static void Tick(int vehicleEntityId, Transform vehicleTransform, bool isRemoteVehicle, int seatLocal, bool isLocalPlayerInVehicle)
        {
            // Dedicated: EntityVehicle.Update still runs; GameManager.Instance may be null — skip all weapon / LocalPlayerUI work.
            if (GameManager.IsDedicatedServer)
                return;

            int frame = Time.frameCount;
            // If Tick already ran for this vehicle in the current frame, it returns before any
            // work, even when called with different arguments.
            if (_tickFrameByVehicle.TryGetValue(vehicleEntityId, out var lastF) && lastF == frame)
                return;
            _tickFrameByVehicle[vehicleEntityId] = frame;

            var w = GameManager.Instance?.World;
            if (w == null)
            {
                // With no world, or no entity for this id, there is nothing to drive, so only the
                // missile HUD for this id is hidden.
                GuidedMissileHud.Hide(vehicleEntityId);
                return;
            }

            var vehicle = w.GetEntity(vehicleEntityId);
            if (vehicle == null)
            {
                GuidedMissileHud.Hide(vehicleEntityId);
                return;
            }

            // ALWAYS update visual parts for ALL configured seats (mod visibility), independent of occupancy
            UpdateVisualsAllSeats(vehicle, vehicleTransform);

            // If this is a remote vehicle or the local player is not aboard, we still keep spin/FX visuals
            // from VehicleRemoteFx, but we must NOT call functional tick paths (fire emission / fire anim / TurretGroup apply).
            if (isRemoteVehicle || !isLocalPlayerInVehicle)
            {
                // The remote path never dispatches a weapon, so the missile HUD is hidden, and
                // skipSeat -1 lets every configured seat be animated from replicated state.
                GuidedMissileHud.Hide(vehicleEntityId);

                // Drive clientside turret visuals ONLY from replicated seat state + muzzle registry.
                TickRemoteWeaponVisuals(vehicle, vehicleTransform, vehicleEntityId, skipSeat: -1);
                // Spin sounds on seats 0-15 and the vehicle's lasers are cleared only when no
                // replicated effect is running for this vehicle, so remote firing keeps its
                // visuals.
                if (!VehicleRemoteFx.HasAnyActiveForVehicle(vehicleEntityId))
                {
                    WeaponLaser.HideVehicle(vehicleEntityId);
                    WeaponSpin.StopAllForVehicle(vehicleEntityId, 16);
                }
                // Dropping the stored seat means a later return to the vehicle is not treated as a
                // seat change.
                _lastSeatByVehicle.Remove(vehicleEntityId);
                return;
            }

            // Local path
            WeaponLaser.HideVehicle(vehicleEntityId);

            // The seat found from the primary player's attachment replaces the caller's value; if
            // the player is not attached here or no seat is found, the caller's value is kept.
            seatLocal = ResolveSeatLocal(w, vehicleEntityId, seatLocal);

            // The local seat is skipped here, so its turret and barrel are driven only by the
            // dispatched weapon and not also by replicated state.
            TickRemoteWeaponVisuals(vehicle, vehicleTransform, vehicleEntityId, skipSeat: seatLocal);

            // Example: moving from seat 0 to seat 1 stops spin sounds on seats 0-15 and hides the
            // vehicle's lasers before seat 1's weapon ticks, so seat 0's loop does not keep
            // playing.
            if (_lastSeatByVehicle.TryGetValue(vehicleEntityId, out var lastSeat) && lastSeat != seatLocal)
            {
                WeaponSpin.StopAllForVehicle(vehicleEntityId, 16);
                WeaponLaser.HideVehicle(vehicleEntityId);
            }
            _lastSeatByVehicle[vehicleEntityId] = seatLocal;

            // Pick per-seat and dispatch ONLY the matching weapon
            if (seatLocal < 0)
            {
                GuidedMissileHud.Hide(vehicleEntityId);
                return;
            }

            // Each early exit from here on hides the missile HUD, because no missile weapon will
            // tick this frame: there is no enabled config, the required mod is missing, or the
            // Weapon name is empty.
            if (!TryGetSeatConfig(vehicle, seatLocal, out var cfg))
            {
                GuidedMissileHud.Hide(vehicleEntityId);
                return;
            }

            if (!GM_Utils.VehicleHasMod(vehicle, cfg.GetString("RequiredMod", "")))
            {
                GuidedMissileHud.Hide(vehicleEntityId);
                return;
            }

            var weapon = cfg.GetString("Weapon", "");
            if (string.IsNullOrEmpty(weapon))
            {
                GuidedMissileHud.Hide(vehicleEntityId);
                return;
            }

            DispatchWeaponTick(weapon, vehicleEntityId, vehicleTransform, seatLocal, cfg);
        }

        /// <summary>
        /// MP resolution: AttachedToEntity + attach slot, with a seat scan as fallback.
        /// </summary>
        private static int ResolveSeatLocal(World w, int vehicleEntityId, int seatLocal)
        {
            var player = w.GetPrimaryPlayer();
            // The caller's seat is returned unchanged unless the primary player is attached to
            // this exact vehicle.
            if (player == null || player.AttachedToEntity == null || player.AttachedToEntity.entityId != vehicleEntityId)
                return seatLocal;

            int slot = player.AttachedToEntity.FindAttachSlot(player);
            // FindAttachSlot can report -1 for an attached player, so the seats are scanned by
            // entity id; if neither finds the player, the caller's seat is returned.
            if (slot < 0 && player.AttachedToEntity is EntityVehicle veh)
            {
                int maxSeats = veh.GetAttachMaxCount();
                for (int seat = 0; seat < maxSeats; seat++)
                {
                    var attached = veh.GetAttached(seat);
                    if (attached != null && attached.entityId == player.entityId)
                    {
                        slot = seat;
                        break;
                    }
                }
            }
            return slot >= 0 ? slot : seatLocal;
        }

        private static bool TryGetSeatConfig(Entity vehicle, int seatLocal, out VW_SeatConfig cfg)
        {
            cfg = null;

            Dictionary<string, string> v = vehicle.EntityClass?.Properties?.Values;
            if (v == null)
                return false;

            // Example: seat 2 reads property VW_Seat2. A missing or empty value returns false with
            // cfg null, while a value with Enabled=false returns false with cfg still parsed.
            string key = $"VW_Seat{seatLocal}";
            if (!v.TryGetValue(key, out var raw) || string.IsNullOrEmpty(raw))
                return false;

            cfg = VW_SeatConfig.Parse(raw);
            return cfg.GetBool("Enabled", true);
        }

        private static void DispatchWeaponTick(string weapon, int vehicleEntityId, Transform vehicleTransform, int seatLocal, VW_SeatConfig cfg)
        {
            // A null weapon becomes empty, and matching ignores case, so "GM", "gm" and
            // "GuidedMissile" all reach the missile branch.
            var w = (weapon ?? "").ToLowerInvariant();

            // Optional convenience: TurretGroup fallback from weapon type (kept compatible with RemoteFX)
            if (string.IsNullOrEmpty(cfg.GetString("TurretGroup", "")))
            {
                // A TurretGroup is filled in only when the seat has none of its own: "missiles"
                // for guided missiles and "mg" for mg; other weapon types stay without one.
                if (w == "guidedmissile" || w == "gm") cfg.SetString("TurretGroup", "missiles");
                else if (w == "mg") cfg.SetString("TurretGroup", "mg");
            }

            switch (w)
            {
                case "mg":
                    Weapon_MG.Tick(vehicleEntityId, vehicleTransform, seatLocal, cfg);
                    break;

                case "guidedmissile":
                case "gm":
                    // The missile tick receives only the vehicle id, the transform and the seat;
                    // the parsed cfg is not passed on.
                    GuidedMissiles.TickFromAirplanePro(vehicleEntityId, vehicleTransform, false, true, seatLocal);
                    break;

                default:
                    // An unrecognised weapon name ticks nothing and hides the missile HUD.
                    GuidedMissileHud.Hide(vehicleEntityId);
                    break;
            }
        }
        /// <summary>
        /// Animates every configured, enabled seat except skipSeat from replicated state: turret
        /// smoothing for all of them, and for mg seats a barrel spin plus a laser beam only while
        /// VehicleRemoteFx reports fire for that seat.
        /// </summary>
        private static void TickRemoteWeaponVisuals(Entity vehicle, Transform vehicleTransform, int vehicleEntityId, int skipSeat)
        {
            if (vehicle == null || vehicleTransform == null) return;

            var v = vehicle.EntityClass?.Properties?.Values;
            if (v == null) return;

            // The seat count falls back to 8 when the entity is not a vehicle or reports no seats,
            // and is capped at 16: 20 seats scan 0-15, and 0 seats scan 0-7.
            int seatCount = 8;
            var ev = vehicle as EntityVehicle;
            if (ev != null)
            {
                int max = ev.GetAttachMaxCount();
                if (max > 0) seatCount = Mathf.Clamp(max, 1, 16);
            }

            for (int seat = 0; seat < seatCount; seat++)
            {
                if (seat == skipSeat) continue;

                string key = $"VW_Seat{seat}";
                if (!v.TryGetValue(key, out var raw) || string.IsNullOrEmpty(raw)) continue;

                var cfg = VW_SeatConfig.Parse(raw);
                if (cfg == null || !cfg.GetBool("Enabled", true)) continue;

                // Drive turret smoothing for every other configured seat.
                WeaponTurretRotation.TickRemoteSmoothing(vehicleEntityId, seat, vehicleTransform, cfg, false);

                var weapon = (cfg.GetString("Weapon", "") ?? "").ToLowerInvariant();
                if (weapon != "mg") continue;

                // spin/FX only when replicated fire timeout is live for this seat.
                bool fire = VehicleRemoteFx.IsMGFireActive(vehicleEntityId, seat);

                // Spin is always ticked with sound disabled, so remote barrels wind down smoothly
                // after fire stops but never play spin audio from here.
                WeaponSpin.Tick(vehicleEntityId, seat, cfg, vehicleTransform, fire, false);
                if (!fire)
                {
                    WeaponLaser.Hide(vehicleEntityId, seat);
                    continue;
                }

                string muzzleNode = cfg.GetString("MuzzleNode", "mg_muzzle");
                var muzzle = GM_Hardpoints.FindNode(vehicleTransform, muzzleNode) ?? vehicleTransform;
                // The mask includes every layer except 21.
                int laserMask = ~(1 << 21);
                // Range has a floor of 5 and defaults to 220, so a configured value of 2 becomes
                // 5.
                float range = Mathf.Max(5f, cfg.GetFloat("Range", 220f));
                Vector3 aimTarget = muzzle.position + (muzzle.forward * range);
                // Prefer replicated seat aim for remote MG beams.
                if (VehicleRemoteFx.TryGetMGAim(vehicleEntityId, seat, out var rStart, out var rFwd))
                {
                    // A near-zero replicated forward falls back to the muzzle's forward. The
                    // replicated start is shifted by Origin.position so the target is in the same
                    // space as the muzzle-based default.
                    var worldForward = rFwd.sqrMagnitude > 0.000001f ? rFwd.normalized : muzzle.forward;
                    aimTarget = rStart + (worldForward * range) - Origin.position;
                }
                WeaponLaser.Tick(vehicleEntityId, seat, cfg, muzzle, aimTarget, laserMask, range);
            }
        }

        // Shows/Hides each seat's configured VisualNode based on the current loadout,
        // regardless of whether there are players on the vehicle. This guarantees
        // visual state is consistent no matter who sits where.
        private static void UpdateVisualsAllSeats(Entity vehicle, Transform vehicleTransform)
        {
            if (vehicleTransform == null) return;
            var v = vehicle?.EntityClass?.Properties?.Values;
            if (v == null) return;

            // Seats are counted as in TickRemoteWeaponVisuals: 8 by default, otherwise the
            // vehicle's count capped to the range 1..16.
            int seatCount = 8;
            var ev = vehicle as EntityVehicle;
            if (ev != null)
            {
                int max = ev.GetAttachMaxCount();
                if (max > 0) seatCount = Mathf.Clamp(max, 1, 16);
            }

            for (int seat = 0; seat < seatCount; seat++)
            {
                string key = $"VW_Seat{seat}";
                if (!v.TryGetValue(key, out var raw) || string.IsNullOrEmpty(raw)) continue;

                var cfg = VW_SeatConfig.Parse(raw);
                if (!cfg.GetBool("Enabled", true)) continue;

                var visNode = cfg.GetString("VisualNode", "");
                if (string.IsNullOrEmpty(visNode)) continue;

                var requiredMod = cfg.GetString("RequiredMod", "");
                // A seat's VisualNode is shown exactly when the vehicle has that seat's
                // RequiredMod and is hidden otherwise; seats that are disabled or have no
                // VisualNode are left untouched.
                bool show = GM_Utils.VehicleHasMod(vehicle, requiredMod);
                GM_Utils.SetVisualNodeActive(vehicleTransform, visNode, show);
            }
        }
    }
}
