/*
 * Scales two wingtip particle systems from a Rigidbody's flight state, so vortices appear during
 * fast, low, hard maneuvers. Each FixedUpdate measures speed, height above ground by a downward
 * raycast, optional nearness to water, angular speed, and an acceleration estimate in g from the
 * change in velocity. The normalized speed is multiplied by the larger of the angular and g terms
 * to form a target. Intensity eases exponentially toward it, and Apply writes the same emission,
 * size and speed to both systems. Below 0.5 m/s, intensity only fades toward zero.
 */
using UnityEngine;

/// <summary>
/// Vita valkoista pyörrettä siiven päihin kovassa manöövrissä.
/// Aktivoituu kun: lähellä maata, (valinnaisesti) lähellä vettä, nopeus korkea, pyörimisnopeus tai G-kuorma korkea.
/// </summary>
[DisallowMultipleComponent]
public class WingtipVortexController : MonoBehaviour
{
    [Header("References")]
    public Rigidbody rb;

    public Transform wingTipLeft;
    public Transform wingTipRight;

    public ParticleSystem fxLeft;
    public ParticleSystem fxRight;

    [Header("Activation")]
    public float minSpeed = 18f;
    public float maxSpeed = 55f;

    public float maxAGL = 35f;            // metriä maasta
    public bool requireNearWater = false;

    public string waterLayerName = "Water";
    public float waterProbeDistance = 40f;

    [Header("Maneuver intensity")]
    public float minAngular = 0.25f;
    public float maxAngular = 1.25f;

    public float minGForVortex = 1.05f;
    public float maxGForVortex = 2.2f;

    [Header("Particles")]
    public float emissionMin = 0f;
    public float emissionMax = 35f;

    public float sizeMin = 0.15f;
    public float sizeMax = 0.45f;

    public float speedMin = 0.6f;
    public float speedMax = 2.2f;

    [Header("Smoothing")]
    public float smooth = 8f;

    /// <summary>
    /// Cached in Awake. If a system is null, its modules stay default and Apply skips that side.
    /// </summary>
    private ParticleSystem.EmissionModule emL, emR;
    private ParticleSystem.MainModule mainL, mainR;

    private float intensity;
    private int waterLayer = -1;
    /// <summary>
    /// Velocity from the previous physics step, used for the acceleration estimate; it is not
    /// updated on the early-return step below 0.5 m/s.
    /// </summary>
    private Vector3 _prevVel;

    private void Reset()
    {
        // Looks on this object first, then in its parents.
        rb = GetComponent<Rigidbody>() ?? GetComponentInParent<Rigidbody>();
    }

    private void Awake()
    {
        if (rb == null)
            rb = GetComponent<Rigidbody>() ?? GetComponentInParent<Rigidbody>();

        if (fxLeft != null)
        {
            emL = fxLeft.emission;
            mainL = fxLeft.main;
        }

        if (fxRight != null)
        {
            emR = fxRight.emission;
            mainR = fxRight.main;
        }

        // NameToLayer returns -1 for an unknown name, which makes IsNearWater false; with
        // requireNearWater on, that keeps the effect off.
        if (!string.IsNullOrEmpty(waterLayerName))
            waterLayer = LayerMask.NameToLayer(waterLayerName);

        // Both systems start playing at zero strength; after that only their emission, size and
        // speed change.
        EnsurePlaying();
        Apply(0f);
    }

    private void FixedUpdate()
    {
        // Both systems and the Rigidbody must be assigned, or nothing updates.
        if (rb == null || fxLeft == null || fxRight == null) return;

        float speed = rb.velocity.magnitude;

        // Paikallaan: pyörre häivytetään pois
        if (speed < 0.5f)
        {
            intensity = Mathf.Lerp(intensity, 0f, 1f - Mathf.Exp(-smooth * Time.fixedDeltaTime));
            Apply(intensity);
            return;
        }

        // agl is measured from the raised origin, so with maxAGL 35 the body must be within 33.5 m
        // of the surface. A miss returns maxDist + 1, which always fails ok.
        float agl = GetAGL(rb.position + Vector3.up * 1.5f, maxAGL + 10f);
        bool ok = agl <= maxAGL;

        bool nearWater = true;
        if (requireNearWater)
            nearWater = IsNearWater(rb.position + Vector3.up * 2f);

        // InverseLerp clamps to 0..1: 36.5 m/s with the defaults 18–55 gives sN 0.5.
        float sN = Mathf.InverseLerp(minSpeed, maxSpeed, speed);

        float angV = rb.angularVelocity.magnitude;
        float angN = Mathf.InverseLerp(minAngular, maxAngular, angV);

        // The velocity change per step, divided by dt and 9.81, gives acceleration in g. Example:
        // a 0.4 m/s change over 0.02 s is 20 m/s², about 2.04 g.
        float acc = (rb.velocity.magnitude > 0.1f)
            ? (rb.velocity - _prevVel).magnitude / Mathf.Max(0.001f, Time.fixedDeltaTime) / 9.81f
            : 0f;
        _prevVel = rb.velocity;

        // Adding 1 makes steady flight read about 1 g; 1 + 2.04 is above maxGForVortex 2.2, so gN
        // clamps to 1.
        float gN = Mathf.InverseLerp(minGForVortex, maxGForVortex, 1f + acc);

        float want = 0f;

        if (ok && nearWater)
        {
            // Example: sN 0.5, angN 0.2 and gN 0.6 give a want of 0.3.
            want = Mathf.Clamp01(sN * Mathf.Max(angN, gN));
        }

        float sm = 1f - Mathf.Exp(-smooth * Time.fixedDeltaTime);
        intensity = Mathf.Lerp(intensity, want, sm);

        EnsurePlaying();
        Apply(intensity);
    }

    private void EnsurePlaying()
    {
        if (fxLeft != null && !fxLeft.isPlaying) fxLeft.Play(true);
        if (fxRight != null && !fxRight.isPlaying) fxRight.Play(true);
    }

    private void Apply(float i01)
    {
        float rate = Mathf.Lerp(emissionMin, emissionMax, i01);
        float size = Mathf.Lerp(sizeMin, sizeMax, i01);
        float sp = Mathf.Lerp(speedMin, speedMax, i01);

        if (fxLeft != null)
        {
            var e = emL.rateOverTime;
            e.constant = rate;
            emL.rateOverTime = e;

            var s = mainL.startSize;
            s.constant = size;
            mainL.startSize = s;

            var v = mainL.startSpeed;
            v.constant = sp;
            mainL.startSpeed = v;
        }

        if (fxRight != null)
        {
            var e = emR.rateOverTime;
            e.constant = rate;
            emR.rateOverTime = e;

            var s = mainR.startSize;
            s.constant = size;
            mainR.startSize = s;

            var v = mainR.startSpeed;
            v.constant = sp;
            mainR.startSpeed = v;
        }
    }

    private float GetAGL(Vector3 origin, float maxDist)
    {
        // Every layer except 21 is hit.
        const int mask = -1 & ~(1 << 21); // layer 21 pois
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, maxDist,
                            mask, QueryTriggerInteraction.Ignore))
            return origin.y - hit.point.y;
        return maxDist + 1f;
    }

    private bool IsNearWater(Vector3 origin)
    {
        if (waterLayer < 0) return false;
        int mask = 1 << waterLayer;
        return Physics.Raycast(origin, Vector3.down, waterProbeDistance,
                               mask, QueryTriggerInteraction.Ignore);
    }
}
