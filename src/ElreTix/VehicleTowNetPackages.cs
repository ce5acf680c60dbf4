/*
 * Defines four network packages for towing, each carrying a tower entity id plus attach, deploy or
 * tip data, which it hands to VehicleTowSystem. The request package goes to the server, which
 * looks up the vehicles, checks the tower's required mod, and attaches or detaches. The other
 * three go to clients and are ignored unless the world is remote. Each write sends its fields
 * after base.write, in the order read consumes them, and Setup returns the instance so that
 * creation and setup chain in one expression.
 */
using UnityEngine;
using UnityEngine.Scripting;

namespace ElreTix
{
    /// <summary>
    /// Preserve keeps the type from being removed by Unity's managed code stripping.
    /// </summary>
    [Preserve]
    public class NetPackageVehicleTowSync : NetPackage
    {
        /// <summary>
        /// Two ids and a flag take 4 + 4 + 1 bytes, which is the 9 that GetLength reports.
        /// </summary>
        private int  _towerId, _cargoId;
        private bool _attach;

        public override NetPackageDirection PackageDirection => NetPackageDirection.ToClient;
        public override int GetLength() => 9;

        public NetPackageVehicleTowSync Setup(int towerId, int cargoId, bool attach)
        {
            _towerId = towerId;
            _cargoId = cargoId;
            _attach  = attach;
            return this;
        }

        public override void write(PooledBinaryWriter w)
        {
            base.write(w);
            w.Write(_towerId);
            w.Write(_cargoId);
            w.Write(_attach);
        }

        public override void read(PooledBinaryReader r)
        {
            _towerId = r.ReadInt32();
            _cargoId = r.ReadInt32();
            _attach  = r.ReadBoolean();
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            if (world == null) return;
            // A non-remote world ignores this package.
            if (!world.IsRemote()) return;
            var tower = world.GetEntity(_towerId) as EntityVehicle;
            var cargo = world.GetEntity(_cargoId) as EntityVehicle;
            // Attach needs both entities to exist on the receiver, detach needs only the tower,
            // and any other case drops the package silently.
            if (_attach && tower != null && cargo != null) VehicleTowSystem.ClientApplyAttach(tower, cargo);
            else if (!_attach && tower != null) VehicleTowSystem.ClientApplyDetach(tower);
        }
    }


    [Preserve]
    public class NetPackageVehicleTowRequest : NetPackage
    {
        private int  _towerId, _cargoId;
        private bool _attach;

        public override NetPackageDirection PackageDirection => NetPackageDirection.ToServer;
        public override int GetLength() => 9;

        public NetPackageVehicleTowRequest Setup(int towerId, int cargoId, bool attach)
        {
            _towerId = towerId;
            _cargoId = cargoId;
            _attach  = attach;
            return this;
        }

        public override void write(PooledBinaryWriter w)
        {
            base.write(w);
            w.Write(_towerId);
            w.Write(_cargoId);
            w.Write(_attach);
        }

        public override void read(PooledBinaryReader r)
        {
            _towerId = r.ReadInt32();
            _cargoId = r.ReadInt32();
            _attach  = r.ReadBoolean();
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            if (world == null) return;
            // Only the server acts on requests.
            if (!ConnectionManager.Instance.IsServer) return;
            var tower = world.GetEntity(_towerId) as EntityVehicle;
            if (tower == null) return;

            if (_attach)
            {
                var cargo = world.GetEntity(_cargoId) as EntityVehicle;
                if (cargo == null) return;
                // Attach is refused if the tower lacks the required mod; detach has no such check.
                if (!VehicleTowSystem.TowerHasRequiredMod(tower)) return;
                VehicleTowSystem.ServerAttach(tower, cargo);
            }
            else
            {
                VehicleTowSystem.ServerDetach(tower);
            }
        }
    }
    [Preserve]
    public class NetPackageVehicleTowRopeTipSync : NetPackage
    {
        private int _towerId;
        /// <summary>
        /// Sent as given to Setup; on receipt, Origin.position is subtracted before the value is
        /// passed to VehicleTowSystem.ClientUpdateRopeTip.
        /// </summary>
        private Vector3 _tipPos;

        public override NetPackageDirection PackageDirection => NetPackageDirection.ToClient;
        public override int GetLength() => 16; // 4 (int) + 12 (vector3)

        public NetPackageVehicleTowRopeTipSync Setup(int towerId, Vector3 tipWorldPos)
        {
            _towerId = towerId;
            _tipPos = tipWorldPos;
            return this;
        }

        public override void write(PooledBinaryWriter w)
        {
            base.write(w);
            w.Write(_towerId);
            w.Write(_tipPos.x);
            w.Write(_tipPos.y);
            w.Write(_tipPos.z);
        }

        public override void read(PooledBinaryReader r)
        {
            _towerId = r.ReadInt32();
            _tipPos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            if (world == null) return;
            if (!world.IsRemote()) return;
            
            // Передаём напрямую в статическую систему
            VehicleTowSystem.ClientUpdateRopeTip(_towerId, _tipPos - Origin.position);
        }
    }

    /// Сервер → клиенты: выпуск или сворачивание троса башни.
    [Preserve]
    public class NetPackageVehicleTowRopeDeploy : NetPackage
    {
        private int  _towerId;
        private bool _deploy;

        public override NetPackageDirection PackageDirection => NetPackageDirection.ToClient;
        /// <summary>
        /// A 4-byte id plus a 1-byte flag.
        /// </summary>
        public override int GetLength() => 5;

        public NetPackageVehicleTowRopeDeploy Setup(int towerId, bool deploy)
        {
            _towerId = towerId; _deploy = deploy; return this;
        }
        public override void write(PooledBinaryWriter w) { base.write(w); w.Write(_towerId); w.Write(_deploy); }
        public override void read(PooledBinaryReader r) { _towerId = r.ReadInt32(); _deploy = r.ReadBoolean(); }
        public override void ProcessPackage(World world, GameManager callbacks)
        {
            if (world == null) return;
            if (!world.IsRemote()) return;
            var tower = world.GetEntity(_towerId) as EntityVehicle;
            if (tower == null) return;
            // Both branches need the tower to exist on the receiver, but retract is passed only
            // the id.
            if (_deploy) VehicleTowSystem.ClientDeployRope(tower);
            else         VehicleTowSystem.ClientRetractRope(_towerId);
        }
    }
}
