/*
 * Keeps a per-vehicle autopilot on/off flag in static dictionaries and syncs it between clients
 * and the server through network packages. A remote client's toggle updates its own flag first,
 * then sends a toggle package; the server applies it through ServerSet, which refuses to enable a
 * vehicle with nobody attached, and broadcasts the resulting state. A last-seen timestamp lets
 * brief occupancy gaps still count as occupied. ClearIfNoOccupants schedules a delayed hard stop
 * that TickPendingStops carries out once its deadline passes.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;

namespace ElreTix
{
    [Preserve]
    public class NetPackageVehicleAutopilot : NetPackage
    {
        int vehicleId;
        bool enabled;

        /// <summary>
        /// Only travels client to server; the server never sends this package.
        /// </summary>
        public override NetPackageDirection PackageDirection => NetPackageDirection.ToServer;

        /// <summary>
        /// Four bytes for the int id plus one byte for the bool, matching what write emits after
        /// the base header.
        /// </summary>
        public override int GetLength() => sizeof(int) + 1;

        public NetPackageVehicleAutopilot Setup(int vehicleId, bool enabled)
        {
            this.vehicleId = vehicleId;
            this.enabled = enabled;
            return this;
        }

        public override void write(PooledBinaryWriter w)
        {
            base.write(w);
            // Field order here must match read exactly: id first, then flag.
            w.Write(vehicleId);
            w.Write(enabled);
        }

        public override void read(PooledBinaryReader r)
        {
            vehicleId = r.ReadInt32();
            enabled = r.ReadBoolean();
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            if (world == null) return;
            // Clients that somehow receive this package ignore it; only the server owns the
            // authoritative state.
            if (!ConnectionManager.Instance.IsServer) return;

            // Unlike the toggle package, this applies the state without broadcasting it to other
            // clients.
            VehicleAutopilotManager.ServerSet(vehicleId, enabled);
        }
    }

    [Preserve]
    public class NetPackageVehicleAutopilotToggle : NetPackage
    {
        private int _vehicleId;
        private bool _state;

        public override NetPackageDirection PackageDirection => NetPackageDirection.ToServer;

        public override int GetLength() => sizeof(int) + 1;

        public NetPackageVehicleAutopilotToggle Setup(int vehicleId, bool state)
        {
            _vehicleId = vehicleId;
            _state = state;
            return this;
        }

        public override void read(PooledBinaryReader br)
        {
            _vehicleId = br.ReadInt32();
            _state = br.ReadBoolean();
        }

        public override void write(PooledBinaryWriter bw)
        {
            base.write(bw);
            bw.Write(_vehicleId);
            bw.Write(_state);
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            if (world == null) return;
            if (!ConnectionManager.Instance.IsServer) return;

            VehicleAutopilotManager.ServerSet(_vehicleId, _state);
            // Broadcasts Get rather than _state because ServerSet can refuse: a request to enable
            // an empty vehicle stores false, and false is what clients receive.
            VehicleAutopilotManager.BroadcastStateToClients(_vehicleId, VehicleAutopilotManager.Get(_vehicleId));
        }
    }

    public static class VehicleAutopilotManager
    {
        public static void ClearAll()
        {
            try
            {
                apState.Clear();
                lastOccupantSeen.Clear();
                pendingHardStopAt.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Authoritative on the server; on clients it mirrors broadcasts and local toggles. A
        /// missing key means off.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, bool> apState = new System.Collections.Generic.Dictionary<int, bool>();
        /// <summary>
        /// Time.time when an occupant was last observed, used for the grace window in
        /// HasAnyOccupantStable.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, float> lastOccupantSeen = new System.Collections.Generic.Dictionary<int, float>();
        /// <summary>
        /// Time.time deadline for a pending hard stop; at most one entry per vehicle.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, float> pendingHardStopAt = new System.Collections.Generic.Dictionary<int, float>();

        public static bool Get(int vehicleEntityId)
        {
            // An unknown vehicle id reads as off.
            return apState.TryGetValue(vehicleEntityId, out bool v) && v;
        }

        public static void ServerSet(int vehicleEntityId, bool on)
        {
            // If the world or the vehicle entity can't be found, this returns without touching
            // apState, so any earlier state stays. An existing but empty vehicle is forced to
            // false.
            if (on)
            {
                World w = GameManager.Instance?.World;
                if (w == null) return;

                Entity e = w.GetEntity(vehicleEntityId);
                EntityVehicle ev = e as EntityVehicle;
                if (ev == null) return;

                if (!HasAnyOccupant(ev))
                {
                    apState[vehicleEntityId] = false;
                    return;
                }

                apState[vehicleEntityId] = true;
            }
            else
            {
                apState[vehicleEntityId] = false;
            }

            if (on)
            {
                // Seeds the grace window so the vehicle counts as occupied for a few seconds even
                // if the seat check flickers.
                lastOccupantSeen[vehicleEntityId] = Time.time;

                World w = GameManager.Instance?.World;
                if (w != null)
                {
                    Entity e = w.GetEntity(vehicleEntityId);
                    EntityVehicle ev = e as EntityVehicle;
                    if (ev != null && ev.vehicleRB != null)
                    {
                        // Marks the rigidbody active, zeroes the no-driver ground and sleep
                        // timers, and wakes the body.
                        ev.RBActive = true;
                        ev.RBNoDriverGndTime = 0f;
                        ev.RBNoDriverSleepTime = 0f;
                        ev.vehicleRB.WakeUp();
                    }
                }
            }
        }

        public static void ClientSet(int vehicleEntityId, bool on)
        {
            // No occupant check here: the flag is stored exactly as given.
            apState[vehicleEntityId] = on;

            if (on)
            {
                lastOccupantSeen[vehicleEntityId] = Time.time;

                World w = GameManager.Instance?.World;
                if (w != null)
                {
                    Entity e = w.GetEntity(vehicleEntityId);
                    EntityVehicle ev = e as EntityVehicle;
                    if (ev != null && ev.vehicleRB != null)
                    {
                        ev.RBActive = true;
                        ev.RBNoDriverGndTime = 0f;
                        ev.RBNoDriverSleepTime = 0f;
                        try { ev.vehicleRB.WakeUp(); } catch { }
                    }
                }
            }
            else
            {
                // Each cleanup step has its own try, so a failure in one still lets the others
                // run.
                try
                {
                    World w = GameManager.Instance?.World;
                    if (w != null)
                    {
                        Entity e = w.GetEntity(vehicleEntityId);
                        EntityVehicle ev = e as EntityVehicle;
                        if (ev != null)
                        {
                            try { ev.vehicle?.FireEvent(Vehicle.Event.Stopped); } catch { }
                            StopAllAudioSources(ev);
                            try { WeaponSpin.StopAllForVehicle(vehicleEntityId, 16); } catch { }
                            try { WeaponLaser.HideVehicle(vehicleEntityId); } catch { }
                        }
                    }
                }
                catch { }

                // Dropping the timestamp ends any grace window, so the next stability check relies
                // only on current seats.
                ClearOccupantCache(vehicleEntityId);
            }
        }

        public static bool IsAllowed(EntityVehicle veh)
        {
            // Only EntityAirplanePro vehicles qualify.
            return veh is EntityAirplanePro;
        }

        public static bool IsAutoInputAllowed(EntityVehicle veh)
        {
            return true;
        }

        public static bool HasAnyOccupant(EntityVehicle veh)
        {
            if (veh == null) return false;
            // Any non-null attachment in any slot counts as an occupant.
            int count = veh.GetAttachMaxCount();
            for (int i = 0; i < count; i++)
            {
                if (veh.GetAttached(i) != null) return true;
            }
            return false;
        }

        public static bool HasAnyOccupantStable(EntityVehicle veh, float graceSeconds = 2.5f)
        {
            if (veh == null) return false;

            // The local player is checked separately. Both checks refresh the timestamp.
            if (LocalPlayerInside(veh))
            {
                lastOccupantSeen[veh.entityId] = Time.time;
                return true;
            }

            if (HasAnyOccupant(veh))
            {
                lastOccupantSeen[veh.entityId] = Time.time;
                return true;
            }

            // Example: last seen at t=10 with grace 2.5 gives true at t=12.4 and false at t=12.6.
            // A vehicle never seen occupied gives false.
            if (lastOccupantSeen.TryGetValue(veh.entityId, out float t))
                return (Time.time - t) <= graceSeconds;

            return false;
        }

        public static void ClearIfNoOccupants(EntityVehicle veh, float graceSeconds = 1.75f)
        {
            if (veh == null) return;

            if (HasAnyOccupantStable(veh, graceSeconds))
                return;

            // An already pending stop is left alone, so repeated calls never push its deadline
            // later.
            if (pendingHardStopAt.ContainsKey(veh.entityId))
                return;

            // Clearing the cache first means later stable checks report empty unless someone is
            // actually seated.
            ClearOccupantCache(veh.entityId);
            ScheduleHardStopIfEmpty(veh, Mathf.Max(0.05f, graceSeconds));
        }

        public static void ClientToggle(EntityVehicle veh)
        {
            if (veh == null) return;

            bool on = !Get(veh.entityId);

            // A host applies and broadcasts directly. A remote client updates its own copy without
            // the occupant check, then asks the server.
            if (ConnectionManager.Instance.IsServer)
            {
                ServerSet(veh.entityId, on);
                BroadcastStateToClients(veh.entityId, Get(veh.entityId));
            }
            else
            {
                apState[veh.entityId] = on;

                if (on)
                {
                    lastOccupantSeen[veh.entityId] = Time.time;

                    if (veh.vehicleRB != null)
                    {
                        veh.vehicleRB.WakeUp();
                    }
                }

                ConnectionManager.Instance.SendToServer(
                    NetPackageManager
                        .GetPackage<NetPackageVehicleAutopilotToggle>()
                        .Setup(veh.entityId, on),
                    false
                );
            }
        }

        public static void BroadcastStateToClients(int vehicleEntityId, bool on)
        {
            // On clients this is a no-op.
            if (!ConnectionManager.Instance.IsServer) return;

            var pkg =
                NetPackageManager
                    .GetPackage<NetPackageVehicleAutopilotSync>()
                    .Setup(vehicleEntityId, on);

            ConnectionManager.Instance.SendPackage(
                pkg,
                false,
                -1,
                -1,
                -1,
                null,
                192,
                false
            );
        }

        public static void ClearOccupantCache(int vehicleEntityId)
        {
            // Removing a missing key does nothing.
            lastOccupantSeen.Remove(vehicleEntityId);
        }

        public static void ScheduleHardStopIfEmpty(EntityVehicle veh, float delaySeconds = 1.75f)
        {
            if (veh == null) return;
            // Overwrites any earlier deadline. Example: Time.time 100 and delay 1.75 give 101.75.
            // A delay of 0 is floored to 0.05.
            pendingHardStopAt[veh.entityId] = Time.time + Mathf.Max(0.05f, delaySeconds);
        }

        /// <summary>
        /// Has to be called repeatedly per vehicle; pendingHardStopAt is consumed nowhere else.
        /// </summary>
        public static void TickPendingStops(EntityVehicle veh)
        {
            if (veh == null) return;
            if (!pendingHardStopAt.TryGetValue(veh.entityId, out float t)) return;
            if (Time.time < t) return;

            // The entry is removed before the occupancy check, so a vehicle reoccupied in time
            // loses its pending stop and is not checked again.
            pendingHardStopAt.Remove(veh.entityId);

            // Both checks are needed because the local player may not appear among the attached
            // slots when this runs.
            if (HasAnyOccupant(veh) || LocalPlayerInside(veh))
                return;

            ClearOccupantCache(veh.entityId);

            // With false, ServerSet only clears the flag and needs no world lookup.
            ServerSet(veh.entityId, false);

            // A process with a local player also runs the client-side shutdown: stopped event,
            // audio and weapon effects.
            if (!GameManager.IsDedicatedServer)
            {
                try { ClientSet(veh.entityId, false); } catch { }
            }

            // Does nothing unless this process is the server.
            BroadcastStateToClients(veh.entityId, false);

            try { veh.vehicle?.FireEvent(Vehicle.Event.Stopped); } catch { }
            StopAllAudioSources(veh);
        }

        private static bool LocalPlayerInside(EntityVehicle veh)
        {
            // Either missing link in the chain gives null, and that counts as not inside.
            EntityPlayerLocal p = GameManager.Instance?.World?.GetPrimaryPlayer();
            if (p == null) return false;

            return
                p.AttachedToEntity != null &&
                p.AttachedToEntity.entityId == veh.entityId;
        }

        static void StopAllAudioSources(EntityVehicle veh)
        {
            try
            {
                // The true argument includes inactive child objects, so sources on disabled
                // children are stopped too.
                AudioSource[] srcs = veh.GetComponentsInChildren<AudioSource>(true);
                if (srcs == null) return;

                for (int i = 0; i < srcs.Length; i++)
                {
                    if (srcs[i] != null) srcs[i].Stop();
                }
            }
            catch { }
        }
    }
}
