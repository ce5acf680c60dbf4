/*
 * Drives a particle system and a looping audio source from a WheelCollider's spin, so the effects
 * follow a wheel turning on water. Each FixedUpdate combines three filters into an active flag:
 * grounded with an optional grace period, a minimum absolute RPM, and water contact found through
 * the ground-hit collider or a downward raycast. When active, RPM is mapped through rpmToIntensity
 * to a target, and intensity01 eases toward that target exponentially. When the filters fail, a
 * tail fades intensity out over tailOutTime instead of cutting it. While intensity is above 0.01
 * the effects play and are scaled by it; below that they stop emitting.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class WheelRPMFxController : MonoBehaviour
{
    [Header("Wheel")]
    public WheelCollider wheel;

    [Header("FX")]
    public ParticleSystem fxParticles;
    public AudioSource fxAudio;

    [Header("When to play")]
    public bool onlyWhenGrounded = true;
    public float minRPMToEnable = 15f;

    [Header("WATER FILTER (optional but recommended)")]
    public bool requireWaterLayer = true;
    public string waterLayerName = "Water";

    [Header("Water probe (fallback)")]
    public bool useWaterRaycastFallback = true;
    public float waterProbeExtraUp = 0.25f;
    public float waterProbeDistance = 2f;

    [Header("RPM mapping")]
    public float rpmMax = 600f;
    public AnimationCurve rpmToIntensity = AnimationCurve.EaseInOut(0, 0, 1, 1);

    [Header("Particles scaling")]
    public bool controlEmissionRate = true;
    public float emissionRateMin = 0f;
    public float emissionRateMax = 120f;

    public bool controlStartSpeed = false;
    public float startSpeedMin = 0.5f;
    public float startSpeedMax = 6f;

    public bool controlStartSize = false;
    public float startSizeMin = 0.2f;
    public float startSizeMax = 1f;

    [Header("Audio scaling")]
    public bool controlVolume = true;
    public float volumeMin = 0.0f;
    public float volumeMax = 0.8f;

    public bool controlPitch = true;
    public float pitchMin = 0.85f;
    public float pitchMax = 1.25f;

    [Header("Smoothing")]
    public float intensitySmooth = 12f;
    public float groundedGrace = 0f;

    [Header("Tail / Fade out")]
    [Tooltip("Seconds to fade out after losing water/ground contact (no new particles, only fade emission/audio).")]
    public float tailOutTime = 0.25f;

    [Tooltip("If true, clears existing particles on HardStop (not recommended for realism).")]
    public bool clearOnHardStop = false;

    /// <summary>
    /// Module structs cached in Awake. They stay default when fxParticles is null, and
    /// ApplyParticles returns before touching them in that case.
    /// </summary>
    private ParticleSystem.EmissionModule emission;
    private ParticleSystem.MainModule main;
    /// <summary>
    /// Smoothed effect strength in 0..1, carried from one physics step to the next.
    /// </summary>
    private float intensity01;
    /// <summary>
    /// -1 makes IsTouchingWaterCollider return false. It is set in Awake only when
    /// requireWaterLayer is on, and it stays -1 if the name is not a defined layer.
    /// </summary>
    private int waterLayer = -1;
    private float lastGroundedTime;

    // Tail state
    private bool tailActive;
    private float tailUntilTime;

    /// <summary>
    /// Unity calls this when the component is added or reset in the editor. It fills the references
    /// from this object and its children, inactive ones included.
    /// </summary>
    private void Reset()
    {
        wheel = GetComponent<WheelCollider>();
        fxParticles = GetComponentInChildren<ParticleSystem>(true);
        fxAudio = GetComponentInChildren<AudioSource>(true);
    }

    /// <summary>
    /// The modules must be cached here before ApplyParticles writes to them. Audio is forced to
    /// loop without autoplay, so only SoftEnsurePlaying and the stop methods control playback.
    /// </summary>
    private void Awake()
    {
        if (wheel == null) wheel = GetComponent<WheelCollider>();

        if (fxParticles != null)
        {
            emission = fxParticles.emission;
            main = fxParticles.main;
        }

        if (fxAudio != null)
        {
            fxAudio.loop = true;
            fxAudio.playOnAwake = false;
        }

        if (requireWaterLayer)
            waterLayer = LayerMask.NameToLayer(waterLayerName);

        // init quiet
        HardStopFx();
        intensity01 = 0f;
        tailActive = false;
        tailUntilTime = 0f;
    }

    private void FixedUpdate()
    {
        if (wheel == null) return;

        // Grounded filter
        bool grounded = wheel.isGrounded;
        if (grounded) lastGroundedTime = Time.time;

        // Always true when onlyWhenGrounded is off. Otherwise the wheel still counts as grounded
        // for groundedGrace seconds after its last contact; with the default 0, only a wheel
        // grounded in the current step passes.
        bool groundedOk = !onlyWhenGrounded || (grounded || (Time.time - lastGroundedTime <= groundedGrace));

        // RPM filter
        float rpmAbs = Mathf.Abs(wheel.rpm);
        // Absolute value, so spinning in reverse counts the same as spinning forward.
        bool rpmOk = rpmAbs >= minRPMToEnable;

        // Water filter
        bool waterOk = true;
        if (requireWaterLayer)
            waterOk = IsTouchingWaterCollider();

        // With requireWaterLayer off, waterOk stays true and the effect runs on any ground.
        bool active = groundedOk && rpmOk && waterOk;

        // Compute target intensity
        float target01 = 0f;

        if (active)
        {
            // Max(1, rpmMax) keeps the divisor at least 1. Example: rpm 300 with rpmMax 600 gives
            // rpmT 0.5, and the default ease-in-out curve maps that to 0.5.
            float rpmT = Mathf.Clamp01(rpmAbs / Mathf.Max(1f, rpmMax));
            target01 = Mathf.Clamp01(rpmToIntensity.Evaluate(rpmT));
            tailActive = false; // if we're active, cancel tail
        }
        else
        {
            // Not active: either start tail, or continue/finish tail
            if (!tailActive && intensity01 > 0.01f)
            {
                // The tail starts only once, on the first inactive step while intensity is above
                // 0.01. If intensity is already near zero, no tail starts and the target is 0.
                tailActive = true;
                tailUntilTime = Time.time + Mathf.Max(0f, tailOutTime);
            }

            // tailActive stays true after the tail runs out, and tailT 0 then keeps the target at
            // 0 until the filters pass again.
            if (tailActive)
            {
                // During tail: always drive target to 0 (fade out)
                // (No new "wanted" intensity, we just decay gracefully)
                float left = Mathf.Max(0f, tailUntilTime - Time.time);
                // tailT falls linearly from 1 to 0 across tailOutTime; a near-zero tailOutTime
                // gives 0 at once rather than dividing by it. Example: tailOutTime 0.25 with 0.1 s
                // left gives tailT 0.4, which caps the target at 0.4.
                float tailT = (tailOutTime <= 0.0001f) ? 0f : (left / tailOutTime);

                // Fade naturally from the current intensity
                target01 = Mathf.Min(intensity01, tailT);
            }
            else
            {
                target01 = 0f;
            }
        }

        // Smooth toward target
        float a = 1f - Mathf.Exp(-intensitySmooth * Time.fixedDeltaTime);
        // The blend factor is 1 - e^(-k·dt), which keeps smoothing independent of step length.
        // With intensitySmooth 12 and dt 0.02, a ≈ 0.21, so intensity closes about 21% of the gap
        // each step.
        intensity01 = Mathf.Lerp(intensity01, target01, a);

        // Apply FX
        bool fxShouldBeOn = intensity01 > 0.01f;

        // Uses the same 0.01 threshold as the tail start. SoftStopFx runs on every idle step, and
        // its isPlaying guards make the repeat calls harmless.
        if (!fxShouldBeOn)
        {
            SoftStopFx();
        }
        else
        {
            SoftEnsurePlaying();
            ApplyParticles(intensity01);
            ApplyAudio(intensity01);
        }
    }

    private bool IsTouchingWaterCollider()
    {
        if (waterLayer < 0) return false;

        // 1) primary: the actual ground hit collider
        if (wheel.GetGroundHit(out WheelHit hit) && hit.collider != null)
        {
            // The wheel's own contact collider on the water layer is checked first.
            if (hit.collider.gameObject.layer == waterLayer)
                return true;
        }

        // 2) fallback: small probe that works even if mesh isn't on water layer
        if (!useWaterRaycastFallback) return false;

        // Probe from the wheel hub position without the collider center offset.
        Vector3 hub = wheel.transform.position;
        // The ray starts waterProbeExtraUp above the wheel transform and ends waterProbeDistance
        // below it. Its total length is floored at 0.1, and the defaults give 2.25. Trigger
        // colliders are ignored, so water made only of triggers does not match.
        Vector3 origin = hub + Vector3.up * waterProbeExtraUp;

        float dist = Mathf.Max(0.1f, waterProbeDistance + waterProbeExtraUp);
        int mask = 1 << waterLayer;

        return Physics.Raycast(origin, Vector3.down, dist, mask, QueryTriggerInteraction.Ignore);
    }

    private void SoftEnsurePlaying()
    {
        // Play(true) also starts child particle systems.
        if (fxParticles != null && !fxParticles.isPlaying) fxParticles.Play(true);
        if (fxAudio != null && !fxAudio.isPlaying) fxAudio.Play();
    }

    /// <summary>
    /// Stops new emission but lets live particles finish; audio stops immediately.
    /// </summary>
    private void SoftStopFx()
    {
        if (fxParticles != null)
        {
            // Stop emitting new ones
            if (fxParticles.isPlaying)
                fxParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        if (fxAudio != null && fxAudio.isPlaying)
            fxAudio.Stop();
    }

    private void HardStopFx()
    {
        if (fxParticles != null)
        {
            if (clearOnHardStop)
            {
                // Clearing removes live particles at once, in this system and its children.
                fxParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                fxParticles.Clear(true);
            }
            else
            {
                // keep existing to avoid the "pop" (recommended)
                fxParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        if (fxAudio != null && fxAudio.isPlaying)
            fxAudio.Stop();
    }

    /// <summary>
    /// Each value lerps between its min and max at i01; for example, emission 0..120 at i01 0.5
    /// gives 60 per second. Each curve is read, its constant set, and the curve written back,
    /// because MinMaxCurve is a struct.
    /// </summary>
    private void ApplyParticles(float i01)
    {
        if (fxParticles == null) return;

        if (controlEmissionRate)
        {
            float rate = Mathf.Lerp(emissionRateMin, emissionRateMax, i01);
            var rot = emission.rateOverTime;
            rot.constant = rate;
            emission.rateOverTime = rot;
        }

        if (controlStartSpeed)
        {
            float speed = Mathf.Lerp(startSpeedMin, startSpeedMax, i01);
            var ms = main.startSpeed;
            ms.constant = speed;
            main.startSpeed = ms;
        }

        if (controlStartSize)
        {
            float size = Mathf.Lerp(startSizeMin, startSizeMax, i01);
            var mz = main.startSize;
            mz.constant = size;
            main.startSize = mz;
        }
    }

    private void ApplyAudio(float i01)
    {
        if (fxAudio == null) return;

        if (controlVolume)
            fxAudio.volume = Mathf.Lerp(volumeMin, volumeMax, i01);

        // With the default range 0.85–1.25, i01 0.5 gives pitch 1.05.
        if (controlPitch)
            fxAudio.pitch = Mathf.Lerp(pitchMin, pitchMax, i01);
    }
}
