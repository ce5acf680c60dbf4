/*
 * Drives a vehicle's rear jet bones and engine effects from its speed. On startup it finds a
 * physics Rigidbody, binds bones and effect objects by name within this object's hierarchy,
 * records each bound transform's rest pose, and caches base particle and light values. Each
 * LateUpdate it gets a speed in km/h, from the Rigidbody velocity or from the change in position
 * between frames, and smooths it into a blade-open factor and an effect power factor. Bones are
 * rotated and roots scaled relative to their recorded rest values, so rest poses and cached bases
 * must be captured before the first frame writes to them.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class TumblerBoneVehicleController : MonoBehaviour
{
    /// <summary>
    /// FindPathFlexible tries this path from this transform, then with this object's name stripped,
    /// then from the hierarchy root, and finally searches for its last segment as a child name.
    /// </summary>
    public string physicsRootPath = "GameObject/Physics";
    [Header("Physics Read Only")]
    public Transform physicsRoot;
    /// <summary>
    /// When set, speed comes from its velocity rather than from position deltas.
    /// </summary>
    public Rigidbody vehicleBody;
    public bool autoFindPhysics = true;
    /// <summary>
    /// Even when false, Initialize still binds if rearJetBladeBones is null, empty, or has a null
    /// first entry.
    /// </summary>
    public bool autoBindOnInitialize = true;

    /// <summary>
    /// Read only when default blade motion entries are created for an empty list; existing entries
    /// keep their own axis.
    /// </summary>
    public Vector3 jetBladeAxis = Vector3.right;
    /// <summary>
    /// Speed at which the blades reach full open; AnimateJet treats values below 1 as 1.
    /// </summary>
    public float jetBladeOpenSpeedKph = 95f;
    public float jetBladeMaxOpenAngle = 35f;
    /// <summary>
    /// Used both as the axis of default parent motion entries and directly for every transform in
    /// rearJetParentBones.
    /// </summary>
    public Vector3 jetParentAxis = Vector3.forward;
    public float jetParentMaxAngle = 6f;
    public Vector3 jetFanSpinAxis = Vector3.forward;
    public bool spinJetFans;
    /// <summary>
    /// Fan spin in degrees per second at full open; jetIdleSpinSpeed applies at zero open, and the
    /// two are blended linearly by jetOpen.
    /// </summary>
    public float jetBoostSpinSpeed = 720f;
    public float jetIdleSpinSpeed;
    [Header("Jet Bones")]
    public NamedJetBone[] rearJetBladeMotions;
    public NamedJetBone[] rearJetParentMotions;
    /// <summary>
    /// Deduplicated bones taken from the bound blade motions; they are used for rest-pose
    /// registration and the HasAny check, not rotated directly.
    /// </summary>
    public Transform[] rearJetBladeBones;
    /// <summary>
    /// Rotated with jetParentAxis after the parent motions. A bone that is also in
    /// rearJetParentMotions is overwritten by this second write, because both set localRotation
    /// from the rest pose.
    /// </summary>
    public Transform[] rearJetParentBones;
    public Transform[] rearJetFanSpinBones;

    public string fxEnginePath = "GameObject/M/Particles/p_on/p_engine_puff/FXEngine";
    [Header("Jet FX")]
    public Transform fxEngineRoot;
    public NamedJetFx[] jetFxObjects;
    public bool autoBindFx = true;
    public bool stopParticlesWhenIdle = true;
    /// <summary>
    /// Effect power is 0 at fxStartSpeedKph and 1 at fxFullPowerSpeedKph; the full-power speed is
    /// forced to at least start plus 1.
    /// </summary>
    public float fxStartSpeedKph = 3f;
    public float fxFullPowerSpeedKph = 120f;
    /// <summary>
    /// Each min/max pair is the multiplier at power 0 and at power 1.
    /// </summary>
    public float minParticleMultiplier;
    public float maxParticleMultiplier = 2.5f;
    public float minLightMultiplier;
    public float maxLightMultiplier = 2f;
    public float minScaleMultiplier = 0.35f;
    public float maxScaleMultiplier = 1.45f;
    /// <summary>
    /// Shared rate for the exponential smoothing of jetOpen and effect power; with 8 and a 1/60 s
    /// frame, each frame moves 1 - e^(-0.133) ≈ 12.5% of the way to the target.
    /// </summary>
    public float fxSmoothing = 8f;
    /// <summary>
    /// Rebuilt by CollectJetFxComponents; CacheFxBaseValues turns the particles and lights into
    /// cached states.
    /// </summary>
    public ParticleSystem[] jetParticles;
    public Light[] jetLights;
    public Renderer[] jetRenderers;
    public Transform[] jetScaleRoots;

    /// <summary>
    /// Rest transform values keyed by transform; the first capture wins until RegisterRestPoses
    /// clears the dictionary.
    /// </summary>
    private readonly Dictionary<Transform, RestPose> restPoses = new Dictionary<Transform, RestPose>();
    private readonly List<ParticleState> particleStates = new List<ParticleState>();
    private readonly List<LightState> lightStates = new List<LightState>();

    private bool initialized;
    private bool hasPreviousPose;
    private Vector3 previousPosition;
    /// <summary>
    /// Last computed speed; it is kept unchanged on frames that skip the position-based
    /// calculation.
    /// </summary>
    private float inferredSpeedKph;
    /// <summary>
    /// Smoothed 0..1 factor that drives the blade angles, the parent angles and the fan spin speed.
    /// </summary>
    private float jetOpen;
    private float smoothedFxPower;
    /// <summary>
    /// Accumulated fan angle in degrees; it grows without wrapping and is applied as an absolute
    /// angle from the rest rotation.
    /// </summary>
    private float jetSpin;

    /// <summary>
    /// Runs in the editor when the component is added or reset: fills default name lists and binds
    /// bones at once.
    /// </summary>
    private void Reset()
    {
        EnsureDefaultJetMotionLists();
        EnsureDefaultJetFxObjects();
        AutoBindTumblerJet();
    }

    /// <summary>
    /// Fills only empty lists, so values edited in the inspector are never replaced and no binding
    /// happens here.
    /// </summary>
    private void OnValidate()
    {
        EnsureDefaultJetMotionLists();
        EnsureDefaultJetFxObjects();
    }

    private void Awake()
    {
        Initialize();
    }

    private void OnEnable()
    {
        // Awake already initializes. Later enables only re-seed the position, so rest poses and
        // cached FX base values keep their original values.
        if (initialized)
        {
            // Without re-seeding, position-based speed would count all movement made while
            // disabled within one frame's deltaTime and spike the effects.
            previousPosition = transform.position;
            hasPreviousPose = true;
            return;
        }
        Initialize();
    }

    /// <summary>
    /// Order matters: physics first, then bones, then effects, then rest poses. AutoBindTumblerJet
    /// already registers rest poses, but before jetScaleRoots exists, so the second
    /// RegisterRestPoses is needed to include the effect scale roots.
    /// </summary>
    private void Initialize()
    {
        ResolvePhysics();
        if (autoBindOnInitialize || !HasAny(rearJetBladeBones))
        {
            AutoBindTumblerJet();
        }
        if (autoBindFx)
        {
            AutoBindJetFx();
        }
        RegisterRestPoses();
        CacheFxBaseValues();
        previousPosition = transform.position;
        hasPreviousPose = true;
        initialized = true;
    }

    /// <summary>
    /// Speed is updated first because AnimateJet and UpdateJetFx both read inferredSpeedKph from
    /// this frame.
    /// </summary>
    private void LateUpdate()
    {
        if (!initialized)
        {
            Initialize();
        }
        UpdateInferredSpeed(Time.deltaTime);
        AnimateJet(Time.deltaTime);
        UpdateJetFx(Time.deltaTime);
    }

    [ContextMenu("Auto Bind Tumbler Jet")]
    public void AutoBindTumblerJet()
    {
        EnsureDefaultJetMotionLists();
        Dictionary<string, Transform> lookup = BuildBoneLookup();
        BindNamedJetBones(rearJetBladeMotions, lookup);
        BindNamedJetBones(rearJetParentMotions, lookup);
        rearJetBladeBones = CollectNamedJetBones(rearJetBladeMotions);
        rearJetParentBones = FindMany(lookup, "Batmobile_Rig_Jet_Root", "JetSMove", "jeT");
        rearJetFanSpinBones = FindMany(lookup, "bone_rear_engine_fan", "bone_turbine", "bone_jet", "faN", "Fans");
        RegisterRestPoses();
    }

    [ContextMenu("Auto Bind Jet FX")]
    public void AutoBindJetFx()
    {
        EnsureDefaultJetFxObjects();
        if (fxEngineRoot == null)
        {
            fxEngineRoot = FindPathFlexible(fxEnginePath);
        }
        if (fxEngineRoot == null)
        {
            fxEngineRoot = FindChildByName("FXEngine");
        }
        if (fxEngineRoot == null)
        {
            return;
        }
        BindNamedJetFxObjects();
        CollectJetFxComponents();
    }

    private void ResolvePhysics()
    {
        if (!autoFindPhysics)
        {
            return;
        }
        if (physicsRoot == null)
        {
            physicsRoot = FindPathFlexible(physicsRootPath);
        }
        if (physicsRoot == null)
        {
            physicsRoot = FindChildByName("Physics");
        }
        if (vehicleBody == null && physicsRoot != null)
        {
            // Only the physics root itself is checked; Rigidbodies on its children are not picked
            // up.
            vehicleBody = physicsRoot.GetComponent<Rigidbody>();
        }
    }

    private void EnsureDefaultJetMotionLists()
    {
        if (rearJetBladeMotions == null || rearJetBladeMotions.Length == 0)
        {
            // Builds 16 entries named prefix01 to prefix16 with the current blade axis.
            rearJetBladeMotions = CreateNumberedJetBones("bone_rear_jet_", jetBladeAxis);
        }
        if (rearJetParentMotions == null || rearJetParentMotions.Length == 0)
        {
            rearJetParentMotions = CreateNumberedJetBones("parent_rear_jet_", jetParentAxis);
        }
    }

    private void EnsureDefaultJetFxObjects()
    {
        if (jetFxObjects != null && jetFxObjects.Length > 0)
        {
            return;
        }
        // Entries created with scaleWithSpeed true become scale roots; the others are only toggled
        // and brightened.
        jetFxObjects = new NamedJetFx[]
        {
            CreateJetFx("Glow", false),
            CreateJetFx("GlowBillboards", false),
            CreateJetFx("GlowBillboards2", false),
            CreateJetFx("StartFlashes", false),
            CreateJetFx("StartEngineLight", false),
            CreateJetFx("StartGlow", false),
            CreateJetFx("StartGlowBillboards", false),
            CreateJetFx("Trail", true),
            CreateJetFx("BlackSmoke", true),
            CreateJetFx("RealFire", true),
            CreateJetFx("Fire", true),
            CreateJetFx("Sparks", true),
            CreateJetFx("Distortion", true),
            CreateJetFx("Flashes", true),
            CreateJetFx("Loop", true)
        };
    }

    private NamedJetFx CreateJetFx(string objectName, bool scaleWithSpeed)
    {
        NamedJetFx output = new NamedJetFx();
        output.objectName = objectName;
        output.controlParticles = true;
        output.controlLights = true;
        output.controlRenderers = true;
        output.scaleWithSpeed = scaleWithSpeed;
        return output;
    }

    /// <summary>
    /// Searches only below fxEngineRoot and never matches the root itself; an unmatched entry has
    /// its root reset to null.
    /// </summary>
    private void BindNamedJetFxObjects()
    {
        if (jetFxObjects == null || fxEngineRoot == null)
        {
            return;
        }
        for (int i = 0; i < jetFxObjects.Length; i++)
        {
            NamedJetFx fx = jetFxObjects[i];
            if (fx == null || string.IsNullOrEmpty(fx.objectName))
            {
                continue;
            }
            fx.root = FindChildByNameUnder(fxEngineRoot, fx.objectName);
        }
    }

    /// <summary>
    /// Gathers components from the bound effect objects, including inactive ones, without
    /// duplicates. Each component type falls back separately to the whole effects subtree when no
    /// named entry supplied any, and fxEngineRoot itself becomes the scale root if none is flagged.
    /// </summary>
    private void CollectJetFxComponents()
    {
        List<ParticleSystem> particles = new List<ParticleSystem>();
        List<Light> lights = new List<Light>();
        List<Renderer> renderers = new List<Renderer>();
        List<Transform> scaleRoots = new List<Transform>();
        if (jetFxObjects != null)
        {
            for (int i = 0; i < jetFxObjects.Length; i++)
            {
                NamedJetFx fx = jetFxObjects[i];
                if (fx == null || fx.root == null)
                {
                    continue;
                }
                if (fx.controlParticles)
                {
                    AddUniqueComponents(fx.root.GetComponentsInChildren<ParticleSystem>(true), particles);
                }
                if (fx.controlLights)
                {
                    AddUniqueComponents(fx.root.GetComponentsInChildren<Light>(true), lights);
                }
                if (fx.controlRenderers)
                {
                    AddUniqueComponents(fx.root.GetComponentsInChildren<Renderer>(true), renderers);
                }
                if (fx.scaleWithSpeed && !scaleRoots.Contains(fx.root))
                {
                    scaleRoots.Add(fx.root);
                }
            }
        }
        if (particles.Count == 0 && fxEngineRoot != null)
        {
            AddUniqueComponents(fxEngineRoot.GetComponentsInChildren<ParticleSystem>(true), particles);
        }
        if (lights.Count == 0 && fxEngineRoot != null)
        {
            AddUniqueComponents(fxEngineRoot.GetComponentsInChildren<Light>(true), lights);
        }
        if (renderers.Count == 0 && fxEngineRoot != null)
        {
            AddUniqueComponents(fxEngineRoot.GetComponentsInChildren<Renderer>(true), renderers);
        }
        if (scaleRoots.Count == 0 && fxEngineRoot != null)
        {
            scaleRoots.Add(fxEngineRoot);
        }
        jetParticles = particles.ToArray();
        jetLights = lights.ToArray();
        jetRenderers = renderers.ToArray();
        jetScaleRoots = scaleRoots.ToArray();
    }

    /// <summary>
    /// Appends non-null items in source order and skips items already in the target.
    /// </summary>
    private void AddUniqueComponents<T>(T[] source, List<T> target) where T : Component
    {
        if (source == null)
        {
            return;
        }
        for (int i = 0; i < source.Length; i++)
        {
            if (source[i] != null && !target.Contains(source[i]))
            {
                target.Add(source[i]);
            }
        }
    }

    private NamedJetBone[] CreateNumberedJetBones(string prefix, Vector3 axis)
    {
        NamedJetBone[] bones = new NamedJetBone[16];
        for (int i = 0; i < bones.Length; i++)
        {
            int number = i + 1;
            NamedJetBone b = new NamedJetBone();
            // Pads single digits, so 1 becomes prefix + "01" and 12 becomes prefix + "12".
            b.boneName = number < 10 ? prefix + "0" + number.ToString() : prefix + number.ToString();
            b.axis = axis;
            b.angleMultiplier = 1f;
            bones[i] = b;
        }
        return bones;
    }

    private void BindNamedJetBones(NamedJetBone[] motions, Dictionary<string, Transform> bones)
    {
        if (motions == null)
        {
            return;
        }
        for (int i = 0; i < motions.Length; i++)
        {
            NamedJetBone motion = motions[i];
            if (motion == null || string.IsNullOrEmpty(motion.boneName))
            {
                continue;
            }
            // The fallback search inside FindOne also runs when the lookup misses, and a miss
            // there stores null.
            motion.bone = FindOne(bones, motion.boneName);
        }
    }

    private Transform[] CollectNamedJetBones(NamedJetBone[] motions)
    {
        List<Transform> output = new List<Transform>();
        if (motions == null)
        {
            return output.ToArray();
        }
        for (int i = 0; i < motions.Length; i++)
        {
            if (motions[i] != null && motions[i].bone != null && !output.Contains(motions[i].bone))
            {
                output.Add(motions[i].bone);
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// With a Rigidbody, 10 m/s gives 36 km/h. Otherwise a 0.5 unit move in a 1/60 s frame gives 30
    /// units/s, or 108 km/h. previousPosition is kept current in every branch, so switching sources
    /// never spikes.
    /// </summary>
    private void UpdateInferredSpeed(float deltaTime)
    {
        if (vehicleBody != null)
        {
            inferredSpeedKph = vehicleBody.velocity.magnitude * 3.6f;
            previousPosition = transform.position;
            hasPreviousPose = true;
            return;
        }
        // Skipping near-zero deltaTime avoids dividing by zero or by tiny values, such as while
        // the game is paused.
        if (!hasPreviousPose || deltaTime <= 0.0001f)
        {
            previousPosition = transform.position;
            hasPreviousPose = true;
            return;
        }
        float distance = (transform.position - previousPosition).magnitude;
        inferredSpeedKph = distance / deltaTime * 3.6f;
        previousPosition = transform.position;
    }

    private void AnimateJet(float deltaTime)
    {
        // With the defaults, 47.5 km/h gives a target of 0.5; once settled that is a 17.5 degree
        // blade angle and a 3 degree parent angle.
        float targetOpen = Mathf.Clamp01(inferredSpeedKph / Mathf.Max(1f, jetBladeOpenSpeedKph));
        jetOpen = Mathf.Lerp(jetOpen, targetOpen, 1f - Mathf.Exp(-fxSmoothing * deltaTime));
        ApplyNamedJetRotations(rearJetBladeMotions, jetOpen * jetBladeMaxOpenAngle);
        ApplyNamedJetRotations(rearJetParentMotions, jetOpen * jetParentMaxAngle);
        ApplyRotation(rearJetParentBones, jetParentAxis, jetOpen * jetParentMaxAngle);
        if (spinJetFans)
        {
            // At half open with the defaults the fans turn at 360 degrees per second.
            jetSpin += deltaTime * Mathf.Lerp(jetIdleSpinSpeed, jetBoostSpinSpeed, jetOpen);
            ApplyRotation(rearJetFanSpinBones, jetFanSpinAxis, jetSpin);
        }
    }

    private void UpdateJetFx(float deltaTime)
    {
        // With the defaults, 61.5 km/h gives (61.5 - 3) / 117 = 0.5. That makes the particle
        // multiplier 1.25, the light multiplier 1.0 and the scale 0.9.
        float target = Mathf.InverseLerp(fxStartSpeedKph, Mathf.Max(fxStartSpeedKph + 1f, fxFullPowerSpeedKph), inferredSpeedKph);
        smoothedFxPower = Mathf.Lerp(smoothedFxPower, target, 1f - Mathf.Exp(-fxSmoothing * deltaTime));
        float particleMultiplier = Mathf.Lerp(minParticleMultiplier, maxParticleMultiplier, smoothedFxPower);
        float lightMultiplier = Mathf.Lerp(minLightMultiplier, maxLightMultiplier, smoothedFxPower);
        float scaleMultiplier = Mathf.Lerp(minScaleMultiplier, maxScaleMultiplier, smoothedFxPower);
        // Effects count as idle once smoothed power falls to 0.01 or below, unless
        // stopParticlesWhenIdle is off.
        bool shouldPlay = smoothedFxPower > 0.01f || !stopParticlesWhenIdle;

        for (int i = 0; i < particleStates.Count; i++)
        {
            ParticleState state = particleStates[i];
            if (state == null || state.particle == null)
            {
                continue;
            }
            ParticleSystem particle = state.particle;
            var emission = particle.emission;
            emission.enabled = shouldPlay;
            // Rates are recomputed from the cached base every frame, so they never compound, and a
            // min multiplier of 0 gives no emission at idle.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(state.rateOverTime * particleMultiplier);
            emission.rateOverDistance = new ParticleSystem.MinMaxCurve(state.rateOverDistance * particleMultiplier);
            var main = particle.main;
            // The multiplier is floored at 0.01 so start speed never reaches zero.
            main.startSpeedMultiplier = state.startSpeed * Mathf.Max(0.01f, particleMultiplier);
            main.startSizeMultiplier = state.startSize * Mathf.Lerp(0.75f, 1.4f, smoothedFxPower);
            // Play and Stop are called only when the state changes; StopEmitting lets particles
            // already alive finish.
            if (shouldPlay && !particle.isPlaying)
            {
                particle.Play(true);
            }
            else if (!shouldPlay && particle.isPlaying)
            {
                particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        for (int i = 0; i < lightStates.Count; i++)
        {
            LightState state = lightStates[i];
            if (state == null || state.light == null)
            {
                continue;
            }
            // Range scales between 0.75x and 1.35x of the cached base regardless of the light
            // min/max settings.
            state.light.enabled = shouldPlay;
            state.light.intensity = state.intensity * lightMultiplier;
            state.light.range = state.range * Mathf.Lerp(0.75f, 1.35f, smoothedFxPower);
        }

        if (jetRenderers != null)
        {
            for (int i = 0; i < jetRenderers.Length; i++)
            {
                if (jetRenderers[i] != null)
                {
                    jetRenderers[i].enabled = shouldPlay;
                }
            }
        }

        if (jetScaleRoots != null)
        {
            for (int i = 0; i < jetScaleRoots.Length; i++)
            {
                Transform root = jetScaleRoots[i];
                if (root == null)
                {
                    continue;
                }
                RestPose restPose = GetRestPose(root);
                // Scaling from the rest scale keeps it from compounding across frames.
                root.localScale = restPose.localScale * scaleMultiplier;
            }
        }
    }

    private void ApplyNamedJetRotations(NamedJetBone[] motions, float angle)
    {
        if (motions == null)
        {
            return;
        }
        for (int i = 0; i < motions.Length; i++)
        {
            NamedJetBone motion = motions[i];
            // Entries with a near-zero axis are skipped because normalizing such an axis would not
            // give a usable direction.
            if (motion == null || motion.bone == null || motion.axis.sqrMagnitude < 0.0001f)
            {
                continue;
            }
            ApplySingleRotation(motion.bone, motion.axis, angle * motion.angleMultiplier);
        }
    }

    /// <summary>
    /// Runs after binding; base values are read from the components' current settings, and only the
    /// constant part of each emission curve is used.
    /// </summary>
    private void CacheFxBaseValues()
    {
        particleStates.Clear();
        if (jetParticles != null)
        {
            for (int i = 0; i < jetParticles.Length; i++)
            {
                ParticleSystem particle = jetParticles[i];
                if (particle == null)
                {
                    continue;
                }
                var emission = particle.emission;
                var main = particle.main;
                ParticleState state = new ParticleState();
                state.particle = particle;
                // The rate base is floored at 1 so a system authored with zero rate still emits
                // when multiplied up.
                state.rateOverTime = Mathf.Max(1f, emission.rateOverTime.constant);
                state.rateOverDistance = emission.rateOverDistance.constant;
                state.startSpeed = Mathf.Max(0.01f, main.startSpeedMultiplier);
                state.startSize = Mathf.Max(0.01f, main.startSizeMultiplier);
                particleStates.Add(state);
            }
        }
        lightStates.Clear();
        if (jetLights != null)
        {
            for (int i = 0; i < jetLights.Length; i++)
            {
                Light light = jetLights[i];
                if (light == null)
                {
                    continue;
                }
                LightState state = new LightState();
                state.light = light;
                state.intensity = Mathf.Max(0.01f, light.intensity);
                state.range = Mathf.Max(0.01f, light.range);
                lightStates.Add(state);
            }
        }
    }

    private void ApplyRotation(Transform[] bones, Vector3 axis, float angle)
    {
        if (bones == null || axis.sqrMagnitude < 0.0001f)
        {
            return;
        }
        for (int i = 0; i < bones.Length; i++)
        {
            ApplySingleRotation(bones[i], axis, angle);
        }
    }

    /// <summary>
    /// The result is the rest rotation followed by a rotation about the bone's local axis, so each
    /// call sets an absolute pose rather than adding to the last one.
    /// </summary>
    private void ApplySingleRotation(Transform bone, Vector3 axis, float angle)
    {
        if (bone == null || axis.sqrMagnitude < 0.0001f)
        {
            return;
        }
        RestPose restPose = GetRestPose(bone);
        bone.localRotation = restPose.localRotation * Quaternion.AngleAxis(angle, axis.normalized);
    }

    private void RegisterRestPoses()
    {
        // Clearing means every listed transform is re-captured from its current pose, so this must
        // run while bones are still at rest.
        restPoses.Clear();
        RegisterNamedJetBones(rearJetBladeMotions);
        RegisterNamedJetBones(rearJetParentMotions);
        Register(rearJetBladeBones);
        Register(rearJetParentBones);
        Register(rearJetFanSpinBones);
        Register(jetScaleRoots);
    }

    private void RegisterNamedJetBones(NamedJetBone[] motions)
    {
        if (motions == null)
        {
            return;
        }
        for (int i = 0; i < motions.Length; i++)
        {
            if (motions[i] != null)
            {
                Register(motions[i].bone);
            }
        }
    }

    private void Register(Transform[] bones)
    {
        if (bones == null)
        {
            return;
        }
        for (int i = 0; i < bones.Length; i++)
        {
            Register(bones[i]);
        }
    }

    /// <summary>
    /// The first capture wins; later Register calls for the same transform do not change it.
    /// </summary>
    private void Register(Transform bone)
    {
        if (bone == null || restPoses.ContainsKey(bone))
        {
            return;
        }
        RestPose restPose;
        restPose.localPosition = bone.localPosition;
        restPose.localRotation = bone.localRotation;
        restPose.localScale = bone.localScale;
        restPoses.Add(bone, restPose);
    }

    /// <summary>
    /// Captures and stores a pose on first use for a transform that was never registered, so later
    /// frames reuse that first value.
    /// </summary>
    private RestPose GetRestPose(Transform bone)
    {
        RestPose restPose;
        if (!restPoses.TryGetValue(bone, out restPose))
        {
            restPose.localPosition = bone.localPosition;
            restPose.localRotation = bone.localRotation;
            restPose.localScale = bone.localScale;
            restPoses.Add(bone, restPose);
        }
        return restPose;
    }

    private bool HasAny(Transform[] transforms)
    {
        // Only the first element is checked; later null entries are not considered.
        return transforms != null && transforms.Length > 0 && transforms[0] != null;
    }

    /// <summary>
    /// Includes this object and inactive children; when names repeat, the first in
    /// GetComponentsInChildren order is kept.
    /// </summary>
    private Dictionary<string, Transform> BuildBoneLookup()
    {
        Dictionary<string, Transform> lookup = new Dictionary<string, Transform>();
        Transform[] transforms = GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            Transform t = transforms[i];
            if (t != null && !lookup.ContainsKey(t.name))
            {
                lookup.Add(t.name, t);
            }
        }
        return lookup;
    }

    private Transform[] FindMany(Dictionary<string, Transform> lookup, params string[] names)
    {
        List<Transform> output = new List<Transform>();
        for (int i = 0; i < names.Length; i++)
        {
            Transform t = FindOne(lookup, names[i]);
            if (t != null && !output.Contains(t))
            {
                output.Add(t);
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// On a miss it rescans the whole hierarchy through FindChildByName, which skips this object
    /// itself.
    /// </summary>
    private Transform FindOne(Dictionary<string, Transform> lookup, string name)
    {
        if (lookup != null)
        {
            Transform found;
            if (lookup.TryGetValue(name, out found))
            {
                return found;
            }
        }
        return FindChildByName(name);
    }

    private Transform FindPathFlexible(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        Transform t = transform.Find(path);
        if (t != null)
        {
            return t;
        }
        string stripped = StripRootName(path, transform.name);
        if (stripped != path)
        {
            t = transform.Find(stripped);
            if (t != null)
            {
                return t;
            }
        }
        Transform root = transform.root;
        if (root != null)
        {
            t = root.Find(path);
            if (t != null)
            {
                return t;
            }
            stripped = StripRootName(path, root.name);
            if (stripped != path)
            {
                t = root.Find(stripped);
                if (t != null)
                {
                    return t;
                }
            }
        }
        int slash = path.LastIndexOf('/');
        // The default physics path falls back to a search for a child named "Physics".
        return FindChildByName(slash >= 0 ? path.Substring(slash + 1) : path);
    }

    private string StripRootName(string path, string rootName)
    {
        // With root "Car", "Car/GameObject/Physics" becomes "GameObject/Physics"; any other path
        // is returned unchanged.
        string prefix = rootName + "/";
        if (!string.IsNullOrEmpty(rootName) && path.StartsWith(prefix))
        {
            return path.Substring(prefix.Length);
        }
        return path;
    }

    private Transform FindChildByName(string childName)
    {
        // Depth-first scan including inactive objects; the first match other than this transform
        // is returned.
        Transform[] transforms = GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            if (transforms[i] != transform && transforms[i].name == childName)
            {
                return transforms[i];
            }
        }
        return null;
    }

    private Transform FindChildByNameUnder(Transform root, string childName)
    {
        if (root == null || string.IsNullOrEmpty(childName))
        {
            return null;
        }
        Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            if (transforms[i] != root && transforms[i].name == childName)
            {
                return transforms[i];
            }
        }
        return null;
    }

    /// <summary>
    /// One named bone with its own axis and a multiplier applied to the shared angle; a multiplier
    /// of -1 mirrors the motion.
    /// </summary>
    [System.Serializable]
    public class NamedJetBone
    {
        public string boneName;
        public Transform bone;
        public Vector3 axis = Vector3.right;
        public float angleMultiplier = 1f;
    }

    /// <summary>
    /// One named effect object under the effects root, with flags choosing which component types on
    /// it are controlled and whether it is scaled.
    /// </summary>
    [System.Serializable]
    public class NamedJetFx
    {
        public string objectName;
        public Transform root;
        public bool scaleWithSpeed;
        public bool controlParticles = true;
        public bool controlLights = true;
        public bool controlRenderers = true;
    }

    /// <summary>
    /// Stored by value in the dictionary, so a returned copy never changes the recorded pose.
    /// </summary>
    private struct RestPose
    {
        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 localScale;
    }

    /// <summary>
    /// Base values captured once per particle system; every frame multiplies these rather than the
    /// live values.
    /// </summary>
    private class ParticleState
    {
        public ParticleSystem particle;
        public float rateOverTime;
        public float rateOverDistance;
        public float startSpeed;
        public float startSize;
    }

    /// <summary>
    /// Base intensity and range, floored at 0.01 when captured, that UpdateJetFx multiplies each
    /// frame.
    /// </summary>
    private class LightState
    {
        public Light light;
        public float intensity;
        public float range;
    }
}
