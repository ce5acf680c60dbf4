using HarmonyLib;
using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// Offsets the 3rd-person camera by the vehicle seat camera offset.
    /// </summary>
    [HarmonyPatch(typeof(vp_FPCamera), "Update3rdPerson")]
    public static class Patch_vp_FPCamera_ThirdPersonOffset
    {
        private static void Postfix(vp_FPCamera __instance)
        {
            // Errors are swallowed so camera failures never interrupt play.
            try
            {
                var offset = VehicleSeatOverlay.CameraOffset;
                // Squared length avoids a square root; 1e-6 squared means offsets shorter than
                // 0.001 units are skipped.
                if (offset.sqrMagnitude < 1e-6f) return;

                var cam = __instance.transform;
                cam.localPosition += offset;
            }
            catch { }
        }
    }
}
