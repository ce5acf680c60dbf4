/*
 * Drives cockpit display screens on a vehicle by writing flight and status values into
 * per-renderer material property blocks for a shader to draw. At prefab setup it reads path and
 * page entries from the part's properties, resolves each path to a renderer under the vehicle
 * model, and stores renderers, pages and property blocks in parallel arrays. Each Update shows the
 * screens only while the local player is the seat-0 driver, then fills every renderer according to
 * its page number: flight data, heading plus attitude, or fuel, hull and engine status. Optional
 * engine fields are read through reflection, falling back to defaults when absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Game-side reflection and prefab hookup reach this type by name, so the attribute keeps code
/// stripping from removing it.
/// </summary>
[UnityEngine.Scripting.Preserve]
public class VPScreenMFD : VehiclePart
{
    // Shader props (aceptan 1..0 o degrees; en shader ya lo clamps/invert si hace falta)
    static readonly int ID_MFDActive = Shader.PropertyToID("_MFDActive");
    static readonly int ID_Page      = Shader.PropertyToID("_Page");

    static readonly int ID_Alt       = Shader.PropertyToID("_Alt");
    static readonly int ID_Speed     = Shader.PropertyToID("_Speed");
    static readonly int ID_Heading   = Shader.PropertyToID("_Heading");
    static readonly int ID_VS        = Shader.PropertyToID("_VS");
    static readonly int ID_Pitch     = Shader.PropertyToID("_PitchDeg");
    static readonly int ID_Roll      = Shader.PropertyToID("_RollDeg");

    static readonly int ID_Fuel01    = Shader.PropertyToID("_Fuel01");
    static readonly int ID_Hull01    = Shader.PropertyToID("_Hull01");
    static readonly int ID_EngL01    = Shader.PropertyToID("_EngL01");
    static readonly int ID_EngR01    = Shader.PropertyToID("_EngR01");
    static readonly int ID_EngLOk    = Shader.PropertyToID("_EngLOk");
    static readonly int ID_EngROk    = Shader.PropertyToID("_EngROk");
    static readonly int ID_ModeTVOL  = Shader.PropertyToID("_ModeTVOL"); // 0 Plane, 1 TVOL

    /// <summary>
    /// rends, mpbs and pages are parallel arrays: index i of each belongs to the same screen
    /// renderer.
    /// </summary>
    private Renderer[] rends;
    private MaterialPropertyBlock[] mpbs;
    private float[] pages;

    private EntityPlayerLocal lp;
    private bool active;

    // cached
    private float lastAlt;
    /// <summary>
    /// Smoothed vertical speed in m/s, paired with lastAlt from the previous sample.
    /// </summary>
    private float vsMs;
    /// <summary>
    /// Frame of the last vertical-speed sample, so several page-0 renderers in one frame sample
    /// only once.
    /// </summary>
    private int lastVsFrame = -1;
    private Rigidbody cachedRb;
    /// <summary>
    /// Entity id the cached rigidbody belongs to; -1 forces a fresh lookup on the next active
    /// frame.
    /// </summary>
    private int cachedVehId = -1;

    // reflection cache (mínimo, solo para lo opcional)
    private bool reflCached;
    private FieldInfo fiSpool;
    private FieldInfo fiFlightMode;

    public override void InitPrefabConnections()
    {
        // Any early return here leaves the arrays null, which makes Update do nothing.
        var vehEnt = vehicle?.entity;
        if (vehEnt == null) return;

        Transform root = ResolveBestRoot(vehEnt);
        if (root == null) return;

        var found = new List<Renderer>();
        var foundPage = new List<float>();

        // MFD0..99 => page por canal: 0..3
        BindSequence(root, found, foundPage, "mfd", 0, 100, "page", 0);

        // SPH0..99 => página 5 (STATUS)
        BindSequence(root, found, foundPage, "sph", 0, 100, "page", 5);

        // With no screen bound, the part stays inert instead of holding empty arrays.
        if (found.Count == 0) return;

        rends = found.ToArray();
        pages = foundPage.ToArray();

        mpbs = new MaterialPropertyBlock[rends.Length];
        for (int i = 0; i < mpbs.Length; i++) mpbs[i] = new MaterialPropertyBlock();

        // Screens start hidden and turn on only when the driver check passes in Update.
        ApplyActiveAll(false);

        lastAlt = vehEnt.position.y;
        vsMs = 0f;

        // reset visual cache
        active = false;
        // Clearing these forces Update to rebind the rigidbody and re-apply the active state on
        // its first call.
        cachedVehId = -1;
        cachedRb = null;
    }

    public override void Update(float dt)
    {
        // Null arrays mean InitPrefabConnections found no screens.
        if (rends == null || mpbs == null || pages == null) return;

        if (lp == null) lp = GameManager.Instance?.World?.GetPrimaryPlayer();

        // The renderer toggle runs only on a change of state, not every frame.
        bool shouldBeActive = IsLocalSeat0DriverSafe();
        if (shouldBeActive != active)
        {
            active = shouldBeActive;
            ApplyActiveAll(active);

            // Once deactivated, the screens are hidden and no values are written.
            if (!active) return;

            var v0 = vehicle?.entity;
            // Restarting from the current altitude keeps vertical speed from jumping by the height
            // change made while the screens were off.
            lastAlt = (v0 != null) ? v0.position.y : 0f;
            vsMs = 0f;
        }

        if (!active) return;

        var vehEnt = vehicle?.entity;
        if (vehEnt == null) return;

        // cachear RB al cambiar de vehículo
        if (cachedVehId != vehEnt.entityId)
        {
            cachedVehId = vehEnt.entityId;
            cachedRb = null;

            // Either lookup may throw or return null; each failure just falls through to the next
            // source.
            try { cachedRb = vehEnt.vehicleRB; }
            catch { cachedRb = null; }

            if (cachedRb == null)
            {
                try { cachedRb = vehEnt.GetComponentInChildren<Rigidbody>(true); }
                catch { cachedRb = null; }
            }
        }

        for (int i = 0; i < rends.Length; i++)
        {
            var r = rends[i];
            if (r == null) continue;

            var mpb = mpbs[i];
            float pg = pages[i];

            // Reading the block first keeps any properties already set on the renderer.
            r.GetPropertyBlock(mpb);

            mpb.SetFloat(ID_MFDActive, 1f);
            mpb.SetFloat(ID_Page, pg);

            // Page numbers are floats, so they are bucketed: up to 0.5 is the flight page, up to
            // 1.5 the compass page, anything higher (2, 3, 5 and so on) the status page.
            if (pg <= 0.5f)
            {
                // PFD
                FillPFD(vehEnt, dt, mpb, cachedRb);
            }
            else if (pg <= 1.5f)
            {
                // COMPASS
                FillCompass(vehEnt, mpb);
                // ✅ También seteamos attitude (útil si alguna vez usas layout del AI en planos)
                FillAttitude(vehEnt, mpb);
            }
            else
            {
                // STATUS (signed health + spool via fases + alarms rules)
                FillStatus(vehEnt, mpb);
            }

            r.SetPropertyBlock(mpb);
        }
    }

    private void BindSequence(Transform root, List<Renderer> outR, List<float> outPages,
                              string pathPrefix, int startIndex, int count,
                              string pagePrefix, int pageIndexOffset)
    {
        // Keys are pathPrefix plus index, e.g. mfd0 to mfd99; a missing key, path, transform or
        // renderer just skips that index.
        for (int i = startIndex; i < startIndex + count; i++)
        {
            string key = pathPrefix + i.ToString();
            string path = GetPropStringSafe(key);
            if (string.IsNullOrEmpty(path)) continue;

            Transform t = ResolveTransformPath(root, path);
            if (t == null) continue;

            Renderer r = t.GetComponent<Renderer>();
            if (r == null) continue;

            // The page defaults to the offset, so an sph screen without its own page entry lands
            // on page 5 and is drawn as status.
            float pg = pageIndexOffset;
            // The page key adds the offset to the index: mfd3 reads page3, while sph2 reads page7.
            string pageKey = pagePrefix + (pageIndexOffset + i).ToString();
            string pageStr = GetPropStringSafe(pageKey);
            // A page string that fails to parse leaves pg at 0, because TryParse overwrites the
            // out value even on failure.
            if (!string.IsNullOrEmpty(pageStr))
                float.TryParse(pageStr, NumberStyles.Float, CultureInfo.InvariantCulture, out pg);

            outR.Add(r);
            outPages.Add(pg);
        }
    }

    // -----------------------------
    // Path resolution
    // -----------------------------
    private static Transform ResolveTransformPath(Transform root, string path)
    {
        if (root == null || string.IsNullOrEmpty(path)) return null;

        // Lookups go from most to least specific: path relative to the root, then without a
        // leading GameObject/, then the raw path, then shorter and shorter trailing suffixes.
        string rel = StripLeadingRootName(path, root.name);

        Transform t = root.Find(rel);
        if (t != null) return t;

        // a veces las rutas vienen como "GameObject/..."
        if (rel.StartsWith("GameObject/"))
        {
            t = root.Find(rel.Substring("GameObject/".Length));
            if (t != null) return t;
        }

        // por si viene con root incluido
        t = root.Find(path);
        if (t != null) return t;

        // sufijos por nombre
        var parts = path.Split('/');
        // For A/B/C this tries B/C, then C.
        for (int i = 1; i < parts.Length; i++)
        {
            string suffix = string.Join("/", parts, i, parts.Length - i);
            t = root.Find(suffix);
            if (t != null) return t;
        }

        string last = parts[parts.Length - 1];
        // Last resort: the first transform anywhere below root, inactive ones included, whose name
        // equals the final path segment.
        var all = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
            if (all[i] != null && all[i].name == last)
                return all[i];

        return null;
    }

    // -----------------------------
    // Active control
    // -----------------------------
    private void ApplyActiveAll(bool on)
    {
        if (rends == null || mpbs == null) return;

        for (int i = 0; i < rends.Length; i++)
        {
            var r = rends[i];
            if (r == null) continue;

            // Disabling the renderer hides the screen; the property is also set so the shader sees
            // the same state.
            r.enabled = on;

            var mpb = mpbs[i];
            r.GetPropertyBlock(mpb);
            mpb.SetFloat(ID_MFDActive, on ? 1f : 0f);
            r.SetPropertyBlock(mpb);
        }
    }

    // -----------------------------
    // Driver gating
    // -----------------------------
    private bool IsLocalSeat0DriverSafe()
    {
        var vehEnt = vehicle?.entity;
        if (vehEnt == null) return false;

        var lp = GameManager.Instance?.World?.GetPrimaryPlayer();
        if (lp == null) return false;

        // The player must be attached to this vehicle entity, matched by entity id.
        var attachedVeh = lp.AttachedToEntity as EntityVehicle;
        if (attachedVeh == null || attachedVeh.entityId != vehEnt.entityId)
            return false;

        try
        {
            // The seat-0 lookup goes through reflection; a missing method, a throw or a null
            // occupant all fall back to true, so being attached counts as enough.
            var m = vehEnt.GetType().GetMethod(
                "GetAttached",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                new Type[] { typeof(int) },
                null
            );

            if (m != null)
            {
                var e = m.Invoke(vehEnt, new object[] { 0 }) as Entity;
                if (e != null) return e.entityId == lp.entityId;
            }
        }
        catch { }

        return true;
    }

    // -----------------------------
    // Page fills
    // -----------------------------
    private void FillPFD(EntityVehicle vehEnt, float dt, MaterialPropertyBlock mpb, Rigidbody rbCached)
    {
        // Altitude is the entity's world Y position.
        float alt = vehEnt.position.y;

        // VS aprox
        if (dt > 0.0001f && lastVsFrame != Time.frameCount)
        {
            lastVsFrame = Time.frameCount;
            // Example: a 0.5 m rise over 0.02 s gives 25 m/s, and the smoothed value moves 15% of
            // the way there each frame.
            float instVs = (alt - lastAlt) / dt; // m/s
            vsMs = Mathf.Lerp(vsMs, instVs, 0.15f);
            lastAlt = alt;
        }

        // SPD en KM/H
        float spdKmh = 0f;

        // If the cached body is gone, it is looked up again for this call only; the cache is not
        // refreshed here.
        Rigidbody rb = rbCached;
        if (rb == null)
        {
            try { rb = vehEnt.vehicleRB; } catch { rb = null; }
            if (rb == null)
            {
                try { rb = vehEnt.GetComponentInChildren<Rigidbody>(true); } catch { rb = null; }
            }
        }
        if (rb != null)
            spdKmh = rb.velocity.sqrMagnitude > 0f ? Mathf.Sqrt(rb.velocity.sqrMagnitude) * 3.6f : 0f;

        // HDG y pitch/roll (hacia arriba = positivo)
        float hdg = Normalize360(vehEnt.transform.rotation.eulerAngles.y);

        Vector3 up = vehEnt.transform.up;
        // Roll comes from the right axis' height against the up axis, so a level vehicle gives 0
        // and a banked one gives plus or minus up to 180 degrees.
        float rollDeg  =  Mathf.Atan2(-vehEnt.transform.right.y, up.y) * Mathf.Rad2Deg;
        // Forward.y is clamped because floating-point drift can push it just past ±1, which would
        // make Asin return NaN.
        float pitchDeg = Mathf.Asin(Mathf.Clamp(vehEnt.transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;

        // These clamps only bound the values passed to the shader.
        pitchDeg = Mathf.Clamp(pitchDeg, -90f, 90f);
        rollDeg  = Mathf.Clamp(rollDeg,  -180f, 180f);

        mpb.SetFloat(ID_Alt,     alt);
        mpb.SetFloat(ID_Speed,   spdKmh);
        mpb.SetFloat(ID_Heading, hdg);
        mpb.SetFloat(ID_VS,      vsMs);
        mpb.SetFloat(ID_Pitch,   pitchDeg);
        mpb.SetFloat(ID_Roll,    rollDeg);
    }

    private void FillAttitude(EntityVehicle vehEnt, MaterialPropertyBlock mpb)
    {
        Vector3 fwd = vehEnt.transform.forward;
        Vector3 up = vehEnt.transform.up;

        // 1. PITCH
        Vector3 vUpOnPlane = Vector3.ProjectOnPlane(up, fwd).normalized;
        Vector3 vHorizPlane = Vector3.ProjectOnPlane(Vector3.up, fwd).normalized;
        
        float pitch = Vector3.SignedAngle(vHorizPlane, vUpOnPlane, fwd);

        // 2. ROLL
        Vector3 right = vehEnt.transform.right;
        // The second angle is measured around the right axis between the forward axis and its
        // horizontal projection, then limited to plus or minus 90 degrees.
        Vector3 vFwdHoriz = Vector3.ProjectOnPlane(fwd, Vector3.up).normalized;
        
        float roll = Vector3.SignedAngle(vFwdHoriz, fwd, right);
        roll = Mathf.Clamp(roll, -90f, 90f);

        // Normalización
        if (pitch > 180f) pitch -= 360f;
        if (pitch < -180f) pitch += 360f;
        
        // These two properties are the same ones FillPFD writes, so on the compass page they carry
        // this method's values.
        mpb.SetFloat(ID_Pitch, roll);
        mpb.SetFloat(ID_Roll, pitch);
    }

    private void FillCompass(EntityVehicle vehEnt, MaterialPropertyBlock mpb)
    {
        // ✅ Solo HDG para evitar trabajo extra (ALT/SPD lo resuelven el shader/AI).
        float hdg = Normalize360(vehEnt.transform.rotation.eulerAngles.y);
        mpb.SetFloat(ID_Heading, hdg);
    }

    private void FillStatus(EntityVehicle vehEnt, MaterialPropertyBlock mpb)
    {
        var v = TryGetVehicleObj(vehEnt);

        float fuel01 = 0f;
        float hull01 = 0f;
        bool engineRunning = false;

        if (v != null)
        {
            // A vehicle object was found: fuel comes from it and the hull is health over max
            // health.
            fuel01 = Mathf.Clamp01(v.GetFuelPercent());

            float h = v.GetHealth();
            float hMax = GetMaxHealthSafe(v, h);
            hull01 = (hMax > 0.01f) ? Mathf.Clamp01(h / hMax) : 0f;

            // The engine counts as running only with the engine switched on, an engine part
            // fitted, fuel left and health above zero.
            engineRunning = vehEnt.IsEngineRunning && v.HasEnginePart() && fuel01 > 0.0001f && h > 0f;
        }
        else
        {
            // Without a vehicle object, entity health over a fixed 1000 stands in for the hull
            // fraction.
            hull01 = Mathf.Clamp01(vehEnt.Health / 1000f);
            engineRunning = vehEnt.IsEngineRunning && vehEnt.Health > 0;
        }

        // Spool (si no está disponible, usa engineRunning como proxy)
        float spool01 = GetSpool01IfPossible(vehEnt, engineRunning); // 0..1
        float modeTVOL = GetModeTVOL01IfPossible(vehEnt);            // 0 Plane, 1 TVOL

        mpb.SetFloat(ID_Fuel01,   fuel01);
        mpb.SetFloat(ID_Hull01,   hull01);

        // The left and right engine channels always receive the same spool and running values.
        mpb.SetFloat(ID_EngL01,   spool01);
        mpb.SetFloat(ID_EngR01,   spool01);
        mpb.SetFloat(ID_EngLOk,   engineRunning ? 1f : 0f);
        mpb.SetFloat(ID_EngROk,   engineRunning ? 1f : 0f);

        mpb.SetFloat(ID_ModeTVOL, modeTVOL);
    }

    // -----------------------------
    // Utils
    // -----------------------------
    private string GetPropStringSafe(string key)
    {
        try
        {
            // Only the direct base type is searched for the properties field.
            var baseType = this.GetType().BaseType;
            if (baseType == null) return null;

            FieldInfo propsField = baseType.GetField("properties", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (propsField == null) return null;

            object props = propsField.GetValue(this);
            if (props == null) return null;

            // GetString(string) is found by exact signature; any failure anywhere returns null,
            // which callers treat as a missing key.
            MethodInfo getStr = props.GetType().GetMethod(
                "GetString",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                new Type[] { typeof(string) },
                null
            );
            if (getStr == null) return null;

            object res = getStr.Invoke(props, new object[] { key });
            return res as string;
        }
        catch { return null; }
    }

    private static Transform ResolveBestRoot(EntityVehicle vehEnt)
    {
        try
        {
            // The ModelTransform property is preferred when present; otherwise the entity
            // transform is the search root.
            var pt = vehEnt.GetType().GetProperty("ModelTransform", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (pt != null)
            {
                Transform t = pt.GetValue(vehEnt, null) as Transform;
                if (t != null) return t;
            }
        }
        catch { }

        return vehEnt.transform;
    }

    private static string StripLeadingRootName(string path, string rootName)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(rootName)) return path;
        // Only a prefix followed by a slash is removed, so Root/Screen becomes Screen while
        // RootX/Screen and Root alone stay unchanged.
        if (path.StartsWith(rootName + "/")) return path.Substring(rootName.Length + 1);
        return path;
    }

    private static float Normalize360(float a)
    {
        // The remainder keeps the sign, so -30 becomes 330 and 725 becomes 5.
        a %= 360f;
        if (a < 0) a += 360f;
        return a;
    }

    // reflection live vehicle (si existe)
    private Vehicle TryGetVehicleObj(EntityVehicle ent)
    {
        Type t = ent.GetType();
        // Walks up the type hierarchy and checks a field named vehicle before a property of that
        // name at each level.
        for (var cur = t; cur != null; cur = cur.BaseType)
        {
            var f = cur.GetField("vehicle", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null && typeof(Vehicle).IsAssignableFrom(f.FieldType))
                return (Vehicle)f.GetValue(ent);

            var p = cur.GetProperty("vehicle", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p != null && typeof(Vehicle).IsAssignableFrom(p.PropertyType))
                return (Vehicle)p.GetValue(ent, null);
        }

        return null;
    }

    private float GetMaxHealthSafe(Vehicle v, float currentH)
    {
        try
        {
            var m = v.GetType().GetMethod("GetMaxHealth", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (m != null)
            {
                object o = m.Invoke(v, null);
                if (o is float f) return f;
                if (o is int i) return i;
            }
        }
        catch { }

        // The fallback is at least the current health, so the hull fraction never exceeds 1:
        // health 1500 gives 1500 and a ratio of 1.
        return Mathf.Max(1000f, currentH);
    }

    // -----------------------------
    // STATUS: reflection cache + helpers
    // -----------------------------
    private void CacheReflectionIfNeeded(EntityVehicle ent)
    {
        if (reflCached) return;
        // The flag is set before searching, so fields not found are not searched for again.
        reflCached = true;

        // Only used if exists
        Type t = ent.GetType();
        // The lookup uses the type of the entity passed on the first call, and the results are
        // reused afterward.
        fiSpool = FindFieldUp(t, "engineSpool01"); // 0..1 live
        fiFlightMode = FindFieldUp(t, "flightMode"); // enum/int
    }

    private static FieldInfo FindFieldUp(Type t, string name)
    {
        for (var cur = t; cur != null; cur = cur.BaseType)
        {
            var f = cur.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) return f;
        }
        return null;
    }

    private float GetSpool01IfPossible(EntityVehicle ent, bool engineOk)
    {
        CacheReflectionIfNeeded(ent);

        // If real spool property exists, use it.
        if (fiSpool != null)
        {
            try
            {
                object o = fiSpool.GetValue(ent);
                // A stopped engine always reports 0, even if the field holds a value.
                if (o is float f) return engineOk ? Mathf.Clamp01(f) : 0f;
            }
            catch { }
        }

        // Fallback: if engine is running => assume spool ready.
        return engineOk ? 1f : 0f;
    }

    private float GetModeTVOL01IfPossible(EntityVehicle ent)
    {
        CacheReflectionIfNeeded(ent);

        if (fiFlightMode != null)
        {
            try
            {
                object o = fiFlightMode.GetValue(ent);
                // enum -> compare as string
                string s = (o != null) ? o.ToString() : "";
                if (s == "TVOL") return 1f;
                if (s == "Plane") return 0f;

                // int fallback
                if (o is int i) return (i != 0) ? 1f : 0f;
            }
            catch { }
        }

        return 0f; // default Plane
    }
}
