/*
 * Packs a request to move a player to another vehicle seat into three 32-bit integers and unpacks
 * them on the receiving side. On a world that is not remote, it passes them to the game manager's
 * server-side seat switch.
 */
using UnityEngine.Scripting;

namespace ElreTix
{
    /// <summary>
    /// Client-to-server request to move a player to another seat of a vehicle.
    /// </summary>
    [Preserve]
    public class NetPackageZenvovanVehicleSwitchSeat : NetPackage
    {
        private int playerEntityId;
        private int vehicleEntityId;
        private int seat;

        public override NetPackageDirection PackageDirection { get { return NetPackageDirection.ToServer; } }

        /// <summary>
        /// Returns this so a new package can be filled in within one expression.
        /// </summary>
        public NetPackageZenvovanVehicleSwitchSeat Setup(int playerEntityId, int vehicleEntityId, int seat)
        {
            this.playerEntityId = playerEntityId;
            this.vehicleEntityId = vehicleEntityId;
            this.seat = seat;
            return this;
        }

        /// <summary>
        /// The fields go out after the base data in the order player, vehicle, seat, and read takes
        /// them back in that same order.
        /// </summary>
        public override void write(PooledBinaryWriter w)
        {
            base.write(w);
            w.Write(playerEntityId);
            w.Write(vehicleEntityId);
            w.Write(seat);
        }

        public override void read(PooledBinaryReader r)
        {
            playerEntityId = r.ReadInt32();
            vehicleEntityId = r.ReadInt32();
            seat = r.ReadInt32();
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            // Only the server moves players; TrySwitchSeatServer checks the seat.
            if (world == null || world.IsRemote()) return;
            callbacks.TrySwitchSeatServer(world, playerEntityId, vehicleEntityId, seat);
        }

        public override int GetLength()
        {
            // Three 4-byte integers.
            return 12;
        }
    }
}
