/*
 * Carries a guided-missile fire request from client to server and passes it to
 * GuidedMissiles.ServerHandleFire there. Setup fills the fields, write serializes them in a fixed
 * order that read must mirror, and ProcessPackage runs the handler only on a non-remote world. The
 * fallback and aim positions travel as separate float triples and are rebuilt into vectors on
 * arrival.
 */
using UnityEngine;
using UnityEngine.Scripting;

namespace ElreTix
{
    // Client -> Server: guided missile fire request.
    [Preserve]
    public class NetPackageGuidedMissileFire : NetPackage
    {
        private int ownerPlayerId;
        private int shooterId;
        private int targetId;

        private float fx;
        private float fy;
        private float fz;

        private float ax;
        private float ay;
        private float az;

        private int fireSeq;
        private int shotsToFire;
        private string ammoName = "";
        private bool lockConfirmedAtFire;

        /// <summary>
        /// Returns the same instance so creation and setup can be chained. A null ammoName is
        /// stored as empty, so write never sends null.
        /// </summary>
        public NetPackageGuidedMissileFire Setup(
            int ownerPlayerId,
            int shooterId,
            int targetId,
            Vector3 fallbackWorldPos,
            Vector3 aimWorldPos,
            int fireSeq,
            int shotsToFire,
            string ammoName,
            bool lockConfirmedAtFire)
        {
            this.ownerPlayerId = ownerPlayerId;
            this.shooterId = shooterId;
            this.targetId = targetId;

            fx = fallbackWorldPos.x;
            fy = fallbackWorldPos.y;
            fz = fallbackWorldPos.z;

            ax = aimWorldPos.x;
            ay = aimWorldPos.y;
            az = aimWorldPos.z;

            this.fireSeq = fireSeq;
            this.shotsToFire = shotsToFire;
            this.ammoName = ammoName ?? "";
            this.lockConfirmedAtFire = lockConfirmedAtFire;
            return this;
        }

        public override NetPackageDirection PackageDirection
        {
            get { return NetPackageDirection.ToServer; }
        }

        public override void write(PooledBinaryWriter w)
        {
            base.write(w);

            // Fields follow the base header in exactly the order read consumes them; reordering
            // either side shifts every later value.
            w.Write(ownerPlayerId);
            w.Write(shooterId);
            w.Write(targetId);

            w.Write(fx);
            w.Write(fy);
            w.Write(fz);

            w.Write(ax);
            w.Write(ay);
            w.Write(az);

            w.Write(fireSeq);
            w.Write(shotsToFire);
            w.Write(ammoName ?? "");
            w.Write(lockConfirmedAtFire);
        }

        public override void read(PooledBinaryReader r)
        {
            ownerPlayerId = r.ReadInt32();
            shooterId = r.ReadInt32();
            targetId = r.ReadInt32();

            fx = r.ReadSingle();
            fy = r.ReadSingle();
            fz = r.ReadSingle();

            ax = r.ReadSingle();
            ay = r.ReadSingle();
            az = r.ReadSingle();

            fireSeq = r.ReadInt32();

            // Backwards compatibility: older packages did not carry these fields.
            try { shotsToFire = r.ReadInt32(); } catch { shotsToFire = 1; }
            try { ammoName = r.ReadString(); } catch { ammoName = ""; }
            try { lockConfirmedAtFire = r.ReadBoolean(); } catch { lockConfirmedAtFire = false; }
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            if (world == null)
                return;

            // Only a non-remote world, the side that runs the simulation, acts on the request, so
            // a client that receives it does nothing.
            if (world.IsRemote())
                return;

            ClientInfo sender = null;
            try
            {
                // Reading Sender is guarded: if it throws, the handler gets a null sender instead
                // of the package failing.
                sender = Sender;
            }
            catch
            {
                sender = null;
            }

            GuidedMissiles.ServerHandleFire(
                world,
                ownerPlayerId,
                shooterId,
                targetId,
                new Vector3(fx, fy, fz),
                new Vector3(ax, ay, az),
                fireSeq,
                shotsToFire,
                sender,
                ammoName,
                lockConfirmedAtFire
            );
        }

        public override int GetLength()
        {
            int ammoLen = ammoName != null ? ammoName.Length : 0;
            // The size is a fixed 47 plus two per character of ammoName, so an ammoName of
            // "missile" gives 61 and an empty name gives 47.
            return 47 + (ammoLen * 2);
        }
    }
}
