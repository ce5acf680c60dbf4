/*
 * Smooths the vertical local position of each wheel's tire after EntityVehicle.Update has posed
 * the suspension. When a wheel touches ground whose normal is steep enough, its tire Y is eased
 * toward that pose with SmoothDamp and recorded. When it is airborne, its collider is disabled or
 * the contact is too steep, the last recorded Y is held instead. The state sits in static
 * dictionaries keyed by tire Transform, shared across all vehicles, and a vehicle's entries are
 * removed when it unloads.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElreTix
{
    [HarmonyPatch]
    public class SuspensionPatch
    {
        // Smoothing settings for wheel visuals
        private const float GROUND_SMOOTH_TIME = 0.04f;
        /// <summary>
        /// Contacts whose normal Y is at or below 0.4, a slope of about 66 degrees or more, are
        /// treated as not grounded.
        /// </summary>
        private const float MIN_NORMAL_Y = 0.4f;

        // Tracks per wheel last-known grounded local Y so ungrounded transient frames can hold position and prevent jumps.
        static readonly Dictionary<Transform, float> lastGroundedY = new Dictionary<Transform, float>();
        /// <summary>
        /// SmoothDamp needs its previous output and velocity each frame, so both are kept per tire
        /// between calls.
        /// </summary>
        static readonly Dictionary<Transform, float> smoothedGroundY = new Dictionary<Transform, float>();
        static readonly Dictionary<Transform, float> smoothGroundVel = new Dictionary<Transform, float>();

        // Hook after the vanilla vehicle update has set the suspension pose,
        // so wheel visuals can be adjusted without editing game code.
        [HarmonyPatch(typeof(EntityVehicle), "Update")]
        [HarmonyPostfix]
        public static void Postfix_Update(EntityVehicle __instance)
        {
            // Inactive or incomplete vehicles are left with the pose the base update set.
            if (__instance == null ||
                __instance.vehicleRB == null ||
                !__instance.RBActive ||
                __instance.wheels == null)
                return;

            for (int i = 0; i < __instance.wheels.Length; i++)
            {
                EntityVehicle.Wheel wheel = __instance.wheels[i];
                if (wheel == null || wheel.wheelC == null || wheel.tireT == null)
                    continue;

                // Hold last grounded pose when collider is disabled.
                if (!wheel.wheelC.enabled)
                {
                    // A tire never recorded as grounded has no held value and keeps its current
                    // pose.
                    if (lastGroundedY.TryGetValue(wheel.tireT, out float heldY))
                    {
                        Vector3 holdLocalPos = wheel.tireT.localPosition;
                        holdLocalPos.y = heldY;
                        wheel.tireT.localPosition = holdLocalPos;
                    }
                    continue;
                }

                // Wheels with no suspension travel are skipped and keep the base pose.
                if (wheel.tireSuspensionPercent <= 0)
                    continue;

                bool grounded = wheel.wheelC.isGrounded &&
                                wheel.wheelC.GetGroundHit(out WheelHit hit) &&
                                hit.normal.y > MIN_NORMAL_Y;

                Vector3 localPos = wheel.tireT.localPosition;

                if (grounded)
                {
                    float current = localPos.y;
                    // On the first grounded frame prev defaults to current, so smoothing starts
                    // without a jump.
                    float prev = smoothedGroundY.GetValueOrDefault(wheel.tireT, current);
                    float vel = smoothGroundVel.GetValueOrDefault(wheel.tireT, 0f);

                    // With a smooth time of 0.04 s the tire catches up within a few frames;
                    // storing vel back keeps the motion continuous instead of restarting from
                    // rest.
                    float smoothed = Mathf.SmoothDamp(prev, current, ref vel, GROUND_SMOOTH_TIME);
                    smoothedGroundY[wheel.tireT] = smoothed;
                    smoothGroundVel[wheel.tireT] = vel;

                    // The smoothed value, not the raw one, is what later ungrounded frames hold.
                    lastGroundedY[wheel.tireT] = smoothed;
                    localPos.y = smoothed;
                    wheel.tireT.localPosition = localPos;
                }
                else if (lastGroundedY.TryGetValue(wheel.tireT, out float heldNotGrounded))
                {
                    // Hold last grounded pose to avoid one-frame jumps.
                    localPos.y = heldNotGrounded;
                    wheel.tireT.localPosition = localPos;
                }
                else
                {
                    // A wheel first seen off the ground only seeds its state from the current pose
                    // and is not moved.
                    lastGroundedY[wheel.tireT] = localPos.y;
                    smoothedGroundY[wheel.tireT] = localPos.y;
                    smoothGroundVel[wheel.tireT] = 0f;
                }
            }
        }

        /// <summary>
        /// Without this, the dictionaries would keep entries for the tire Transforms of vehicles
        /// that are gone.
        /// </summary>
        public static void CleanupEntity(EntityVehicle vehicle)
        {
            if (vehicle == null || vehicle.wheels == null)
                return;

            for (int i = 0; i < vehicle.wheels.Length; i++)
            {
                EntityVehicle.Wheel wheel = vehicle.wheels[i];
                // Wheels without a tire were never added, so there is nothing to remove.
                if (wheel?.tireT == null)
                    continue;

                lastGroundedY.Remove(wheel.tireT);
                smoothedGroundY.Remove(wheel.tireT);
                smoothGroundVel.Remove(wheel.tireT);
            }
        }

        [HarmonyPatch(typeof(EntityVehicle), "OnEntityUnload")]
        [HarmonyPostfix]
        public static void Postfix_OnEntityUnload(EntityVehicle __instance)
        {
            // Runs after the vehicle's own unload so its tires leave the shared state.
            CleanupEntity(__instance);
        }
    }
}
