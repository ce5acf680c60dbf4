using HarmonyLib;
using UnityEngine;

namespace ElreTix
{
    public static class VehicleExtension_SwitchSeat
    {
        /// <summary>
        /// Server-side switch: detach the entity from its current attachment and attach it to vehicle+seat.
        /// </summary>
        public static void TrySwitchSeatServer(this GameManager self, World world, int entityId, int vehicleId, int seat)
        {
            // Only the server moves players; clients return immediately.
            if (!(SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)) return;
            if (world == null) return;

            var player = world.GetEntity(entityId);
            var vehicle = world.GetEntity(vehicleId) as EntityVehicle;

            if (player == null || vehicle == null) return; // Bail if not a valid entity/vehicle
            if (seat < 0 || seat >= vehicle.GetAttachMaxCount()) return; // Bail if seat invalid
            // An occupied target seat is refused; occupants are never swapped.
            if (vehicle.GetAttached(seat) != null) return; // Don't overwrite an occupied seat

            // Detaching first frees the entity before the new attach, which also covers moving
            // between seats of the same vehicle.
            player.SendDetach();
            player.StartAttachToEntity(vehicle, seat);
        }
    }
}
