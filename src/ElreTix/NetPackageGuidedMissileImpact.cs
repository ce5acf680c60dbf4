/*
 * Carries a guided-missile impact report from a client to the server. Setup fills the fields,
 * write and read handle them in the same order, and ProcessPackage passes them with the sending
 * client to GuidedMissiles.ServerHandleImpact. The impact point travels as three floats and
 * becomes a Vector3 again on arrival.
 */
using UnityEngine;
using UnityEngine.Scripting;

namespace ElreTix
{
    [Preserve]
    public class NetPackageGuidedMissileImpact : NetPackage
    {
        private int ownerPlayerId;
        private int shooterId;
        private int fireSeq;
        private string ammoName;
        private float px, py, pz;

        public override NetPackageDirection PackageDirection { get { return NetPackageDirection.ToServer; } }

        public NetPackageGuidedMissileImpact Setup(int ownerPlayerId, int shooterId, int fireSeq, Vector3 impactWorldPos, string ammoName)
        {
            this.ownerPlayerId = ownerPlayerId;
            this.shooterId = shooterId;
            this.fireSeq = fireSeq;
            this.ammoName = ammoName ?? "";
            this.px = impactWorldPos.x;
            this.py = impactWorldPos.y;
            this.pz = impactWorldPos.z;
            return this;
        }

        public override void write(PooledBinaryWriter w)
        {
            base.write(w);
            w.Write(ownerPlayerId);
            w.Write(shooterId);
            w.Write(fireSeq);
            w.Write(ammoName ?? "");
            w.Write(px); w.Write(py); w.Write(pz);
        }

        public override void read(PooledBinaryReader r)
        {
            ownerPlayerId = r.ReadInt32();
            shooterId = r.ReadInt32();
            fireSeq = r.ReadInt32();
            // If the string read fails, the ammo name falls back to empty and the three position
            // floats are still read after it.
            try { ammoName = r.ReadString(); } catch { ammoName = ""; }
            px = r.ReadSingle(); py = r.ReadSingle(); pz = r.ReadSingle();
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            // Only a local, authoritative world handles the impact. A remote client that receives
            // this package ignores it.
            if (world == null || world.IsRemote()) return;
            GuidedMissiles.ServerHandleImpact(world, ownerPlayerId, shooterId, fireSeq, new Vector3(px, py, pz), ammoName, Sender);
        }

        public override int GetLength()
        {
            // id(4)+shooter(4)+seq(4)+string(2+bytes)+3*4
            int slen = ammoName != null ? ammoName.Length : 0;
            // Estimate at two bytes per character. For example, a 10-character ammo name gives
            // 4+4+4+2+20+12 = 46.
            return 4 + 4 + 4 + 2 + (slen * 2) + 12;
        }
    }
}
