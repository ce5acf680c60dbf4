using HarmonyLib;
using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// Ghost pilot patch for EntityVehicle.PhysicsFixedUpdate.
    /// - Prefix: Sets RBActive=true and wakes rigidbody for occupied autopilot vehicles.
    /// - This keeps the vehicle from going to sleep during auto-pilot.
    ///
    /// The Ghost Pilot logic involves:
    /// - Setting RBActive
    /// - Resetting RBNoDriverGndTime and RBNoDriverSleepTime to prevent sleep
    /// - Waking the vehicleRB if it's sleeping
    /// </summary>
    [HarmonyPatch(typeof(EntityVehicle), "PhysicsFixedUpdate")]
    public static class Patch_GhostPilot_Minimal
    {
        static void Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return;
            if (__instance.world == null) return;
            if (__instance.world.IsRemote()) return;
            // With the autopilot flag off, vanilla sleep rules apply unchanged.
            if (!VehicleAutopilotManager.Get(__instance.entityId)) return;
            // Narrow guard (not GetAnyOccupant — seated players can briefly miss GetAttached during replication).
            if (!VehicleAutopilotManager.HasAnyOccupantStable(__instance, 0.75f)) return;

            // RBActive drives PhysicsFixedUpdate + sleep.
            try
            {
                // Both no-driver timers are zeroed every physics step, so they never build up to
                // the point where vanilla would put the vehicle to sleep.
                __instance.RBActive = true;
                __instance.RBNoDriverGndTime = 0f;
                __instance.RBNoDriverSleepTime = 0f;
                if (__instance.vehicleRB != null)
                {
                    if (__instance.vehicleRB.IsSleeping()) __instance.vehicleRB.WakeUp();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// When an AP flag is on and the seats still show a stable occupant, skip vanilla
    /// DriverRemoved: keep the vehicle active and awake instead of stopping it.
    /// </summary>
    [HarmonyPatch(typeof(EntityVehicle), nameof(EntityVehicle.DriverRemoved))]
    public static class Patch_EntityVehicle_DriverRemoved_AP_NoStop
    {
        [HarmonyPrefix]
        static bool Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return true;
            // Returning true runs vanilla DriverRemoved.
            if (!VehicleAutopilotManager.Get(__instance.entityId)) return true;
            // Stable seat state: flags are client-mirrored and may lag on the client.
            if (!VehicleAutopilotManager.HasAnyOccupantStable(__instance, 0.5f)) return true;

            // This mirrors the vanilla driver-left bookkeeping (driver flag, colors, interaction
            // lock, timers) but keeps RBActive true, so the vehicle is not stopped.
            __instance.hasDriver = false;
            __instance.vehicle?.SetColors();
            __instance.isInteractionLocked = false;
            __instance.RBNoDriverGndTime = 0f;
            __instance.RBNoDriverSleepTime = 0f;
            __instance.collisionGrazeCount = 0;
            __instance.RBActive = true;
            if (__instance.vehicleRB != null)
            {
                __instance.vehicleRB.WakeUp();
                // Speed is halved only when grounded and physics-driven. For example, 20 m/s
                // becomes 10 m/s on each such call.
                if (!__instance.vehicleRB.isKinematic && __instance.GetWheelsOnGround() > 0)
                {
                    __instance.vehicleRB.velocity *= 0.5f;
                }
            }
            if (__instance.NavObject != null) __instance.NavObject.IsActive = true;
            // False skips vanilla DriverRemoved entirely.
            return false;
        }
    }

    /// <summary>
    /// Spoofs hasDriver for the duration of FixedUpdateMotors on autopilot vehicles with a stable
    /// occupant, and restores it afterwards.
    /// </summary>
    [HarmonyPatch(typeof(EntityVehicle), nameof(EntityVehicle.FixedUpdateMotors))]
    public static class Patch_EntityVehicle_FixedUpdateMotors_APVisualDriver
    {
        [HarmonyPrefix]
        static void Prefix(EntityVehicle __instance, ref bool __state)
        {
            // __state records whether this prefix raised hasDriver. The postfix resets only that
            // case, so a real driver's flag is never cleared.
            __state = false;
            if (__instance == null) return;
            // The 1.25 s stability window is wider than the 0.5 s one in DriverRemoved.
            if (!__instance.hasDriver
                && VehicleAutopilotManager.Get(__instance.entityId)
                && VehicleAutopilotManager.HasAnyOccupantStable(__instance, 1.25f))
            {
                __state = true;
                __instance.hasDriver = true;
            }
        }

        [HarmonyPostfix]
        static void Postfix(EntityVehicle __instance, bool __state)
        {
            if (!__state || __instance == null) return;
            __instance.hasDriver = false;
        }
    }

    /// <summary>
    /// Server-side: when the last occupant detaches, clear autopilot, fire the vehicle stop event
    /// and stop all vehicle audio. While a stable occupant is still reported, schedule a hard stop instead.
    /// </summary>
    [HarmonyPatch(typeof(EntityVehicle), nameof(EntityVehicle.DetachEntity))]
    public static class Patch_EntityVehicle_DetachEntity_AP_And_StopRules
    {
        static void Postfix(EntityVehicle __instance, Entity _entity)
        {
            if (__instance == null) return;
            if (__instance.world == null || __instance.world.IsRemote()) return;

            bool hadApFlagBefore = VehicleAutopilotManager.Get(__instance.entityId);

            // A live occupant is still seated, so nothing changes.
            if (VehicleAutopilotManager.HasAnyOccupant(__instance)) return;

            // Use stable check (1.75s) to avoid clearing AP during seat network sync delays.
            bool stableOccupied = VehicleAutopilotManager.HasAnyOccupantStable(__instance, 1.75f);
            // Seats read empty right now, but an occupant was seen within 1.75 s. This may be a
            // sync gap, so nothing is cleared yet.
            if (stableOccupied)
            {
                // Autopilot vehicles get a deferred hard stop that fires only if they are still
                // empty after 1.75 s.
                if (hadApFlagBefore)
                    VehicleAutopilotManager.ScheduleHardStopIfEmpty(__instance, 1.75f);
                else if (!__instance.hasDriver)
                {
                    try
                    {
                        __instance.vehicle?.FireEvent(Vehicle.Event.Stop);
                    }
                    catch { }
                }
                return;
            }

            // The vehicle is truly empty: the occupant cache and autopilot flag are dropped before
            // the stop event.
            VehicleAutopilotManager.ClearOccupantCache(__instance.entityId);
            VehicleAutopilotManager.ServerSet(__instance.entityId, false);

            try
            {
                __instance.vehicle?.FireEvent(Vehicle.Event.Stop);
            }
            catch { }
            try
            {
                // The true argument includes inactive children, so disabled sources are stopped as
                // well.
                var all = __instance.GetComponentsInChildren<AudioSource>(true);
                if (all != null)
                    for (int i = 0; i < all.Length; i++)
                        if (all[i] != null) all[i].Stop();
            }
            catch { }
        }
    }
}
