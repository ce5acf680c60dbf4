/*
 * Each frame, Update reads the drive input, works out forward or reverse from speed and input, and
 * blends a free-revving RPM with a wheel-driven RPM through the current gear ratio. It then
 * smooths that RPM, lets TryAutoShift change gear, and maps RPM and a smoothed load value onto the
 * engine source's pitch and volume. Gear changes, and entering reverse, fire EmitExhaustBurst and
 * PlayShiftSfx, each limited by its own timestamp cooldown. External callers must call SetInputs
 * or SetDriveAxis every frame before Update runs, because Update clears the flag those setters
 * raise.
 */
using UnityEngine;

//
// VehicleGearboxAudio.cs
//
// Drives a looping engine AudioSource from wheel RPM and throttle/brake input,
// with a simulated automatic gearbox, auto reverse, shift one-shots and exhaust bursts.
//
[DisallowMultipleComponent]
public class VehicleGearboxAudio : MonoBehaviour
{
    [Header("References (auto if empty)")]
    public Rigidbody rb;
    public AudioSource engineSource;
    /// <summary>
    /// When left empty, Awake fills this with every WheelCollider among the children, inactive ones
    /// included.
    /// </summary>
    public WheelCollider[] wheels;

    [Tooltip("ParticleSystem for exhaust (shift bursts).")]
    public ParticleSystem exhaustParticles;

    [Header("Input Mode")]
    public bool useUnityInputFallback = true;
    /// <summary>
    /// Forces Input's "Vertical" axis even in frames where a setter ran, while
    /// useUnityInputFallback applies it only in frames where no setter ran.
    /// </summary>
    public bool forceUnityFallback = false;

    [Range(-1f, 1f)]
    public float driveAxis = 0f;

    [Range(0f, 1f)]
    public float brake01 = 0f;

    public bool engineOn = true;

    [Header("Engine RPM")]
    public float idleRpm = 950f;
    public float maxRpm = 7800f;

    [Range(0f, 1f)]
    public float clutchLock = 0.9f;

    /// <summary>
    /// Rates per second for exponential smoothing; the up rate applies when the target is at or
    /// above the current smoothed RPM.
    /// </summary>
    public float rpmSmoothingUp = 12f;
    public float rpmSmoothingDown = 15f;

    [Header("Gearbox")]
    public float finalDrive = 3.55f;
    /// <summary>
    /// Indexed by currentGear; engine RPM is wheel RPM × ratio × gearScale × finalDrive, so 300
    /// wheel RPM in first gear gives about 3035.
    /// </summary>
    public float[] gearRatios = new float[] { 2.85f, 1.95f, 1.45f, 1.14f, 0.92f, 0.78f };
    public float reverseRatio = 3.1f;

    [Range(0.5f, 1.5f)]
    public float gearScale = 1f;

    [Range(0.1f, 0.99f)]
    public float upshiftAt = 0.92f;

    [Range(0.05f, 0.95f)]
    public float downshiftAt = 0.46f;

    public float shiftCooldown = 0.22f;
    public float shiftDipTime = 0.1f;

    [Range(0f, 0.5f)]
    public float shiftPitchDip = 0.24f;

    [Header("Reverse / Direction")]
    public bool autoReverse = true;
    /// <summary>
    /// Below this speed magnitude, input can pick the direction; above it, only the actual motion
    /// does.
    /// </summary>
    public float directionSwitchSpeed = 2f;
    /// <summary>
    /// Below this speed the gearbox drops straight back to first gear.
    /// </summary>
    public float minSpeedForShifting = 1f;

    [Header("Audio Mapping")]
    public float minPitch = 0.82f;
    public float maxPitch = 2.35f;

    [Range(0f, 1f)]
    public float idleVolume = 0.14f;

    [Range(0f, 1f)]
    public float loadVolume = 0.86f;

    [Header("Load / Realism")]
    public float loadFromThrottle = 1.3f;
    public float loadFromAccel = 0.85f;

    [Range(0f, 1f)]
    public float brakeEngineBraking = 0.28f;

    public float loadSmoothing = 9f;

    [Header("Behavior")]
    [Range(0f, 1f)]
    public float brakeBlocksUpshiftAt = 0.2f;

    [Header("Exhaust (Shift Bursts)")]
    public bool exhaustOnShiftsOnly = true;
    public int exhaustBurstUpshift = 14;
    public int exhaustBurstDownshift = 10;
    public int exhaustBurstReverse = 6;
    public float exhaustBurstCooldown = 0.08f;
    public bool keepExhaustStoppedUntilBurst = true;

    [Header("Shift SFX (one-shots)")]
    [Tooltip("Separate AudioSource for shift/clutch one-shots. If empty, will auto-create one.")]
    public AudioSource shiftSfxSource;
    public AudioClip shiftSfxUpClip;
    public AudioClip shiftSfxDownClip;
    public AudioClip shiftSfxReverseClip;

    [Range(0f, 1f)]
    public float shiftSfxVolume = 0.55f;

    [Range(0f, 0.3f)]
    public float shiftSfxVolumeRandom = 0.08f;

    [Range(0.5f, 1.5f)]
    public float shiftSfxPitch = 1f;

    [Range(0f, 0.25f)]
    public float shiftSfxPitchRandom = 0.07f;

    public float shiftSfxCooldown = 0.06f;

    [Header("Debug")]
    public bool debug;

    /// <summary>
    /// Zero-based gear index; the debug log shows it plus one.
    /// </summary>
    public int currentGear = 0;

    //
    // State
    //
    private float smoothedRpm;
    private float smoothedLoad;
    /// <summary>
    /// Previous frame's speed, kept so acceleration can be taken as a difference between frames.
    /// </summary>
    private float lastSpeed;
    /// <summary>
    /// Seconds of shift dip left, reset to shiftDipTime on each shift.
    /// </summary>
    private float shiftDipT;
    private bool receivedExternalInputThisFrame;
    private bool inReverse;
    /// <summary>
    /// Direction from the previous frame, used to catch the moment reverse is entered.
    /// </summary>
    private bool wasReverse;
    /// <summary>
    /// These start far in the past so that the first shift, burst or sound is never held back by a
    /// cooldown.
    /// </summary>
    private float lastShiftTime = -999f;
    private float lastExhaustBurstTime = -999f;
    private float lastShiftSfxTime = -999f;

    private void Reset()
    {
        this.rb = GetComponentInParent<Rigidbody>();
        this.engineSource = GetComponent<AudioSource>();
    }

    private void Awake()
    {
        if (!this.rb)
        {
            this.rb = GetComponentInParent<Rigidbody>();
        }
        if (!this.engineSource)
        {
            this.engineSource = GetComponent<AudioSource>();
        }
        if (this.wheels == null || this.wheels.Length == 0)
        {
            this.wheels = GetComponentsInChildren<WheelCollider>(true);
        }
        // Starting from idle keeps the first frames from sweeping the pitch up from zero.
        this.smoothedRpm = this.idleRpm;
        if (this.engineSource)
        {
            this.engineSource.loop = true;
            this.engineSource.playOnAwake = true;
        }
        if (!this.shiftSfxSource)
        {
            GameObject holder = new GameObject("ShiftSFX");
            holder.transform.SetParent(base.transform, false);
            this.shiftSfxSource = holder.AddComponent<AudioSource>();
            if (this.engineSource)
            {
                this.shiftSfxSource.spatialBlend = this.engineSource.spatialBlend;
                this.shiftSfxSource.rolloffMode = this.engineSource.rolloffMode;
                this.shiftSfxSource.minDistance = this.engineSource.minDistance;
                this.shiftSfxSource.maxDistance = this.engineSource.maxDistance;
                this.shiftSfxSource.dopplerLevel = this.engineSource.dopplerLevel;
            }
        }
        if (this.exhaustParticles && this.keepExhaustStoppedUntilBurst)
        {
            // With emission off, particles appear only through explicit Emit calls during bursts.
            ParticleSystem.EmissionModule emission = this.exhaustParticles.emission;
            emission.enabled = false;
            this.exhaustParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    private void OnEnable()
    {
        if (this.engineSource && !this.engineSource.isPlaying)
        {
            this.engineSource.Play();
        }
    }

    public void SetInputs(float throttle, float brake)
    {
        // Throttle and brake fold into one axis, so throttle 0.3 with brake 0.8 gives an axis of
        // -0.5 and brake01 0.8.
        throttle = Mathf.Clamp01(throttle);
        brake = Mathf.Clamp01(brake);
        this.driveAxis = Mathf.Clamp(throttle - brake, -1f, 1f);
        this.brake01 = brake;
        this.receivedExternalInputThisFrame = true;
    }

    public void SetDriveAxis(float axis, float brake = 0f)
    {
        this.driveAxis = Mathf.Clamp(axis, -1f, 1f);
        this.brake01 = Mathf.Clamp01(brake);
        this.receivedExternalInputThisFrame = true;
    }

    public void SetEngineOn(bool on)
    {
        this.engineOn = on;
    }

    private void Update()
    {
        // Without a rigidbody, an engine source and at least one gear ratio, nothing updates, the
        // input fallback included.
        if (!(this.rb && this.engineSource && this.gearRatios != null) || this.gearRatios.Length == 0)
        {
            return;
        }

        if (this.forceUnityFallback || (!this.receivedExternalInputThisFrame && this.useUnityInputFallback))
        {
            float axis = Input.GetAxis("Vertical");
            this.driveAxis = Mathf.Clamp(axis, -1f, 1f);
            // A negative Vertical axis is read as brake strength as well as a reverse request.
            this.brake01 = Mathf.Clamp01(-axis);
        }
        // Cleared every frame, so a setter called only once counts for just the next Update.
        this.receivedExternalInputThisFrame = false;

        if (!this.engineOn)
        {
            //
            // Fade the engine out while it is off.
            //
            float fade = 1f - Mathf.Exp(-6f * Time.deltaTime);
            this.engineSource.volume = Mathf.Lerp(this.engineSource.volume, 0f, fade);
            this.engineSource.pitch = Mathf.Lerp(this.engineSource.pitch, 0.6f, 1f - Mathf.Exp(-6f * Time.deltaTime));
            return;
        }

        Vector3 localVelocity = base.transform.InverseTransformDirection(this.rb.velocity);
        float forwardSpeed = localVelocity.z;
        float speed = this.rb.velocity.magnitude;
        // Acceleration uses the change in speed magnitude, and the floor on deltaTime avoids
        // dividing by zero.
        float acceleration = (speed - this.lastSpeed) / Mathf.Max(Time.deltaTime, 0.0001f);
        this.lastSpeed = speed;

        //
        // Direction
        //
        this.wasReverse = this.inReverse;
        if (this.autoReverse)
        {
            bool wantsReverse = this.driveAxis < -0.1f;
            bool movingBackward = forwardSpeed < -0.3f;
            // At low speed, reverse input or backward motion selects reverse, forward input or
            // motion selects drive, and neither keeps the previous direction; above the switch
            // speed, holding brake at 5 m/s forward stays in drive.
            if (speed < this.directionSwitchSpeed)
            {
                if (wantsReverse || movingBackward)
                {
                    this.inReverse = true;
                }
                else if (this.driveAxis > 0.1f || forwardSpeed > 0.3f)
                {
                    this.inReverse = false;
                }
            }
            else
            {
                this.inReverse = movingBackward;
            }
        }
        else
        {
            this.inReverse = false;
        }

        // Fires only on entering reverse, and not on leaving it.
        if (!this.wasReverse && this.inReverse)
        {
            if (this.exhaustParticles && this.exhaustBurstReverse > 0)
            {
                EmitExhaustBurst(this.exhaustBurstReverse);
            }
            PlayShiftSfx(this.shiftSfxReverseClip);
        }

        //
        // RPM
        //
        float throttle = Mathf.Clamp01(Mathf.Abs(this.driveAxis));
        float brake = Mathf.Clamp01(this.brake01);
        float wheelRpm = GetAverageWheelRpm();

        float ratio = this.inReverse
            ? this.reverseRatio
            : this.gearRatios[Mathf.Clamp(this.currentGear, 0, this.gearRatios.Length - 1)];
        ratio *= this.gearScale;

        float drivenRpm = Mathf.Abs(wheelRpm) * ratio * this.finalDrive;
        float freeRpm = Mathf.Lerp(this.idleRpm, this.maxRpm, throttle);
        // With throttle 0.5 the free RPM is 4375, and full brake with engine braking 0.28 pulls it
        // to about 3416.
        freeRpm = Mathf.Lerp(freeRpm, this.idleRpm, brake * this.brakeEngineBraking);

        // With free RPM 4375, driven RPM 3035 and lock 0.9, the target is about 3169, and the
        // clamp keeps it between idle and max.
        float targetRpm = Mathf.Lerp(freeRpm, drivenRpm, this.clutchLock);
        targetRpm = Mathf.Clamp(targetRpm, this.idleRpm, this.maxRpm);

        float smoothing = targetRpm >= this.smoothedRpm ? this.rpmSmoothingUp : this.rpmSmoothingDown;
        this.smoothedRpm = Mathf.Lerp(this.smoothedRpm, targetRpm, 1f - Mathf.Exp(-smoothing * Time.deltaTime));

        // InverseLerp clamps, so rpmNorm stays within 0..1.
        float rpmNorm = Mathf.InverseLerp(this.idleRpm, this.maxRpm, this.smoothedRpm);

        // In reverse, currentGear is left alone and no shifting happens.
        if (!this.inReverse)
        {
            TryAutoShift(rpmNorm, speed, brake);
        }

        //
        // Load
        //
        float accelLoad = Mathf.Clamp01(Mathf.Abs(acceleration) * this.loadFromAccel * 0.12f);
        float throttleLoad = Mathf.Clamp01(throttle * this.loadFromThrottle);
        float load = Mathf.Clamp01(Mathf.Max(accelLoad, throttleLoad));
        load *= 1f - brake;
        this.smoothedLoad = Mathf.Lerp(this.smoothedLoad, load, 1f - Mathf.Exp(-this.loadSmoothing * Time.deltaTime));

        //
        // Pitch
        //
        if (this.shiftDipT > 0f)
        {
            this.shiftDipT = Mathf.Max(0f, this.shiftDipT - Time.deltaTime);
        }
        // dip runs from 1 just after a shift down to 0, so the default dip starts by multiplying
        // the pitch by 0.76.
        float dip = this.shiftDipT > 0f ? this.shiftDipT / Mathf.Max(this.shiftDipTime, 0.0001f) : 0f;

        float pitch = Mathf.Lerp(this.minPitch, this.maxPitch, rpmNorm);
        // Braking lowers the pitch by up to 8%, scaled by brakeEngineBraking.
        pitch *= Mathf.Lerp(1f, 0.92f, brake * this.brakeEngineBraking);
        float finalPitch = pitch * (1f - this.shiftPitchDip * dip);
        this.engineSource.pitch = Mathf.Clamp(finalPitch, 0.1f, 3f);

        //
        // Volume
        //
        float volume = this.idleVolume + this.loadVolume * this.smoothedLoad;
        volume *= Mathf.Lerp(0.85f, 1.1f, rpmNorm);
        // At full brake the volume factor is 1 - 0.15 × 0.7 = 0.895.
        volume *= Mathf.Lerp(1f, 0.85f, brake * 0.7f);
        this.engineSource.volume = Mathf.Clamp01(volume);

        if (this.debug)
        {
            string direction = this.inReverse ? "R" : "D";
            Debug.Log(string.Format(
                "[GearboxAudio] {0} gear={1}/{2} axis={3:0.00} speedZ={4:0.00} wheelRPM={5:0} engRPM={6:0}",
                direction,
                this.inReverse ? 0 : this.currentGear + 1,
                this.gearRatios.Length,
                this.driveAxis,
                forwardSpeed,
                wheelRpm,
                this.smoothedRpm
            ));
        }
    }

    /// <summary>
    /// Returns the signed mean over non-null wheels, or 0 when there are none.
    /// </summary>
    private float GetAverageWheelRpm()
    {
        if (this.wheels == null || this.wheels.Length == 0)
        {
            return 0f;
        }
        float sum = 0f;
        int count = 0;
        for (int i = 0; i < this.wheels.Length; i++)
        {
            if (!this.wheels[i])
            {
                continue;
            }
            sum += this.wheels[i].rpm;
            count++;
        }
        return count > 0 ? sum / count : 0f;
    }

    private void TryAutoShift(float rpmNorm, float speed, float brake)
    {
        float now = Time.time;
        // The cooldown rejects the whole call, including the low-speed reset to first gear.
        if (now - this.lastShiftTime < this.shiftCooldown)
        {
            return;
        }
        if (speed < this.minSpeedForShifting)
        {
            // This reset happens silently, with no dip, burst or sound.
            this.currentGear = 0;
            return;
        }

        bool upshiftAllowed = brake < this.brakeBlocksUpshiftAt;
        // Upshift is checked first, and at most one gear changes per call, so the cooldown limits
        // how fast a run of shifts can happen.
        if (upshiftAllowed && rpmNorm > this.upshiftAt && this.currentGear < this.gearRatios.Length - 1)
        {
            this.currentGear++;
            this.lastShiftTime = now;
            this.shiftDipT = this.shiftDipTime;
            if (this.exhaustParticles && this.exhaustOnShiftsOnly && this.exhaustBurstUpshift > 0)
            {
                EmitExhaustBurst(this.exhaustBurstUpshift);
            }
            PlayShiftSfx(this.shiftSfxUpClip);
        }
        else if (rpmNorm < this.downshiftAt && this.currentGear > 0)
        {
            this.currentGear--;
            this.lastShiftTime = now;
            this.shiftDipT = this.shiftDipTime;
            if (this.exhaustParticles && this.exhaustOnShiftsOnly && this.exhaustBurstDownshift > 0)
            {
                EmitExhaustBurst(this.exhaustBurstDownshift);
            }
            PlayShiftSfx(this.shiftSfxDownClip);
        }
    }

    private void EmitExhaustBurst(int count)
    {
        if (!this.exhaustParticles || count <= 0)
        {
            return;
        }
        float now = Time.time;
        if (now - this.lastExhaustBurstTime < this.exhaustBurstCooldown)
        {
            return;
        }
        // Emission is switched off again on each burst so the system stays burst-only; bursts that
        // arrive within the cooldown are dropped.
        ParticleSystem.EmissionModule emission = this.exhaustParticles.emission;
        emission.enabled = false;
        if (!this.exhaustParticles.isPlaying)
        {
            this.exhaustParticles.Play();
        }
        this.exhaustParticles.Emit(count);
        this.lastExhaustBurstTime = now;
    }

    private void PlayShiftSfx(AudioClip clip)
    {
        if (!this.shiftSfxSource || !clip)
        {
            return;
        }
        float now = Time.time;
        if (now - this.lastShiftSfxTime < this.shiftSfxCooldown)
        {
            return;
        }
        // Volume and pitch are jittered by ± their random ranges, then clamped; the pitch is set
        // on the shared source before the one-shot plays.
        float volume = Mathf.Clamp01(this.shiftSfxVolume + Random.Range(-this.shiftSfxVolumeRandom, this.shiftSfxVolumeRandom));
        float pitch = Mathf.Clamp(this.shiftSfxPitch + Random.Range(-this.shiftSfxPitchRandom, this.shiftSfxPitchRandom), 0.5f, 2f);
        this.shiftSfxSource.pitch = pitch;
        this.shiftSfxSource.PlayOneShot(clip, volume);
        this.lastShiftSfxTime = now;
    }
}
