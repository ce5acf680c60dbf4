/*
 * Drives a looping track sound's volume and pitch each frame from how the vehicle moves. Update
 * pauses the source when time scale is near zero or the audio listener is paused. Otherwise it
 * keeps the source playing and fades volume toward 1 while moving, or toward idleVolume when
 * stopped. When stopped it lets pitch decay to minPitch; when moving, UpdateTrackSound blends
 * wheel rpm with player input. Motion is judged from the Rigidbody velocity if one exists, else
 * from the reference wheel's rpm, and that wheel is searched for by name in a rate-limited retry
 * loop.
 */
using UnityEngine;

namespace ElreTix
{
    public class TrackSoundController : MonoBehaviour
    {
        /// <summary>
        /// When null, Update does nothing and StopHard returns at once.
        /// </summary>
        public AudioSource trackAudioSource;

        [Header("Wheel source (optional)")]
        public WheelCollider referenceWheelCollider;
        /// <summary>
        /// Case-insensitive substring used to choose among child WheelColliders; null or empty
        /// skips the name match and takes the first collider found.
        /// </summary>
        public string wheelNameContains = "Wheel";

        [Header("Optional RB")]
        public Rigidbody vehicleRb;

        [Header("Pitch")]
        public float minPitch = 0.5f;
        public float maxPitch = 2f;
        /// <summary>
        /// Rpm that maps to maxPitch; higher rpm clamps there, and the divisor is floored at 1 so
        /// zero or negative values cannot divide by zero.
        /// </summary>
        public float maxRPMForSound = 1000f;

        [Header("Smoothing")]
        public float pitchUpSmoothing = 4f;
        public float pitchDownSmoothing = 7f;

        [Header("Influence")]
        [Range(0f, 1f)]
        public float inputInfluence = 0.65f;

        /// <summary>
        /// Pitch per second pulled off the target when there is no throttle input.
        /// </summary>
        public float idleDropSpeed = 0.25f;

        [Header("Brake behavior")]
        public KeyCode brakeKey = KeyCode.Space;
        /// <summary>
        /// Subtracted from the target pitch while braking, never going below minPitch.
        /// </summary>
        public float brakeDrop = 0.35f;
        /// <summary>
        /// Forward speed above which throttle opposing the motion counts as braking.
        /// </summary>
        public float brakeDetectSpeed = 1.0f;

        [Header("Playback gating")]
        public float minRpmToConsiderMoving = 5f;
        /// <summary>
        /// Compared against squared velocity, so 0.2 means a threshold of 0.04.
        /// </summary>
        public float minSpeedToConsiderMoving = 0.2f;

        [Header("Idle when stopped")]
        [Tooltip("Volumen cuando estás completamente parado pero quieres que siga sonando (idle loop).")]
        [Range(0f, 1f)]
        public float idleVolume = 0.22f;

        [Tooltip("Si está parado, el pitch tenderá a minPitch, pero seguirá reproduciendo.")]
        public float idlePitchLerp = 5f;

        [Tooltip("Velocidad del fade de volumen (in/out).")]
        public float volumeFadeSpeed = 6f;

        /// <summary>
        /// Smoothed pitch carried between frames; every pitch path writes it before copying it to
        /// the source.
        /// </summary>
        private float currentPitch;
        private float _targetVolume = 0f;
        private float _currentVolume = 0f;

        private float _nextFindTime;
        private int _findTries;
        /// <summary>
        /// Non-forced searches run at most 30 times, 0.5 s apart, so they give up after about 15 s.
        /// </summary>
        private const float FIND_INTERVAL = 0.5f;
        private const int MAX_TRIES = 30;

        private bool _started;

        private void Awake()
        {
            // Looks on this object and its parents.
            if (!vehicleRb) vehicleRb = GetComponentInParent<Rigidbody>();

            if (trackAudioSource)
            {
                trackAudioSource.playOnAwake = false;
                trackAudioSource.loop = true;

                // IMPORTANTE: empieza “en silencio”
                try { trackAudioSource.Stop(); } catch { }

                _currentVolume = 0f;
                trackAudioSource.volume = 0f;

                // Base pitch “idle”
                trackAudioSource.pitch = minPitch;
            }

            currentPitch = minPitch;

            // Forced, so the interval and try cap are ignored; it still counts as one try.
            TryResolveWheelCollider(true);
        }

        private void OnDisable()
        {
            // Seguridad: al desactivar, parar y opcionalmente resetear
            StopHard();
        }

        private void Update()
        {
            if (!trackAudioSource) return;

            float dt = Time.deltaTime;

            // 1) Si está completamente pausado -> Pausar (esto preserva el tiempo)
            if (IsPaused())
            {
                // Leaves _currentVolume and currentPitch untouched, so the fade and pitch continue
                // from where they stopped.
                PauseAudio();
                return;
            }

            // 2) Resolver rueda si faltaba (por si cargó tarde)
            if (!referenceWheelCollider) TryResolveWheelCollider(false);

            // 3) Detectar “parado” (casa/arranque)
            bool moving = IsMovingNow();

            // 4) Si no está “parado” -> asegurar playmode
            //    pero si está parado, no lo paramos, solo bajamos con fade.
            EnsurePlaying();

            // 5) Fade de volumen (esto es lo que te salva de “paros”)
            _targetVolume = moving ? 1f : idleVolume;
            // Linear fade; at speed 6 and dt 0.016 the volume moves 0.096 per frame, so 0 to 1
            // takes about 1/6 s.
            _currentVolume = Mathf.MoveTowards(_currentVolume, _targetVolume, dt * volumeFadeSpeed);
            trackAudioSource.volume = _currentVolume;

            // 6) Pitch: si está parado, vuelve a minPitch; si moviéndose, calcula normal
            if (!moving)
            {
                // Approaches minPitch exponentially; it never jumps there in one frame.
                currentPitch = Mathf.Lerp(currentPitch, minPitch, dt * idlePitchLerp);
                trackAudioSource.pitch = currentPitch;
                return;
            }

            // 7) Parte “normal” (RPM + input) SOLO si está OK moviéndose
            UpdateTrackSound(dt);
        }

        private bool IsPaused()
        {
            // Cubre pausas por timeScale y por AudioListener pause
            if (Time.timeScale <= 0.0001f) return true;
            if (AudioListener.pause) return true;
            return false;
        }

        private bool IsMovingNow()
        {
            // No suena si está inactivo
            if (!isActiveAndEnabled) return false;
            if (!gameObject.activeInHierarchy) return false;

            // Si tenemos Rigidbody, usamos velocidad (MUY fiable en reset/casa)
            if (vehicleRb)
            {
                // A sleeping body counts as stopped whatever velocity it reports.
                if (vehicleRb.IsSleeping()) return false;

                float sp = vehicleRb.velocity.sqrMagnitude;
                if (sp < (minSpeedToConsiderMoving * minSpeedToConsiderMoving)) return false;

                return true;
            }

            // Si no hay RB, usamos RPM (fallback)
            if (referenceWheelCollider)
            {
                float rpmAbs = Mathf.Abs(referenceWheelCollider.rpm);
                if (rpmAbs < minRpmToConsiderMoving) return false;
                return true;
            }

            // Sin RB ni rueda: no hay fuente => “parado”
            return false;
        }

        private void EnsurePlaying()
        {
            if (!trackAudioSource.isPlaying)
            {
                try { trackAudioSource.Play(); } catch { }
                _started = true;
            }
            else
            {
                // si estaba pausado por Time.timeScale, lo reanudamos (por paranoia)
                try { trackAudioSource.UnPause(); } catch { }
            }
        }

        private void PauseAudio()
        {
            if (trackAudioSource.isPlaying)
            {
                try { trackAudioSource.Pause(); } catch { }
            }
            // no cambiamos pitch/vol objetivos; así resume suave.
        }

        private void StopHard()
        {
            if (!trackAudioSource) return;

            _targetVolume = 0f;
            _currentVolume = 0f;
            trackAudioSource.volume = 0f;

            currentPitch = minPitch;
            trackAudioSource.pitch = currentPitch;

            try { trackAudioSource.Stop(); } catch { }
        }

        private void TryResolveWheelCollider(bool force)
        {
            // Nothing to do once a wheel is set, including one assigned in the inspector.
            if (referenceWheelCollider) return;

            if (!force)
            {
                if (Time.time < _nextFindTime) return;
                if (_findTries >= MAX_TRIES) return;
            }

            // Counted and rescheduled before the search, so failed searches also use up tries.
            _findTries++;
            _nextFindTime = Time.time + FIND_INTERVAL;

            // The true argument includes inactive children.
            var wcs = GetComponentsInChildren<WheelCollider>(true);
            if (wcs == null || wcs.Length == 0) return;

            if (!string.IsNullOrEmpty(wheelNameContains))
            {
                // Both sides are lowercased, so "Wheel" matches "rearwheel_L".
                string needle = wheelNameContains.ToLowerInvariant();
                foreach (var wc in wcs)
                {
                    if (!wc) continue;
                    var n = wc.name.ToLowerInvariant();
                    if (n.Contains(needle))
                    {
                        referenceWheelCollider = wc;
                        return;
                    }
                }
            }

            // Reached when no name matches or no filter is set.
            referenceWheelCollider = wcs[0];
        }

        private void UpdateTrackSound(float dt)
        {
            if (!referenceWheelCollider)
            {
                // Without a wheel, pitch decays at a fixed rate of 5 instead of idlePitchLerp.
                currentPitch = Mathf.Lerp(currentPitch, minPitch, dt * 5f);
                trackAudioSource.pitch = currentPitch;
                return;
            }

            float rpmAbs = Mathf.Abs(referenceWheelCollider.rpm);
            // E.g. rpm 500 with max 1000 gives 0.5, which is pitch 1.25 between 0.5 and 2.
            float rpmNorm = Mathf.Clamp01(rpmAbs / Mathf.Max(1f, maxRPMForSound));
            float rpmPitch = Mathf.Lerp(minPitch, maxPitch, rpmNorm);

            float v = Input.GetAxisRaw("Vertical");

            // Near-zero axis input falls back to the W and S keys, giving full 1 or -1.
            if (Mathf.Abs(v) < 0.01f)
            {
                if (Input.GetKey(KeyCode.W)) v = 1f;
                else if (Input.GetKey(KeyCode.S)) v = -1f;
            }

            float inAbs = Mathf.Clamp01(Mathf.Abs(v));
            float inputPitch = Mathf.Lerp(minPitch, maxPitch, inAbs);

            float targetPitch = Mathf.Lerp(rpmPitch, inputPitch, inputInfluence);

            bool braking = Input.GetKey(brakeKey);

            // Braking is also inferred when the body moves along its forward axis faster than
            // brakeDetectSpeed and the input sign opposes that motion; e.g. forwardSpeed 5 with v
            // -1 counts as braking.
            if (!braking && vehicleRb)
            {
                float forwardSpeed = Vector3.Dot(vehicleRb.velocity, vehicleRb.transform.forward);
                bool forwardMoving = Mathf.Abs(forwardSpeed) > brakeDetectSpeed;

                if (forwardMoving && Mathf.Abs(v) > 0.01f)
                {
                    bool oppositeDir = Mathf.Sign(forwardSpeed) != Mathf.Sign(v);
                    if (oppositeDir) braking = true;
                }
            }

            if (braking) targetPitch = Mathf.Max(minPitch, targetPitch - brakeDrop);
            // The target is recomputed each frame, so this only shaves idleDropSpeed*dt (0.004 at
            // dt 0.016) off it per frame.
            if (inAbs < 0.01f) targetPitch = Mathf.MoveTowards(targetPitch, minPitch, idleDropSpeed * dt);

            targetPitch = Mathf.Clamp(targetPitch, minPitch, maxPitch);

            // The rate is chosen by direction, so rising and falling pitch can respond at
            // different speeds.
            float smooth = (targetPitch > currentPitch) ? pitchUpSmoothing : pitchDownSmoothing;
            currentPitch = Mathf.Lerp(currentPitch, targetPitch, dt * smooth);

            trackAudioSource.pitch = currentPitch;
        }
    }
}
