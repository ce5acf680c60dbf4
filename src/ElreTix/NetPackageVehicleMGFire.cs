/*
 * Carries one machine-gun shot from a client to the server. Setup fills the fields, and write
 * serializes them after the base header. On the receiving side, read must consume them in the same
 * order: vehicle id, seat, origin x/y/z, direction x/y/z, fireSeq, then ammo name. Any change to
 * that order makes every later field misread. ProcessPackage then passes the rebuilt vectors and
 * the sender to Weapon_MG.ServerHandleFire, but only in a world that is not remote.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Scripting;

namespace ElreTix
{
    // ================================================================
    // NetPackageVehicleMGFire
    // 携带 MG 开火包：载具 entityId、座位号、发射原点/方向、
    // fireSeq 与弹种名称。
    // ================================================================
    [Preserve]
    public class NetPackageVehicleMGFire : NetPackage
    {
        private int vehicleId;
        private int seat;
        private float ox;
        private float oy;
        private float oz;
        private float dx;
        private float dy;
        private float dz;
        private int fireSeq;
        private string ammoName;

        public override NetPackageDirection PackageDirection => NetPackageDirection.ToServer;

        /// <summary>
        /// Returns a fixed size estimate that does not grow with the length of the ammo name.
        /// </summary>
        public override int GetLength() => 256;

        public NetPackageVehicleMGFire Setup(int vehicleId, int seat, Vector3 originW, Vector3 dirW,
                                              int fireSeq, string ammoName)
        {
            this.vehicleId = vehicleId;
            this.seat = seat;
            this.ox = originW.x; this.oy = originW.y; this.oz = originW.z;
            this.dx = dirW.x;    this.dy = dirW.y;    this.dz = dirW.z;
            this.fireSeq = fireSeq;
            // 把 null 归一为空串，再交给 BinaryWriter.Write(string)。
            this.ammoName = ammoName ?? string.Empty;
            // Returns itself so that creating and setting up a package can be chained in one
            // expression.
            return this;
        }

        public override void read(PooledBinaryReader r)
        {
            vehicleId = r.ReadInt32();
            seat      = r.ReadInt32();
            ox = r.ReadSingle(); oy = r.ReadSingle(); oz = r.ReadSingle();
            dx = r.ReadSingle(); dy = r.ReadSingle(); dz = r.ReadSingle();
            fireSeq = r.ReadInt32();
            ammoName = r.ReadString();
        }

        public override void write(PooledBinaryWriter w)
        {
            base.write(w);
            w.Write(vehicleId);
            w.Write(seat);
            w.Write(ox); w.Write(oy); w.Write(oz);
            w.Write(dx); w.Write(dy); w.Write(dz);
            w.Write(fireSeq);
            // Coalesced again because a package written without calling Setup would still hold
            // null here.
            w.Write(ammoName ?? string.Empty);
        }

        // 非远端世界收到 MG 开火包后交给 Weapon_MG 处理。
        public override void ProcessPackage(World world, GameManager callbacks)
        {
            if (world == null || world.IsRemote()) return;
            Weapon_MG.ServerHandleFire(world, vehicleId, seat, new Vector3(ox, oy, oz),
                                       new Vector3(dx, dy, dz), fireSeq, ammoName, Sender);
        }
    }
}
