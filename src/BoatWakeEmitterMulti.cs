/*
 * Drives a boat's wake particles, a looping water sound and an entry splash from a Rigidbody's
 * speed. Each Update probes for water with a downward raycast and plays a splash when the boat
 * first lands on water. It then eases an intensity between 0 and 1 toward a speed-based target and
 * passes that to the audio. It also turns the intensity into whole particle counts through a
 * fractional accumulator, and EmitAll shares those counts among the emitters, each with its own
 * accumulator. Awake must run first to resolve the body and the water layer, seed the wake
 * direction and stop automatic emission, so particles come only from scripted Emit calls.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class BoatWakeEmitterMulti : MonoBehaviour
{
    [Header("References")]
    public Rigidbody rb;
    
    [Header("Emitters")]
    public Emitter[] emitters;

    [Header("Audio (optional)")]
    public AudioSource waterLoopSource;
    public AudioSource splashOneShotSource;
    public AudioClip splashClip;

    [Header("Water detection")]
    public bool requireWater = true;
    public string waterLayerName = "Water";
    public float waterProbeExtraUp = 0.25f;
    public float waterProbeDistance = 3.0f;

    [Header("Emission")]
    [Tooltip("Min speed (m/s) to start emitting")]
    public float minSpeed = 2.5f;
    [Tooltip("Speed (m/s) where effect is at 100%")]
    public float maxSpeed = 18.0f;
    [Tooltip("Particles per second at full intensity (BASE, luego * rateMul)")]
    public float maxParticlesPerSecond = 50f;
    [Tooltip("Emit point is lifted above water to avoid clipping")]
    [Range(0f, 0.2f)] public float surfaceElevation = 0.03f;

    [Header("Look")]
    [Range(0.05f, 10f)] public float startSizeMin = 0.35f;
    [Range(0.05f, 20f)] public float startSizeMax = 1.4f;
    [Range(0f, 5f)] public float initialVelocityModifier = 0.18f;
    [Range(0f, 1f)] public float maxInitialAlpha = 0.35f;
    [Range(0f, 10f)] public float initialAlphaModifier = 1f;

    [Header("Stability / smoothing")]
    [Tooltip("Smooth intensity changes (bigger = smoother)")]
    public float intensitySmooth = 8f;
    [Tooltip("Predict position forward for fast movement (frames)")]
    [Range(0, 10)] public int positionExtrapolationFrames = 2;
    [Header("Wake direction smoothing")]
    [Tooltip("Suavizado de dirección de estela (más alto = más suave)")]
    public float dirSmooth = 7f;

    [Tooltip("0 = solo forward del barco, 1 = solo -velocidad (más realista en derrapes). Recomendado 0.6-0.8")]
    [Range(0f, 1f)] public float useVelocityDir = 0.7f;


    [Header("Optional: render queue override")]
    public bool overrideRenderQueue = false;
    public int renderQueue = 2700;

    [Range(0f, 1f)]
    public float loopMaxVolume = 0.6f;

    public float loopVolumeSmooth = 8f;

    public float loopMinPitch = 0.8f;
    public float loopMaxPitch = 1.4f;

    public float pitchSmooth = 6f;

    public float splashMinSpeed = 2.0f;

    public float splashCooldown = 0.6f;

    [Serializable]
    public class Emitter
    {
        public ParticleSystem ps;

        [Tooltip("Offset local opcional (normalmente 0 si ya están colocados)")]
        public Vector3 localOffset;

        [Tooltip("Dirección local extra. Si es (0,0,0) usa la dir base de la estela")]
        public Vector3 localDir;

        [Tooltip("Multiplicador de emisión para este emisor")]
        public float rateMul = 1f;

        [Tooltip("Multiplicador de tamaño para este emisor")]
        public float sizeMul = 1f;
        
        [Header("Mesh rotation fix (para Render Mode = Mesh)")]
        [Tooltip("Activa esto si tu mesh necesita un giro fijo (ej: 0,180,0) y con Start Rotation se lía")]
        public bool useFixedMeshRotation = false;

        [Tooltip("Rotación fija en grados para las partículas (solo si useFixedMeshRotation)")]
        public Vector3 fixedRotationEuler = new Vector3(0f, 180f, 0f);

        [Tooltip("Si true, usa rotation3D. Si false, usa rotation (2D)")]
        public bool useRotation3D = true;

        /// <summary>
        /// This is the fraction of a particle this emitter carries between frames. Unity does not
        /// serialize it because it is internal.
        /// </summary>
        internal float emitAccumulator; // runtime (no serializar)
    }

    /// <summary>
    /// This stays -1 when the layer name is unknown, because NameToLayer returns -1 for that.
    /// ProbeWater then always reports no water.
    /// </summary>
    int waterLayer = -1;
    /// <summary>
    /// This is the fraction of a base particle left over from earlier frames.
    /// </summary>
    float emitAccumulator;
    float intensity01;
    bool wasOnWater;
    float splashCdTimer;
    /// <summary>
    /// This is a horizontal unit vector. It is eased toward the target each time EmitAll runs and
    /// keeps its value across frames.
    /// </summary>
    Vector3 wakeDirSmoothed = Vector3.back;

// runtime (no serializar)
    float loopVol;
    float loopPitch;

    void Reset()
    {
        rb = GetComponentInParent<Rigidbody>();
    }

    void Awake()
    {
        // Reset only runs in the editor, so the parent Rigidbody is looked up again here if the
        // field was left empty.
        if (rb == null) rb = GetComponentInParent<Rigidbody>();
        if (requireWater) waterLayer = LayerMask.NameToLayer(waterLayerName);
        // The direction is seeded with the body's flattened backward vector so the first emitted
        // frame does not swing in from Vector3.back. If the body points straight up or down, the
        // flattened vector is near zero and this object's backward vector is used instead.
        wakeDirSmoothed = -rb.transform.forward;
        wakeDirSmoothed.y = 0f;
        if (wakeDirSmoothed.sqrMagnitude < 1e-4f)
            wakeDirSmoothed = -transform.forward;
        wakeDirSmoothed.Normalize();
        

// sim en world space, emisión detenida hasta que haya estela
        if (emitters != null)
        {
            foreach (var e in emitters)
            {
                if (e == null || e.ps == null) continue;

                var main = e.ps.main;
                // World simulation leaves emitted particles where they were dropped instead of
                // dragging them along with the boat.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.emitterVelocityMode = ParticleSystemEmitterVelocityMode.Transform;
                if (overrideRenderQueue)
                {
                    var r = e.ps.GetComponent<Renderer>();
                    // Changing sharedMaterial changes the material asset, so it affects every
                    // renderer that uses it.
                    if (r != null && r.sharedMaterial != null) r.sharedMaterial.renderQueue = renderQueue;
                }

                // Emission is stopped and its module disabled, so particles appear only through
                // Emit in EmitAll.
                e.ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                var emission = e.ps.emission;
                emission.enabled = false;
            }
        }

        if (waterLoopSource != null)
        {
            waterLoopSource.loop = true;
            if (!waterLoopSource.isPlaying) 
                waterLoopSource.Play();
            // The loop starts silent and only becomes audible through the smoothing in
            // UpdateWaterLoopAudio.
            waterLoopSource.volume = 0f;
            loopVol = 0f;
            loopPitch = waterLoopSource.pitch;
        }

    }

    void Update()
    {
        if (rb == null) return;
        float dt = Time.deltaTime;
        float speed = rb.velocity.magnitude;

        // Without requireWater the boat always counts as on water, at its own height.
        bool onWater = true;
        float waterY = transform.position.y;

        if (requireWater)
            onWater = ProbeWater(out waterY);
        
        splashCdTimer -= dt;
        // The splash fires only on the frame the boat goes from off water to on water. It also
        // needs the cooldown to have run out.
        if (onWater && !wasOnWater && speed >= splashMinSpeed && splashCdTimer <= 0f)
        {
            PlaySplash(speed);
            splashCdTimer = splashCooldown;
        }
        wasOnWater = onWater;

// base intensity
        float target01 = 0f;
        if (onWater && speed >= minSpeed)
            target01 = Mathf.Clamp01(Mathf.InverseLerp(minSpeed, maxSpeed, speed));

// smooth without overshoot
        float k = 1f - Mathf.Exp(-intensitySmooth * dt);
        intensity01 = Mathf.Lerp(intensity01, target01, k);
        UpdateWaterLoopAudio(onWater, speed, intensity01, dt);

// emitters required for particles

        if (emitters == null || emitters.Length == 0) return;

        // Below 1% intensity nothing is emitted, and the accumulator is not advanced.
        if (intensity01 < 0.01f) return;

        // At intensity 0.5 the rate is 25 per second, which adds 0.4 per frame at 60 fps. The
        // accumulator goes 0.4, 0.8, 1.2, so one particle is emitted and 0.2 is kept.
        float rate = maxParticlesPerSecond * intensity01;
        emitAccumulator += rate * dt;
        int count = Mathf.FloorToInt(emitAccumulator);
        if (count <= 0) return;
        emitAccumulator -= count;

        EmitAll(count, speed, waterY, dt);
    }
    void UpdateWaterLoopAudio(bool onWater, float speed, float intensity, float dt)
    {
        if (waterLoopSource == null) return;
// Volume
        float targetVol = onWater ? (intensity * loopMaxVolume) : 0f;
// smooth without overshoot
        float kVol = 1f - Mathf.Exp(-loopVolumeSmooth * dt);
        loopVol = Mathf.Lerp(loopVol, targetVol, kVol);
        waterLoopSource.volume = loopVol;

// Pitch: from min to max pitch by speed
        float s01 = Mathf.InverseLerp(minSpeed, maxSpeed, Mathf.Max(speed, 0f));
        float targetPitch = Mathf.Lerp(loopMinPitch, loopMaxPitch, Mathf.Clamp01(s01));
// smooth without overshoot
        float kPitch = 1f - Mathf.Exp(-pitchSmooth * dt);
        loopPitch = Mathf.Lerp(loopPitch, targetPitch, kPitch);
        waterLoopSource.pitch = loopPitch;
        // If the source has stopped, it is restarted so the loop keeps going.
        if (!waterLoopSource.isPlaying)
            waterLoopSource.Play();
    }

    void PlaySplash(float speed)
    {
        if (splashOneShotSource == null || splashClip == null) return;

// scale splash by speed
        float f = Mathf.InverseLerp(splashMinSpeed, maxSpeed, speed);
        float v = Mathf.Lerp(0.2f, 1.0f, Mathf.Clamp01(f));
        splashOneShotSource.PlayOneShot(splashClip, v);
    }
    bool ProbeWater(out float waterY)
    {
        // When nothing is hit, waterY keeps this object's own height.
        waterY = transform.position.y;
        if (waterLayer < 0) return false;

        // The origin is raised so a water surface slightly above the pivot is still hit. The ray
        // then runs waterProbeDistance down from the raised point.
        Vector3 origin = transform.position + Vector3.up * waterProbeExtraUp;
        Ray ray = new Ray(origin, Vector3.down);

        int layerMask = 1 << waterLayer;

// detect water surface
        if (Physics.Raycast(ray, out var hit, waterProbeDistance, layerMask, QueryTriggerInteraction.Collide))
        {
            waterY = hit.point.y;
            return true;
        }

        return false;
    }

    void EmitAll(int baseCount, float speed, float waterY, float dt)
    {
        // Base wake direction (behind the boat)
        Vector3 fwd = -rb.transform.forward; fwd.y = 0f;
        Vector3 vel = -rb.velocity;         vel.y = 0f;

        if (fwd.sqrMagnitude < 1e-3f) fwd = -transform.forward;
        if (vel.sqrMagnitude < 1e-3f) vel = fwd;

        fwd.Normalize();
        vel.Normalize();

        // With useVelocityDir at 0.7, the target lies 70% of the way from the heading toward the
        // direction opposite the velocity.
        Vector3 dirTarget = Vector3.Slerp(fwd, vel, useVelocityDir).normalized;

// Smooth without overshoot
        float k = 1f - Mathf.Exp(-dirSmooth * dt);
        wakeDirSmoothed = Vector3.Slerp(wakeDirSmoothed, dirTarget, k);

// Safety
        if (wakeDirSmoothed.sqrMagnitude < 1e-4f) wakeDirSmoothed = dirTarget;
        wakeDirSmoothed.Normalize();

        Vector3 baseDirWorld = wakeDirSmoothed;


// Size based on intensity
        float size = Mathf.Lerp(startSizeMin, startSizeMax, intensity01);

// Initial alpha/opacity
        float alpha = Mathf.Clamp(intensity01 * initialAlphaModifier * maxInitialAlpha, 0f, maxInitialAlpha);

        foreach (var e in emitters)
        {
            if (e == null || e.ps == null) continue;

            // Each emitter carries its own fraction of the shared base count across frames, so a
            // rateMul of 0.5 on a count of 1 emits every other time. A negative rateMul is
            // treated as 0.
            e.emitAccumulator += baseCount * Mathf. Max(0f, e.rateMul);
            int thisCount = Mathf.FloorToInt(e.emitAccumulator);
            if (thisCount <= 0) continue;
            e.emitAccumulator -= thisCount;

            Transform t = e.ps.transform;

// World position from local offset (usually 0 if already placed)
            Vector3 pos = t.position + t.TransformVector(e.localOffset);

// lift surface
            pos.y = waterY + surfaceElevation;

// Extrapolate forward to avoid lag effect
            if (positionExtrapolationFrames > 0)
            {
                // At 18 m/s, 60 fps and 2 frames, the spawn point moves about 0.6 m ahead.
                pos += rb.velocity * (Time.deltaTime * positionExtrapolationFrames);
            }

// World direction
            Vector3 dir = baseDirWorld;
            // A nonzero localDir is rotated by the emitter's transform and flattened. If it points
            // straight up or down, the shared wake direction is used instead.
            if (e.localDir.sqrMagnitude > 0.0001f)
            {
                dir = t.TransformDirection(e.localDir.normalized);
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.0001f) dir = baseDirWorld;
                dir.Normalize();
            }

            // At 10 m/s with a modifier of 0.18, particles start at 1.8 m/s along dir.
            Vector3 vel2 = dir * (speed * initialVelocityModifier);
            vel2.y = 0f;
            var ep = new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = vel2,
                startSize = size * Mathf. Max(0.01f, e. sizeMul),
                startColor = new Color(1f, 1f, 1f, alpha)
            };
            if (e.useFixedMeshRotation)
            {
                // The 3D mode uses the whole Euler vector, while the 2D mode uses only its z
                // angle.
                if (e.useRotation3D)
                {
                    ep.rotation3D = e.fixedRotationEuler; // asignar DENTRO del struct
                }
                else
                {
                    ep.rotation = e.fixedRotationEuler.z; // rotación Z
                }
            }


            e.ps.Emit(ep, thisCount);

// keep the system alive
            if (!e.ps.isPlaying) e.ps.Play();
        }
    }
}
