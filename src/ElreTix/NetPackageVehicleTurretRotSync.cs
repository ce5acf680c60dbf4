/*
 * Syncs one seat's turret yaw and pitch for a vehicle across the network. A client sends its aim
 * to the server. The server ignores the seat the client claimed and finds the slot the sender
 * actually occupies. It then applies the angles locally, records them as the remote target and
 * re-broadcasts a new package. Receiving clients only store the angles through
 * WeaponTurretRotation.SetRemoteTarget and never send anything back. The turret angles come from
 * the seat's VW_SeatN property string on the vehicle's entity class.
 */
using UnityEngine;
using UnityEngine.Scripting;

namespace ElreTix
{
    [Preserve]
    public class NetPackageVehicleTurretRotSync : NetPackage
    {
        private int vehicleId;
        private int seat;
        private float yaw;
        private float pitch;

        public NetPackageVehicleTurretRotSync Setup(int vehicleId, int seat, float yaw, float pitch)
        {
            this.vehicleId = vehicleId;
            this.seat = seat;
            this.yaw = yaw;
            this.pitch = pitch;
            return this;
        }

        public override void write(PooledBinaryWriter w)
        {
            base.write(w);
            w.Write(vehicleId);
            // The seat is written as one byte and read back with ReadByte, so only values 0 to 255
            // arrive unchanged.
            w.Write((byte)seat);
            w.Write(yaw);
            w.Write(pitch);
        }

        public override void read(PooledBinaryReader r)
        {
            vehicleId = r.ReadInt32();
            seat = r.ReadByte();
            yaw = r.ReadSingle();
            pitch = r.ReadSingle();
        }

        public override int GetLength()
        {
            // 4 + 1 + 4 + 4
            return 13;
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            if (world == null) return;
            var ev = world.GetEntity(vehicleId) as EntityVehicle;
            if (ev == null) return;

            var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // The server branch needs both a server-side connection manager and a local world.
            // Every other case takes the client path.
            bool isServer = (cm != null && cm.IsServer && !world.IsRemote());

            if (isServer)
            {
                // Authoritative apply + re-broadcast
                ClientInfo ci = null;
                try { ci = Sender; } catch { ci = null; }
                if (ci == null) return;

                var sender = world.GetEntity(ci.entityId) as EntityPlayer;
                if (sender == null) return;

                // Compute sender's actual attach slot (prevents spoofing seat indexes)
                int slot = -1;
                try
                {
                    int cap = ev.GetAttachMaxCount();
                    // Scans every attach slot for the sender. The seat field carried in the
                    // package is never used on the server.
                    for (int i = 0; i < cap; i++)
                    {
                        var a = ev.GetAttached(i);
                        if (a != null && a.entityId == sender.entityId) { slot = i; break; }
                    }
                }
                catch { slot = -1; }

                // Only an occupant of this vehicle may aim its turrets.
                if (slot < 0) return;

                int useSeat = slot;

                // The sender must still be attached at that slot.
                bool attachedAtSlot = false;
                try
                {
                    var occ = ev.GetAttached(useSeat);
                    attachedAtSlot = (occ != null && occ.entityId == sender.entityId);
                }
                catch { attachedAtSlot = false; }

                if (!attachedAtSlot) return;

                // Apply on server
                ApplyTurretAnglesLocal(ev, useSeat, yaw, pitch);

                // Also keep the server-side turret rotation target consistent
                WeaponTurretRotation.SetRemoteTarget(vehicleId, useSeat, yaw, pitch);

                // Re-broadcast to everyone except sender
                try
                {
                    var pkg = NetPackageManager
                        .GetPackage<NetPackageVehicleTurretRotSync>()
                        .Setup(vehicleId, useSeat, yaw, pitch);

                    // The re-sent package carries the slot found above, not the seat the sender
                    // put in its request.
                    cm.SendPackage(pkg, false, -1, ci.entityId, vehicleId, null, 75, false);
                }
                catch { }

                return;
            }
            else
            {
                // Client-side: just update remote target (do not echo back)
                if (!world.IsRemote()) return;
                // Clients use the seat exactly as received. On the server path it was replaced by
                // the occupied slot before the package was re-sent.
                WeaponTurretRotation.SetRemoteTarget(vehicleId, seat, yaw, pitch);
                return;
            }
        }

        /// <summary>
        /// Reads the property for the given seat (seat 2 reads VW_Seat2) and parses it into a
        /// VW_SeatConfig. It then calls WeaponTurretRotation.ApplyAngles with the vehicle's mesh
        /// transform, or the entity transform if there is none. A missing or unparsable config
        /// skips the rotation without any error.
        /// </summary>
        private static void ApplyTurretAnglesLocal(EntityVehicle ev, int seat, float yaw, float pitch)
        {
            if (ev == null) return;

            // Get seat config from VW_SeatN
            VW_SeatConfig cfg = null;
            try
            {
                var ec = ev.EntityClass;
                var d = ec?.Properties?.Values;
                if (d != null && d.TryGetValue("VW_Seat" + seat, out var s) && !string.IsNullOrEmpty(s))
                    cfg = VW_SeatConfig.Parse(s);
            }
            catch { cfg = null; }
            if (cfg == null) return;

            // Transform used by local turret rotation writes
            Transform tt = null;
            try { tt = ev.GetVehicle()?.GetMeshTransform(); } catch { tt = null; }
            if (tt == null) tt = ev.transform;

            WeaponTurretRotation.ApplyAngles(ev.entityId, seat, tt, cfg, yaw, pitch, false);
        }
    }
}
