/*
 * Harmony postfix on EntityVehicle.damageEntityLocal that adds two visual and handling effects
 * after each hit on a vehicle: wheel punctures and breakable body panels. The postfix reads the
 * damage type and the hit transform name, then tests the wheel branch and then the body-panel
 * branch; the same hit can trigger both. Per-vehicle state lives in static dictionaries keyed by
 * entityId, and each entry keeps the vehicle instance it was built for, so a different instance
 * reusing the same id gets fresh state. Wheel state must be created before any puncture, because
 * the shrink factors in PunctureWheel are applied to the original values saved at creation.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(EntityVehicle))]
public static class Patch_VehicleDamage_Visual
{
    /// <summary>
    /// Master switch for the DebugVDmg log line; while false, DebugVDmg returns at once and writes
    /// nothing.
    /// </summary>
    private static bool debugVDmg = false;
    /// <summary>
    /// Minimum gap between debug lines for one vehicle; DebugVDmg clamps it to at least 0.05
    /// seconds.
    /// </summary>
    private static float debugEverySeconds = 1.0f;
    /// <summary>
    /// Per-vehicle Time.time before which no further debug line is written.
    /// </summary>
    private static readonly Dictionary<int, float> nextDebugByVehicle = new Dictionary<int, float>();

    // =========================
    //  ESTADO Y CONFIGURACIÓN
    // =========================
    private class WheelOriginalData
    {
        public float Radius;
        public float SuspensionDistance;
        public float ForwardStiffness;
        public float SidewaysStiffness;
    }

    /// <summary>
    /// Wheel state for one vehicle; both arrays are indexed by wheel slot and sized from
    /// vehicle.wheels when the state is created.
    /// </summary>
    private class VehiclePunctureState
    {
        public bool[] Punctured;
        public WheelOriginalData[] Original;
        /// <summary>
        /// Instance the state was built for, compared by reference so a reused entityId does not
        /// inherit another vehicle's data.
        /// </summary>
        public EntityVehicle Owner;

        public VehiclePunctureState(int wheelCount)
        {
            Punctured = new bool[wheelCount];
            Original  = new WheelOriginalData[wheelCount];
        }
    }

    // Estado por vehículo (entityId → estado rueda)
    private static readonly Dictionary<int, VehiclePunctureState> WheelStates = new Dictionary<int, VehiclePunctureState>();

    // Estado solo para daño de chapa
    private class BodyState
    {
        /// <summary>
        /// Names of panels already hidden; case-insensitive, so a hit on "box1" and a random pick
        /// of "Box1" count as the same panel.
        /// </summary>
        public readonly HashSet<string> DestroyedBoxes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public EntityVehicle Owner;
    }

    /// <summary>
    /// Per-vehicle panel state keyed by entityId, validated by Owner reference like the wheel
    /// state.
    /// </summary>
    private static readonly Dictionary<int, BodyState> BodyStates = new Dictionary<int, BodyState>();

    // Umbral mínimo de daño para arrancar chapa
    private const int MIN_STRENGTH_BREAK_CHAPA = 5;

    /// <summary>
    /// Returns the cached state or builds a new one, capturing each wheel's radius, suspension and
    /// stiffness at that moment so later punctures always scale from these values.
    /// </summary>
    private static VehiclePunctureState GetOrCreateWheelState(EntityVehicle vehicle)
    {
        if (vehicle == null)
            return null;

        VehiclePunctureState state;
        // Rebuilds when the id is new, the entry is null, or the entry belongs to another vehicle
        // instance.
        if (!WheelStates.TryGetValue(vehicle.entityId, out state) || state == null
            || !object.ReferenceEquals(state.Owner, vehicle))
        {
            var wheels = vehicle.wheels;
            int count = wheels != null ? wheels.Length : 0;

            // With no wheels the arrays are empty, and the bounds check in the postfix then
            // rejects every index.
            state = new VehiclePunctureState(count) { Owner = vehicle };

            // Guardamos valores ORIGINALES una sola vez por vehículo
            for (int i = 0; i < count; i++)
            {
                var w = wheels[i];
                var col = w.wheelC;
                // A wheel without a collider keeps a null Original entry, which makes
                // PunctureWheel skip that slot.
                if (col == null)
                    continue;

                state.Original[i] = new WheelOriginalData
                {
                    Radius              = col.radius,
                    SuspensionDistance  = col.suspensionDistance,
                    ForwardStiffness    = w.forwardStiffnessBase,
                    SidewaysStiffness   = w.sideStiffnessBase
                };
            }

            // Overwrites any stale entry for this id.
            WheelStates[vehicle.entityId] = state;
        }

        return state;
    }

    private static BodyState GetOrCreateBodyState(EntityVehicle vehicle)
    {
        if (vehicle == null)
            return null;

        BodyState state;
        // Same rebuild rule as the wheel state, without any snapshot of values.
        if (!BodyStates.TryGetValue(vehicle.entityId, out state) || state == null
            || !object.ReferenceEquals(state.Owner, vehicle))
        {
            state = new BodyState { Owner = vehicle };
            BodyStates[vehicle.entityId] = state;
        }

        return state;
    }

    // =========================
    //  HELPERS DAMAGE SOURCE
    // =========================
    private static string SafeHitName(DamageSource src)
    {
        // Empty string means "no hit name" to every caller, which all test IsNullOrEmpty first.
        if (src == null) return string.Empty;
        // Any exception from reading the hit name is turned into an empty name so the postfix goes
        // on.
        try { return src.getHitTransformName() ?? string.Empty; }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Types that may puncture a wheel; a hit must also name a wheel transform to count.
    /// </summary>
    private static bool IsPunctureDamage(EnumDamageTypes t)
    {
        return t == EnumDamageTypes.Piercing
            || t == EnumDamageTypes.Bashing
            || t == EnumDamageTypes.Crushing
            || t == EnumDamageTypes.Falling
            || t == EnumDamageTypes.BarbedWire;
    }

    /// <summary>
    /// Superset of the puncture types; Heat, Cold and HighPower can only break a panel named by the
    /// hit, since they are not collision-like.
    /// </summary>
    private static bool IsBodyDamage(EnumDamageTypes t)
    {
        // Flechas / melee / colisiones / calor / frío se consideran golpe
        return t == EnumDamageTypes.Piercing
            || t == EnumDamageTypes.Bashing
            || t == EnumDamageTypes.Crushing
            || t == EnumDamageTypes.Falling
            || t == EnumDamageTypes.Heat
            || t == EnumDamageTypes.Cold
            || t == EnumDamageTypes.HighPower
            || t == EnumDamageTypes.BarbedWire;
    }

    /// <summary>
    /// Collision-like types are the only ones that pick a random panel when the hit names no Box.
    /// </summary>
    private static bool IsCollisionLike(DamageSource src)
    {
        if (src == null) return false;
        var t = src.damageType;
        return t == EnumDamageTypes.Crushing
            || t == EnumDamageTypes.Falling
            || t == EnumDamageTypes.BarbedWire;
    }

    // =========================
    //  RUEDAS
    // =========================
    private static bool TryGetWheelIndexFromHitName(EntityVehicle vehicle, string hitName, out int wheelIndex)
    {
        wheelIndex = -1;

        // Null vehicle, empty name or no wheels all yield false with wheelIndex -1.
        if (vehicle == null || string.IsNullOrEmpty(hitName))
            return false;

        var wheels = vehicle.wheels;
        if (wheels == null || wheels.Length == 0)
            return false;

        // Nombres tipo "Wheel0" ... "Wheel3"
        if (!hitName.StartsWith("Wheel", StringComparison.OrdinalIgnoreCase))
            return false;

        // Example: "Wheel2" gives suffix "2" and index 2; "Wheel" gives "" and "WheelFL" gives
        // "FL", both of which fail to parse.
        string suffix = hitName.Substring("Wheel".Length);
        int idx;
        // An index at or beyond the wheel count, such as "Wheel7" on a four-wheel vehicle, is
        // rejected.
        if (int.TryParse(suffix, out idx) && idx >= 0 && idx < wheels.Length)
        {
            wheelIndex = idx;
            return true;
        }

        return false;
    }

    private static void ApplyVisualPuncture(EntityVehicle vehicle, int wheelIndex, bool isPunctured)
    {
        var mesh = vehicle?.vehicle?.GetMeshTransform();
        if (mesh == null)
            return;

        string nameT = "T" + wheelIndex;   // T0..T3 = neumático
        string nameR = "R" + wheelIndex;   // R0..R3 = llanta

        Transform tTire = null;
        Transform tRim = null;

        // Searches the whole mesh hierarchy, including inactive objects; names are compared
        // case-sensitively, and if a name repeats the last match wins.
        var allChildren = mesh.GetComponentsInChildren<Transform>(true);
        foreach (var child in allChildren)
        {
            if (child.name == nameT)
                tTire = child;
            else if (child.name == nameR)
                tRim = child;
        }

        // Without a tire transform nothing changes, not even the rim.
        if (tTire == null)
            return;

        var tireRenderers = tTire.GetComponentsInChildren<Renderer>(true);
        foreach (var r in tireRenderers)
        {
            if (r == null)
                continue;

            // Cuando está pinchada NO se ve, cuando no, se ve
            r.enabled = !isPunctured;
        }

        // La llanta metálica la dejamos visible SIEMPRE
        if (tRim != null)
        {
            var rimRenderers = tRim.GetComponentsInChildren<Renderer>(true);
            foreach (var r in rimRenderers)
            {
                if (r == null)
                    continue;

                r.enabled = true; // siempre visible
            }
        }
    }

    /// <summary>
    /// Applies a puncture once per wheel; the Punctured flag makes later calls for the same wheel
    /// do nothing.
    /// </summary>
    private static void PunctureWheel(EntityVehicle vehicle, VehiclePunctureState state, int index)
    {
        var wheels = vehicle.wheels;
        if (wheels == null) return;
        if (index < 0 || index >= wheels.Length) return;
        if (state.Punctured[index]) return;

        var w = wheels[index];
        var col = w.wheelC;
        if (col == null)
            return;

        // Slots whose collider was missing at state creation have no snapshot and cannot be
        // punctured.
        var o = state.Original[index];
        if (o == null)
            return;

        // Set only after all checks pass, so a skipped slot can still be punctured later.
        state.Punctured[index] = true;

        // Reducción radio + compresión suspensión
        col.radius = o.Radius * 0.6f;
        // Example: original radius 0.5 and suspension 0.2 become 0.3 and 0.08.
        col.suspensionDistance = o.SuspensionDistance * 0.4f;

        // Bajada de adherencia (stiffness) MUCHO más fuerte para que se note
        var f = col.forwardFriction;   // struct WheelFrictionCurve
        // The reduced stiffness is also written back into the wheel's base value; with a base of
        // 1.0, forward becomes 0.5 and sideways 0.4.
        f.stiffness = w.forwardStiffnessBase = o.ForwardStiffness * 0.5f;
        col.forwardFriction = f;       // reasignar struct

        var s = col.sidewaysFriction;
        s.stiffness = w.sideStiffnessBase = o.SidewaysStiffness * 0.4f;
        col.sidewaysFriction = s;

        // Visual: ocultar neumático SOLO para esta rueda (no todas)
        ApplyVisualPuncture(vehicle, index, true);
    }

    // =========================
    //  CHAPA DESTROZABLE
    // =========================
    /// <summary>
    /// Oculta SOLO la mesh Box{N} asociada (chapa + lo que cuelgue de ella),
    /// sin tocar el coche, ruedas ni nada más.
    /// </summary>
    private static void DestroyChapaForBox(EntityVehicle vehicle, string boxName)
    {
        // Hides the panel only for rendering; colliders and other components under the Box are
        // left as they are.
        var mesh = vehicle?.vehicle?.GetMeshTransform();
        if (mesh == null)
            return;

        Transform tBox = null;
        var allChildren = mesh.GetComponentsInChildren<Transform>(true);

        // Buscamos exactamente "Box0", "Box1", "Box2" o "Box3"
        foreach (var child in allChildren)
        {
            // First case-insensitive match is used, unlike the case-sensitive search for wheel
            // parts.
            if (child.name.Equals(boxName, StringComparison.OrdinalIgnoreCase))
            {
                tBox = child;
                break;
            }
        }

        if (tBox == null)
            return;

        // Ocultar SOLO los renderers de ESTA Box y sus hijos,
        // que son los que llevan los meshes de la chapa.
        var boxRenderers = tBox.GetComponentsInChildren<Renderer>(true);
        foreach (var r in boxRenderers)
        {
            if (r == null)
                continue;

            r.enabled = false;
        }
    }

    // =========================
    //  DEBUG VDMG
    // =========================
    private static void DebugVDmg(
        EntityVehicle v,
        EnumDamageTypes type,
        DamageSource src,
        string hit,
        int strength)
    {
        // src is never null here because the postfix returns earlier on a null source.
        if (!debugVDmg || v == null) return;

        float now = Time.time;
        float next;
        // Example: with the default one second, a line at time 10.0 blocks further lines for that
        // vehicle until 11.0.
        if (!nextDebugByVehicle.TryGetValue(v.entityId, out next) || now >= next)
        {
            nextDebugByVehicle[v.entityId] = now + Mathf.Max(0.05f, debugEverySeconds);
            Log.Out($"[VDmg] vehicle={v.entityId} type={type} src={src.damageSource} hit='{hit}' strength={strength}");
        }
    }

    // =========================
    //  POSTFIX PRINCIPAL
    // =========================
    [HarmonyPostfix]
    [HarmonyPatch("damageEntityLocal")]
    private static void DamagePostfix(
        EntityVehicle __instance,
        DamageSource _damageSource,
        int _strength,
        bool _criticalHit,
        float impulseScale)
    {
        // Keeps any exception inside the postfix by logging it instead of letting it propagate
        // after the damage has been applied.
        try
        {
            // Zero or negative damage and hits on a dead vehicle produce no effects.
            if (__instance == null ||
                _damageSource == null ||
                _strength <= 0 ||
                __instance.IsDead())
                return;

            var damageType = _damageSource.damageType;
            string hitName = SafeHitName(_damageSource);
            // Computed once and used only to choose a random panel in the body branch.
            bool isCollision = IsCollisionLike(_damageSource);

            DebugVDmg(__instance, damageType, _damageSource, hitName, _strength);

            // =========================
            //  1) PINCHAZOS EN RUEDAS
            // =========================
            if (IsPunctureDamage(damageType)
                && !string.IsNullOrEmpty(hitName)
                && hitName.StartsWith("Wheel", StringComparison.OrdinalIgnoreCase))
            {
                int wheelIndex;
                if (TryGetWheelIndexFromHitName(__instance, hitName, out wheelIndex))
                {
                    var state = GetOrCreateWheelState(__instance);
                    // Guards against the wheel array having grown since the state was built.
                    if (state != null && wheelIndex >= 0 && wheelIndex < state.Punctured.Length)
                    {
                        if (!state.Punctured[wheelIndex])
                        {
                            // % de probabilidad de que reviente (70%)
                            const float PUNCTURE_CHANCE = 0.7f;

                            // Every eligible hit rolls again, so an unlucky wheel can still
                            // puncture on a later hit.
                            float roll = __instance.rand.RandomFloat;
                            if (roll <= PUNCTURE_CHANCE)
                            {
                                // Ahora sí: rueda pinchada
                                PunctureWheel(__instance, state, wheelIndex);
                            }
                            // Si no pasa, simplemente no pincha
                        }
                    }
                }
            }

            // =========================
            //  2) CHAPA DESTROZABLE
            // =========================
            if (IsBodyDamage(damageType))
            {
                var state = GetOrCreateBodyState(__instance);
                if (state != null)
                {
                    // Stays null when the hit names no Box and is not collision-like; for example,
                    // a Piercing hit on "Wheel0" breaks no panel, while a Crushing hit on "Wheel0"
                    // also breaks a random panel.
                    string boxTarget = null;

                    // Caso 1: golpes dirigidos a una chapa concreta (flechas, melee, etc.)
                    if (!string.IsNullOrEmpty(hitName) &&
                        hitName.StartsWith("Box", StringComparison.OrdinalIgnoreCase))
                    {
                        boxTarget = hitName;
                    }
                    // Caso 2: colisiones/atropellos → elegimos una chapa aleatoria
                    else if (isCollision)
                    {
                        // Random picks come only from these four names and skip ones already
                        // destroyed; once all four are gone no target is chosen.
                        string[] allBoxes = { "Box0", "Box1", "Box2", "Box3" };
                        var available = new List<string>();
                        foreach (var bName in allBoxes)
                        {
                            if (!state.DestroyedBoxes.Contains(bName))
                                available.Add(bName);
                        }
                        if (available.Count > 0)
                            boxTarget = available[__instance.rand.RandomRange(0, available.Count)];
                    }

                    // Si tenemos una box objetivo, NO rota y el daño es suficientemente fuerte
                    if (!string.IsNullOrEmpty(boxTarget) &&
                        !state.DestroyedBoxes.Contains(boxTarget) &&
                        _strength >= MIN_STRENGTH_BREAK_CHAPA)
                    {
                        // Marked destroyed only when strength reaches the threshold, so a hit of 4
                        // leaves the panel for a later hit of 5 or more.
                        state.DestroyedBoxes.Add(boxTarget);
                        DestroyChapaForBox(__instance, boxTarget);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Errors are only logged; state changes made before the exception stay in place.
            Log.Error("[VDmg] Exception in DamagePostfix: " + e);
        }
    }
}
