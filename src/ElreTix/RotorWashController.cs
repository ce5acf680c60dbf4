/*
 * Drives a vehicle's ground-effect particle emitters. On each frame while enabled, LateUpdate
 * picks the emitter pair for the current surface and casts rays down from two anchors to find
 * filtered ground. It snaps the emitters to that ground and scales their emission by a fade, a
 * night factor and a 0/1 altitude gate. Awake resolves missing emitters by name, stores each
 * system's baseline emission and start color in a dictionary, and then stops everything, so later
 * scaling always starts from those baselines and never compounds. The vehicle entity, engine
 * state, tow status and day fraction are read by reflection on type and member names, and failures
 * read as "not found". SetSurface, SetIntensity and StopNow are the outside entry points; every
 * stop runs through StopPair, which clears the per-system on flag that ApplyMultiplier uses to
 * detect off-to-on changes.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ElreTix
{
    public class RotorWashController : MonoBehaviour
    {
        /// <summary>
        /// Selects which WashPair LateUpdate drives; it changes only through SetSurface.
        /// </summary>
        public enum WashSurface { Forest, Desert, Snow, Water, Burnt, Wasteland, Radiated }

        /// <summary>
        /// One emitter per side. Either slot may be null, and a system placed in both slots is
        /// handled once.
        /// </summary>
        [Serializable]
        public class WashPair
        {
            [Header("Assign 1 or 2 particle systems (L/R).")]
            public ParticleSystem left;
            public ParticleSystem right;

            /// <summary>
            /// Calls the action on left and then right, skipping nulls and skipping right when it
            /// is the same object as left, so a shared system is never scaled or stopped twice in
            /// one pass.
            /// </summary>
            public void ForEach(System.Action<ParticleSystem> a)
            {
                if (left != null) a(left);
                if (right != null && right != left) a(right);
            }
        }

        /// <summary>
        /// Set to transform.root in Awake when left empty. Both the name lookup for emitters and
        /// the upward search for the vehicle entity start here.
        /// </summary>
        [Header("Search Root (IMPORTANT)")]
        public Transform searchRoot;

        /// <summary>
        /// When an anchor is null, GetAnchorWorld uses the matching fallback offset, transformed
        /// from this object's local space.
        /// </summary>
        [Header("Anchors (ray origins) - IMPORTANT")]
        public Transform leftAnchor;
        public Transform rightAnchor;

        /// <summary>
        /// Read only in Awake, and only for pair slots still null. FindPsByName tries an exact
        /// match, then a case-insensitive match, then a substring match, so a name can also match a
        /// longer system name.
        /// </summary>
        [Header("Auto-Resolve Names (runtime)")]
        public string forestLeftName = "ForestL";
        public string forestRightName = "ForestR";

        public string desertLeftName = "SandL";
        public string desertRightName = "SandR";

        public string snowLeftName = "SnowL";
        public string snowRightName = "SnowR";

        public string waterLeftName = "WaterL";
        public string waterRightName = "WaterR";

        public string burntLeftName = "BurntL";
        public string burntRightName = "BurntR";

        public string wastelandLeftName = "WastelanL";
        public string wastelandRightName = "WastelanR";

        public string radiatedLeftName = "RadiatedL";
        public string radiatedRightName = "RadiatedR";

        /// <summary>
        /// Each field starts as an empty pair, so HasAny and ForEach never see a null pair unless
        /// one is assigned null.
        /// </summary>
        [Header("Particle Systems (Left / Right)")]
        public WashPair forest = new WashPair();
        public WashPair desert = new WashPair();
        public WashPair snow = new WashPair();
        public WashPair water = new WashPair();

        [Header("Optional (if empty)")]
        public WashPair burnt = new WashPair();
        public WashPair wasteland = new WashPair();
        public WashPair radiated = new WashPair();

        [Header("Behavior")]
        [Tooltip("Only used if the exact biome pair is missing. If false, missing biome -> no particles.")]
        public bool fallbackToAnyPair = false;

        [Header("Tuning")]
        [Range(0f, 1f)] public float intensity01 = 1f;
        public float fadeSpeed = 10f;

        /// <summary>
        /// Local-space offsets from this transform, used when leftAnchor or rightAnchor is null.
        /// </summary>
        public Vector3 fallbackLeftOffset  = new Vector3(-1.2f, 0f, 0f);
        public Vector3 fallbackRightOffset = new Vector3( 1.2f, 0f, 0f);

        [Header("Ground Stick")]
        public bool stickEmittersToGround = true;
        public float groundOffset = 0.05f;
        /// <summary>
        /// Rays start 2 units above the anchor, so they reach maxGroundRay - 2 below it; with 250
        /// that is 248.
        /// </summary>
        public float maxGroundRay = 250f;
        /// <summary>
        /// Decides which colliders the ray can collect. The filters below then judge only the
        /// single closest hit.
        /// </summary>
        public LayerMask groundMask = ~0; // used only for raycast

        [Header("Ground Filter (prevent indoor/roof wash)")]
        [Tooltip("Only accept ray hits from these layers (e.g. Terrain layer 16).")]
        public LayerMask allowedGroundLayers = 1 << 16;

        [Tooltip("If true, we ignore hits on other layers so wash won't play on roofs/inside buildings.")]
        public bool requireAllowedGroundLayers = true;

        [Tooltip("If set, the closest hit must NOT match any of these collider-name substrings (case-insensitive). Useful because some prefab/roof colliders are also on layer 16.")]
        public string[] blockedColliderNameContains = new string[] { "opaqueCollider", "roof", "building" };

        [Tooltip("If set (non-empty), the closest hit must match at least one of these collider-name substrings (case-insensitive). Typical terrain collider name is 'terrainCollider'. Leave empty to disable.")]
        public string[] allowedColliderNameContains = new string[] { "terrainCollider" };

        [Tooltip("If true, and the closest hit is NOT on an allowed layer, we block wash entirely (do NOT fall through to terrain below).")]
        public bool blockIfFirstHitNotAllowed = true;

        [Header("Vehicle Collider Filter")]
        [Tooltip("If true, rotor wash is blocked when the closest hit belongs to another vehicle collider (e.g. BoxCollider on cars/trucks).")]
        public bool blockOtherVehicleColliders = true;

        [Header("Water Snap")]
        [Tooltip("Layers considered as water surface for snapping (Unity built-in Water is layer 4). When snapping to water we bypass collider-name filters.")]
        public LayerMask waterLayers = 1 << 4;

        [Tooltip("When current surface is Water, allow ray hits on waterLayers even if AllowedGroundLayers doesn't include them.")]
        public bool allowWaterLayerWhenSurfaceIsWater = true;

        [Tooltip("When on Water, snap both emitters using the highest (max) hit Y so the wake stays on the surface.")]
        public bool waterUseHighestSurfaceY = true;

        [Tooltip("How often we re-snap to ground (seconds). Set 0 to snap EVERY frame.")]
        public float stickInterval = 0f;

        [Header("Altitude Gate (distance to ground to allow wash)")]
        [Tooltip("Particles ON only when min anchor-to-ground distance <= this value.")]
        public float maxActiveHeight = 12f;

        [Header("Reset / Fade-Out")]
        public bool resetOnEnable = true;
        /// <summary>
        /// Smooth stops end emission but let live particles finish; otherwise stops also clear
        /// them.
        /// </summary>
        public bool smoothStop = true;
        public bool clearOnStop = false;
        /// <summary>
        /// Minimum multiplier that counts as on. It is floored at 0.0001 wherever it is used.
        /// </summary>
        public float onThreshold = 0.02f;

        [Header("Night Dimming")]
        public bool dimAtNight = true;

        [Range(0f, 1f)]
        [Tooltip("Emission multiplier at deepest night (0.0 = off, 1.0 = no dim)")]
        public float nightMul = 0.25f;

        /// <summary>
        /// Lerp rate per second toward the night target; the Lerp factor clamps at 1 on long
        /// frames.
        /// </summary>
        public float nightSmooth = 2f;

        [Header("Night Alpha Dimming")]
        public bool dimStartColorAlphaAtNight = true;

        [Range(0f, 1f)]
        public float nightAlphaMul = 0.25f;

        /// <summary>
        /// When set, its intensity divided by 1.4 and clamped to 0..1 becomes the day fraction, so
        /// an intensity of 0.7 reads as 0.5.
        /// </summary>
        public Light mainLightOverride;

        [Header("Debug")]
        public bool debugLogs = false;

        [Header("Engine State Check")]
        [Tooltip("Disable particles when vehicle engine is off. (Recommended ON for MP)")]
        public bool requireEngineRunning = true;

        [Tooltip("Unity-only safety: if vehicle Entity cannot be found (e.g., in editor), allow the system to run using raycasts only.")]
        public bool allowWhenNoVehicleEntity = true;

        [Header("MP Fix (optional)")]
        public bool stopWhenLandedAndStationary = true;
        /// <summary>
        /// Horizontal speed in units per second, compared with the smoothed speed and not the raw
        /// per-frame value.
        /// </summary>
        public float stationarySpeed = 0.12f;

        [Tooltip("If min anchor-to-ground distance is below this, consider 'landed'.")]
        public float landedHeight = 0.35f;

        public float speedSmooth = 10f;

        [Tooltip("MP: Detect large position jumps (Origin Reposition) and clear wash once to avoid trailing behind engines.")]
        public bool resetOnOriginShift = true;

        [Tooltip("Distance threshold (meters) considered an origin-shift jump.")]
        public float originShiftResetDistance = 50f;

        // ---------------- Internal ----------------
        class PsBase
        {
            /// <summary>
            /// Baseline values captured once in AddPs. ApplyMultiplier always sets rates as
            /// baseline × multiplier, so repeated calls never compound.
            /// </summary>
            public ParticleSystem.MinMaxCurve baseRateOverTimeCurve;
            public float baseRateOverTimeMultiplier;

            public ParticleSystem.MinMaxCurve baseRateOverDistanceCurve;
            public float baseRateOverDistanceMultiplier;

            /// <summary>
            /// Copied at cache time because ApplyMultiplier overwrites the live bursts with scaled
            /// copies.
            /// </summary>
            public ParticleSystem.Burst[] baseBursts;
            public bool hadBursts;

            /// <summary>
            /// True while the system was last put in the emitting state. ApplyMultiplier compares
            /// it with the new state to find on and off edges, and StopPair and ForceRestart also
            /// write it.
            /// </summary>
            public bool lastOn;

            /// <summary>
            /// Start color as cached; night alpha dimming always scales from this value and never
            /// from the live color.
            /// </summary>
            public ParticleSystem.MinMaxGradient baseStartMinMax;

            /// <summary>
            /// Filled from the first of _Color, _Tint or _BaseColor found on the shared material.
            /// </summary>
            public bool hasBaseMatColor;
            public Color baseMatColor;
            public string matColorPropName;
        }

        /// <summary>
        /// Starts at Forest, and SetSurface ignores equal values, so a first call with Forest does
        /// not run ApplySurfaceImmediate.
        /// </summary>
        private WashSurface currentSurface = WashSurface.Forest;
        /// <summary>
        /// Faded value of intensity01; StopNow and a vehicle-blocked stop zero it so the fade
        /// starts again from 0.
        /// </summary>
        private float currentAlpha = 0f;
        /// <summary>
        /// Starts at 1 (no dimming) and eases toward the night target, so a night start dims
        /// gradually.
        /// </summary>
        private float nightFactorSmoothed = 1f;

        /// <summary>
        /// Last accepted hit points. They are valid only while hasLeft or hasRight is true; a side
        /// that misses keeps its old point.
        /// </summary>
        private Vector3 groundLeft;
        private Vector3 groundRight;
        private bool hasLeft, hasRight;

        /// <summary>
        /// Keyed by particle system. AddPs fills it from every path that touches a system, so
        /// systems assigned after Awake are cached on first use.
        /// </summary>
        private readonly Dictionary<ParticleSystem, PsBase> cache = new Dictionary<ParticleSystem, PsBase>();

        /// <summary>
        /// Previous position, used for horizontal speed and for detecting an origin shift; Awake
        /// seeds it so the first delta is zero.
        /// </summary>
        private Vector3 lastPos;
        private float smoothedHorizSpeed = 0f;

        private float nextStickTime = 0f;

        /// <summary>
        /// Smaller anchor-to-ground distance from the latest UpdateGroundCache, or float.MaxValue
        /// when both rays missed or were rejected.
        /// </summary>
        private float lastMinGroundDist = float.MaxValue;
        /// <summary>
        /// The 0/1 gate from the last snap, reused on frames skipped by stickInterval.
        /// </summary>
        private float lastHeightGate = 0f;

        /// <summary>
        /// Set by UpdateGroundCache when either ray's closest hit was another vehicle; LateUpdate
        /// then hard-stops instead of fading.
        /// </summary>
        private bool lastBlockedByVehicle = false;

        // Cache for engine state check
        private object cachedVehicle = null;
        /// <summary>
        /// Time of the next vehicle-entity lookup; 0 forces a lookup on the first engine check.
        /// </summary>
        private float nextVehicleCacheTime = 0f;
        private const float VEHICLE_CACHE_INTERVAL = 0.5f; // Check vehicle every 0.5 seconds

        // ---------------- Night detection (no vehicle code calls) ----------------
        static bool skyTried;
        /// <summary>
        /// Static, so one lookup result is shared by every instance until ClearAll resets it.
        /// </summary>
        static Type skyType;
        static FieldInfo fi_dayPercent;

        // ---------------- Tow system lookup ----------------
        static Type _towSystemType;
        /// <summary>
        /// Resolved at most once per process, and ClearAll does not reset it.
        /// </summary>
        static bool _towSystemTypeTried;

        /// <summary>
        /// Clears only the sky lookup, so the next TryGetSkyDay01 call resolves SkyManager again.
        /// </summary>
        public static void ClearAll()
        {
            try
            {
                skyTried = false;
                skyType = null;
                fi_dayPercent = null;
            }
            catch { }
        }

        /// <summary>
        /// Names are resolved before CacheAll so that auto-found systems get baselines. The
        /// vehicles.xml check comes next and, when it disables the wash, leaves the component
        /// disabled with all emitters hard-cleared.
        /// </summary>
        void Awake()
        {
            if (searchRoot == null) searchRoot = transform.root;

            AutoResolveIfEmpty();
            CacheAll();

            // Vehicle.xml switch: rotorWashEnabled=0 => completely disable this controller/emitter system for this vehicle.
            try
            {
                if (IsDisabledByXml())
                {
                    if (debugLogs) Debug.Log("[RotorWashController] Disabled via vehicles.xml for " + (searchRoot ? searchRoot.name : transform.root.name));
                    // Ensure any already-spawned emitters are stopped (covers delayed spawn / editor).
                    StopAllImmediate(hardClear: true);
                    intensity01 = 0f;
                    currentAlpha = 0f;
                    // Turning the component off stops LateUpdate, so the wash stays off until
                    // something enables it again.
                    enabled = false;
                    return;
                }
            }
            catch (Exception e)
            {
                if (debugLogs) Debug.LogWarning("[RotorWashController] Error reading vehicles.xml: " + e.Message);
            }

            // Hard-clears every emitter so nothing plays until LateUpdate decides to turn it on.
            StopAllImmediate(hardClear: true);

            currentAlpha = 0f;
            nightFactorSmoothed = 1f;
            lastHeightGate = 0f;

            // Seeding lastPos avoids a false origin-shift reset on the first LateUpdate.
            lastPos = transform.position;
            smoothedHorizSpeed = 0f;
            lastMinGroundDist = float.MaxValue;

            // Initialize cache for engine state check
            cachedVehicle = null;
            nextVehicleCacheTime = 0f;

            if (debugLogs) Debug.Log("[RotorWashController] Awake searchRoot=" + (searchRoot ? searchRoot.name : "NULL"));
        }

        /// <summary>
        /// A request for the current surface is ignored. Otherwise the new surface is stored before
        /// ApplySurfaceImmediate, which reads currentSurface.
        /// </summary>
        public void SetSurface(WashSurface s)
        {
            if (s == currentSurface) return;

            if (debugLogs) Debug.Log("[RotorWashController] SetSurface requested: " + s + " (current=" + currentSurface + ")");
            currentSurface = s;

            // Force immediate update - stops wrong emitters AND, while enabled, starts correct emitter immediately
            // This ensures the effect switches instantly when leaving biome boundaries
            ApplySurfaceImmediate(forceReset: enabled);
        }

        /// <summary>
        /// Sets only the target; LateUpdate fades currentAlpha toward it at fadeSpeed.
        /// </summary>
        public void SetIntensity(float v01) => intensity01 = Mathf.Clamp01(v01);

        /// <summary>
        /// Zeroes both the target and the faded value, so the emitters stay off until SetIntensity
        /// raises the target and the fade climbs past onThreshold.
        /// </summary>
        public void StopNow(bool hardClear = false)
        {
            intensity01 = 0f;
            currentAlpha = 0f;
            StopAllImmediate(hardClear);
        }

        /// <summary>
        /// Returns true when the check is off. Otherwise the entity is looked up again every 0.5 s,
        /// and on each call while no entity has been found. With an entity, the result is
        /// vehicle.IsOn, else the entity's hasDriver, else false.
        /// </summary>
        bool IsEngineRunning()
        {
            if (!requireEngineRunning) return true;

            // Cache the vehicle entity periodically (every 0.5s) instead of every frame
            // This dramatically reduces reflection overhead for MP server performance
            if (Time.time >= nextVehicleCacheTime || cachedVehicle == null)
            {
                nextVehicleCacheTime = Time.time + VEHICLE_CACHE_INTERVAL;
                cachedVehicle = GetVehicleEntity();
                if (debugLogs)
                {
                    if (cachedVehicle == null)
                        Debug.LogWarning("[RotorWashController] Could not find Vehicle Entity - using allowWhenNoVehicleEntity setting");
                    else
                        Debug.Log("[RotorWashController] Found vehicle entity: " + cachedVehicle.GetType().Name);
                }
            }

            if (cachedVehicle == null) return allowWhenNoVehicleEntity;

            // Entity is cached, just read the properties
            try
            {
                System.Type type = cachedVehicle.GetType();
                // Only a public instance field named vehicle is read here; a missing field or a
                // null value returns false.
                var pVehicle = type.GetField("vehicle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                // A missing vehicle field or value reads as engine off.
                if (pVehicle == null) return false;
                object realVehicle = pVehicle.GetValue(cachedVehicle);
                if (realVehicle == null) return false;

                // Try read vehicle.IsOn
                var pIsOn = realVehicle.GetType().GetProperty("IsOn", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (pIsOn != null)
                {
                    return (bool)pIsOn.GetValue(realVehicle);
                }

                var pHasDriver = type.GetField("hasDriver", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (pHasDriver != null)
                {
                    return (bool)pHasDriver.GetValue(cachedVehicle);
                }
            }
            catch { }

            // Reached when neither IsOn nor hasDriver exists, or when any reflection step threw.
            return false;
        }

        /// <summary>
        /// Walks from the start transform up through its parents. On each one it returns the first
        /// component whose type is or derives from a type named EntityVehicle, or else a non-null
        /// field value of such a type on any component. Returns null when none is found.
        /// </summary>
        object GetVehicleEntity()
        {
            // In this project, the vehicle entity is NOT on the same GameObject as the rotor wash emitters.
            // So we traverse up from searchRoot (or this.transform) to find any component whose type name is "EntityVehicle".
            if (searchRoot == null) searchRoot = transform.root;

            // Because searchRoot defaults to transform.root, the walk usually checks only the
            // root, whose parent is null.
            Transform start = (searchRoot != null) ? searchRoot : transform.root;
            for (Transform t = start; t != null; t = t.parent)
            {
                Component[] comps = t.GetComponents<Component>();

                for (int i = 0; i < comps.Length; i++)
                {
                    var c = comps[i];
                    if (c == null) continue;

                    var ct = c.GetType();
                    if (ct.Name == "EntityVehicle" || IsSubclassOfEntityVehicle(ct)) return c;

                    // Some projects wrap the Entity inside another component.
                    // Search its fields for an object with type name "EntityVehicle".
                    var fields = ct.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    for (int f = 0; f < fields.Length; f++)
                    {
                        var fi = fields[f];
                        var ft = fi.FieldType;
                        if (ft.Name == "EntityVehicle" || IsSubclassOfEntityVehicle(ft))
                        {
                            try
                            {
                                object v = fi.GetValue(c);
                                if (v != null) return v;
                            }
                            catch { }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Checks only base types, by simple name; callers compare the type itself separately.
        /// </summary>
        private bool IsSubclassOfEntityVehicle(Type type)
        {
            if (type == null) return false;
            Type current = type.BaseType;
            while (current != null)
            {
                if (current.Name == "EntityVehicle") return true;
                current = current.BaseType;
            }
            return false;
        }

        /// <summary>
        /// Calls a public static one-argument bool method on ElreTix.VehicleTowSystem by name. The
        /// type is resolved once, with no assembly given, so it must load through Type.GetType's
        /// default lookup. A missing type, a missing method or any exception returns false.
        /// </summary>
        static bool TowSystemCall(string methodName, object arg)
        {
            try
            {
                if (!_towSystemTypeTried)
                {
                    _towSystemTypeTried = true;
                    _towSystemType = Type.GetType("ElreTix.VehicleTowSystem");
                }

                if (_towSystemType == null) return false;
                MethodInfo method = _towSystemType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
                if (method == null) return false;
                return (bool)method.Invoke(null, new object[] { arg });
            }
            catch { return false; }
        }

        /// <summary>
        /// Order per frame: origin-shift check, speed smoothing, pick the pair, fade and night
        /// factor, engine gate, ground gate and snap, landed check, then apply. Every path that
        /// turns the wash off goes through ApplyMultiplier(0) or StopAllImmediate.
        /// </summary>
        void LateUpdate()
        {
            // Floors the frame time so the speed division never divides by zero.
            float dt = Mathf.Max(0.0001f, Time.deltaTime);

            Vector3 posNow = transform.position;
            Vector3 delta = posNow - lastPos;
            lastPos = posNow;
            // Only horizontal movement counts, so climbing or descending in place does not read as
            // moving.
            delta.y = 0f;

            // Compares squared lengths. With 50 the limit is 2500, so a 60-unit jump (3600)
            // hard-clears. lastPos is already updated, so the next frame measures from the new
            // position.
            if (resetOnOriginShift && delta.sqrMagnitude > (originShiftResetDistance * originShiftResetDistance))
            {
                StopAllImmediate(hardClear: true);
                return;
            }

            float speedNow = delta.magnitude / dt;
            // Example: dt 0.02 and speedSmooth 10 close 20% of the gap to the raw speed each
            // frame.
            smoothedHorizSpeed = Mathf.Lerp(smoothedHorizSpeed, speedNow, dt * Mathf.Max(0.01f, speedSmooth));

            WashPair current = GetPairForSurface(currentSurface);
            // With no pair for the surface and no fallback, the frame ends here and the emitters
            // keep their current state.
            if (current == null) return;

            currentAlpha = Mathf.MoveTowards(currentAlpha, Mathf.Clamp01(intensity01), Time.deltaTime * fadeSpeed);

            float day = GetDay01();
            // Blends from nightMul at day 0 to 1 at full day; with nightMul 0.25 and day 0.5 the
            // target is 0.625.
            float nightMulTarget = dimAtNight ? Mathf.Lerp(nightMul, 1f, day) : 1f;

            nightFactorSmoothed = Mathf.Lerp(nightFactorSmoothed, nightMulTarget, Time.deltaTime * Mathf.Max(0.01f, nightSmooth));

            float desiredMul = (currentAlpha * nightFactorSmoothed);
            // Used only to decide whether to snap. ApplyMultiplier repeats the threshold test on
            // the final multiplier.
            bool wantOn = desiredMul > Mathf.Max(0.0001f, onThreshold);

            bool engineOn = IsEngineRunning();

            // If engine is off, always disable regardless of other states (even if "Blocked by vehicle collider")
            if (!engineOn)
            {
                ApplyMultiplier(current, 0f, day);
                return;
            }

            float minGroundDist = 0f;
            bool snapped = false;
            float mul;
            {
                // The snap and the gate run together; the gate is computed even when snapping is
                // skipped because the wash is off.
                bool doSnap = true;
                if (stickEmittersToGround)
                {
                    doSnap = (stickInterval <= 0f) || (Time.time >= nextStickTime);
                    if (doSnap)
                    {
                        nextStickTime = Time.time + Mathf.Max(0f, stickInterval);
                        minGroundDist = UpdateGroundCache();
                        lastHeightGate = minGroundDist;

                        // Emitters move only when the wash wants to be on and the gate is open, so
                        // a stopped wash is not dragged along the ground.
                        if (wantOn && minGroundDist > 0f)
                        {
                            SnapPairToCachedGround(current);
                            snapped = true;
                        }
                    }
                    else
                    {
                        // Between snap times the old gate is kept. snapped is always false in this
                        // branch, so the ground cache, lastMinGroundDist and the vehicle-block
                        // flag are still refreshed each frame.
                        minGroundDist = lastHeightGate;
                        if (!snapped) UpdateGroundCache(); // keep cache fresh if not snapping
                    }
                }
                else
                {
                    // Without sticking, the gate is recomputed each frame and the emitters stay
                    // where they are.
                    minGroundDist = UpdateGroundCache();
                    lastHeightGate = minGroundDist;
                }

                // A gate of 0 covers no ground hit, a filtered or vehicle hit, or an anchor higher
                // than maxActiveHeight.
                if (minGroundDist <= 0f)
                {
                    // A vehicle hit is hard-cleared and the fade reset rather than faded out, so
                    // no particles stay drawn over the other vehicle.
                    if (lastBlockedByVehicle)
                    {
                        // Hard stop to ensure no particles leak through colliders
                        StopAllImmediate(hardClear: true);
                        currentAlpha = 0f;
                        return;
                    }

                    ApplyMultiplier(current, 0f, day);
                    return;
                }

                // Uses the distance from the most recent ground query together with the smoothed
                // horizontal speed.
                if (stopWhenLandedAndStationary)
                {
                    bool landed = (lastMinGroundDist <= landedHeight);
                    bool slow = (smoothedHorizSpeed <= stationarySpeed);
                    if (landed && slow)
                    {
                        ApplyMultiplier(current, 0f, day);
                        return;
                    }
                }

                // minGroundDist is the 0/1 gate and is 1 here, so mul equals desiredMul.
                mul = desiredMul;
                mul = mul * minGroundDist;
            }

            ApplyMultiplier(current, mul, day);
        }

        /// <summary>
        /// Stops every other surface's pair with the smoothStop and clearOnStop settings. With
        /// fallbackToAnyPair, the assigned pair can belong to another surface and was just stopped;
        /// forceReset then snaps and restarts it, or hard-clears it when no ground is accepted.
        /// </summary>
        void ApplySurfaceImmediate(bool forceReset)
        {
            StopAllExcept(currentSurface);
            WashPair assigned = GetPairForSurface(currentSurface);

            // With no pair available, every emitter is hard-stopped, including any pair used
            // before.
            if (!HasAny(assigned))
            {
                if (debugLogs) Debug.LogWarning("[RotorWashController] No pair assigned for " + currentSurface + ". (fallbackToAnyPair=" + fallbackToAnyPair + ")");
                StopAllImmediate(true);
                return;
            }

            if (forceReset)
            {
                bool shouldPlay = true;

                if (stickEmittersToGround)
                {
                    lastHeightGate = UpdateGroundCache();
                    if (lastHeightGate > 0f) SnapPairToCachedGround(assigned);
                    else shouldPlay = false;
                }

                if (shouldPlay)
                {
                    // ForceRestart marks each system on, so the next ApplyMultiplier sees no
                    // off-to-on edge and does not restart it a second time.
                    assigned.ForEach(ps =>
                    {
                        if (ps != null)
                        {
                            if (!cache.ContainsKey(ps)) AddPs(ps);
                            ForceRestart(ps);
                        }
                    });
                }
                else
                {
                    // If no ground, ensure it's stopped - with clear to purge any residual particles
                    StopPair(assigned, false, hardClear: true);
                }
            }
        }

        /// <summary>
        /// Casts both rays, stores the accepted hit points, and sets lastMinGroundDist and
        /// lastBlockedByVehicle. Returns 1 when the nearer anchor is within maxActiveHeight of its
        /// hit, and 0 otherwise or when both sides miss.
        /// </summary>
        float UpdateGroundCache()
        {
            lastMinGroundDist = float.MaxValue;
            lastBlockedByVehicle = false;

            Vector3 lWorld = GetAnchorWorld(leftAnchor, fallbackLeftOffset);
            Vector3 rWorld = GetAnchorWorld(rightAnchor, fallbackRightOffset);

            // Water layers count as ground only while the surface is Water and the option is on.
            bool allowWater = (currentSurface == WashSurface.Water && allowWaterLayerWhenSurfaceIsWater);

            RaycastHit hitL, hitR;
            bool blockedL, blockedR;

            hasLeft = RaycastDown(lWorld, out hitL, allowWater, out blockedL);
            hasRight = RaycastDown(rWorld, out hitR, allowWater, out blockedR);
            if (blockedL || blockedR) lastBlockedByVehicle = true;

            // Both sides failed: the gate is 0 and lastMinGroundDist stays float.MaxValue.
            if (!hasLeft && !hasRight) return 0f;

            if (hasLeft) groundLeft = hitL.point;
            if (hasRight) groundRight = hitR.point;

            // A side that missed uses float.MaxValue, so the minimum comes from the side that hit.
            float dL = hasLeft ? Mathf.Abs(lWorld.y - groundLeft.y) : float.MaxValue;
            float dR = hasRight ? Mathf.Abs(rWorld.y - groundRight.y) : float.MaxValue;
            lastMinGroundDist = Mathf.Min(dL, dR);

            float gate = (lastMinGroundDist <= maxActiveHeight) ? 1f : 0f;
            return Mathf.Clamp01(gate);
        }

        /// <summary>
        /// Moves each emitter to its own side's hit plus groundOffset; an emitter whose side missed
        /// goes to the other side's hit. On Water both use the higher hit Y, so left 3.0 and right
        /// 3.4 place both at 3.45 with the default offset.
        /// </summary>
        void SnapPairToCachedGround(WashPair pair)
        {
            if (!hasLeft && !hasRight) return;

            bool isWater = (currentSurface == WashSurface.Water);

            float waterY = 0f;
            if (isWater && waterUseHighestSurfaceY)
            {
                if (hasLeft && hasRight) waterY = Mathf.Max(groundLeft.y, groundRight.y);
                else if (hasLeft) waterY = groundLeft.y;
                else waterY = groundRight.y;
            }

            pair.ForEach(ps =>
            {
                if (ps == null) return;

                Transform t = ps.transform;

                Vector3 gl = groundLeft;
                Vector3 gr = groundRight;
                if (isWater && waterUseHighestSurfaceY)
                {
                    gl.y = waterY;
                    gr.y = waterY;
                }

                if (ps == pair.left && hasLeft) t.position = gl + Vector3.up * groundOffset;
                else if (ps == pair.right && hasRight) t.position = gr + Vector3.up * groundOffset;
                else
                {
                    if (hasLeft && !hasRight) t.position = gl + Vector3.up * groundOffset;
                    else if (hasRight && !hasLeft) t.position = gr + Vector3.up * groundOffset;
                    else t.position = ((gl + gr) * 0.5f) + Vector3.up * groundOffset;
                }

                // World-aligned rotation, so the emitters stay flat whatever the vehicle's tilt.
                t.rotation = Quaternion.identity;
            });
        }

        Vector3 GetAnchorWorld(Transform anchor, Vector3 fallbackLocalOffset)
        {
            if (anchor != null) return anchor.position;
            return transform.TransformPoint(fallbackLocalOffset);
        }

        /// <summary>
        /// Keeps the closest hit not under this vehicle's root, then judges only that hit: other
        /// vehicle, layer gate, water bypass, block list, allow list. Any rejection returns false,
        /// so ground further down never stands in for a rejected roof.
        /// </summary>
        bool RaycastDown(Vector3 origin, out RaycastHit bestHit, bool allowWaterLayer, out bool blockedByVehicle)
        {
            bestHit = default(RaycastHit);
            blockedByVehicle = false;

            // Raising the origin 2 units lets an anchor that sits at or just below the surface
            // still hit it.
            origin = origin + Vector3.up * 2f;

            RaycastHit[] hits = new RaycastHit[32];
            // The buffer holds up to 32 hits, triggers included. RaycastNonAlloc does not sort
            // them, hence the scan for the smallest distance.
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, hits, maxGroundRay, groundMask, QueryTriggerInteraction.Collide);
            if (count <= 0) return false;

            int bestIdx = -1;
            float bestDist = float.MaxValue;

            for (int i = 0; i < count; i++)
            {
                var h = hits[i];
                if (h.collider == null) continue;

                // Colliders of this vehicle are ignored so the ray can pass through its own body.
                if (h.collider.transform != null && h.collider.transform.IsChildOf(transform.root))
                    continue;

                if (h.distance < bestDist)
                {
                    bestDist = h.distance;
                    bestIdx = i;
                }
            }

            // Every hit belonged to this vehicle.
            if (bestIdx < 0) return false;

            RaycastHit bh = hits[bestIdx];

            // 1) Other-vehicle blocker (only if enabled)
            if (blockOtherVehicleColliders && IsOtherVehicleHit(bh))
            {
                if (debugLogs)
                    Debug.Log("[RotorWash] Blocked other vehicle collider '" + bh.collider.name + "'");
                blockedByVehicle = true;
                return false;
            }

            // Debug: print what we actually hit + layer
            if (debugLogs)
            {
                string ln = LayerMask.LayerToName(bh.collider.gameObject.layer);
                Debug.Log($"[RotorWash] FirstHit '{bh.collider.name}' layer={bh.collider.gameObject.layer}({ln}) dist={bh.distance:0.00}");
            }

            int hitLayer = bh.collider.gameObject.layer;
            // Example: layer 4 gives 1 << 4 = 16, which matches the default waterLayers.
            bool isWater = ((1 << hitLayer) & waterLayers.value) != 0;

            // 2) Layer gate: allow terrain (and optionally water when snapping to water)
            if (requireAllowedGroundLayers)
            {
                bool layerOK = ((1 << hitLayer) & allowedGroundLayers.value) != 0;
                if (!layerOK && allowWaterLayer && isWater) layerOK = true;

                if (!layerOK)
                {
                    // Hard-block so we don't snap to roofs/buildings
                    return false;
                }
            }

            // 3) If this is WATER, we DO NOT use collider-name filters.
            // Water plane colliders are often named like "PS_Lod0" (and should NOT be blocked).
            if (isWater)
            {
                bestHit = bh;
                return true;
            }

            // 4) Name filter so roof/terrain colliders can be included/excluded reliably.
            // NOTE: This MUST be BEST HIT (closest first hit), otherwise terrain further down can "rescue"
            // the snap while the first hit is a building roof (because raycasts are multi-hit).
            if (bh.collider != null)
            {
                string nm = bh.collider.name ?? string.Empty;
                string lnm = nm.ToLowerInvariant();

                // Block list
                if (blockedColliderNameContains != null && blockedColliderNameContains.Length > 0)
                {
                    for (int i = 0; i < blockedColliderNameContains.Length; i++)
                    {
                        string sub = blockedColliderNameContains[i];
                        if (string.IsNullOrEmpty(sub)) continue;
                        if (lnm.Contains(sub.ToLowerInvariant()))
                        {
                            if (debugLogs) Debug.Log("[RotorWash] Blocked by collider name '" + nm + "' (matched '" + sub + "')");
                            return false;
                        }
                    }
                }

                // Allow list (optional)
                if (allowedColliderNameContains != null && allowedColliderNameContains.Length > 0)
                {
                    bool ok = false;
                    for (int i = 0; i < allowedColliderNameContains.Length; i++)
                    {
                        string sub = allowedColliderNameContains[i];
                        if (string.IsNullOrEmpty(sub)) continue;
                        if (lnm.Contains(sub.ToLowerInvariant()))
                        {
                            ok = true;
                            break;
                        }
                    }
                    if (!ok)
                    {
                        if (debugLogs) Debug.Log("[RotorWash] Rejected collider name '" + nm + "' (not in allow list)");
                        return false;
                    }
                }
            }

            // Accept best hit
            bestHit = bh;
            return true;
        }

        /// <summary>
        /// Returns false for this vehicle's own colliders and for the vehicle it is towing.
        /// Otherwise it returns true when the hit or any parent, or the hit's root, carries an
        /// EntityVehicle-type component, or when the root has a non-kinematic Rigidbody.
        /// </summary>
        bool IsOtherVehicleHit(RaycastHit hit)
        {
            if (hit.collider == null) return false;

            Transform t = hit.collider.transform;
            if (t == null) return false;

            // Ignore my own vehicle
            if (t.IsChildOf(transform.root)) return false;

            // If this vehicle is currently towing, and the thing we hit is the actual towed vehicle, ignore it.
            // This prevents wash from disappearing a couple seconds after towing starts.
            try
            {
                // The own entity is searched again here by reflection, once for each ray that
                // reaches this check.
                object myVeh = GetVehicleEntity();
                if (myVeh != null && TowSystemCall("IsTowing", myVeh))
                {
                    // Find EntityVehicle on the hit (or its parents)
                    Component[] parentComps = t.GetComponentsInParent<Component>(true);
                    for (int i = 0; i < parentComps.Length; i++)
                    {
                        Component c = parentComps[i];
                        if (c == null) continue;
                        Type ct = c.GetType();
                        if (ct.Name != "EntityVehicle" && !IsSubclassOfEntityVehicle(ct)) continue;

                        if (TowSystemCall("IsTowed", c)) return false;
                        break;
                    }
                }
            }
            catch { }
            // Detect if the collider belongs to a vehicle entity/component.
            Component[] comps = t.GetComponentsInParent<Component>(true);
            for (int i = 0; i < comps.Length; i++)
            {
                Component c = comps[i];
                if (c == null) continue;

                Type ct = c.GetType();
                if (ct.Name == "EntityVehicle" || IsSubclassOfEntityVehicle(ct)) return true;
            }

            Transform root = t.root;
            if (root != null && root != t)
            {
                Component[] rootComps = root.GetComponents<Component>();
                for (int i = 0; i < rootComps.Length; i++)
                {
                    Component c = rootComps[i];
                    if (c == null) continue;

                    Type ct = c.GetType();
                    if (ct.Name == "EntityVehicle" || IsSubclassOfEntityVehicle(ct)) return true;
                }
            }

            // Fallback: moving rigidbody under a different root is usually a vehicle
            if (root != null)
            {
                Rigidbody rb = root.GetComponent<Rigidbody>();
                if (rb != null && !rb.isKinematic) return true;
            }

            return false;
        }

        /// <summary>
        /// Takes the day fraction from the override light, then SkyManager.dayPercent, then ambient
        /// luminance with Rec. 709 weights mapped from 0.08..0.65; a luma of 0.365 gives 0.5.
        /// Returns 1 when night dimming is off.
        /// </summary>
        float GetDay01()
        {
            if (!dimAtNight) return 1f;

            if (mainLightOverride != null)
                return Mathf.Clamp01(mainLightOverride.intensity / 1.4f);

            float skyDay = TryGetSkyDay01();
            if (skyDay >= 0f) return skyDay;

            Color amb = RenderSettings.ambientLight;
            float luma = (amb.r * 0.2126f) + (amb.g * 0.7152f) + (amb.b * 0.0722f);
            return Mathf.InverseLerp(0.08f, 0.65f, luma);
        }

        /// <summary>
        /// Returns -1 for "unavailable". The type lookup is tried once, so a missing SkyManager
        /// keeps returning -1 until ClearAll. A field that is not a float throws on the cast and
        /// also gives -1.
        /// </summary>
        static float TryGetSkyDay01()
        {
            try
            {
                if (!skyTried)
                {
                    skyTried = true;
                    skyType = Type.GetType("SkyManager");
                    if (skyType == null) return -1f;
                    fi_dayPercent = skyType.GetField("dayPercent", BindingFlags.Public | BindingFlags.Static);
                }

                if (skyType == null || fi_dayPercent == null) return -1f;
                float v = (float)fi_dayPercent.GetValue(null);
                return Mathf.Clamp01(v);
            }
            catch { return -1f; }
        }

        // ---------------- Vehicle.xml switch: rotorWashEnabled ----------------
        private bool IsDisabledByXml()
        {
            // Follows entity, then vehicle (property first, then field), then Properties, then
            // GetString("rotorWashEnabled"). Any missing step, empty value or exception means not
            // disabled.
            try
            {
                object ent = GetVehicleEntity();
                if (ent == null) return false;

                var t = ent.GetType();

                // vehicle property/field
                object vehObj = null;
                var pVehicle = t.GetProperty("vehicle", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (pVehicle != null) vehObj = pVehicle.GetValue(ent);
                else
                {
                    var fVehicle = t.GetField("vehicle", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (fVehicle != null) vehObj = fVehicle.GetValue(ent);
                }
                if (vehObj == null) return false;

                // Properties
                var pProps = vehObj.GetType().GetProperty("Properties", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (pProps == null) return false;
                var props = pProps.GetValue(vehObj);
                if (props == null) return false;

                // GetString("rotorWashEnabled")
                var mGetString = props.GetType().GetMethod("GetString", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (mGetString == null) return false;

                string s = mGetString.Invoke(props, new object[] { "rotorWashEnabled" }) as string;
                if (string.IsNullOrEmpty(s)) return false;

                s = s.Trim();
                // Accept 0/1, false/true (case-insensitive)
                bool b;
                // "false" or "0" disables the wash; "true", "1" and any other text leave it on.
                if (bool.TryParse(s, out b)) return !b;        // false => disabled
                if (s == "0") return true;
                if (s == "1") return false;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Clearing the cache also drops each system's lastOn; CacheAll is called only from Awake.
        /// </summary>
        void CacheAll()
        {
            cache.Clear();
            CachePair(forest);
            CachePair(desert);
            CachePair(snow);
            CachePair(water);
            CachePair(burnt);
            CachePair(wasteland);
            CachePair(radiated);
        }

        void CachePair(WashPair p)
        {
            if (p == null) return;
            p.ForEach(AddPs);
        }

        /// <summary>
        /// Searches every ParticleSystem under the start, inactive ones included, in three passes:
        /// exact name, case-insensitive name, then case-insensitive substring. The first match in
        /// hierarchy order wins; empty names return null.
        /// </summary>
        ParticleSystem FindPsByName(string n)
        {
            if (string.IsNullOrEmpty(n)) return null;

            Transform start = (searchRoot != null) ? searchRoot : transform.root;
            ParticleSystem[] all = start.GetComponentsInChildren<ParticleSystem>(true);

            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && string.Equals(all[i].name, n, StringComparison.Ordinal))
                    return all[i];

            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && string.Equals(all[i].name, n, StringComparison.OrdinalIgnoreCase))
                    return all[i];

            string needle = n.ToLowerInvariant();
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].name != null && all[i].name.ToLowerInvariant().Contains(needle))
                    return all[i];

            return null;
        }

        /// <summary>
        /// Only null slots are filled, so slots assigned in the inspector are never replaced.
        /// Through the substring pass, one system can end up in several slots.
        /// </summary>
        void AutoResolveIfEmpty()
        {
            if (forest.left == null) forest.left = FindPsByName(forestLeftName);
            if (forest.right == null) forest.right = FindPsByName(forestRightName);

            if (desert.left == null) desert.left = FindPsByName(desertLeftName);
            if (desert.right == null) desert.right = FindPsByName(desertRightName);

            if (snow.left == null) snow.left = FindPsByName(snowLeftName);
            if (snow.right == null) snow.right = FindPsByName(snowRightName);

            if (water.left == null) water.left = FindPsByName(waterLeftName);
            if (water.right == null) water.right = FindPsByName(waterRightName);

            if (burnt.left == null) burnt.left = FindPsByName(burntLeftName);
            if (burnt.right == null) burnt.right = FindPsByName(burntRightName);

            if (wasteland.left == null) wasteland.left = FindPsByName(wastelandLeftName);
            if (wasteland.right == null) wasteland.right = FindPsByName(wastelandRightName);

            if (radiated.left == null) radiated.left = FindPsByName(radiatedLeftName);
            if (radiated.right == null) radiated.right = FindPsByName(radiatedRightName);
        }

        /// <summary>
        /// Disables play-on-awake and switches to world simulation, stores the baseline rates,
        /// bursts, start color and material color, then disables emission and clears the system.
        /// Systems already in the cache are left unchanged.
        /// </summary>
        void AddPs(ParticleSystem ps)
        {
            if (ps == null) return;
            if (cache.ContainsKey(ps)) return;

            var main = ps.main;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World; // World space prevents "trailing particles" effect

            var emission = ps.emission;

            int bc = emission.burstCount;
            bool hadBursts = bc > 0;

            // A zero-length array when there are no bursts, so ApplyMultiplier's burst branch is
            // skipped.
            ParticleSystem.Burst[] bursts = hadBursts ? new ParticleSystem.Burst[bc] : Array.Empty<ParticleSystem.Burst>();
            if (hadBursts) emission.GetBursts(bursts);

            PsBase store = new PsBase
            {
                baseRateOverTimeCurve = emission.rateOverTime,
                baseRateOverTimeMultiplier = emission.rateOverTimeMultiplier,
                baseRateOverDistanceCurve = emission.rateOverDistance,
                baseRateOverDistanceMultiplier = emission.rateOverDistanceMultiplier,
                baseBursts = bursts,
                hadBursts = hadBursts,
                lastOn = false,
                baseStartMinMax = main.startColor
            };

            try
            {
                var rend = ps.GetComponent<Renderer>();
                if (rend != null && rend.sharedMaterial != null)
                {
                    var mat = rend.sharedMaterial;
                    // Only the first property name present is recorded.
                    string[] cands = new string[] { "_Color", "_Tint", "_BaseColor" };
                    for (int k = 0; k < cands.Length; k++)
                    {
                        string p = cands[k];
                        if (mat.HasProperty(p))
                        {
                            store.hasBaseMatColor = true;
                            store.baseMatColor = mat.GetColor(p);
                            store.matColorPropName = p;
                            break;
                        }
                    }
                }
            }
            catch { }

            // Disable emission and clear before first use
            emission.enabled = false;
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.Clear(true);

            cache[ps] = store;
        }

        /// <summary>
        /// True when the pair exists and has at least one emitter.
        /// </summary>
        static bool HasAny(WashPair p) => p != null && (p.left != null || p.right != null);

        WashPair GetAnyAssignedPair()
        {
            if (HasAny(forest)) return forest;
            if (HasAny(desert)) return desert;
            if (HasAny(wasteland)) return wasteland;
            if (HasAny(burnt)) return burnt;
            if (HasAny(snow)) return snow;
            if (HasAny(water)) return water;
            if (HasAny(radiated)) return radiated;
            return null;
        }

        /// <summary>
        /// Returns the surface's own pair when it has an emitter; otherwise the fallback pair, or
        /// null.
        /// </summary>
        WashPair GetPairForSurface(WashSurface s)
        {
            WashPair p = null;
            switch (s)
            {
                case WashSurface.Forest: p = forest; break;
                case WashSurface.Desert: p = desert; break;
                case WashSurface.Snow: p = snow; break;
                case WashSurface.Water: p = water; break;
                case WashSurface.Burnt: p = burnt; break;
                case WashSurface.Wasteland: p = wasteland; break;
                case WashSurface.Radiated: p = radiated; break;
            }

            if (HasAny(p)) return p;
            return fallbackToAnyPair ? GetAnyAssignedPair() : null;
        }

        /// <summary>
        /// Uses the configured smooth and clear settings, so emitters of the previous surface can
        /// fade out instead of vanishing.
        /// </summary>
        void StopAllExcept(WashSurface keep)
        {
            if (keep != WashSurface.Forest) StopPair(forest, smoothStop, clearOnStop);
            if (keep != WashSurface.Desert) StopPair(desert, smoothStop, clearOnStop);
            if (keep != WashSurface.Snow) StopPair(snow, smoothStop, clearOnStop);
            if (keep != WashSurface.Water) StopPair(water, smoothStop, clearOnStop);
            if (keep != WashSurface.Burnt) StopPair(burnt, smoothStop, clearOnStop);
            if (keep != WashSurface.Wasteland) StopPair(wasteland, smoothStop, clearOnStop);
            if (keep != WashSurface.Radiated) StopPair(radiated, smoothStop, clearOnStop);
        }

        /// <summary>
        /// Always a non-smooth stop, which clears live particles whatever hardClear is.
        /// </summary>
        void StopAllImmediate(bool hardClear)
        {
            StopPair(forest, false, hardClear);
            StopPair(desert, false, hardClear);
            StopPair(snow, false, hardClear);
            StopPair(water, false, hardClear);
            StopPair(burnt, false, hardClear);
            StopPair(wasteland, false, hardClear);
            StopPair(radiated, false, hardClear);
        }

        /// <summary>
        /// Negative multipliers act as 0. Constant modes scale the values, and curve modes scale
        /// only curveMultiplier; TwoConstants 10..20 with 0.5 becomes 5..10. Other modes come back
        /// unchanged.
        /// </summary>
        static ParticleSystem.MinMaxCurve ScaleCurve(ParticleSystem.MinMaxCurve c, float mul)
        {
            mul = Mathf.Max(0f, mul);
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return new ParticleSystem.MinMaxCurve(c.constant * mul);
                case ParticleSystemCurveMode.TwoConstants:
                    return new ParticleSystem.MinMaxCurve(c.constantMin * mul, c.constantMax * mul);
                case ParticleSystemCurveMode.Curve:
                    return new ParticleSystem.MinMaxCurve(c.curveMultiplier * mul, c.curve);
                case ParticleSystemCurveMode.TwoCurves:
                    return new ParticleSystem.MinMaxCurve(c.curveMultiplier * mul, c.curveMin, c.curveMax);
                default:
                    return c;
            }
        }

        /// <summary>
        /// Finds the on and off edges through each system's lastOn and stops or restarts at the
        /// edges. While on, it sets emission to baseline × mul01, scales the bursts and plays if
        /// needed. It then sets the start alpha from the baseline for every system in the pair, on
        /// or off.
        /// </summary>
        void ApplyMultiplier(WashPair pair, float mul01, float day01)
        {
            if (pair == null) return;

            bool wantOn = mul01 > Mathf.Max(0.0001f, onThreshold);

            pair.ForEach(ps =>
            {
                if (ps == null) return;

                if (!cache.ContainsKey(ps)) AddPs(ps);
                PsBase b = cache[ps];

                bool wasOn = b.lastOn;
                bool shouldOn = wantOn;

                // Clears leftover particles before emitting again, so the wash does not reappear
                // with stale particles.
                if (resetOnEnable && !wasOn && shouldOn)
                    ForceRestart(ps);

                if (wasOn && !shouldOn)
                {
                    var em0 = ps.emission;
                    em0.enabled = false;

                    if (smoothStop)
                    {
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                        if (clearOnStop) ps.Clear(true);
                    }
                    else
                    {
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        ps.Clear(true);
                    }
                }

                b.lastOn = shouldOn;

                if (!shouldOn) return;

                var em = ps.emission;
                em.enabled = true;

                em.rateOverTime = b.baseRateOverTimeCurve;
                // Example: a baseline multiplier of 40 with mul01 0.25 gives 10.
                em.rateOverTimeMultiplier = b.baseRateOverTimeMultiplier * mul01;

                em.rateOverDistance = b.baseRateOverDistanceCurve;
                em.rateOverDistanceMultiplier = b.baseRateOverDistanceMultiplier * mul01;

                if (b.hadBursts && b.baseBursts != null && b.baseBursts.Length > 0)
                {
                    ParticleSystem.Burst[] src = b.baseBursts;
                    ParticleSystem.Burst[] outB = new ParticleSystem.Burst[src.Length];
                    for (int i = 0; i < src.Length; i++)
                    {
                        ParticleSystem.Burst bb = src[i];
                        // Only the burst counts change; times, cycles and intervals keep their
                        // baseline values.
                        bb.count = ScaleCurve(bb.count, mul01);
                        outB[i] = bb;
                    }
                    em.SetBursts(outB);
                }

                if (!ps.isPlaying) ps.Play(true);
            });

            if (dimAtNight && dimStartColorAlphaAtNight)
            {
                // Day 0 uses nightAlphaMul, and full day restores the baseline alpha; gradient
                // modes other than Color and TwoColors get the baseline unchanged.
                float aMul = Mathf.Lerp(nightAlphaMul, 1f, day01);

                pair.ForEach(ps =>
                {
                    if (ps == null) return;
                    if (!cache.TryGetValue(ps, out var b)) return;

                    var main = ps.main;
                    ParticleSystem.MinMaxGradient g = b.baseStartMinMax; // use baseline cached during AddPs

                    switch (g.mode)
                    {
                        case ParticleSystemGradientMode.Color:
                            {
                                Color c = g.color;
                                c.a *= aMul;
                                main.startColor = c;
                                break;
                            }
                        case ParticleSystemGradientMode.TwoColors:
                            {
                                Color a = g.colorMin; a.a *= aMul;
                                Color bb = g.colorMax; bb.a *= aMul;
                                main.startColor = new ParticleSystem.MinMaxGradient(a, bb);
                                break;
                            }
                        default:
                            {
                                main.startColor = g;
                                break;
                            }
                    }
                });
            }
        }

        /// <summary>
        /// Disables emission, stops with clear, clears, then re-enables and plays. The on flag is
        /// set only when the system is already cached.
        /// </summary>
        void ForceRestart(ParticleSystem ps)
        {
            if (ps == null) return;
            var em = ps.emission;
            em.enabled = false;
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.Clear(true);
            em.enabled = true;
            ps.Play(true);
            if (cache.TryGetValue(ps, out var b)) b.lastOn = true;
        }

        /// <summary>
        /// Always marks each system off, so a later on-edge restarts it when resetOnEnable is set.
        /// A smooth stop leaves live particles unless hardClear is set; a non-smooth stop clears
        /// them either way.
        /// </summary>
        void StopPair(WashPair pair, bool smooth, bool hardClear)
        {
            if (pair == null) return;

            pair.ForEach(ps =>
            {
                if (ps == null) return;
                if (!cache.ContainsKey(ps)) AddPs(ps);
                cache[ps].lastOn = false;

                var em = ps.emission;
                em.enabled = false;

                if (smooth)
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    if (hardClear) ps.Clear(true);
                }
                else
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    if (hardClear) ps.Clear(true);
                }
            });
        }
    }
}
