/*
 * Spawns wake particles from three emitters, rear and two sides, behind a moving Rigidbody. Update
 * smooths a speed-based intensity, and EmitTrail turns the distance travelled into particle
 * counts, keeping the fractional remainder in a separate accumulator for each emitter. Awake must
 * run first, so that the water layer is resolved and the emitters' built-in emission is zeroed,
 * leaving only manual Emit calls.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class BoatWakeTrail3 : MonoBehaviour
{
    [Header("References")]
    public Rigidbody rb;

    public ParticleSystem wakeRear;
    public ParticleSystem wakeLeft;
    public ParticleSystem wakeRight;

    [Header("Speed")]
    public float minSpeed = 2.5f;
    public float maxSpeed = 18f;

    public float intensitySmooth = 8f;

    [Header("Emission")]
    public float particlesPerMeterRear = 3f;

    public float particlesPerMeterSide = 2f;

    [Header("Look")]
    public float startSizeRear = 1.2f;
    public float startSizeSide = 0.9f;
    public float sizeByIntensity = 0.6f;

    public float backwardVelMul = 0.18f;

    public float sideOutward = 0.25f;

    [Header("Water plane")]
    public bool requireWater = true;
    public string waterLayerName = "Water";

    public float waterProbeExtraUp = 0.25f;

    public float waterProbeDistance = 3f;

    [Range(0f, 0.2f)]
    public float surfaceElevation = 0.03f;

    /// <summary>
    /// Stays -1 when the layer name is unknown, which makes ProbeWater report no water.
    /// </summary>
    int waterLayer = -1;

    // internals
    private float intensity01;
    private float distAccRear, distAccL, distAccR;

    void Reset()
    {
        // Unity calls Reset in the editor when the component is added or reset, so the reference
        // is prefilled from a parent.
        rb = GetComponentInParent<Rigidbody>();
    }

    void Awake()
    {
        if (!rb) rb = GetComponentInParent<Rigidbody>();
        if (requireWater)
            waterLayer = LayerMask.NameToLayer(waterLayerName);

        SetupPS(wakeRear);
        SetupPS(wakeLeft);
        SetupPS(wakeRight);
    }

    void SetupPS(ParticleSystem ps)
    {
        if (!ps) return;
        var pm = ps.main;
        pm.simulationSpace = ParticleSystemSimulationSpace.World;   // leave a trail, don't rotate with boat
        var em = ps.emission;
        // With both rates at zero, particles appear only from the Emit calls in EmitTrail.
        em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
        em.rateOverDistance = new ParticleSystem.MinMaxCurve(0f);
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    void Update()
    {
        if (!rb) return;

        float dt = Time.deltaTime;
        if (dt <= 0f) return;

        float speed = rb.velocity.magnitude;
        bool onWater = true;
        // Without requireWater, particles sit at the component's own height.
        float waterY = transform.position.y;

        if (requireWater)
            onWater = ProbeWater(out waterY);

        float rawTarget = 0f;
        if (onWater && speed >= minSpeed)
            rawTarget = Mathf.Clamp01(Mathf.InverseLerp(minSpeed, maxSpeed, speed));

        // The blend is independent of frame rate: with intensitySmooth 8 and dt 0.02, a is about
        // 0.148 of the gap per frame. Example target: speed 10 between 2.5 and 18 gives 7.5/15.5 ≈
        // 0.48.
        float a = 1f - Mathf.Exp(-intensitySmooth * dt);
        intensity01 = Mathf.Lerp(intensity01, rawTarget, a);

        // Below 0.01 nothing is emitted, and the accumulators keep their remainders.
        if (intensity01 < 0.01f) return;

        // local velocity-driven emission: hull displacement in world
        Vector3 v = rb.velocity;
        v.y = 0f;
        // Almost purely vertical motion gives no horizontal trail direction.
        if (v.sqrMagnitude < 0.0001f) return;
        v.Normalize();
        Vector3 backDir = -v;

        Vector3 sideDir = rb.transform.right;
        sideDir.y = 0f;
        // When the hull's right axis points nearly straight up, there is no horizontal side
        // direction to offset along.
        if (sideDir.sqrMagnitude < 0.0001f) return;
        sideDir.Normalize();

        float metersMoved = speed * dt;

        // Rear (centerline)
        EmitTrail(wakeRear, ref distAccRear, metersMoved, particlesPerMeterRear, intensity01,
                  backDir, Vector3.zero, startSizeRear, waterY);

        // Left
        EmitTrail(wakeLeft, ref distAccL, metersMoved, particlesPerMeterSide, intensity01,
                  backDir, -sideDir * sideOutward, startSizeSide, waterY);

        // Right
        EmitTrail(wakeRight, ref distAccR, metersMoved, particlesPerMeterSide, intensity01,
                  backDir, sideDir * sideOutward, startSizeSide, waterY);
    }

    void EmitTrail(ParticleSystem ps, ref float distAcc, float metersThisFrame,
                   float ppm, float intensity,
                   Vector3 backDir, Vector3 sideOffsetDir, float baseSize, float waterY)
    {
        if (!ps) return;

        // Example: 10 m/s over 0.02 s is 0.2 m; at 3 per metre and intensity 0.5 that adds 0.3, so
        // one particle fires about every fourth frame.
        float spawnRate = metersThisFrame * (ppm * intensity);
        distAcc += spawnRate;
        int count = Mathf.FloorToInt(distAcc);
        if (count <= 0) return;
        // Only the whole part is spent; the fraction carries over to later frames.
        distAcc -= count;

        Vector3 basePos = ps.transform.position;
        // Height is pinned to the probed water surface plus the small elevation, whatever the
        // emitter's own height.
        basePos.y = waterY + surfaceElevation;

        Vector3 iv = backDir * (rb.velocity.magnitude * backwardVelMul);
        iv.y = 0f;

        // Example: size 1.2 with sizeByIntensity 0.6 at intensity 0.5 gives 1.2 × 1.3 = 1.56;
        // alpha also rises from 0.05 to 0.35 with intensity.
        float sizeNow = baseSize * Mathf.Lerp(1f, 1f + sizeByIntensity, intensity);

        ParticleSystem.EmitParams p = new ParticleSystem.EmitParams
        {
            position = basePos + sideOffsetDir,
            velocity = iv,
            startSize = sizeNow,
            startColor = new Color(1f, 1f, 1f, Mathf.Lerp(0.05f, 0.35f, intensity)),
        };

        ps.Emit(p, count);
        // The system is started after the first emit because SetupPS stopped it.
        if (!ps.isPlaying) ps.Play();
    }

    bool ProbeWater(out float waterY)
    {
        waterY = transform.position.y;
        // An unresolved layer means no water, so with requireWater set no wake is ever emitted.
        if (waterLayer < 0) return false;

        Vector3 start = transform.position + Vector3.up * waterProbeExtraUp;
        int mask = 1 << waterLayer;
        RaycastHit hit;
        // Casts down over waterProbeDistance, starting waterProbeExtraUp above the component,
        // against the water layer only and ignoring triggers.
        if (Physics.Raycast(start, Vector3.down, out hit, waterProbeDistance, mask, QueryTriggerInteraction.Ignore))
        {
            waterY = hit.point.y;
            return true;
        }
        return false;
    }
}
