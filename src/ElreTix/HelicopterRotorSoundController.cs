/*
 * Drives the pitch of a looping rotor sound each frame from a blend of rotor RPM, collective input
 * and body speed. Awake finds the rigidbody and RPM provider and starts playback at minimum pitch.
 * Update pauses or resumes the source along with the game, asks ComputeTargetPitch for a goal and
 * eases toward it. ComputeTargetPitch takes collective from ReadCollectiveInput, which prefers a
 * one-frame value pushed through SetExternalInput and otherwise polls an axis, then buttons, then
 * fixed keys. The Safe helpers let input names that aren't defined fall through instead of
 * throwing.
 */
using UnityEngine;

namespace ElreTix
{
    public class HelicopterRotorSoundController : MonoBehaviour
    {
        [Header("Audio")]
        public AudioSource rotorAudioSource;

        [Header("Optional Rigidbody (recommended)")]
        public Rigidbody helicopterRb;

        [Header("Optional RPM Provider")]
        public MonoBehaviour rotorProvider;
        /// <summary>
        /// RPM that maps to maxPitch; a value at or below 1 is treated as 1, so the ratio never
        /// divides by zero.
        /// </summary>
        public float maxRpmForSound = 450f;

        [Header("Pitch")]
        public float minPitch = 0.6f;
        public float maxPitch = 2f;

        [Header("Smoothing")]
        public float pitchUpSmoothing = 4f;
        public float pitchDownSmoothing = 7f;

        [Header("Influence")]
        [Range(0f, 1f)] public float inputInfluence = 0.75f;
        [Range(0f, 1f)] public float speedInfluence = 0.25f;
        public float maxSpeedForWhoosh = 55f;
        public float idleDropSpeed = 0.25f;

        [Header("Collective/Throttle Input")]
        public string collectiveAxis = "Vertical";
        public string collectiveUpButton = "Jump";
        public string collectiveDownButton = "Crouch";
        public bool useLegacyKeyFallback = true;
        public KeyCode collectiveUpKey = KeyCode.W;
        public KeyCode collectiveDownKey = KeyCode.S;

        [Header("Optional cut/brake")]
        public KeyCode cutPowerKey = KeyCode.Space;
        public float cutDrop = 0.35f;

        [Header("Pause")]
        public bool pauseAudioWhenGamePaused = true;

        /// <summary>
        /// Smoothed pitch carried between frames; Awake starts it at minPitch.
        /// </summary>
        private float currentPitch;
        /// <summary>
        /// Set only when this script paused the source, so it never unpauses audio that something
        /// else paused.
        /// </summary>
        private bool audioPausedByController;
        private IRotorRpmProvider _rpmProvider;
        /// <summary>
        /// One-frame flag: ReadCollectiveInput clears it on use, so SetExternalInput must be called
        /// every frame to keep overriding polled input.
        /// </summary>
        private bool _externalInputActive;
        private float _externalCollective;
        private float _externalSpool01;

        public void SetExternalInput(float collective, float spool01)
        {
            _externalInputActive = true;
            _externalCollective = Mathf.Clamp(collective, -1f, 1f);
            _externalSpool01 = Mathf.Clamp01(spool01);
        }

        private void Awake()
        {
            if (!helicopterRb) helicopterRb = GetComponentInParent<Rigidbody>();
            // Stays null when the assigned component doesn't implement IRotorRpmProvider, which
            // leaves pitch to input and speed.
            if (rotorProvider) _rpmProvider = rotorProvider as IRotorRpmProvider;
            if (rotorAudioSource && !rotorAudioSource.isPlaying) rotorAudioSource.Play();

            currentPitch = minPitch;
            if (rotorAudioSource) rotorAudioSource.pitch = currentPitch;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (!rotorAudioSource) return;

            if (pauseAudioWhenGamePaused)
            {
                bool paused = IsGamePausedForAudio();
                if (paused)
                {
                    if (!audioPausedByController && rotorAudioSource.isPlaying)
                    {
                        rotorAudioSource.Pause();
                        audioPausedByController = true;
                    }
                    // Returning here freezes currentPitch while paused, so the sound resumes at
                    // the pitch it stopped at.
                    return;
                }
                if (audioPausedByController)
                {
                    rotorAudioSource.UnPause();
                    audioPausedByController = false;
                }
            }

            float targetPitch = ComputeTargetPitch(dt);
            // With the defaults, falling pitch eases faster than rising pitch (7 against 4). Lerp
            // clamps its factor to 1, so a frame whose dt exceeds 1/pitchSpeed snaps straight to
            // the target.
            float pitchSpeed = targetPitch > currentPitch ? pitchUpSmoothing : pitchDownSmoothing;
            currentPitch = Mathf.Lerp(currentPitch, targetPitch, dt * pitchSpeed);
            rotorAudioSource.pitch = currentPitch;
        }

        private float ComputeTargetPitch(float dt)
        {
            float rpmPitch = minPitch;
            bool rpmAvailable = _rpmProvider != null && _rpmProvider.HasValidRpm;
            if (rpmAvailable)
            {
                float rpm = Mathf.Abs(_rpmProvider.RotorRpm);
                float rpmRatio = Mathf.Clamp01(rpm / Mathf.Max(1f, maxRpmForSound));
                rpmPitch = Mathf.Lerp(minPitch, maxPitch, rpmRatio);
            }

            float collective = ReadCollectiveInput();
            // Abs makes full down collective raise pitch as much as full up on the polled path,
            // for example holding S gives -1 and so maximum input pitch.
            float inputAmount = Mathf.Clamp01(Mathf.Abs(collective));
            float inputPitch = Mathf.Lerp(minPitch, maxPitch, inputAmount);

            float speedAmount = 0f;
            if (helicopterRb)
            {
                float speed = helicopterRb.velocity.magnitude;
                speedAmount = Mathf.Clamp01(speed / Mathf.Max(1f, maxSpeedForWhoosh));
            }
            float speedPitch = Mathf.Lerp(minPitch, maxPitch, speedAmount);

            // With the defaults, no RPM provider, full collective and a stationary body:
            // inputPitch is 2, preferred is 2, the input blend stays 2, and moving a quarter of
            // the way toward speedPitch 0.6 gives 1.65.
            float preferred = rpmAvailable ? rpmPitch : inputPitch;
            float targetPitch = Mathf.Lerp(preferred, inputPitch, inputInfluence);
            targetPitch = Mathf.Lerp(targetPitch, speedPitch, speedInfluence);

            // Holding the cut key drops that 1.65 to 1.3, floored at minPitch.
            if (Input.GetKey(cutPowerKey)) targetPitch = Mathf.Max(minPitch, targetPitch - cutDrop);
            // With no collective, the target also drifts toward minPitch by idleDropSpeed per
            // second.
            if (inputAmount < 0.01f) targetPitch = Mathf.MoveTowards(targetPitch, minPitch, idleDropSpeed * dt);

            return Mathf.Clamp(targetPitch, minPitch, maxPitch);
        }

        private float ReadCollectiveInput()
        {
            if (_externalInputActive)
            {
                _externalInputActive = false;
                // Maps spool 0..1 and collective −1..1 onto 0..1 and returns their average, so
                // idle spool with full down collective gives 0. For example, spool 1 with
                // collective 0 returns 0.75.
                float spool01 = Mathf.Clamp01(_externalSpool01);
                float collective01 = Mathf.Clamp01((_externalCollective + 1f) * 0.5f);
                return Mathf.Lerp(spool01, collective01, 0.5f);
            }

            float result = 0f;
            TryGetAxisRawSafe(collectiveAxis, out result);

            // Buttons are read only while the axis is near zero; pressing both cancels to 0, which
            // lets the key fallback run.
            if (Mathf.Abs(result) < 0.01f)
            {
                float digital = 0f;
                bool upPressed;
                if (TryGetButtonSafe(collectiveUpButton, out upPressed) && upPressed) digital += 1f;

                bool downPressed;
                if (TryGetButtonSafe(collectiveDownButton, out downPressed) && downPressed) digital -= 1f;

                if (Mathf.Abs(digital) > 0.01f) result = Mathf.Clamp(digital, -1f, 1f);
            }

            if (useLegacyKeyFallback && Mathf.Abs(result) < 0.01f)
            {
                // The up key wins when both keys are held.
                if (Input.GetKey(collectiveUpKey)) result = 1f;
                else if (Input.GetKey(collectiveDownKey)) result = -1f;
            }

            return Mathf.Clamp(result, -1f, 1f);
        }

        private bool IsGamePausedForAudio()
        {
            if (AudioListener.pause) return true;
            // A time scale at or near zero counts as paused, as does the global AudioListener
            // pause.
            return Time.timeScale <= 0.0001f;
        }

        private bool TryGetAxisRawSafe(string axisName, out float value)
        {
            value = 0f;
            if (string.IsNullOrEmpty(axisName)) return false;
            // Unity throws when the named axis isn't set up in the Input Manager; the catch turns
            // that into 0 so the next input source is tried.
            try { value = Input.GetAxisRaw(axisName); return true; }
            catch { value = 0f; return false; }
        }

        private bool TryGetButtonSafe(string buttonName, out bool value)
        {
            value = false;
            if (string.IsNullOrEmpty(buttonName)) return false;
            // Same guard for buttons: a missing button reads as not pressed.
            try { value = Input.GetButton(buttonName); return true; }
            catch { value = false; return false; }
        }
    }
}
