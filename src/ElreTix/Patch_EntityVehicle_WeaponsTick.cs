using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// Tiny, safe entrypoint that runs ONLY AFTER EntityVehicle.Update.
    /// Zero semantic changes to base game code.
    /// </summary>
    [HarmonyPatch]
    public class Patch_EntityVehicle_WeaponsTick
    {
        // Explicit target resolution (Harmony 2.x friendly)
        private static MethodBase _target;
        /// <summary>
        /// Returning false makes Harmony skip this patch when EntityVehicle.Update cannot be
        /// resolved, instead of failing at patch time.
        /// </summary>
        static bool Prepare()
        {
            _target = AccessTools.Method(typeof(EntityVehicle), "Update");
            return _target != null;
        }
        static MethodBase TargetMethod() => _target;

        static void Postfix(EntityVehicle __instance)
        {
            if (__instance == null) return;
            // Autopilot stop scheduling must run on the server (do not require IsDedicatedServer).
            try
            {
                // This sits before the dedicated-server return below, so any non-remote world
                // still ticks pending autopilot stops. Its failures are swallowed separately so
                // they cannot block the weapon tick.
                if (__instance.world != null && !__instance.world.IsRemote())
                    VehicleAutopilotManager.TickPendingStops(__instance);
            }
            catch { }

            try
            {
                // Dedicated servers run EntityVehicle.Update too; GameManager.Instance can be null.
                if (GameManager.IsDedicatedServer)
                    return;

                World world = GameManager.Instance?.World;
                if (world == null) 
                    return;

                // Find the local player and see if they’re sitting in THIS vehicle
                var localPlayer = world.GetPrimaryPlayer() as EntityPlayerLocal;
                bool isLocalInThisVehicle = false;
                // Stays -1 when the local player is not in this vehicle or no seat matches.
                int localSeat = -1;

                if (localPlayer != null && localPlayer.AttachedToEntity != null
                    && localPlayer.AttachedToEntity.entityId == __instance.entityId)
                {
                    isLocalInThisVehicle = true;
                    // Find which seat the local player is in
                    localSeat = localPlayer.AttachedToEntity.FindAttachSlot(localPlayer);
                    // A negative slot means the attach lookup missed. The seats are then scanned
                    // for the player's entityId.
                    if (localSeat < 0)
                    {
                        // Fallback: iterate through seats to find player
                        int maxSeats = __instance.GetAttachMaxCount();
                        for (int seat = 0; seat < maxSeats; seat++)
                        {
                            var attached = __instance.GetAttached(seat);
                            if (attached != null && attached.entityId == localPlayer.entityId)
                            {
                                localSeat = seat;
                                break;
                            }
                        }
                    }
                }

                // isRemoteVehicle = true when vehicle is NOT under local player control
                bool isRemoteVehicle = __instance.isEntityRemote && !isLocalInThisVehicle;

                // The mesh transform is preferred when the vehicle has one. A null result or any
                // exception falls back to the entity transform.
                Transform vehRoot = __instance.transform;
                try
                {
                    var veh = __instance.GetVehicle();
                    vehRoot = veh?.GetMeshTransform() ?? __instance.transform;
                }
                catch { vehRoot = __instance.transform; }

                VehicleWeapons.Tick(__instance.entityId, vehRoot, isRemoteVehicle, localSeat, isLocalInThisVehicle);
            }
            catch
            {
                // swallow; never break vanilla
            }
        }
    }
}
