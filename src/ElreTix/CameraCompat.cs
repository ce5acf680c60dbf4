/*
 * Decides whether the active vehicle camera is in an allowed mode. On the first call, Ensure uses
 * reflection to look up an IsCurrentMode(int) method on ZenvovanCamera.VehicleCameraCycle and
 * binds it to a delegate. If that works, any of five mode numbers is accepted. If the lookup
 * fails, or the delegate throws, only ThirdPerson is checked, through the direct typed call.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Scripting;

namespace ElreTix
{
    public static class CameraCompat
    {
        private static bool _checked;
        private static bool _available;
        private static Func<int, bool> _isMode;

        public static bool IsAllowedCameraMode()
        {
            Ensure();
            // 同时允许 ThirdPerson(0)、Free(4)、HalfTrail(5)、LockedThirdPerson(2) 与
            // HalfTrailLocked(6)。
            if (_available && _isMode != null)
            {
                try
                {
                    return _isMode(0) || _isMode(4) || _isMode(5) || _isMode(2) || _isMode(6);
                }
                catch { return ZenvovanCamera.VehicleCameraCycle.IsCurrentMode(ZenvovanCamera.VehicleCameraModeType.ThirdPerson); }
            }
            return ZenvovanCamera.VehicleCameraCycle.IsCurrentMode(ZenvovanCamera.VehicleCameraModeType.ThirdPerson);
        }

        private static void Ensure()
        {
            if (_checked) return;
            // The flag is set before the lookup, so a lookup that fails or throws is not repeated
            // on later calls.
            _checked = true;
            try
            {
                var cycle = Type.GetType("ZenvovanCamera.VehicleCameraCycle, ZenvovanCamera");
                if (cycle == null) return;
                var mi = cycle.GetMethod("IsCurrentMode", new[] { typeof(int) });
                if (mi == null) return;
                try
                {
                    _isMode = (Func<int, bool>)Delegate.CreateDelegate(typeof(Func<int, bool>), mi);
                    _available = true;
                }
                catch (Exception) { _available = false; }
            }
            catch { _available = false; }
        }
    }
}
