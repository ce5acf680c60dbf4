/*
 * Vehicle part that shows a healthy, damaged or critical model root by health fraction and tints
 * chosen child meshes with the vehicle's tint colour. In the critical state it also makes the
 * engine stutter and cuts drive power. InitPrefabConnections reads overrides from the part's
 * properties by reflection, finds the roots under the vehicle mesh, caches reflection handles for
 * the driver flag and the VPEngine part, and applies the starting state. Update then polls health
 * every refreshSeconds, applies state changes and, while critical with a driver, toggles the
 * engine on random timers and keeps a beep loop going. Static maps keyed by entity id pass the cut
 * flag and power multiplier to the nested SetWheelsForces prefix, so they are pushed on entering
 * critical and cleared on leaving it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.Scripting;

[Preserve]
public class VPVisualDamageRootByHealth : VehiclePart
{
    // ------------------------------------------------------------
    // Inspector / Properties
    // ------------------------------------------------------------
    public string healthyRootName = "MH6Heal";
    public string damagedRootName = "MH6damage";
    public string criticalRootName = "MH6critical";
    public bool disableDamageRootSwap = false;

    /// <summary>
    /// Health fractions at or below which the state becomes damaged (1) or critical (2). With 0.66
    /// and 0.30, a health of 0.30 is critical and 0.5 is damaged.
    /// </summary>
    [Range(0f, 1f)] public float damagedAt01 = 0.66f;
    [Range(0f, 1f)] public float criticalAt01 = 0.30f;

    /// <summary>
    /// Update polls health only after this many seconds have accumulated, with a floor of 0.01 s.
    /// </summary>
    public float refreshSeconds = 0.25f;

    // Tint
    public bool applyTint = true;
    public string shaderColorProperty = "_Color";
    /// <summary>
    /// Names of descendants under the active root whose renderers get the tint. A comma-separated
    /// tintChildNames property replaces them.
    /// </summary>
    public string[] tintChildNames = new[] { "body", "Missiles" };

    public bool debugLog = false;

    // Critical engine cut / micro-stutter
    public bool criticalEngineStutterEnabled = true;
    /// <summary>
    /// Clamped to 0..1 when pushed into CriticalPowerMulMap, then multiplied into motor torque
    /// while critical.
    /// </summary>
    [Range(0.05f, 1f)] public float criticalPowerMul = 0.55f;
    /// <summary>
    /// Bounds in seconds for the random off and on phases of the stutter. Min and max may be given
    /// in either order, and each bound is floored at 0.01.
    /// </summary>
    public float criticalOffMin = 0.10f;
    public float criticalOffMax = 0.35f;
    public float criticalOnMin = 0.25f;
    public float criticalOnMax = 0.90f;

    // ------------------------------------------------------------
    // Optional beep in critical state
    // ------------------------------------------------------------
    public bool criticalBeepEnabled = false;
    public string criticalBeepSound = "ui_denied";
    public float criticalBeepInterval = 1.0f;

    // ------------------------------------------------------------
    // Runtime
    // ------------------------------------------------------------
    private Transform tHealthy;
    private Transform tDamaged;
    private Transform tCritical;
    private Transform tMeshRoot;

    private float acc = 0f;
    /// <summary>
    /// Starts at -1 so the first computed state always counts as a change. Otherwise 0 is healthy,
    /// 1 damaged and 2 critical.
    /// </summary>
    private int lastState = -1;
    private bool initialized = false;

    private MaterialPropertyBlock mpb;
    private int colorId;

    // Reflection: read string property from part Properties
    private bool propsCached = false;
    private FieldInfo fiProperties;
    private MethodInfo miGetString;

    // Critical state helpers
    private bool inCritical = false;
    private float stutterTimer = 0f;
    private bool stutterEngineOff = false;
    /// <summary>
    /// Engine running state captured on entering critical and restored when health rises out of it.
    /// </summary>
    private bool engineWasOnBeforeCritical = true;

    private float tintRefreshTimer = 0f;
    private const float TintRefreshEvery = 0.5f;

    // ------------------------------------------------------------
    // HasDriver reflection cache
    // ------------------------------------------------------------
    private bool driverCached = false;
    private PropertyInfo piEntHasDriver;
    private FieldInfo fiEntHasDriver;

    // ------------------------------------------------------------
    // VPEngine (тут Engine on/off)
    // ------------------------------------------------------------
    private object vpEngine;
    private bool vpEngineCached = false;
    private MethodInfo miVPEngineStart;
    private MethodInfo miVPEngineStopBool;
    private MethodInfo miVPEngineStop;
    private FieldInfo fiVPEngineIsRunning;

    // Beep reflection
    private bool beepCached = false;
    private MethodInfo miEntPlayOneShotAny;

    /// <summary>
    /// Handle of the beep loop. Non-null means a loop was started, and StopCriticalBeepLoop sets it
    /// back to null in every case.
    /// </summary>
    private Audio.Handle criticalBeepHandle = null;

    // ------------------------------------------------------------
    // Public maps for Harmony prefix
    // ------------------------------------------------------------
    public static readonly Dictionary<int, bool> CriticalEngineCut = new Dictionary<int, bool>();
    public static readonly Dictionary<int, float> CriticalPowerMulMap = new Dictionary<int, float>();

    public override void InitPrefabConnections()
    {
        // Runs once per instance, and later calls return at once.
        if (initialized) return;
        initialized = true;

        // Must run before the Get*OrDefault calls, which fall back to their defaults when the
        // reflected properties field or GetString method was not found.
        CachePropsReflection();

        // Properties
        healthyRootName = GetStringOrDefault("healthyRootName", healthyRootName);
        damagedRootName = GetStringOrDefault("damagedRootName", damagedRootName);
        criticalRootName = GetStringOrDefault("criticalRootName", criticalRootName);

        damagedAt01 = GetFloatOrDefault("damagedAt01", damagedAt01);
        criticalAt01 = GetFloatOrDefault("criticalAt01", criticalAt01);
        refreshSeconds = GetFloatOrDefault("refreshSeconds", refreshSeconds);

        applyTint = GetBoolOrDefault("applyTint", applyTint);
        shaderColorProperty = GetStringOrDefault("shaderColorProperty", shaderColorProperty);

        // A null default means an absent or empty property keeps the built-in names.
        var tintCsv = GetStringOrDefault("tintChildNames", null);
        if (!string.IsNullOrEmpty(tintCsv))
            tintChildNames = SplitCsv(tintCsv);

        criticalEngineStutterEnabled = GetBoolOrDefault("criticalEngineStutterEnabled", criticalEngineStutterEnabled);
        criticalPowerMul = GetFloatOrDefault("criticalPowerMul", criticalPowerMul);
        criticalOffMin = GetFloatOrDefault("criticalOffMin", criticalOffMin);
        criticalOffMax = GetFloatOrDefault("criticalOffMax", criticalOffMax);
        criticalOnMin = GetFloatOrDefault("criticalOnMin", criticalOnMin);
        criticalOnMax = GetFloatOrDefault("criticalOnMax", criticalOnMax);

        criticalBeepEnabled = GetBoolOrDefault("criticalBeepEnabled", criticalBeepEnabled);
        criticalBeepSound = GetStringOrDefault("criticalBeepSound", criticalBeepSound);
        criticalBeepInterval = GetFloatOrDefault("criticalBeepInterval", criticalBeepInterval);

        Transform meshRoot = null;
        // An exception here counts as no mesh. The roots then stay null, and Update returns early
        // on every call.
        try { meshRoot = vehicle != null ? vehicle.GetMeshTransform() : null; } catch { }

        if (meshRoot == null)
        {
            LogDbg("Init: vehicle mesh root is null");
            return;
        }

        tMeshRoot = meshRoot;

        tHealthy = FindDeep(meshRoot, healthyRootName);
        tDamaged = FindDeep(meshRoot, damagedRootName);
        tCritical = FindDeep(meshRoot, criticalRootName);
        disableDamageRootSwap = GetBoolOrDefault("disableDamageRootSwap", disableDamageRootSwap);

        mpb = new MaterialPropertyBlock();
        // The property ID is resolved once, so changing shaderColorProperty afterwards does not
        // change colorId.
        colorId = Shader.PropertyToID(shaderColorProperty);

        CacheHasDriverReflection();
        CacheBeepReflection();
        CacheVPEngine();

        float hp = GetHealth01();
        int st = ComputeState(hp);

        ApplyState(st);
        if (applyTint) ApplyTintToActive(st, true);

        // If the starting state is critical, this runs the same entry steps as Update's
        // transition: capture engine state, reset timers, push maps and maybe start the beep.
        inCritical = (st == 2);
        if (inCritical)
        {
            engineWasOnBeforeCritical = GetVPEngineIsRunningSafe();
            ResetCriticalTimers();

            PushCriticalMaps(st);

            if (criticalBeepEnabled && HasDriverSafe())
                StartOrTickCriticalBeep(0f, true);
        }
        else
        {
            ClearCriticalMaps();
            StopCriticalBeepLoop();
        }

        LogDbg($"Init OK. state={st} hp01={hp:F2} criticalBeepEnabled={criticalBeepEnabled} beepSound='{criticalBeepSound}'");
    }

    public override void Update(float dt)
    {
        if (!initialized) return;
        // With swapping enabled and none of the three roots found, the part stays idle, and that
        // includes the critical stutter and maps.
        if (disableDamageRootSwap == false && tHealthy == null && tDamaged == null && tCritical == null) return;

        acc += dt;
        // Example: with refreshSeconds 0.25 and frames of 0.1 s, the third frame brings acc to
        // 0.3, and that whole 0.3 becomes step for the timers below.
        if (acc < Mathf.Max(0.01f, refreshSeconds)) return;

        float step = acc;
        acc = 0f;

        float hp = GetHealth01();
        int st = ComputeState(hp);

        if (st != lastState)
        {
            int prev = lastState;

            ApplyState(st);
            if (applyTint) ApplyTintToActive(st, true);

            // Entering critical records whether the engine was running before the stutter starts
            // changing it.
            if (st == 2 && prev != 2)
            {
                inCritical = true;
                engineWasOnBeforeCritical = GetVPEngineIsRunningSafe();

                ResetCriticalTimers();
                PushCriticalMaps(st);

                LogDbg("Enter CRITICAL");

                if (criticalBeepEnabled && HasDriverSafe())
                    StartOrTickCriticalBeep(0f, true);
            }
            else if (prev == 2 && st != 2)
            {
                inCritical = false;

                // Restores the engine to how it was at entry, which may have been captured in
                // InitPrefabConnections.
                bool restoreOn = engineWasOnBeforeCritical;
                bool ok = SetEngineByVPEngine(restoreOn, false);
                LogDbg($"Exit CRITICAL. Restore engine={restoreOn} ok={ok}");

                StopCriticalBeepLoop();
                ClearCriticalMaps();
            }
        }
        else
        {
            if (applyTint)
            {
                // Counts in polled steps, so with refreshSeconds 0.25 the tint is repainted about
                // every second poll.
                tintRefreshTimer -= step;
                if (tintRefreshTimer <= 0f)
                {
                    tintRefreshTimer = TintRefreshEvery;
                    ApplyTintToActive(st, false);
                }
            }
        }

        // lastState was just updated by ApplyState when the state changed, so both flags agree
        // here.
        if (inCritical && lastState == 2)
        {
            if (!HasDriverSafe())
            {
                // With no driver the stutter is parked in its on phase with a 0.25 s timer, and
                // the maps carry cut=false. When a driver returns, the first toggle turns the
                // engine off once that timer runs down.
                stutterEngineOff = false;
                stutterTimer = 0.25f;

                StopCriticalBeepLoop();
                PushCriticalMaps(lastState);
            }
            else
            {
                if (criticalEngineStutterEnabled)
                    UpdateCriticalStutter(step);

                if (criticalBeepEnabled)
                    StartOrTickCriticalBeep(step, false);
            }
        }
        else
        {
            // The beep loop is stopped on every poll outside critical.
            StopCriticalBeepLoop();
        }
    }

    public override void HandleEvent(Event _event, VehiclePart _fromPart, float arg)
    {
        if (_event == Event.FuelEmpty)
        {
            // The 999 s timer holds the stutter in its off phase, unless Update's no-driver branch
            // resets it.
            stutterEngineOff = true;
            stutterTimer = 999f;

            StopCriticalBeepLoop();

            // The second argument reaches stopEngine(bool) when that overload exists.
            bool ok = SetEngineByVPEngine(false, true);
            LogDbg($"FuelEmpty: force engine OFF ok={ok}");
        }
    }

    // ------------------------------------------------------------
    // Damage / tint
    // ------------------------------------------------------------
    private int ComputeState(float hp01)
    {
        // Both thresholds are inclusive, and critical is tested first. If criticalAt01 is set
        // above damagedAt01, state 1 can never occur.
        if (hp01 <= criticalAt01) return 2;
        if (hp01 <= damagedAt01) return 1;
        return 0;
    }

    private float GetHealth01()
    {
        float hp = 1f;
        try { hp = vehicle.GetHealthPercent(); } catch { hp = 1f; }

        // A percent outside (0,1], including exactly 0, falls back to health over max health, so
        // 300 of 1000 gives 0.3. A max of 0.01 or less gives 0, and an exception gives 1.
        if (hp <= 0f || hp > 1f)
        {
            try
            {
                float h = vehicle.GetHealth();
                float m = vehicle.GetMaxHealth();
                hp = (m > 0.01f) ? (h / m) : 0f;
            }
            catch { hp = 1f; }
        }

        return Mathf.Clamp01(hp);
    }

    private void ApplyState(int state)
    {
        // lastState is recorded even when swapping is disabled, so change detection in Update
        // still works.
        lastState = state;

        if (!disableDamageRootSwap)
        {
            if (tHealthy) tHealthy.gameObject.SetActive(state == 0);
            if (tDamaged) tDamaged.gameObject.SetActive(state == 1);
            if (tCritical) tCritical.gameObject.SetActive(state == 2);
        }
    }

    private void ApplyTintToActive(int state, bool forceLog)
    {
        Transform activeRoot = GetActiveRoot(state);
        if (!activeRoot) return;

        Color tint = GetVehicleTintColor();
        int renderersPainted = ApplyTintSelectiveUnder(activeRoot, tint);
        // Resets the refresh timer so the next periodic repaint is counted from this one.
        tintRefreshTimer = TintRefreshEvery;

        if (debugLog && forceLog)
            LogDbg($"Tint: state={state} active={activeRoot.name} color=({tint.r:F2},{tint.g:F2},{tint.b:F2}) paintedRenderers={renderersPainted}");
    }

    private Transform GetActiveRoot(int state)
    {
        Transform t = null;
        if (state == 0) t = tHealthy;
        else if (state == 1) t = tDamaged;
        else t = tCritical;

        if (t != null) return t;

        // The whole mesh root is used as the tint target only when swapping is disabled and the
        // state's own root is missing.
        if (disableDamageRootSwap && tMeshRoot != null)
            return tMeshRoot;

        return null;
    }

    private Color GetVehicleTintColor()
    {
        Vector3 rgb = new Vector3(255f, 255f, 255f);

        try
        {
            // Uses the item's tint override, with white as the default.
            string prop = vehicle.itemValue.GetPropertyOverride(Block.PropTintColor, "255,255,255");
            rgb = Block.StringToVector3(prop);
        }
        catch { }

        // If any component is above 1, all three are taken as 0–255 and scaled, so "128,64,255"
        // gives about (0.50, 0.25, 1.0). Values that are all at most 1 are used as they are.
        if (rgb.x > 1f || rgb.y > 1f || rgb.z > 1f) rgb /= 255f;

        return new Color(
            Mathf.Clamp01(rgb.x),
            Mathf.Clamp01(rgb.y),
            Mathf.Clamp01(rgb.z),
            1f
        );
    }

    private int ApplyTintSelectiveUnder(Transform activeRoot, Color tint)
    {
        if (tintChildNames == null || tintChildNames.Length == 0) return 0;

        int painted = 0;

        for (int i = 0; i < tintChildNames.Length; i++)
        {
            string childName = tintChildNames[i];
            if (string.IsNullOrEmpty(childName)) continue;

            Transform target = FindDeep(activeRoot, childName);
            if (!target) continue;

            // Passing true includes renderers on inactive objects, so hidden meshes get the tint
            // too.
            Renderer[] rs = target.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < rs.Length; r++)
            {
                Renderer rr = rs[r];
                if (!rr) continue;

                // Loads the renderer's current block into the shared mpb first, so its other
                // overrides are kept and only the colour changes.
                rr.GetPropertyBlock(mpb);
                mpb.SetColor(colorId, tint);
                rr.SetPropertyBlock(mpb);
                painted++;
            }
        }

        return painted;
    }

    // ------------------------------------------------------------
    // Critical engine cut (map + engine)
    // ------------------------------------------------------------
    private void ResetCriticalTimers()
    {
        stutterTimer = 0f;
        stutterEngineOff = false;
        tintRefreshTimer = 0f; // сразу синхронизируем покраску
    }

    private void UpdateCriticalStutter(float dt)
    {
        // maps
        PushCriticalMaps(lastState);

        stutterTimer -= dt;
        if (stutterTimer > 0f) return;

        // Flips the phase each time the timer runs out. A freshly reset stutter (off=false, timer
        // 0) therefore turns the engine off on its first tick.
        stutterEngineOff = !stutterEngineOff;

        bool engineOn = !stutterEngineOff;
        bool callOk = SetEngineByVPEngine(engineOn, false);
        // Pushed again after the toggle so the cut flag in the map matches the new phase.
        PushCriticalMaps(lastState);

        // The default bounds give an off phase of 0.10–0.35 s and an on phase of 0.25–0.90 s.
        if (stutterEngineOff)
            stutterTimer = UnityEngine.Random.Range(Mathf.Max(0.01f, Mathf.Min(criticalOffMin, criticalOffMax)), Mathf.Max(0.01f, Mathf.Max(criticalOffMin, criticalOffMax)));
        else
            stutterTimer = UnityEngine.Random.Range(Mathf.Max(0.01f, Mathf.Min(criticalOnMin, criticalOnMax)), Mathf.Max(0.01f, Mathf.Max(criticalOnMin, criticalOnMax)));

        if (debugLog) LogDbg($"Stutter: engine={(engineOn ? "ON" : "OFF")} callOk={callOk} next={stutterTimer:F2}s");
    }

    // ------------------------------------------------------------
    // Beep (sound path kept, but gated by hasDriver)
    // ------------------------------------------------------------
    private void StartOrTickCriticalBeep(float dt, bool forceStart)
    {
        if (!criticalBeepEnabled)
        {
            StopCriticalBeepLoop();
            return;
        }

        EntityVehicle ev = vehicle != null ? vehicle.entity : null;
        // The beep plays only where the entity is not remote and a driver is present.
        if (ev == null || ev.isEntityRemote || !HasDriverSafe())
        {
            StopCriticalBeepLoop();
            return;
        }

        string sound = criticalBeepSound ?? "";
        if (string.IsNullOrEmpty(sound))
        {
            StopCriticalBeepLoop();
            return;
        }

        // Without forceStart an existing handle is kept, so the per-poll ticks don't restart the
        // loop. With forceStart any current loop is stopped and a new one started.
        if (!forceStart && criticalBeepHandle != null)
            return;

        StopCriticalBeepLoop();

        try
        {
            // The returned handle is the one StopCriticalBeepLoop later stops.
            criticalBeepHandle = Audio.Manager.Play(ev, sound, 1.0f, true);
            if (debugLog) LogDbg($"BeepLoop: START '{sound}' ok={(criticalBeepHandle != null)}");
        }
        catch (Exception ex)
        {
            if (debugLog) LogDbg("BeepLoop: START EX " + ex.GetType().Name + " " + ex.Message);
            criticalBeepHandle = null;
        }
    }

    private void StopCriticalBeepLoop()
    {
        if (criticalBeepHandle == null)
            return;

        try
        {
            int entityId = -1;
            try
            {
                EntityVehicle ev = vehicle != null ? vehicle.entity : null;
                if (ev != null) entityId = ev.entityId;
            }
            catch { }

            // Uses an entityId of -1 if the entity cannot be read.
            criticalBeepHandle.Stop(entityId);
            if (debugLog) LogDbg("BeepLoop: STOP");
        }
        catch (Exception ex)
        {
            if (debugLog) LogDbg("BeepLoop: STOP EX " + ex.GetType().Name + " " + ex.Message);
        }
        finally
        {
            criticalBeepHandle = null;
        }
    }

    private int GetEntityIdSafe()
    {
        try
        {
            EntityVehicle ev = vehicle != null ? vehicle.entity : null;
            if (ev != null) return ev.entityId;
        }
        catch { }
        return -1;
    }

    private void PushCriticalMaps(int state)
    {
        int id = GetEntityIdSafe();
        // Ids of 0 or below, including the -1 failure value, are never written to or removed from
        // the maps.
        if (id <= 0) return;

        if (state == 2)
        {
            CriticalEngineCut[id] = stutterEngineOff;
            // The multiplier is clamped so the prefix never scales torque above 1 or below 0.
            CriticalPowerMulMap[id] = Mathf.Clamp01(criticalPowerMul);
        }
        else
        {
            ClearCriticalMaps();
        }
    }

    private void ClearCriticalMaps()
    {
        int id = GetEntityIdSafe();
        if (id <= 0) return;

        CriticalEngineCut.Remove(id);
        CriticalPowerMulMap.Remove(id);
    }

    // A vehicle in the maps drives with criticalPowerMul of its motor torque, and none while the
    // stutter has its engine cut.
    [HarmonyPatch(typeof(EntityVehicle), "SetWheelsForces")]
    private class Patch_CriticalPowerSetWheelsForces
    {
        private static void Prefix(EntityVehicle __instance, ref float motorTorque)
        {
            float mul;
            // Vehicles missing from the power map keep their torque. With mul 0.55, a torque of
            // 1000 becomes 550, or 0 while the engine is cut.
            if (__instance == null || !CriticalPowerMulMap.TryGetValue(__instance.entityId, out mul)) return;
            motorTorque *= CriticalEngineCut.GetValueOrDefault(__instance.entityId) ? 0f : mul;
        }
    }

    // ------------------------------------------------------------
    // HasDriver reflection
    // ------------------------------------------------------------
    private void CacheHasDriverReflection()
    {
        if (driverCached) return;
        // Set before the lookup, so if the entity is null on the first call the lookup is never
        // retried.
        driverCached = true;

        try
        {
            EntityVehicle ev = vehicle != null ? vehicle.entity : null;
            if (ev == null) return;

            Type t = ev.GetType();
            piEntHasDriver = t.GetProperty("HasDriver", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            fiEntHasDriver = t.GetField("hasDriver", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                          ?? t.GetField("HasDriver", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }
        catch { }
    }

    private bool HasDriverSafe()
    {
        try
        {
            CacheHasDriverReflection();

            EntityVehicle ev = vehicle != null ? vehicle.entity : null;
            if (ev == null) return false;

            // Prefers a bool HasDriver property, then a bool hasDriver or HasDriver field. When
            // neither exists or reading throws, the vehicle counts as having a driver.
            if (piEntHasDriver != null && piEntHasDriver.PropertyType == typeof(bool))
                return (bool)piEntHasDriver.GetValue(ev, null);

            if (fiEntHasDriver != null && fiEntHasDriver.FieldType == typeof(bool))
                return (bool)fiEntHasDriver.GetValue(ev);

            return true;
        }
        catch { return true; }
    }

    // ------------------------------------------------------------
    // Beep reflection
    // ------------------------------------------------------------
    private void CacheBeepReflection()
    {
        if (beepCached) return;
        beepCached = true;

        try
        {
            EntityVehicle ev = vehicle != null ? vehicle.entity : null;
            if (ev == null) return;

            Type t = ev.GetType();

            MethodInfo[] all = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Keeps the first PlayOneShot with a string first parameter in the order GetMethods
            // returns them.
            for (int i = 0; i < all.Length; i++)
            {
                if (!string.Equals(all[i].Name, "PlayOneShot", StringComparison.Ordinal)) continue;

                var ps = all[i].GetParameters();
                if (ps.Length >= 1 && ps[0].ParameterType == typeof(string))
                {
                    miEntPlayOneShotAny = all[i];
                    break;
                }
            }

            if (debugLog)
                LogDbg($"BeepReflection: PlayOneShotAny={(miEntPlayOneShotAny != null)}");
        }
        catch { }
    }

    private bool TryPlayBeepSafe(string soundName)
    {
        if (string.IsNullOrEmpty(soundName)) return false;

        try
        {
            CacheBeepReflection();

            EntityVehicle ev = vehicle != null ? vehicle.entity : null;
            if (ev == null || ev.isEntityRemote) return false;

            if (miEntPlayOneShotAny != null)
            {
                var ps = miEntPlayOneShotAny.GetParameters();
                object[] args = new object[ps.Length];
                args[0] = soundName;

                // Parameters after the sound name are filled by type: bool true, int 0, float 1
                // and anything else null.
                for (int i = 1; i < ps.Length; i++)
                {
                    Type pt = ps[i].ParameterType;
                    if (pt == typeof(bool)) args[i] = true;
                    else if (pt == typeof(int)) args[i] = 0;
                    else if (pt == typeof(float)) args[i] = 1.0f;
                    else args[i] = null;
                }

                miEntPlayOneShotAny.Invoke(ev, args);
                return true;
            }

            if (debugLog) LogDbg("Beep: PlayOneShotAny not found.");
            return false;
        }
        catch (Exception ex)
        {
            if (debugLog) LogDbg("Beep: exception " + ex.GetType().Name + " " + ex.Message);
            return false;
        }
    }

    // ------------------------------------------------------------
    // VPEngine access (engine on/off)
    // ------------------------------------------------------------
    private void CacheVPEngine()
    {
        if (vpEngineCached) return;
        vpEngineCached = true;

        try
        {
            if (vehicle == null)
            {
                LogDbg("CacheVPEngine: vehicle==null");
                return;
            }

            Type vehType = vehicle.GetType();

            // The parts collection is looked up under three field names in turn. The first part
            // whose type name is VPEngine is used.
            FieldInfo fiParts =
                vehType.GetField("parts", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
                vehType.GetField("vehicleParts", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
                vehType.GetField("listParts", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            object partsObj = fiParts != null ? fiParts.GetValue(vehicle) : null;
            System.Collections.IEnumerable partsEnum = partsObj as System.Collections.IEnumerable;

            if (partsEnum != null)
            {
                foreach (object p in partsEnum)
                {
                    if (p == null) continue;

                    Type pt = p.GetType();
                    if (pt.Name != "VPEngine")
                        continue;

                    vpEngine = p;

                    // Only parameterless startEngine and stopEngine and stopEngine(bool) are
                    // looked up. Any that are missing stay null, and SetEngineByVPEngine then
                    // returns false.
                    miVPEngineStart = pt.GetMethod("startEngine", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    miVPEngineStopBool = pt.GetMethod("stopEngine", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(bool) }, null);
                    miVPEngineStop = pt.GetMethod("stopEngine", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

                    fiVPEngineIsRunning = pt.GetField("isRunning", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    LogDbg($"VPEngine FOUND. start={(miVPEngineStart != null)} stopBool={(miVPEngineStopBool != null)} stop0={(miVPEngineStop != null)} isRunning={(fiVPEngineIsRunning != null)}");
                    return;
                }
            }

            LogDbg("VPEngine NOT found in vehicle parts list.");
        }
        catch (Exception ex)
        {
            LogDbg("CacheVPEngine EX: " + ex.GetType().Name);
        }
    }

    private bool GetVPEngineIsRunningSafe()
    {
        CacheVPEngine();
        // Without a VPEngine or a readable bool isRunning field, the engine is assumed to be
        // running.
        if (vpEngine == null) return true;

        try
        {
            if (fiVPEngineIsRunning != null && fiVPEngineIsRunning.FieldType == typeof(bool))
                return (bool)fiVPEngineIsRunning.GetValue(vpEngine);
        }
        catch { }

        return true;
    }

    private bool SetEngineByVPEngine(bool on, bool outOfFuel)
    {
        CacheVPEngine();
        if (vpEngine == null)
        {
            if (debugLog) LogDbg("Engine: cannot toggle (VPEngine missing).");
            return false;
        }

        try
        {
            bool running = GetVPEngineIsRunningSafe();
            // Already being in the requested state counts as success without any call.
            if (on && running) return true;
            if (!on && !running) return true;

            if (on)
            {
                if (miVPEngineStart != null)
                {
                    miVPEngineStart.Invoke(vpEngine, null);
                    if (debugLog) LogDbg("Engine: startEngine() OK");
                    return true;
                }

                if (debugLog) LogDbg("Engine: startEngine() missing");
                return false;
            }
            else
            {
                // Prefers the overload that takes outOfFuel and falls back to the parameterless
                // stop.
                if (miVPEngineStopBool != null)
                {
                    miVPEngineStopBool.Invoke(vpEngine, new object[] { outOfFuel });
                    if (debugLog) LogDbg($"Engine: stopEngine(bool) OK outOfFuel={outOfFuel}");
                    return true;
                }
                if (miVPEngineStop != null)
                {
                    miVPEngineStop.Invoke(vpEngine, null);
                    if (debugLog) LogDbg("Engine: stopEngine() OK");
                    return true;
                }

                if (debugLog) LogDbg("Engine: stopEngine missing");
                return false;
            }
        }
        catch (Exception ex)
        {
            if (debugLog) LogDbg("SetEngineByVPEngine EX: " + ex.GetType().Name);
            return false;
        }
    }

    // ------------------------------------------------------------
    // Properties reflection
    // ------------------------------------------------------------
    private void CachePropsReflection()
    {
        if (propsCached) return;
        propsCached = true;

        // The properties field is read from the direct base class, VehiclePart. GetString(string)
        // is resolved on that object's runtime type.
        Type baseType = GetType().BaseType;
        if (baseType == null) return;

        fiProperties = baseType.GetField("properties", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (fiProperties == null) return;

        object props = fiProperties.GetValue(this);
        if (props == null) return;

        miGetString = props.GetType().GetMethod(
            "GetString",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            new Type[] { typeof(string) },
            null
        );
    }

    private string GetStringOrDefault(string key, string def)
    {
        try
        {
            if (fiProperties == null || miGetString == null) return def;
            object props = fiProperties.GetValue(this);
            if (props == null) return def;

            string val = miGetString.Invoke(props, new object[] { key }) as string;
            // An empty string counts as absent and returns the default.
            return string.IsNullOrEmpty(val) ? def : val;
        }
        catch { return def; }
    }

    private bool GetBoolOrDefault(string key, bool def)
    {
        string v = GetStringOrDefault(key, null);
        if (string.IsNullOrEmpty(v)) return def;
        bool b;
        // bool.TryParse accepts true or false in any case. The strings 0 and 1 are also accepted,
        // and anything else keeps the default.
        if (bool.TryParse(v, out b)) return b;
        if (v == "0") return false;
        if (v == "1") return true;
        return def;
    }

    private float GetFloatOrDefault(string key, float def)
    {
        string v = GetStringOrDefault(key, null);
        if (string.IsNullOrEmpty(v)) return def;
        float f;
        // Parsing uses the invariant culture, so "0.5" reads the same in every locale, while "0,5"
        // fails and keeps the default.
        if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;
        return def;
    }

    private static string[] SplitCsv(string csv)
    {
        // Entries are trimmed but empty ones are kept, so "body, ,Missiles" gives body, an empty
        // name and Missiles. ApplyTintSelectiveUnder skips the empty name.
        string[] parts = csv.Split(new[] { ',' }, StringSplitOptions.None);
        for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();
        return parts;
    }

    /// <summary>
    /// Depth-first search: the root itself first, then children in index order, and the first match
    /// wins.
    /// </summary>
    private static Transform FindDeep(Transform root, string name)
    {
        if (!root) return null;
        if (root.name == name) return root;

        for (int i = 0; i < root.childCount; i++)
        {
            Transform f = FindDeep(root.GetChild(i), name);
            if (f) return f;
        }
        return null;
    }

    private void LogDbg(string msg)
    {
        if (!debugLog) return;

        int id = -1;
        try
        {
            EntityVehicle ev = vehicle != null ? vehicle.entity : null;
            if (ev != null) id = ev.entityId;
        }
        catch { }

        // Log failures are swallowed so debug output can never break the caller.
        try { Log.Out($"[VPVisualDamageRootByHealth id={id}] {msg}"); } catch { }
    }
}
