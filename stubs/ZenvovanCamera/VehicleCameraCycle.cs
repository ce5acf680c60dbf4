// Plain stand-in for the outside camera mod that CameraCompat.cs calls, written from the mod's calls.
namespace ZenvovanCamera
{
    public enum VehicleCameraModeType
    {
        ThirdPerson = 0,
        LockedThirdPerson = 2,
        Free = 4,
        HalfTrail = 5,
        HalfTrailLocked = 6
    }

    public static class VehicleCameraCycle
    {
        // The host sets the camera mode that the camera mod is in.
        public static int CurrentMode;

        public static bool IsCurrentMode(int mode)
        {
            return CurrentMode == mode;
        }

        public static bool IsCurrentMode(VehicleCameraModeType mode)
        {
            return CurrentMode == (int)mode;
        }
    }
}
