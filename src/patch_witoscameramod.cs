/*
 * Two Harmony patches give EntityAirplanePro vehicles a camera anchor. After EntityVehicle.Init, a
 * child named WitosCamAnchor is created under the vehicle's rigidbody transform, or the entity
 * transform if there is no rigidbody. Its local pose is read from the vehicle properties
 * witosCamAnchorPos and witosCamAnchorRot, with defaults (0, 2, -6) and no rotation. Before each
 * vp_FPCamera.LateUpdate while the local player drives such a vehicle, the camera's
 * DrivingPosition is set to the anchor's world position. Both patches swallow every exception,
 * which leaves the game's normal behavior in place.
 */
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(vp_FPCamera), "LateUpdate")]
public static class Patch_vpFPCamera_UseVehicleAnchor
{
    public static void Prefix(vp_FPCamera __instance)
    {
        try
        {
            if (__instance == null) return;

            EntityPlayerLocal lp = GameManager.Instance?.World?.GetPrimaryPlayer();
            if (lp == null) return;

            // Proceeds only while the camera's player is in driving mode; a null Player counts as
            // not driving.
            if (!(__instance.Player?.Driving.Active ?? false)) return;

            EntityVehicle ev = lp.AttachedToEntity as EntityVehicle;
            if (ev == null) return;
            // The type is compared by exact name, so a subclass with another name is skipped.
            if (ev.GetType().Name != "EntityAirplanePro") return;

            // Uses the same root choice as anchor creation, so Find looks where the anchor was
            // parented.
            Transform root = (ev.vehicleRB != null) ? ev.vehicleRB.transform : ev.transform;
            if (root == null) return;

            Transform anchor = root.Find("WitosCamAnchor");
            if (anchor == null) return;

            // Only position is taken; the anchor's rotation is not applied here.
            __instance.DrivingPosition = anchor.position;
        }
        catch { }
    }
}

[HarmonyPatch(typeof(EntityVehicle), "Init")]
public static class Patch_EntityVehicle_CreateAnchor
{
    public static void Postfix(EntityVehicle __instance)
    {
        try
        {
            if (__instance == null) return;
            if (__instance.GetType().Name != "EntityAirplanePro") return;

            Transform root = (__instance.vehicleRB != null) ? __instance.vehicleRB.transform : __instance.transform;
            if (root == null) return;
            // Returns early if the anchor exists, so repeated Init calls add no duplicates.
            if (root.Find("WitosCamAnchor") != null) return;

            GameObject go = new GameObject("WitosCamAnchor");
            Transform t = go.transform;
            // false keeps the local pose values set below relative to root.
            t.SetParent(root, false);

            Vector3 defaultPos = new Vector3(0f, 2f, -6f);
            Vector3 defaultRot = Vector3.zero;

            Vehicle cfg = GetVehicleConfig(__instance);
            if (cfg?.Properties != null)
            {
                string p = cfg.Properties.GetString("witosCamAnchorPos");
                if (!string.IsNullOrEmpty(p)) defaultPos = ParseV3(p, defaultPos);

                string r = cfg.Properties.GetString("witosCamAnchorRot");
                if (!string.IsNullOrEmpty(r)) defaultRot = ParseV3(r, defaultRot);
            }

            t.localPosition = defaultPos;
            t.localRotation = Quaternion.Euler(defaultRot);

            Log.Out($"[WitosCam] Anchor created on {((EntityAlive)__instance).EntityName} pos={defaultPos} rot={defaultRot}");
        }
        catch { }
    }

    private static Vehicle GetVehicleConfig(EntityVehicle ev)
    {
        // The field is looked up on the runtime type first, then on EntityVehicle. A missing field
        // yields null, and the defaults stay.
        FieldInfo fi = AccessTools.Field(ev.GetType(), "vehicle") ?? AccessTools.Field(typeof(EntityVehicle), "vehicle");
        return (fi != null) ? fi.GetValue(ev) as Vehicle : null;
    }

    /// <summary>
    /// Accepts "x, y, z" in invariant culture; for example, "0, 2.5, -7" gives (0, 2.5, -7).
    /// Anything other than three parseable parts returns fallback.
    /// </summary>
    private static Vector3 ParseV3(string s, Vector3 fallback)
    {
        try
        {
            string[] parts = s.Split(',');
            if (parts.Length != 3) return fallback;
            if (float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float y) &&
                float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                return new Vector3(x, y, z);
        }
        catch { }
        return fallback;
    }
}
