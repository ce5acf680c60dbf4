/*
 * Defines two packets that the server sends to clients for vehicle weapons. The missile packet is
 * filled by Setup on the sender and serialized by write. On the receiving client, read rebuilds
 * it, and ProcessPackage turns the flat fields back into vectors and an optional MissileConfig
 * before passing everything to GuidedMissiles.ClientHandleVisualSpawn. The machine-gun ammo packet
 * follows the same Setup, write, read and ProcessPackage path and ends in Weapon_MG.ClientAmmoAck.
 * In both packets read must consume fields in exactly the order write emits them, and
 * ProcessPackage acts only when the world reports it is remote.
 */
using UnityEngine;

namespace ElreTix
{
    [UnityEngine.Scripting.Preserve]
    public class NetPackageGuidedMissileVisualSpawn : NetPackage
    {
        /// <summary>
        /// These identifiers and counts are copied as given from Setup and passed unchanged to the
        /// client handler; none of them is interpreted here.
        /// </summary>
        private int ownerPlayerId;
        private int shooterId;
        private int targetId;
        private int seatLocal;
        private int shots;
        private int fireSeq;
        private bool lockConfirmedAtFire;
        private string ammoName;
        /// <summary>
        /// The two vectors are kept as separate floats so write and read can treat them as plain
        /// singles. fx/fy/fz hold the fallback position and ax/ay/az the aim position, and
        /// ProcessPackage rebuilds both as Vector3.
        /// </summary>
        private float fx, fy, fz;
        private float ax, ay, az;

        /// <summary>
        /// True when Setup received a MissileConfig or read decoded the config block. It decides
        /// whether the cfg_ fields are written, counted in GetLength and turned back into a
        /// MissileConfig.
        /// </summary>
        private bool hasCfg;
        private float cfg_maxSpeed;
        private float cfg_accel;
        private float cfg_turnRate;
        private float cfg_startSpeed;
        private float cfg_lifeTime;
        private float cfg_armingDelay;
        private float cfg_noTargetGravity;
        private float cfg_maxTravelDistance;
        private float cfg_fallbackDistance;
        private float cfg_visualScale;
        private string cfg_weaponNodePrefix;
        private string cfg_weaponNode;
        private int cfg_weaponMax;
        private string cfg_visualModel;
        private bool cfg_alternateFire;

        public override NetPackageDirection PackageDirection
        {
            // The packet travels from server to clients only.
            get { return NetPackageDirection.ToClient; }
        }

        /// <summary>
        /// Returns this so the call can be chained into a send. A null config means no config block
        /// is sent and the client handler receives a null MissileConfig.
        /// </summary>
        public NetPackageGuidedMissileVisualSpawn Setup(
            int ownerPlayerId,
            int shooterId,
            int targetId,
            int seatLocal,
            int shots,
            Vector3 fallbackWorldPos,
            Vector3 aimWorldPos,
            int fireSeq,
            string ammoName,
            bool lockConfirmedAtFire,
            MissileConfig cfgFromServer)
        {
            this.ownerPlayerId = ownerPlayerId;
            this.shooterId = shooterId;
            this.targetId = targetId;
            this.seatLocal = seatLocal;
            this.shots = shots;
            this.fireSeq = fireSeq;

            // The name is turned into an empty string here so write never has to serialize null.
            if (ammoName == null) ammoName = "";
            this.ammoName = ammoName;

            this.lockConfirmedAtFire = lockConfirmedAtFire;

            this.fx = fallbackWorldPos.x;
            this.fy = fallbackWorldPos.y;
            this.fz = fallbackWorldPos.z;

            this.ax = aimWorldPos.x;
            this.ay = aimWorldPos.y;
            this.az = aimWorldPos.z;

            if (cfgFromServer != null)
            {
                hasCfg = true;

                cfg_maxSpeed = cfgFromServer.maxSpeed;
                cfg_accel = cfgFromServer.accel;
                cfg_turnRate = cfgFromServer.turnRate;
                cfg_startSpeed = cfgFromServer.startSpeed;
                cfg_lifeTime = cfgFromServer.lifeTime;
                cfg_armingDelay = cfgFromServer.armingDelay;
                cfg_noTargetGravity = cfgFromServer.noTargetGravity;
                cfg_maxTravelDistance = cfgFromServer.maxTravelDistance;
                cfg_fallbackDistance = cfgFromServer.fallbackDistance;
                cfg_visualScale = cfgFromServer.visualScale;

                // Null strings become empty here and again in write and ProcessPackage, so each
                // stage sees a non-null value.
                cfg_weaponNodePrefix = cfgFromServer.weaponNodePrefix ?? "";
                cfg_weaponNode = cfgFromServer.weaponNode ?? "";
                cfg_weaponMax = cfgFromServer.weaponMax;

                cfg_visualModel = cfgFromServer.visualModel ?? "";
                cfg_alternateFire = cfgFromServer.alternateFire;
            }
            else
            {
                // Only the flag controls serialization; the numeric cfg_ fields are left untouched
                // and are not written while it is false.
                hasCfg = false;
                cfg_visualModel = "";
                cfg_alternateFire = false;
            }

            return this;
        }

        /// <summary>
        /// This overload is for senders without a config; it forwards null, so hasCfg ends up
        /// false.
        /// </summary>
        public NetPackageGuidedMissileVisualSpawn Setup(
            int ownerPlayerId,
            int shooterId,
            int targetId,
            int seatLocal,
            int shots,
            Vector3 fallbackWorldPos,
            Vector3 aimWorldPos,
            int fireSeq,
            string ammoName,
            bool lockConfirmedAtFire)
        {
            return Setup(
                ownerPlayerId,
                shooterId,
                targetId,
                seatLocal,
                shots,
                fallbackWorldPos,
                aimWorldPos,
                fireSeq,
                ammoName,
                lockConfirmedAtFire,
                null);
        }

        public override void write(PooledBinaryWriter w)
        {
            // Base data comes first, and every field after it must match read's order field for
            // field.
            base.write(w);

            w.Write(ownerPlayerId);
            w.Write(shooterId);
            w.Write(targetId);
            w.Write(seatLocal);
            w.Write(shots);
            w.Write(fireSeq);
            w.Write(lockConfirmedAtFire);

            w.Write(ammoName ?? "");

            w.Write(fx);
            w.Write(fy);
            w.Write(fz);

            w.Write(ax);
            w.Write(ay);
            w.Write(az);

            // The flag is written before the optional block so the reader knows whether to expect
            // it; when the flag is false nothing more follows.
            w.Write(hasCfg);

            if (hasCfg)
            {
                w.Write(cfg_maxSpeed);
                w.Write(cfg_accel);
                w.Write(cfg_turnRate);
                w.Write(cfg_startSpeed);
                w.Write(cfg_lifeTime);
                w.Write(cfg_armingDelay);
                w.Write(cfg_noTargetGravity);
                w.Write(cfg_maxTravelDistance);
                w.Write(cfg_fallbackDistance);
                w.Write(cfg_visualScale);

                w.Write(cfg_weaponNodePrefix ?? "");
                w.Write(cfg_weaponNode ?? "");
                w.Write(cfg_weaponMax);

                w.Write(cfg_visualModel ?? "");
                w.Write(cfg_alternateFire);
            }
        }

        /// <summary>
        /// The fixed fields are read without guards, so a payload shorter than the fixed part
        /// throws. The ammo string and the whole config block are guarded and fall back to empty,
        /// false or no config.
        /// </summary>
        public override void read(PooledBinaryReader r)
        {
            ownerPlayerId = r.ReadInt32();
            shooterId = r.ReadInt32();
            targetId = r.ReadInt32();
            seatLocal = r.ReadInt32();
            shots = r.ReadInt32();
            fireSeq = r.ReadInt32();
            lockConfirmedAtFire = r.ReadBoolean();

            try { ammoName = r.ReadString(); }
            catch { ammoName = ""; }

            fx = r.ReadSingle();
            fy = r.ReadSingle();
            fz = r.ReadSingle();

            ax = r.ReadSingle();
            ay = r.ReadSingle();
            az = r.ReadSingle();

            // The flag is cleared first, so a failure while reading the flag itself leaves the
            // packet without a config.
            hasCfg = false;

            try
            {
                hasCfg = r.ReadBoolean();
                if (hasCfg)
                {
                    cfg_maxSpeed = r.ReadSingle();
                    cfg_accel = r.ReadSingle();
                    cfg_turnRate = r.ReadSingle();
                    cfg_startSpeed = r.ReadSingle();
                    cfg_lifeTime = r.ReadSingle();
                    cfg_armingDelay = r.ReadSingle();
                    cfg_noTargetGravity = r.ReadSingle();
                    cfg_maxTravelDistance = r.ReadSingle();
                    cfg_fallbackDistance = r.ReadSingle();
                    cfg_visualScale = r.ReadSingle();

                    // Each string read has its own fallback, so a failure here gives an empty
                    // value and reading goes on to the next field instead of dropping the whole
                    // config.
                    try { cfg_weaponNodePrefix = r.ReadString(); }
                    catch { cfg_weaponNodePrefix = ""; }

                    try { cfg_weaponNode = r.ReadString(); }
                    catch { cfg_weaponNode = ""; }

                    cfg_weaponMax = r.ReadInt32();

                    try { cfg_visualModel = r.ReadString(); }
                    catch { cfg_visualModel = ""; }

                    try { cfg_alternateFire = r.ReadBoolean(); }
                    catch { cfg_alternateFire = false; }
                }
            }
            catch
            {
                // A failure outside the inner guards, such as a truncated float, discards the
                // config. Values already read stay in the fields but are ignored because the flag
                // is false.
                hasCfg = false;
            }
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            if (world == null) return;
            // Only a remote world spawns the visual; on a non-remote world the packet does
            // nothing.
            if (!world.IsRemote()) return;

            MissileConfig cfg = null;

            // Without a config the handler receives null.
            if (hasCfg)
            {
                cfg = new MissileConfig();
                cfg.maxSpeed = cfg_maxSpeed;
                cfg.accel = cfg_accel;
                cfg.turnRate = cfg_turnRate;
                cfg.startSpeed = cfg_startSpeed;
                cfg.lifeTime = cfg_lifeTime;
                cfg.armingDelay = cfg_armingDelay;
                cfg.noTargetGravity = cfg_noTargetGravity;
                cfg.maxTravelDistance = cfg_maxTravelDistance;
                cfg.fallbackDistance = cfg_fallbackDistance;
                cfg.visualScale = cfg_visualScale;
                cfg.weaponNodePrefix = cfg_weaponNodePrefix ?? "";
                cfg.weaponNode = cfg_weaponNode ?? "";
                cfg.weaponMax = cfg_weaponMax;
                cfg.visualModel = cfg_visualModel ?? "";
                cfg.alternateFire = cfg_alternateFire;
                // ammoItem is not sent as its own field; it is taken from the packet's ammo name.
                cfg.ammoItem = ammoName ?? "";
            }

            // The ammo name is also passed directly, so the handler gets it whether or not a
            // config exists.
            GuidedMissiles.ClientHandleVisualSpawn(
                world,
                ownerPlayerId,
                shooterId,
                targetId,
                seatLocal,
                shots,
                new Vector3(fx, fy, fz),
                new Vector3(ax, ay, az),
                fireSeq,
                ammoName,
                lockConfirmedAtFire,
                cfg);
        }

        /// <summary>
        /// Counts 4 bytes per int or float, 1 per bool, and each string as a 2-byte prefix plus 2
        /// bytes per character; base-class data is not included.
        /// </summary>
        public override int GetLength()
        {
            int nameLen = ammoName != null ? ammoName.Length : 0;
            int prefixLen = cfg_weaponNodePrefix != null ? cfg_weaponNodePrefix.Length : 0;
            int weaponLen = cfg_weaponNode != null ? cfg_weaponNode.Length : 0;
            int visualLen = cfg_visualModel != null ? cfg_visualModel.Length : 0;

            // The base part covers six ints, the lock flag, the ammo string and six floats. For a
            // 10-character ammo name this is 24 + 1 + 2 + 20 + 24 = 71.
            int baseLen = 6 * 4 + 1 + 2 + nameLen * 2 + 6 * 4;
            // Starts at 1 for the hasCfg flag, which is written in every case.
            int cfgLen = 1;

            if (hasCfg)
            {
                // The block covers ten floats, three strings, weaponMax and alternateFire. With
                // all three strings empty, the config part totals 52 including the flag, so the
                // 10-character example becomes 123.
                cfgLen += 10 * 4;
                cfgLen += 2 + prefixLen * 2;
                cfgLen += 2 + weaponLen * 2;
                cfgLen += 4;
                cfgLen += 2 + visualLen * 2;
                cfgLen += 1;
            }

            return baseLen + cfgLen;
        }
    }

    /// <summary>
    /// Carries a vehicle id, seat, ammo name and a byte amount from server to client.
    /// ProcessPackage forwards the id, seat and name to Weapon_MG.ClientAmmoAck.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public class NetPackageVehicleMGAmmoAck : NetPackage
    {
        private int vehicleId;
        private int seat;
        private string ammoName;
        private byte decAmount;

        public override NetPackageDirection PackageDirection
        {
            get { return NetPackageDirection.ToClient; }
        }

        public NetPackageVehicleMGAmmoAck Setup(int vehicleId, int seat, string ammoName, byte decAmount)
        {
            this.vehicleId = vehicleId;
            this.seat = seat;
            this.ammoName = ammoName ?? "";
            this.decAmount = decAmount;
            return this;
        }

        public override int GetLength()
        {
            // Two ints, one byte, and the ammo string counted as a 2-byte prefix plus 2 bytes per
            // character. For example, a 4-character name gives 4 + 4 + 1 + 2 + 8 = 19.
            return 4 + 4 + 1 + 2 + (ammoName?.Length ?? 0) * 2;
        }

        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null) return;
            // The packet is ignored unless the world is remote.
            if (!_world.IsRemote()) return;

            // Any exception from the handler is caught and dropped here, so it does not leave
            // ProcessPackage.
            try
            {
                Weapon_MG.ClientAmmoAck(vehicleId, seat, ammoName);
            }
            catch { }
        }

        public override void read(PooledBinaryReader _reader)
        {
            vehicleId = _reader.ReadInt32();
            seat = _reader.ReadInt32();
            // The byte is read before the string, matching write's order; reading them in the
            // other order would misread the stream.
            decAmount = _reader.ReadByte();
            ammoName = _reader.ReadString();
        }

        public override void write(PooledBinaryWriter _writer)
        {
            base.write(_writer);
            _writer.Write(vehicleId);
            _writer.Write(seat);
            _writer.Write(decAmount);
            _writer.Write(ammoName ?? "");
        }
    }
}
