/*
 * Reports whether a vehicle action is pressed by checking two keys looked up through
 * VehicleKeybinds: one keyboard key under the action name and one pad key under the name plus
 * "_Pad", each falling back to a given KeyCode.
 */
using UnityEngine;

namespace ElreTix
{
    public static class VehicleInput
    {
        private const string PAD_SUFFIX = "_Pad";

        public static bool GetHeld(string vehType, string action, KeyCode fallbackKb, KeyCode fallbackPad)
        {
            var kb = VehicleKeybinds.GetKey(vehType, -1, action, fallbackKb);
            var pad = VehicleKeybinds.GetKey(vehType, -1, action + PAD_SUFFIX, fallbackPad);
            return Input.GetKey(kb) || Input.GetKey(pad);
        }

        /// <summary>
        /// Unlike GetHeld, returns true only on the frame either key goes down.
        /// </summary>
        public static bool GetDown(string vehType, string action, KeyCode fallbackKb, KeyCode fallbackPad)
        {
            var kb = VehicleKeybinds.GetKey(vehType, -1, action, fallbackKb);
            var pad = VehicleKeybinds.GetKey(vehType, -1, action + PAD_SUFFIX, fallbackPad);
            return Input.GetKeyDown(kb) || Input.GetKeyDown(pad);
        }
    }
}
