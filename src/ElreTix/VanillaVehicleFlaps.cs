/*
 * Turns configured vehicle flap transforms in step with the steering input. A Harmony patch on
 * EntityVehicle keeps one FlapState per entity id. It rebuilds that state after PostInit and
 * OnXMLChanged, creates it lazily in Update when absent, and drops it on unload. FlapState reads
 * default settings and per-slot left and right transform paths from the vehicle properties. For
 * each transform found it stores the starting rotation, axis, angle and multiplier. On each Update
 * it eases every flap toward its base rotation turned by the steering share of its angle.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ElreTix
{
    public static class VanillaVehicleFlaps
    {
        /// <summary>
        /// Per-vehicle flap data kept in five parallel lists. AddPath appends to all five together,
        /// so index i refers to the same flap in each.
        /// </summary>
        private sealed class FlapState
        {
            private readonly List<Transform> flaps = new List<Transform>();
            private readonly List<Quaternion> baseRotations = new List<Quaternion>();
            private readonly List<Vector3> axes = new List<Vector3>();
            private readonly List<float> angles = new List<float>();
            private readonly List<float> multipliers = new List<float>();

            /// <summary>
            /// Defaults used for any slot without its own AxisLocal, Angle or Multiplier entry. The
            /// right multiplier of -1 makes right flaps turn opposite to left flaps.
            /// </summary>
            private Vector3 defaultAxis = Vector3.right;
            private float defaultAngle = 30f;
            private float defaultLeftMultiplier = 1f;
            private float defaultRightMultiplier = -1f;
            /// <summary>
            /// speed is in degrees per second, and deadZone is a fraction of full steering.
            /// </summary>
            private float speed = 90f;
            private float deadZone = 0.02f;

            public static FlapState TryCreate(EntityVehicle entity)
            {
                DynamicProperties props = entity.vehicle.Properties;
                // Flaps stay off unless vanillaFlapsEnabled parses as a bool and is true. A null
                // result means this vehicle gets no state.
                if (props == null || !GetBool(props, "vanillaFlapsEnabled", false))
                {
                    return null;
                }

                FlapState state = new FlapState();
                // ReadConfig must run first, because CacheFlaps uses the defaults it reads as
                // per-slot fallbacks.
                state.ReadConfig(props);
                state.CacheFlaps(entity, props);

                if (state.flaps.Count == 0)
                {
                    Log.Warning("[ZenvovanCore] VanillaVehicleFlaps: no se encontraron flaps en " + entity.vehicle.GetName());
                    return null;
                }

                Log.Out("[ZenvovanCore] VanillaVehicleFlaps: " + entity.vehicle.GetName() + " cargo " + state.flaps.Count + " flaps A/D.");
                return state;
            }

            public void Tick(EntityVehicle entity)
            {
                float steer = 0f;
                if (entity.vehicle != null)
                {
                    steer = entity.vehicle.CurrentSteeringPercent;
                }

                // Steering inside the dead zone counts as centered, so flaps settle at their base
                // rotation. For example, 0.01 with the default 0.02 becomes 0.
                if (Mathf.Abs(steer) < deadZone)
                {
                    steer = 0f;
                }

                // Speeds below 1 are raised to 1. At 90 degrees per second and 60 frames per
                // second, each frame may turn 1.5 degrees.
                float step = Mathf.Max(1f, speed) * Time.deltaTime;

                for (int i = 0; i < flaps.Count; i++)
                {
                    // A transform destroyed since caching compares equal to null in Unity and is
                    // skipped.
                    if (flaps[i] == null)
                    {
                        continue;
                    }

                    Vector3 axis = i < axes.Count ? axes[i] : defaultAxis;
                    // A near-zero axis cannot define a rotation, so it is replaced by the local X
                    // axis. Any other axis is normalized.
                    if (axis.sqrMagnitude < 0.000001f)
                    {
                        axis = Vector3.right;
                    }
                    else
                    {
                        axis.Normalize();
                    }

                    float angle = i < angles.Count ? angles[i] : defaultAngle;
                    float multiplier = i < multipliers.Count ? multipliers[i] : 1f;

                    // For example, steer 0.5 with angle 30 gives 15 degrees for a left flap with
                    // multiplier 1. A right flap with multiplier -1 gets -15. The turn is applied
                    // on top of the cached base rotation.
                    float angleAmount = steer * angle * multiplier;
                    Quaternion targetRotation = baseRotations[i] * Quaternion.AngleAxis(angleAmount, axis);

                    // RotateTowards moves at most step degrees, so the flap eases toward the
                    // target and stops there without overshooting.
                    flaps[i].localRotation = Quaternion.RotateTowards(
                        flaps[i].localRotation,
                        targetRotation,
                        step);
                }
            }

            private void ReadConfig(DynamicProperties props)
            {
                defaultAxis = GetVector3(props, "vanillaFlapAxisLocal", defaultAxis);
                defaultAngle = GetFloat(props, "vanillaFlapAngle", defaultAngle);
                speed = GetFloat(props, "vanillaFlapSpeed", speed);
                deadZone = GetFloat(props, "vanillaFlapDeadZone", deadZone);
                defaultLeftMultiplier = GetFloat(props, "vanillaFlapLeftMultiplier", defaultLeftMultiplier);
                defaultRightMultiplier = GetFloat(props, "vanillaFlapRightMultiplier", defaultRightMultiplier);
            }

            private void CacheFlaps(EntityVehicle entity, DynamicProperties props)
            {
                // The slot count defaults to 10 and is clamped to 0..64. With 3, the keys
                // vanillaFlapLeft0..2 are read first, then vanillaFlapRight0..2.
                int slots = Mathf.Clamp(GetInt(props, "vanillaFlapSlots", 10), 0, 64);

                for (int i = 0; i < slots; i++)
                {
                    string prefix = "vanillaFlapLeft" + i;
                    AddPath(
                        entity,
                        props.GetString(prefix),
                        GetVector3(props, prefix + "AxisLocal", defaultAxis),
                        GetFloat(props, prefix + "Angle", defaultAngle),
                        GetFloat(props, prefix + "Multiplier", defaultLeftMultiplier));
                }

                for (int i = 0; i < slots; i++)
                {
                    string prefix = "vanillaFlapRight" + i;
                    AddPath(
                        entity,
                        props.GetString(prefix),
                        GetVector3(props, prefix + "AxisLocal", defaultAxis),
                        GetFloat(props, prefix + "Angle", defaultAngle),
                        GetFloat(props, prefix + "Multiplier", defaultRightMultiplier));
                }
            }

            private void AddPath(EntityVehicle entity, string path, Vector3 flapAxis, float flapAngle, float flapMultiplier)
            {
                // Empty or missing slot keys are skipped silently. Only a path that fails to
                // resolve logs a warning.
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                Transform flap = FindPath(entity, path);
                if (flap == null)
                {
                    Log.Warning("[ZenvovanCore] Vanilla flap path no encontrado: " + path);
                    return;
                }

                flaps.Add(flap);
                // The rotation at caching time becomes the rest pose that Tick rotates from.
                baseRotations.Add(flap.localRotation);
                axes.Add(flapAxis);
                angles.Add(flapAngle);
                multipliers.Add(flapMultiplier);
            }

            private static Transform FindPath(EntityVehicle entity, string path)
            {
                Transform mesh = entity.vehicle != null ? entity.vehicle.GetMeshTransform() : null;
                Transform model = entity.ModelTransform;

                // The vehicle mesh transform is searched before the entity model. Transform.Find
                // accepts slash-separated child paths relative to that root.
                Transform found = mesh != null ? mesh.Find(path) : null;
                if (found != null)
                {
                    return found;
                }

                found = model != null ? model.Find(path) : null;
                if (found != null)
                {
                    return found;
                }

                return null;
            }

            private static bool GetBool(DynamicProperties p, string key, bool fallback)
            {
                string raw;
                bool value;
                // bool.TryParse accepts only true or false, in any case, so values such as 1 or
                // yes give the fallback.
                return p.TryGetValue(key, out raw) && bool.TryParse(raw, out value) ? value : fallback;
            }

            private static float GetFloat(DynamicProperties p, string key, float fallback)
            {
                string raw;
                float value;
                return p.TryGetValue(key, out raw) && StringParsers.TryParseFloat(raw, out value) ? value : fallback;
            }

            private static int GetInt(DynamicProperties p, string key, int fallback)
            {
                string raw;
                int value;
                return p.TryGetValue(key, out raw) && int.TryParse(raw, out value) ? value : fallback;
            }

            private static Vector3 GetVector3(DynamicProperties p, string key, Vector3 fallback)
            {
                string raw;
                Vector3 value;
                return p.TryGetValue(key, out raw) && StringParsers.TryParseVector3(raw, out value) ? value : fallback;
            }
        }

        public static void Install()
        {
            // PatchAll applies every HarmonyPatch class in this assembly under this id, not only
            // the flap patch.
            new Harmony("zenvovan.core.vanilla.vehicle.flaps").PatchAll(Assembly.GetExecutingAssembly());
            Log.Out("[ZenvovanCore] VanillaVehicleFlaps A/D instalado.");
        }

        [HarmonyPatch(typeof(EntityVehicle))]
        private static class EntityVehiclePatch
        {
            /// <summary>
            /// Keyed by entityId. Vehicles whose flaps are disabled or not found get no entry.
            /// </summary>
            private static readonly Dictionary<int, FlapState> States = new Dictionary<int, FlapState>();

            [HarmonyPostfix]
            [HarmonyPatch("PostInit")]
            private static void PostInit(EntityVehicle __instance)
            {
                Reset(__instance);
            }

            [HarmonyPostfix]
            [HarmonyPatch("OnXMLChanged")]
            private static void OnXMLChanged(EntityVehicle __instance)
            {
                Reset(__instance);
            }

            [HarmonyPostfix]
            [HarmonyPatch("OnEntityUnload")]
            private static void OnEntityUnload(EntityVehicle __instance)
            {
                if (__instance != null)
                {
                    States.Remove(__instance.entityId);
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch("Update")]
            private static void Update(EntityVehicle __instance)
            {
                if (__instance == null || __instance.vehicle == null)
                {
                    return;
                }

                FlapState state;
                // A null TryCreate result is not stored, so creation is tried again on the next
                // Update.
                if (!States.TryGetValue(__instance.entityId, out state))
                {
                    state = FlapState.TryCreate(__instance);
                    if (state == null)
                    {
                        return;
                    }
                    States[__instance.entityId] = state;
                }

                state.Tick(__instance);
            }

            private static void Reset(EntityVehicle entity)
            {
                if (entity == null)
                {
                    return;
                }

                // The old state is removed first. A reload that now disables flaps therefore
                // leaves no stale entry, and the new base rotations come from the current model.
                States.Remove(entity.entityId);
                FlapState state = FlapState.TryCreate(entity);
                if (state != null)
                {
                    States[entity.entityId] = state;
                }
            }
        }
    }
}
