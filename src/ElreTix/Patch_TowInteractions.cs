/*
 * Harmony patches that run vehicle towing from the game loop. A LateUpdate postfix on the local
 * player does three things. It runs the server-side tow ticks. It finds the attached vehicle
 * through cached reflection. It toggles the hitch on a fresh key press when that vehicle has
 * TowHitch set. Patches on the vehicle's PhysicsFixedUpdate and FixedUpdate keep towed vehicles
 * active and non-kinematic, carry their horizontal velocity across PhysicsFixedUpdate, and run the
 * server state sync once per fixed step. A save-and-cleanup prefix detaches every tow before the
 * world is torn down.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ElreTix
{
    [HarmonyPatch(typeof(EntityPlayerLocal), "LateUpdate")]
    public class Patch_TowSystem_PlayerInput
    {
        /// <summary>
        /// Edge latch for the hitch key, so holding the key toggles only once; held set whenever
        /// there is no hitch vehicle mounted, so a key held while mounting must be released first.
        /// </summary>
        private static bool wasPressed;

        // reflexion para veh montado
        private static bool _cached;
        /// <summary>
        /// Cached members used to read the attached entity. The property is tried before the field.
        /// If the player type has neither name, both stay null and GetMounted returns null from
        /// then on.
        /// </summary>
        private static System.Reflection.PropertyInfo _pi;
        private static System.Reflection.FieldInfo _fi;

        // key por defecto
        private static readonly KeyCode DEFAULT_KEY = KeyCode.H;

        static void Postfix(EntityPlayerLocal __instance)
        {
            if (__instance == null) return;

            // Link repair runs only on a non-remote world. It sits before the mount check, so it
            // runs every frame whether or not the player is driving. A throw here is swallowed so
            // input handling still runs.
            try
            {
                World w = GameManager.Instance?.World;
                if (w != null && !w.IsRemote())
                    VehicleTowSystem.ServerTickLinkRepair();
            }
            catch { }

            EntityVehicle mounted = GetMounted(__instance);
            if (mounted == null)
            {
                wasPressed = true;
                return;
            }

            // solo los props con TowHitch=true únicamente
            if (!HasHitch(mounted))
            {
                wasPressed = true;
                return;
            }

            // While this vehicle's rope is deploying, the renderer is told each frame whether a
            // towable vehicle is in range.
            if (VehicleTowSystem.deployedRopes.TryGetValue(mounted.entityId, out TowRopeRenderer dr)
                && dr != null && dr.phase == TowRopeRenderer.Phase.Deploying)
            {
                dr.nearTarget = VehicleTowSystem.FindNearestTowablePublic(mounted) != null;
            }

            try
            {
                World w2 = GameManager.Instance?.World;
                if (w2 != null && !w2.IsRemote())
                    VehicleTowSystem.ServerTickRopeTipSyncs(Time.deltaTime);
            }
            catch { }

            // The XML TowHitchKey, or H, is passed to VehicleKeybinds as the fallback for the
            // per-vehicle binding.
            KeyCode key = VehicleKeybinds.GetKey(mounted, -1, "TowHitchKey", GetKey(mounted));
            bool pressed = Input.GetKey(key);
            // The toggle fires on the press edge only. wasPressed stays true while the key is held
            // and clears only on a frame where the key is up.
            if (pressed && !wasPressed)
            {
                wasPressed = true;
                VehicleTowSystem.ToggleHitch(mounted);
            }
            else if (!pressed)
            {
                wasPressed = false;
            }
        }

        static EntityVehicle GetMounted(EntityPlayerLocal p)
        {
            if (!_cached)
            {
                // Set before searching, so the lookup runs once even when nothing is found. The
                // type of the first player seen decides the cached members.
                _cached = true;
                Type t = p.GetType();
                var F = System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Instance;
                // Names are checked in order and the first match of each kind is kept. For
                // example, an attachedEntity field wins over a later AttachedToEntity field.
                foreach (string nm in new[] { "attachedEntity", "AttachedEntity",
                                              "attachedToEntity", "AttachedToEntity" })
                {
                    if (_pi == null) _pi = t.GetProperty(nm, F);
                    if (_fi == null) _fi = t.GetField(nm, F);
                }
            }
            try
            {
                if (_pi != null) return _pi.GetValue(p, null) as EntityVehicle;
                if (_fi != null) return _fi.GetValue(p) as EntityVehicle;
            }
            catch { }
            return null;
        }

        static bool HasHitch(EntityVehicle v)
        {
            try
            {
                string s = v?.vehicle?.Properties?.GetString("TowHitch") ?? "";
                // Only text equal to true after trimming, in any case, enables the hitch. A
                // missing value or other text means no hitch.
                return string.Equals(s.Trim(), "true", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        internal static KeyCode GetKey(EntityVehicle v)
        {
            try
            {
                string s = v?.vehicle?.Properties?.GetString("TowHitchKey");
                // Parsing ignores case, so h and H both resolve. An unknown name throws and falls
                // back to H. The keybind overlay row also uses this key.
                return string.IsNullOrEmpty(s)
                    ? DEFAULT_KEY
                    : (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true);
            }
            catch { return DEFAULT_KEY; }
        }
    }

    // === Patch física: prefix crea el estado, postfix revierte. ===
    [HarmonyPatch(typeof(EntityVehicle), "PhysicsFixedUpdate")]
    public class Patch_Tow_PhysicsFixedUpdate
    {
        /// <summary>
        /// ThreadStatic keeps the saved velocity per thread. _active records that the prefix
        /// captured a velocity, so the postfix restores only for a towed, local vehicle that has a
        /// rigidbody.
        /// </summary>
        [ThreadStatic] private static bool _active;
        [ThreadStatic] private static Vector3 _preVel;

        static void Prefix(EntityVehicle __instance)
        {
            _active = false;
            if (__instance == null || __instance.isEntityRemote) return;
            if (!VehicleTowSystem.IsTowed(__instance)) return;

            // Towed vehicles are forced active, and their no-driver ground and sleep timers are
            // zeroed every physics step.
            __instance.RBActive = true;
            __instance.RBNoDriverGndTime = 0f;
            __instance.RBNoDriverSleepTime = 0f;

            // salva vel para restaurar X/Z en Postfix
            if (__instance.vehicleRB != null)
            {
                _preVel = __instance.vehicleRB.velocity;
                _active = true;
            }
        }

        static void Postfix(EntityVehicle __instance)
        {
            if (!_active || __instance == null || __instance.isEntityRemote) return;
            if (__instance.vehicleRB == null) return;

            _active = false;
            Vector3 cur = __instance.vehicleRB.velocity;
            // Horizontal velocity changed during PhysicsFixedUpdate is discarded and only the new
            // vertical part is kept. For example, (3,0,4) before and (0,-1,0) after becomes
            // (3,-1,4).
            __instance.vehicleRB.velocity = new Vector3(_preVel.x, cur.y, _preVel.z);
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "FixedUpdate")]
    public class Patch_Tow_FixedUpdate
    {
        static void Prefix(EntityVehicle __instance)
        {
            if (__instance == null || __instance.isEntityRemote) return;
            if (!VehicleTowSystem.IsTowed(__instance)) return;
            __instance.RBActive = true;
            if (__instance.vehicleRB != null)
            {
                __instance.vehicleRB.isKinematic = false;
                __instance.vehicleRB.WakeUp();
            }
        }

        static void Postfix(EntityVehicle __instance)
        {
            if (__instance == null || __instance.isEntityRemote) return;
            if (!VehicleTowSystem.IsTowed(__instance)) return;
            try
            {
                World w = GameManager.Instance?.World;
                if (w == null || w.IsRemote()) return;
                float t = Time.fixedTime;
                // Every towed vehicle runs this postfix in the same fixed step. Comparing
                // Time.fixedTime with the last value runs the state sync once per step, and the
                // starting value of -1 never matches a real fixed time.
                if (t == lastSyncTime) return;
                lastSyncTime = t;
                VehicleTowSystem.ServerTickStateSyncs(Time.fixedDeltaTime);
            }
            catch { }
        }

        // sentinela
        private static float lastSyncTime = -1f;
    }

    // === Cleanup hooks ===

    [HarmonyPatch(typeof(GameManager), "SaveAndCleanupWorld")]
    public class Patch_TowSystem_Cleanup
    {
        static void Prefix()
        {
            // Exceptions are swallowed so a failed detach does not throw out of the save prefix.
            try { VehicleTowSystem.ForceDetachAll(); } catch { }
        }
    }
}
