using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// Patches VPEngine.updateEngineSounds: for an airplane in flight mode that
    /// has flight gears configured but not yet swapped in, vanilla engine
    /// sounds are stopped and the update is skipped.
    /// </summary>
    [HarmonyPatch(typeof(VPEngine), "updateEngineSounds")]
    public static class Patch_VPEngineUpdateSounds
    {
        /// <summary>
        /// Silences the engine in flight only until flight gears are swapped in; after that the
        /// swapped gears play through the normal update.
        /// </summary>
        private static bool Prefix(VPEngine __instance)
        {
            try
            {
                var ap = __instance?.vehicle?.entity as EntityAirplanePro;
                if (ap != null && ap.IsInFlightMode())
                {
                    // If our swap already replaced gears — let vanilla run.
                    if (FlightGearSwapper.IsSwapped(ap.entityId)) return true;
                    // Otherwise silence vanilla while flight gears are configured.
                    if (FlightGearSwapper.HasFlightGearConfig(ap))
                    {
                        __instance.stopEngineSounds();
                        return false;
                    }
                }
            }
            catch { /* defensive — never break vanilla sound update */ }
            return true;
        }
    }

    /// <summary>
    /// Patches VPEngine.stopEngine so that the next string-id PlayOneShot is
    /// let through.
    /// </summary>
    [HarmonyPatch]
    public static class Patch_VPEngineStopEngineSounds
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var result = new List<MethodBase>();
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(VPEngine)))
                if (m.Name == "stopEngine") result.Add(m);
            return result;
        }

        /// <summary>
        /// Every stopEngine overload opens one pass for the next string PlayOneShot, which the
        /// flight-mode silencing would otherwise drop.
        /// </summary>
        private static void Prefix()
        {
            Patch_FlightGearSound.AllowNextPlayOneShot = true;
        }
    }

    /// <summary>
    /// Intercepts the string-id PlayOneShot overloads of EntityVehicle and its
    /// base types, and silences them while an airplane is in flight mode.
    /// </summary>
    [HarmonyPatch]
    public static class Patch_FlightGearSound
    {
        /// <summary>
        /// One-shot flags shared by all vehicles; each is consumed by the next string PlayOneShot
        /// on any entity, not only the airplane that set it.
        /// </summary>
        internal static bool AllowNextPlayOneShot;
        internal static bool WeaponSoundPending;

        private static IEnumerable<MethodBase> TargetMethods()
        {
            var result = new List<MethodBase>();
            // Walks up the base types so overloads declared on any ancestor of EntityVehicle are
            // patched too.
            for (Type type = typeof(EntityVehicle); type != null; type = type.BaseType)
            {
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(type))
                {
                    if (m.Name != "PlayOneShot")
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = m.GetParameters();
                    if (parameters.Length < 1 || parameters[0].ParameterType != typeof(string))
                    {
                        continue;
                    }

                    result.Add(m);
                }
            }

            return result;
        }

        private static bool Prefix(object __instance)
        {
            // Each pass flag is cleared on use, so it admits exactly one call.
            if (Patch_FlightGearSound.WeaponSoundPending) { Patch_FlightGearSound.WeaponSoundPending = false; return true; }
            if (Patch_FlightGearSound.AllowNextPlayOneShot)
            {
                Patch_FlightGearSound.AllowNextPlayOneShot = false;
                return true;
            }
            try { if (__instance is EntityAirplanePro ap && ap.IsInFlightMode()) return false; } catch { }
            return true;
        }
    }
}
