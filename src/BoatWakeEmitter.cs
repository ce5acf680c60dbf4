using UnityEngine;

[DisallowMultipleComponent]
public class BoatWakeEmitter : MonoBehaviour
{
    [Header("References")]
    public Rigidbody rb;
    public ParticleSystem wakeParticles;

    [Header("Water detection")]
    public bool requireWater = true;
    public string waterLayerName = "Water";
    public float waterProbeExtraUp = 0.25f;   // sube el rayo un poco para evitar empezar dentro del collider
    public float waterProbeDistance = 3.0f;   // cuánto baja el rayo

    [Header("Emission")]
    [Tooltip("Min speed (m/s) to start emitting")]
    public float minSpeed = 1.0f;

    [Tooltip("Speed (m/s) where effect is at 100%")]
    public float maxSpeed = 18.0f;

    [Tooltip("How many particles per second at full intensity")]
    public float maxParticlesPerSecond = 35f;

    [Tooltip("Emit point is lifted above water to avoid clipping")]
    [Range(0f, 0.2f)]
    public float surfaceElevation = 0.03f;

    [Header("Look")]
    [Range(0.05f, 10.0f)]
    public float startSizeMin = 0.25f;

    [Range(0.05f, 20.0f)]
    public float startSizeMax = 1.2f;

    [Range(0f, 5f)]
    public float initialVelocityModifier = 0.15f; // empuja un poco hacia atrás

    [Range(0f, 1f)]
    public float maxInitialAlpha = 0.25f; // tope recomendado

    [Range(0f, 10f)]
    public float initialAlphaModifier = 1.0f;

    [Header("Stability / smoothing")]
    [Tooltip("Smooth intensity changes (bigger = smoother)")]
    public float intensitySmooth = 8f;

    [Tooltip("Predict position forward for fast movement (frames)")]
    [Range(0, 10)]
    public int positionExtrapolationFrames = 2;

    [Header("Optional: render queue override")]
    public bool overrideRenderQueue = false;
    public int renderQueue = 2700;

    // Estado interno
    private float emitAccumulator;
    private float intensity01;
    private ParticleSystem.MainModule main;
    
    
    
    
    // Audio por agua
    [Header("Audio (optional)")]
    [Tooltip("Loop de contacto/arrastre con el agua (AudioSource con loop ON)")]
    public AudioSource waterLoopSource;

    [Tooltip("Clip de impacto/entrada al agua (AudioSource SIN loop)")]
    public AudioSource splashOneShotSource;

    [Tooltip("Se reproduce al pasar de 'no water' a 'on water'")]
    public AudioClip splashClip;

    [Range(0f, 1f)] public float loopMaxVolume = 0.6f;
    public float loopVolumeSmooth = 8f;
    public float loopMinPitch = 0.8f;
    public float loopMaxPitch = 1.4f;
    public float pitchSmooth = 6f;

    [Tooltip("Min velocidad para permitir splash (evita spam al estar quieto)")]
    public float splashMinSpeed = 2.0f;

    [Tooltip("Cooldown del splash (segundos)")]
    public float splashCooldown = 0.6f;

    private bool wasOnWater;
    private float splashCdTimer;
    private float loopVol;
    private float loopPitch;

    private int waterLayer = -1;

    private void Reset()
    {
        wakeParticles = GetComponent<ParticleSystem>();
        rb = GetComponentInParent<Rigidbody>();
    }

    private void Awake()
    {
        if (rb == null) rb = GetComponentInParent<Rigidbody>();
        if (wakeParticles == null) wakeParticles = GetComponent<ParticleSystem>();

        if (wakeParticles != null)
        {
            main = wakeParticles.main;

            // ✅ Máxima estabilidad: mundo
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            // Opcional: render queue para asegurar "ground layer"
            if (overrideRenderQueue)
            {
                var r = wakeParticles.GetComponent<Renderer>();
                if (r != null && r.sharedMaterial != null)
                {
                    // Nota: esto cambia el material. Si no quieres tocar materiales, déjalo en false.
                    r.sharedMaterial.renderQueue = renderQueue;
                }
            }

            // Por si estaba arrancado en la escena
            wakeParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            var emission = wakeParticles.emission;
            emission.enabled = false;
        }

        if (requireWater)
            waterLayer = LayerMask.NameToLayer(waterLayerName);
        
        if (waterLoopSource != null)
        {
            waterLoopSource.loop = true;
            // The loop is started at zero volume and left playing, so the intensity only ever
            // changes its volume and pitch.
            if (!waterLoopSource.isPlaying) waterLoopSource.Play(); // si lo quieres siempre sonando (volumen 0 cuando no emite)
            waterLoopSource.volume = 0f;

            loopVol = 0f;
            loopPitch = waterLoopSource.pitch;
        }
    }

    private void Update()
    {
        if (rb == null) return;

        float dt = Time.deltaTime;

        // 1) Velocidad
        float speed = rb.velocity.magnitude;

        // 2) ¿Está sobre el agua?
        bool onWater = true;
        // When water is not required, the boat's own height is used as the surface height.
        float waterY = transform.position.y;

        if (requireWater)
        {
            onWater = ProbeWater(out waterY);
        }
        
        splashCdTimer -= dt;

        // Splash en transición (aire -> agua)
        if (onWater && !wasOnWater && speed >= splashMinSpeed && splashCdTimer <= 0f)
        {
            PlaySplash(speed);
            splashCdTimer = splashCooldown;
        }

        wasOnWater = onWater;

        // 3) Target intensity 0..1
        float targetIntensity = 0f;

        if (onWater && speed >= minSpeed)
        {
            // InverseLerp already clamps. At the 1 m/s minimum and 18 m/s maximum, 9.5 m/s gives
            // 0.5.
            float v = Mathf.InverseLerp(minSpeed, maxSpeed, speed);
            targetIntensity = Mathf.Clamp01(v);
        }

        // Smooth anti-jitter
        float smoothLerp = 1f - Mathf.Exp(-intensitySmooth * dt);
        intensity01 = Mathf.Lerp(intensity01, targetIntensity, smoothLerp);
        
        UpdateWaterLoopAudio(onWater, speed, intensity01, dt);

        if (wakeParticles == null) return;

        // Si no hay intensidad, asegúrate de no dejar acumulando
        if (intensity01 < 0.01f)
            return;

        // 4) Emisión por partículas/segundo escalada por intensidad
        float rateNow = maxParticlesPerSecond * intensity01;
        // Whole particles are emitted and the fraction is carried over. At 35 per second and 60
        // fps, about 0.58 accrues per frame, so one particle goes out roughly every other frame.
        emitAccumulator += rateNow * dt;

        int count = Mathf.FloorToInt(emitAccumulator);
        if (count <= 0) return;

        emitAccumulator -= count;

        EmitWake(count, speed, waterY);
    }

    private void UpdateWaterLoopAudio(bool onWater, float speed, float intensity, float dt)
    {
        if (waterLoopSource == null) return;

        // Volumen: depende de "onWater * intensity"
        float targetVol = onWater ? (intensity * loopMaxVolume) : 0f;
        float a = 1f - Mathf.Exp(-loopVolumeSmooth * dt);
        loopVol = Mathf.Lerp(loopVol, targetVol, a);

        waterLoopSource.volume = loopVol;

        // Pitch: velocidad → pitch (poderoso y barato)
        float speed01 = Mathf.InverseLerp(minSpeed, maxSpeed, Mathf.Max(speed, 0f));
        float targetPitch = Mathf.Lerp(loopMinPitch, loopMaxPitch, Mathf.Clamp01(speed01));

        float b = 1f - Mathf.Exp(-pitchSmooth * dt);
        loopPitch = Mathf.Lerp(loopPitch, targetPitch, b);
        waterLoopSource.pitch = loopPitch;

        // Si está en loop permanente y queremos apagar cuando no hay agua,
        // bajamos volumen a 0 (ya está arriba). Asegura que siga “warm”.
        if (!waterLoopSource.isPlaying)
            waterLoopSource.Play();
    }

    private void PlaySplash(float speed)
    {
        if (splashOneShotSource == null || splashClip == null) return;

        // Volumen del splash basado en velocidad (suave)
        float v = Mathf.InverseLerp(splashMinSpeed, maxSpeed, speed);
        // The splash volume runs from 0.2 at the splash minimum speed to 1.0 at the maximum speed:
        // with 2 and 18 m/s, 10 m/s gives 0.6.
        float volume = Mathf.Lerp(0.2f, 1.0f, Mathf.Clamp01(v));

        splashOneShotSource.PlayOneShot(splashClip, volume);
    }
    

    private bool ProbeWater(out float waterY)
    {
        waterY = transform.position.y;

        // If the layer name did not resolve, or water is not required (the layer stays -1), the
        // probe always reports no water.
        if (waterLayer < 0) return false;

        var origin = transform.position + Vector3.up * waterProbeExtraUp;
        var ray = new Ray(origin, Vector3.down);

        int mask = 1 << waterLayer;

        // Trigger colliders count, so water volumes set up as triggers are still detected.
        if (Physics.Raycast(ray, out RaycastHit hit, waterProbeDistance, mask, QueryTriggerInteraction.Collide))
        {
            waterY = hit.point.y;
            return true;
        }

        return false;
    }

    private void EmitWake(int count, float speed, float waterY)
    {
        // Dirección hacia atrás (popa)
        Vector3 backward = -rb.transform.forward;
        backward.y = 0f;
        // When the boat points straight up or down, the flattened forward vector is near zero, so
        // this object's own forward is used instead.
        if (backward.sqrMagnitude < 0.0001f) backward = -transform.forward;
        backward.Normalize();

        // Posición: expone el emitter fuera del agua
        Vector3 pos = transform.position;
        pos.y = waterY + surfaceElevation;

        // Extrapolación barata: usa velocity * dt (no importa el número exacto, funciona bien para efectos)
        if (positionExtrapolationFrames > 0)
        {
            // The spawn point is pushed ahead along the velocity by the given number of frame
            // times. This keeps the spawn point from landing behind a fast hull.
            pos += rb.velocity * (Time.deltaTime * positionExtrapolationFrames);
        }

        // Parámetros por intensidad
        float size = Mathf.Lerp(startSizeMin, startSizeMax, intensity01);
        // The alpha is capped at maxInitialAlpha: at full intensity with a modifier of 1 and a cap
        // of 0.25, it is 0.25, which is byte 64.
        float alpha = Mathf.Clamp(intensity01 * initialAlphaModifier * maxInitialAlpha, 0f, maxInitialAlpha);

        // Velocidad hacia atrás (modulada por intensidad / velocidad)
        Vector3 vel = backward * (speed * initialVelocityModifier);
        vel.y = 0f;

        // Emisión manual: tamaño y tinte controlados aquí
        var emitParams = new ParticleSystem.EmitParams
        {
            position = pos,
            velocity = vel,
            startSize = size,
            startColor = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f))
        };

        wakeParticles.Emit(emitParams, count);

        if (!wakeParticles.isPlaying)
            wakeParticles.Play();
    }
}
