using UnityEngine;
using HarmonyLib;
using System.Runtime.CompilerServices;

namespace ElreTix
{
    public class Fuel : MonoBehaviour
    {
        // Lets a vehicle's "fuelItem" property override its fuel item

        [HarmonyPatch(typeof(Vehicle))]
        [HarmonyPatch("GetFuelItem")]
        public class Patch_GetFuelItem
        {
            /// <summary>
            /// Harmony prefix. Returning false skips Vehicle.GetFuelItem and returns __result
            /// instead.
            /// </summary>
            public static bool Prefix(Vehicle __instance, ref string __result)
            {
            string value = __instance.Properties.GetString("fuelItem");

            // No fuelItem property keeps the game's own fuel item.
            if (string.IsNullOrEmpty(value))
                return true; // run original

            __result = __instance.Properties.GetString("fuelItem");
            return false; // skip original safely
            }
        }
    }
}
