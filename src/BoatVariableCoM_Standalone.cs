using System;
using UnityEngine;
using HarmonyLib;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class BoatVariableCoM_Standalone : MonoBehaviour
{
    [Header("Mass (kg)")]
    public float baseMass = 1800f;          // hull + engine + deck (empty)
    public float fuelMassFull = 120f;
    public float cargoMass = 0f;

    [Header("CoM (local to Rigidbody)")]
    public Vector3 baseCoM = Vector3.zero;   // hull/engine CoM
    public Vector3 fuelCoM = Vector3.zero;   // tank CoM
    public Vector3 cargoCoM = Vector3.zero;  // typical cargo CoM
    public Vector3 manualOffset = Vector3.zero; // extra offset

    [Header("Timing")]
    public float updateInterval = 0.25f; // seconds

    [Header("Custom Inertia Tensor")]
    public bool useCustomInertia = true;
    public Vector3 dimensions = new Vector3(2.5f, 1.0f, 7.5f); // WxHxL
    public Vector3 inertiaScale = new Vector3(1.0f, 1.6f, 1.2f);

    [Header("Bow Bounce (high speed)")]
    public bool enableBowBounce = true;
    public float bowBounceSpeed = 8f;
    public float bowBounceForce = 2200f;
    public float bowBounceMaxSpeed = 15f;
    public float bowBounceFreqMin = 0.7f;
    public float bowBounceFreqMax = 1.5f;
    public float bowBounceDamping = 0.65f;
    public float bowChopNoise = 0.3f;
    public float bowDownBias = 0.25f;

    [Header("Anti-Wheelie (limit bow lift)")]
    public bool enableAntiWheelie = true;
    public float pitchUpStartDeg = 3f;
    public float pitchUpFullDeg = 9f;
    public float antiWheelieStrength = 0.9f;
    public float antiWheelieSpeed = 10f;

    [Header("Dynamic CoM Weight Transfer")]
    public bool enableWeightTransfer = false;
    public float accelToCoMBackPerG = 0.15f;
    public float brakeToCoMFrontPerG = 0.40f;
    public float lateralToCoMSidePerG = 0.15f;
    public Vector3 maxDynamicShift = new Vector3(0.2f, 0.1f, 0.25f);
    public float transferResponse = 22f;
    public float accelDeadzoneG = 0.07f;
    public bool invertLongitudinal = false;
    public bool invertLateral = false;
    [Header("Bow Splash FX")]
    public ParticleSystem bowSplash;     // assign in inspector (child of "Bow" optional)
    public Transform bowPoint;           // required for bounce and splash
    public int splashEmitCount = 15;
    public float splashMinSpeed = 3f;    // m/s to allow splashes
    public float splashVyThreshold = -0.12f; // bow moving down > this → splash
    public float splashPitchDownRate = 0.8f; // rad/s
    public float splashCooldown = 0.12f; // seconds between splashes
    [Range(0f, 1f)] public float splashWaveThreshold = 0.2f; // 0..1 between wave trough/crest
    public Vector3 splashLocalOffset = new Vector3(0f, 0.15f, 0f); // little up off hull centerline

    // internals
    public Rigidbody rb;
    [Range(0f, 1f)] public float fuel01;
    private float _t;
    private float _phase;

    private float _splashCd;
    private float _wave01; // 0..1 proxy for wave height
    void Awake()
    {
        // Automatic CoM and inertia are turned off so the values set in ForceUpdate are not
        // recomputed by the physics engine from the colliders.
        if (!rb) rb = GetComponent<Rigidbody>();
        // we own mass and CoM
        rb.automaticCenterOfMass = false;
        rb.automaticInertiaTensor = false;
        // A near-zero baseMass falls back to the prefab's Rigidbody mass before ForceUpdate writes it.
        if (baseMass <= 0.01f) baseMass = rb.mass;
        ForceUpdate();
    }

    void FixedUpdate()
    {
        if (!rb || rb.isKinematic) return;

        // Mass and CoM are only refreshed every updateInterval seconds, so changes to fuel01 or
        // cargoMass take effect up to that long later.
        _t += Time.fixedDeltaTime;
        if (_t >= updateInterval)
        {
            _t = 0f;
            ForceUpdate();
        }

        if (enableBowBounce)
            ApplyBowBounce(Time.fixedDeltaTime);
        // The cooldown is counted down here, and it still runs when bow bounce is disabled.
        if (_splashCd > 0f) _splashCd -= Time.fixedDeltaTime;
        TryBowSplash();
    }


    /// <summary>
    /// Recomputes mass, centre of mass and optionally inertia from the current fuel01 and
    /// cargoMass. Example with defaults, fuel01 0.5 and no cargo: fuel 60 kg, total 1860 kg, CoM =
    /// baseCoM*0.968 + fuelCoM*0.032 + manualOffset.
    /// </summary>
    public void ForceUpdate()
    {
        if (!rb || rb.isKinematic) return;

        float fuelNow = fuelMassFull * Mathf.Clamp01(fuel01);
        float cargoNow = Mathf.Max(0f, cargoMass);

        // Clamped to at least 1 kg so the weight fractions below never divide by zero.
        float total = Mathf.Max(1f, baseMass + fuelNow + cargoNow);
        // The tolerances here and on the CoM skip writes when nothing has really changed.
        if (Mathf.Abs(rb.mass - total) > 0.05f)
            rb.mass = total;

        // The fuel and cargo fractions shrink or grow with their mass. manualOffset is added
        // unweighted after the blend.
        Vector3 com =
            baseCoM * (baseMass / total) +
            fuelCoM * (fuelNow / total) +
            cargoCoM * (cargoNow / total) +
            manualOffset;

        if ((rb.centerOfMass - com).sqrMagnitude > 0.0001f)
            rb.centerOfMass = com;
        if (useCustomInertia)
            ApplyCustomInertia(total);
    }

    /// <summary>
    /// Treats the hull as a solid box of W x H x L. Defaults at 1860 kg give 155*(1+56.25)=8874 on
    /// x, 155*(6.25+56.25)*1.6=15500 on y and 155*(6.25+1)*1.2=1349 on z.
    /// </summary>
    void ApplyCustomInertia(float totalMass)
    {
        // Box moments: I = m/12 * (b^2 + c^2), etc.
        float W = Mathf.Max(0.01f, dimensions.x);
        float H = Mathf.Max(0.01f, dimensions.y);
        float L = Mathf.Max(0.01f, dimensions.z);

        float massOver12 = totalMass / 12f;
        float Ix = massOver12 * (H * H + L * L); // pitch
        float Iy = massOver12 * (W * W + L * L); // yaw
        float Iz = massOver12 * (W * W + H * H); // roll

        Vector3 I = Vector3.Scale(new Vector3(Ix, Iy, Iz), inertiaScale);
        // The floor keeps every tensor component positive even when a scale component is zero or
        // negative.
        I.x = Mathf.Max(0.001f, I.x);
        I.y = Mathf.Max(0.001f, I.y);
        I.z = Mathf.Max(0.001f, I.z);

        rb.inertiaTensor = I;
        rb.inertiaTensorRotation = Quaternion.identity;
    }

    // nose up angle relative to "flat on water" horizon (deg)
    float GetPitchUpDeg()
    {
        // Project nose and flatten vertical:
        Vector3 nose = rb.transform.forward;
        Vector3 right = rb.transform.right;
        // remove roll: take component in the pitch plane
        Vector3 noseFlat = Vector3.ProjectOnPlane(nose, right).normalized;
        // angle between horizontal and nose around the right axis
        float pitchSigned = Vector3.SignedAngle(
            Vector3.ProjectOnPlane(noseFlat, Vector3.up), noseFlat, right);
        // >0 means nose up
        return -pitchSigned;
    }

    void ApplyBowBounce(float dt)
    {
        // Reset first so the splash wave gate sees 0 on every early return below.
        _wave01 = 0f;
        if (bowPoint == null) return;

        float v = rb.velocity.magnitude;
        if (v < bowBounceSpeed) return;

        // 0 at bowBounceSpeed and 1 at bowBounceMaxSpeed or above. With defaults, 11.5 m/s gives
        // 0.5, so freq is 1.1 Hz and force is 1100 N.
        float t = Mathf.InverseLerp(bowBounceSpeed, bowBounceMaxSpeed, v);

        float freq = Mathf.Lerp(bowBounceFreqMin, bowBounceFreqMax, t);
        float force = Mathf.Lerp(0f, bowBounceForce, t);

        float noiseMul = 1f;
        // Scales the force by 1 plus or minus bowChopNoise, which is 0.7 to 1.3 with the default
        // of 0.3.
        if (bowChopNoise > 0.001f)
            noiseMul = 1f + (Mathf.PerlinNoise(Time.time * 0.7f, 0.13f) - 0.5f) * 2f * bowChopNoise;

        float pitchUpDeg = 0f;
        if (enableAntiWheelie)
        {
            pitchUpDeg = GetPitchUpDeg(); // >0 nose-up
            // Fades the bounce out as the nose rises. With defaults, 6 degrees nose-up halves it
            // and 9 degrees or more removes it.
            float p = Mathf.InverseLerp(pitchUpStartDeg, pitchUpFullDeg, pitchUpDeg);
            float nose = 1f - Mathf.Clamp01(p);
            force *= nose;
        }

        // The phase accumulates so the frequency can change with speed without the sine jumping.
        _phase += dt * freq * Mathf.PI * 2f;
        float wave = Mathf.Sin(_phase);
        _wave01 = Mathf.Abs(wave); // 0..1 crest→trough

        // bow velocity in world
        Vector3 pv = rb.GetPointVelocity(bowPoint.position);
        float vUp = Vector3.Dot(pv, rb.transform.up);

        // The sine drive pushes the bow up and down, and the second term damps the bow's own
        // vertical speed along the hull's up axis.
        float F =
            wave * force * noiseMul
            - vUp * force * bowBounceDamping;

        // The constant downward bias grows with t and keeps the average force below zero at speed.
        F -= force * bowDownBias * t;

        rb.AddForceAtPosition(rb.transform.up * F, bowPoint.position, ForceMode.Force);

        // EXTRA: soft suppression when pitched up near full planing
        if (enableAntiWheelie && v > antiWheelieSpeed && pitchUpDeg > pitchUpStartDeg)
        {
            // The extra push-down uses the unscaled bowBounceForce, so it still acts when the
            // anti-wheelie fade has brought force to zero.
            float p = Mathf.InverseLerp(pitchUpStartDeg, pitchUpFullDeg, pitchUpDeg);
            float sup = bowBounceForce * antiWheelieStrength * p;
            // taper by speed tail
            sup *= Mathf.InverseLerp(antiWheelieSpeed, bowBounceMaxSpeed, v);
            rb.AddForceAtPosition(-rb.transform.up * sup, bowPoint.position, ForceMode.Force);
        }
    }
    /// <summary>
    /// Fires a single burst when the bow is moving down or pitching down fast, the wave phase is
    /// high enough, and the cooldown has run out.
    /// </summary>
    void TryBowSplash()
    {
        if (bowSplash == null || bowPoint == null) return;
        if (_splashCd > 0f) return;

        float v = rb.velocity.magnitude;
        if (v < splashMinSpeed) return;

        // project bow motion onto world vertical
        Vector3 pv = rb.GetPointVelocity(bowPoint.position);
        float vy = Vector3.Dot(pv, Vector3.up);

        // pitch rate around the vehicle right axis
        float pitchDown = Vector3.Dot(rb.angularVelocity, rb.transform.right); // rad/s

        bool dip1 = vy <= splashVyThreshold;
        // This value is positive when the boat is pitching nose-down about its right axis. The Abs
        // means the threshold sign in the inspector does not matter.
        bool dip2 = pitchDown >= Mathf.Abs(splashPitchDownRate); // needs bigger positive

        if (!dip1 && !dip2) return;

        // wave phase gate
        if (_wave01 < splashWaveThreshold) return;

        // Place and fire
        Vector3 pos = bowPoint.TransformPoint(splashLocalOffset);

        bowSplash.transform.position = pos;
        bowSplash.transform.rotation = Quaternion.LookRotation(rb.transform.forward, Vector3.up);

        // Clears the previous burst so each splash starts fresh at the new pose.
        bowSplash.Clear(true);
        bowSplash.Emit(Mathf.Max(1, splashEmitCount)); // fire now
        _splashCd = splashCooldown;

    }
}
