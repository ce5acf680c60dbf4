/*
 * Defines two server-to-client effect packages. The guided-missile one carries an impact point and
 * effect name, and on a remote client it spawns the effect through
 * GuidedMissiles.ClientSpawnImpactFx. The machine-gun one carries a vehicle, seat, muzzle origin
 * and aim direction. On every receiver except a dedicated server, it marks the seat as firing in
 * VehicleRemoteFx and then plays the shot effects.
 */
using UnityEngine;
using UnityEngine.Scripting;

namespace ElreTix
{
    [Preserve]
    public class NetPackageGuidedMissileImpactFX : NetPackage
    {
        private float px, py, pz;
        private string fxName;

        public override NetPackageDirection PackageDirection { get { return NetPackageDirection.ToClient; } }

        public NetPackageGuidedMissileImpactFX Setup(Vector3 impactWorldPos, string fxName)
        {
            px = impactWorldPos.x; py = impactWorldPos.y; pz = impactWorldPos.z;
            this.fxName = fxName ?? "";
            return this;
        }

        public override void write(PooledBinaryWriter w)
        {
            base.write(w);
            w.Write(px); w.Write(py); w.Write(pz);
            w.Write(fxName ?? "");
        }

        public override void read(PooledBinaryReader r)
        {
            px = r.ReadSingle(); py = r.ReadSingle(); pz = r.ReadSingle();
            // A failed name read leaves an empty effect name instead of failing the whole package.
            try { fxName = r.ReadString(); } catch { fxName = ""; }
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            // Only remote clients spawn the effect. A host with a local world ignores it.
            if (world == null || !world.IsRemote()) return;
            GuidedMissiles.ClientSpawnImpactFx(new Vector3(px, py, pz), fxName);
        }

        public override int GetLength()
        {
            // rough estimate: 3 floats + length-prefixed string
            int slen = string.IsNullOrEmpty(fxName) ? 0 : fxName.Length;
            // Estimate at two bytes per character: a 6-character name gives 12+2+12 = 26.
            return 12 + 2 + (slen * 2);
        }
    }

    // MG fire VFX for remote clients: play shot FX + laser line based on authoritative aim.
    [Preserve]
    public class NetPackageVehicleMGFireFX : NetPackage
    {
        private int vehicleId;
        private int seat;
        private float ox, oy, oz;
        private float dx, dy, dz;

        public override NetPackageDirection PackageDirection { get { return NetPackageDirection.ToClient; } }

        public NetPackageVehicleMGFireFX Setup(int vehicleId, int seat, Vector3 originW, Vector3 dirW)
        {
            this.vehicleId = vehicleId;
            this.seat = seat;
            this.ox = originW.x; this.oy = originW.y; this.oz = originW.z;
            this.dx = dirW.x; this.dy = dirW.y; this.dz = dirW.z;
            return this;
        }

        public override void write(PooledBinaryWriter w)
        {
            base.write(w);
            w.Write(vehicleId);
            // Seat goes out as a full int here, unlike the turret sync package, so write and read
            // must both stay Int32.
            w.Write(seat);
            w.Write(ox); w.Write(oy); w.Write(oz);
            w.Write(dx); w.Write(dy); w.Write(dz);
        }

        public override void read(PooledBinaryReader r)
        {
            vehicleId = r.ReadInt32();
            seat = r.ReadInt32();
            ox = r.ReadSingle(); oy = r.ReadSingle(); oz = r.ReadSingle();
            dx = r.ReadSingle(); dy = r.ReadSingle(); dz = r.ReadSingle();
        }

        /// <summary>
        /// 4 for vehicleId, 4 for seat and six floats at 4 each, 32 in total.
        /// </summary>
        public override int GetLength() => 4 + 4 + (6 * 4);

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            if (world == null) return;
            // Skipped on a dedicated server. A listen host still plays it.
            if (GameManager.IsDedicatedServer) return;

            Vector3 originW = new Vector3(ox, oy, oz);
            Vector3 dirW = new Vector3(dx, dy, dz);

            // The marker is stamped before the effects play, so IsMGFireActive and TryGetMGAim
            // already see this shot's aim.
            VehicleRemoteFx.MarkMGFire(vehicleId, seat, Time.time, originW, dirW);
            VehicleRemoteFx.PlayMGShotFx(world, vehicleId, seat, originW, dirW);
        }
    }
}
