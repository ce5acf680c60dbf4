// Plain stand-in for the Unity engine, written from the mod's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // The host holds and releases keys, axes and buttons; Down/Up are true on the frame a key changed.
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> heldLastFrame = new HashSet<KeyCode>();
        // Axes and buttons known to the input settings: the two default axes and whatever the host set.
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float> { ["Horizontal"] = 0f, ["Vertical"] = 0f };

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !heldLastFrame.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !held.Contains(key) && heldLastFrame.Contains(key);
        /// <summary>
        /// GetAxis is the same as GetAxisRaw here, so keyboard axes jump straight to -1, 0 or 1,
        /// whereas Unity eases them by the axis sensitivity and gravity.
        /// </summary>
        public static float GetAxis(string axisName) => Axis(axisName);
        public static float GetAxisRaw(string axisName) => Axis(axisName);
        public static bool GetButton(string buttonName) => Axis(buttonName) != 0f;

        // The default axes also follow their keys: W/S and up/down move Vertical, D/A and right/left Horizontal.
        private static float Axis(string name)
        {
            if (!axes.TryGetValue(name, out float v)) throw new ArgumentException("Input Axis " + name + " is not setup.");
            if (name == "Vertical") v += Keys(KeyCode.W, KeyCode.UpArrow) - Keys(KeyCode.S, KeyCode.DownArrow);
            else if (name == "Horizontal") v += Keys(KeyCode.D, KeyCode.RightArrow) - Keys(KeyCode.A, KeyCode.LeftArrow);
            else return v;
            return Mathf.Clamp(v, -1f, 1f);
        }

        private static float Keys(KeyCode a, KeyCode b) => held.Contains(a) || held.Contains(b) ? 1f : 0f;

        public static void Hold(KeyCode key) => held.Add(key);
        public static void Release(KeyCode key) => held.Remove(key);
        public static void SetAxis(string axisName, float value) => axes[axisName] = value;
        public static void HoldButton(string buttonName) => axes[buttonName] = 1f;

        internal static void EndFrame()
        {
            heldLastFrame.Clear();
            heldLastFrame.UnionWith(held);
        }

        internal static void Reset()
        {
            held.Clear();
            heldLastFrame.Clear();
            axes.Clear();
            axes["Horizontal"] = 0f;
            axes["Vertical"] = 0f;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        Space = 32,
        A = 97,
        C = 99,
        D = 100,
        F = 102,
        G = 103,
        H = 104,
        K = 107,
        L = 108,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        W = 119,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F7 = 288,
        F10 = 291,
        LeftShift = 304,
        LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
        JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14,
        JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19
    }
}
