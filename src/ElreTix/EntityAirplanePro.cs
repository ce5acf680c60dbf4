/*
 * Drives an aircraft-style vehicle entity that runs in one of three modes: a hover mode (TVOL)
 * with a vertical-speed controller and tilt stabilization, a fixed-wing mode with thrust, lift and
 * drag, and a ground mode that hands physics to the base vehicle. Init reads tuning from the
 * vehicle's DynamicProperties, picks the starting mode, caches wheels, model transforms and
 * animators, then poses the gear and animation tracks. Update does per-frame work such as queuing
 * the mode key, weapons, animation tracks, landing gear, moving parts and network sync.
 * PhysicsInputMove, which steps with Time.fixedDeltaTime, consumes the queued toggle and applies
 * the forces for the current mode. Visual state is sent at intervals and applied on other peers
 * through ApplyNetworkVisualState.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.Scripting;

namespace ElreTix
{
    [Preserve]
    public class EntityAirplanePro : EntityDriveable
    {
        /// <summary>
        /// Rotor wash effect found under the model at Init; while it is null, UpdateRotorWash
        /// returns at once and Update's intensity reset is skipped.
        /// </summary>
        private RotorWashController wash;
        /// <summary>
        /// Earliest Time.time at which UpdateRotorWash may raycast again to pick a wash surface;
        /// each probe pushes it forward by PROBE_INTERVAL.
        /// </summary>
        private float nextProbeTime;
        /// <summary>
        /// Seconds between wash surface probes; UpdateWheelState also uses it as the airborne time
        /// a wheel set must reach before it can be suppressed.
        /// </summary>
        private const float PROBE_INTERVAL = 0.15f;

        /// <summary>
        /// Set true when any lookup step in ResolveGearAnimator_STRICT fails, and false when it
        /// succeeds.
        /// </summary>
        private bool gearResolveFailed;
        /// <summary>
        /// Next Time.time at which Update may retry resolving the gear animator; retries are spaced
        /// 2 seconds apart.
        /// </summary>
        private float nextGearResolveTime;
        /// <summary>
        /// Legacy single-wheel visual paths, used by CacheWheelVisuals only when no wheelN property
        /// resolves to a transform.
        /// </summary>
        public string wheelRearVisualPath;
        public string wheelLeftVisualPath;
        public string wheelRightVisualPath;
        /// <summary>
        /// Accumulated visual wheel roll in degrees; the owning copy integrates it from speed,
        /// remote copies ease it toward netWheelSpinAngle.
        /// </summary>
        private float wheelSpinAngle;
        /// <summary>
        /// Normalized gear animation time, 0 for the down pose and 1 for the up pose; Update moves
        /// it toward gearTargetT at a fixed rate.
        /// </summary>
        private float gearT;
        private float gearTargetT;
        /// <summary>
        /// Resolved gear Animator, state layer and full state path; the animator is kept at speed 0
        /// and scrubbed by hand, so it never plays on its own.
        /// </summary>
        private Animator gearAnimator;
        private int cachedGearLayer;
        private string cachedStateFullPath;
        /// <summary>
        /// Driver presence seen in the previous Update, compared each frame to detect enter and
        /// exit edges.
        /// </summary>
        private bool lastHasDriver;
        /// <summary>
        /// Last driver commands and spool in hover mode, stored every physics step and replayed by
        /// AutopilotTVOLPhysicsTick once no driver is present.
        /// </summary>
        private float ap_lastTVOL_UpCmd;
        private float ap_lastTVOL_PitchCmd;
        private float ap_lastTVOL_RollCmd;
        private float ap_lastYawKey;
        private float ap_lastEngineSpool01;
        /// <summary>
        /// Flap transforms and their rest rotations; flap angles are always applied as offsets from
        /// these rest rotations.
        /// </summary>
        private Transform tFlapL;
        private Transform tFlapR;
        private Quaternion baseFlapL;
        private Quaternion baseFlapR;
        /// <summary>
        /// Key codes parsed from the yaw key strings in LoadFromVehiclesXml, with Q, R and None as
        /// the fallbacks.
        /// </summary>
        private KeyCode yawLeftKC;
        private KeyCode yawRightKC;
        private KeyCode yawLeftJoyKC;
        private KeyCode yawRightJoyKC;
        /// <summary>
        /// Vehicle rigidbody taken from vehicleRB at Init and read again in PhysicsInputMove while
        /// it is still null.
        /// </summary>
        private Rigidbody rb;
        /// <summary>
        /// Vehicle found by reflection in TryGetVehicle; once a non-null value is stored it is
        /// returned without another search.
        /// </summary>
        private Vehicle cachedVehicle;
        /// <summary>
        /// Aileron and single-rudder transforms, with the aileron rest rotations they deflect from.
        /// </summary>
        private Transform tAilL;
        private Transform tAilR;
        private Transform tRudder;
        private Quaternion baseAilL;
        private Quaternion baseAilR;
        /// <summary>
        /// Smoothed engine power ramped each physics step by throttleUpRate and throttleDownRate
        /// toward targets of 0 to 1; it scales thrust, hover force, prop spin, wash intensity and
        /// sound load, and remote copies take it from the network.
        /// </summary>
        private float engineSpool01;
        /// <summary>
        /// Result of GetPhysicsRoot; the searched flag also caches a null result, so a model
        /// without a 'Physics' node is searched only once.
        /// </summary>
        private Transform cachedPhysicsRoot;
        private bool cachedPhysicsRootSearched;
        /// <summary>
        /// Wheels array from the base vehicle, captured at Init; index order decides steering
        /// (wheels 0 and 1 steer in ground mode) and matches the stock friction arrays.
        /// </summary>
        private EntityVehicle.Wheel[] cachedWheels;
        /// <summary>
        /// 0..1 blend of the extra gravity added in fixed-wing mode when slow and airborne; eased
        /// at 2.5 per second.
        /// </summary>
        private float extraGravity01;
        /// <summary>
        /// Seconds since a wheel was last grounded, counted in ApplyAeroForces; extra gravity waits
        /// until it reaches 0.2 s.
        /// </summary>
        private float airborneTimer;
        private KeyCode tvolToggleKC;
        /// <summary>
        /// Set in Update on a key-down and consumed in PhysicsInputMove, so a press seen in a frame
        /// carries over to the next physics step; cleared whenever the driver or toggle conditions
        /// fail.
        /// </summary>
        private bool _tvolToggleQueued;
        /// <summary>
        /// Last roll and pitch commands, used to pose control surfaces and sent over the network as
        /// the visual state.
        /// </summary>
        private float lastRollVisual;
        private float lastPitchVisual;
        private float lastTVOLYawCmd;
        /// <summary>
        /// Engine-ok state at the last FX change; Update only starts or stops the distortion
        /// particles when this differs.
        /// </summary>
        private bool lastEngineRunningFX;
        private float propSpinAngle;
        /// <summary>
        /// Networked prop and wheel angles that remote copies ease toward; the owning copy keeps
        /// them equal to its own angles.
        /// </summary>
        private float netPropSpinAngle;
        private float netWheelSpinAngle;
        /// <summary>
        /// Smoothed rotor twist and rotor pitch tilt in degrees, eased each frame so rotors don't
        /// jump when input changes.
        /// </summary>
        private float _smoothedRotorYawTwistDeg;
        private float _smoothedRotorPitchTiltDeg;
        /// <summary>
        /// Yaw key value from the last physics step, used to pose rudders outside hover mode and
        /// sent over the network.
        /// </summary>
        private float lastYawVisual;
        /// <summary>
        /// Optional model children shown or hidden by mode and by driver presence, resolved once at
        /// Init.
        /// </summary>
        private Transform _tvolActiveParent;
        private Transform _airplaneModeActiveParent;

        /// <summary>
        /// Feeds each enabled rotor sound controller an input value and a load every frame while
        /// flight sound is on. Input is +1 for jump and -1 for down; when both or neither are held
        /// the sum is 0 and forward stick is used, so W at 0.6 with no jump gives 0.6. Load is
        /// engineSpool01 clamped to 0..1. Any exception is swallowed so sound can never break the
        /// frame.
        /// </summary>
        internal void TickFlightSoundInput()
        {
            if (!_flightSoundActive) return;
            if (movementInput == null) return;

            try
            {
                // Looked up once, inactive children included, and kept until ApplyFlightSoundMode
                // clears the cache on a mode change.
                if (_cachedHeliControllers == null)
                    _cachedHeliControllers = GetComponentsInChildren<HelicopterRotorSoundController>(true);

                if (_cachedHeliControllers == null || _cachedHeliControllers.Length == 0) return;

                float spool = 0f;
                if (movementInput.jump) spool += 1f;
                if (movementInput.down) spool -= 1f;
                // Near-zero vertical input falls back to forward stick clamped to -1..1.
                if (Mathf.Abs(spool) < 0.01f) spool = Mathf.Clamp(movementInput.moveForward, -1f, 1f);

                float load = Mathf.Clamp01(engineSpool01);

                foreach (var h in _cachedHeliControllers)
                    if (h != null && h.enabled) h.SetExternalInput(spool, load);
            }
            catch { }
        }
        /// <summary>
        /// Switches audio between flight and ground: rotor sound controllers are enabled and their
        /// sources started, ground gearbox audio is turned off, and FlightGearSwapper swaps the
        /// gear set. Returning early when the value hasn't changed keeps repeated calls from
        /// restarting audio or swapping gears again.
        /// </summary>
        internal void ApplyFlightSoundMode(bool isFlight)
        {
            if (isFlight == _flightSoundActive) return;
            _flightSoundActive = isFlight;
            _cachedHeliControllers = null; // re-cache next tick

            try
            {
                // Activar/desactivar HelicopterRotorSoundController
                var heliControllers = GetComponentsInChildren<HelicopterRotorSoundController>(true);
                foreach (var h in heliControllers)
                {
                    if (h == null) continue;
                    h.enabled = isFlight;
                    if (!isFlight && h.rotorAudioSource != null) h.rotorAudioSource.Stop();
                    if (isFlight && h.rotorAudioSource != null)
                    {
                        // Forzar que el AudioSource suene alto en modo vuelo
                        if (h.rotorAudioSource.volume < 0.01f)
                            h.rotorAudioSource.volume = 1f;
                        if (!h.rotorAudioSource.isPlaying)
                            h.rotorAudioSource.Play();
                    }
                }
            }
            catch { }

            // Separate try blocks let the gearbox audio change and the gear swap still run when
            // the rotor controller block throws.
            try
            {
                // Silenciar el gearbox de tierra en modo vuelo
                var gearAudios = GetComponentsInChildren<VehicleGearboxAudio>(true);
                foreach (var g in gearAudios)
                    if (g != null) g.engineOn = !isFlight;
            }
            catch { }

            // Cambiar el gearbox activo entre tierra y vuelo
            if (isFlight)
                FlightGearSwapper.SwapToFlightGears(this);
            else
                FlightGearSwapper.SwapToGroundGears(this);
        }
        /// <summary>
        /// Mode as its enum ordinal: 0 Plane, 1 TVOL, 2 Vanilla, the same range
        /// ApplyNetworkVisualState clamps incoming values to.
        /// </summary>
        public int GetFlightModeInt()
        {
            try { return (int)flightMode; } catch { return 0; }
        }
        
        /// <summary>
        /// Resets the shared water layer so the next Init looks up the 'Water' layer by name again.
        /// </summary>
        public static void ClearAll()
        {
            try
            {
                waterLayer = -1;
            }
            catch { }
        }
        
        
        /// <summary>
        /// One animator state scrubbed by normalized time between startT and endT; the same type
        /// serves both enter/exit tracks and mode transition tracks.
        /// </summary>
        [Serializable]
        private class EnterExitTrack
        {
            public string stateShortName;    // p.e. "EnterVehicle"
            public string animatorPath;      // ruta del transform con Animator. Si null => usa enterExitAnimatorPath
            /// <summary>
            /// Filled by the resolve methods; a null animator or blank stateFullPath makes every
            /// pose and update call skip the track.
            /// </summary>
            public Animator animator;
            public int layer;
            public string stateFullPath;
            public float t;                  // 0..1
            public float targetT;            // 0..1
            public float speed = 1f;
            public float startT = 0f;        // estado cuando !hasDriver
            public float endT = 1f;          // estado cuando  hasDriver
        }

        /// <summary>
        /// Builds tracks from properties enterExitAnim0..N, where N is enterExitAnimSlots clamped
        /// to 0..64; a slot with a blank state name is skipped, so slots need not be contiguous.
        /// Per-slot _path, _speed, _start and _end keys override the shared path and speed, and
        /// start and end are clamped to 0..1. Each track begins at startT, the pose for no driver.
        /// </summary>
        private void InitEnterExitTracks()
        {
            // Cleared first, even when disabled or without properties, so a second Init never
            // keeps old tracks.
            enterExitTracks.Clear();
            if (!enterExitAnimEnabled) return;

            Vehicle v = TryGetVehicle();
            DynamicProperties p = v?.Properties;
            if (p == null) return;

            int slots = Mathf.Clamp(enterExitAnimSlots, 0, 64);

            for (int i = 0; i < slots; i++)
            {
                string baseKey = "enterExitAnim" + i;
                string state = p.GetString(baseKey);
                if (string.IsNullOrWhiteSpace(state)) continue;

                var track = new EnterExitTrack
                {
                    stateShortName = state,
                    animatorPath = p.GetString(baseKey + "_path"), // null si no existe
                    speed = GetF(p, baseKey + "_speed", enterExitAnimSpeed),
                    startT = Mathf.Clamp01(GetF(p, baseKey + "_start", 0f)),
                    endT = Mathf.Clamp01(GetF(p, baseKey + "_end", 1f))
                };

                // A track whose animator or state can't be found is still added; it stays inert
                // because its animator stays null.
                ResolveEnterExitTrack(track);
                track.t = track.startT;
                track.targetT = track.startT;
                enterExitTracks.Add(track);
            }
        }

        /// <summary>
        /// Finds the Animator under ModelTransform at the track's own path, or at
        /// enterExitAnimatorPath when none, and then the layer and full path of its state. Each
        /// failure logs a warning and leaves the animator null, which marks the track inert.
        /// </summary>
        private void ResolveEnterExitTrack(EnterExitTrack tr)
        {
            // Reset first so a failed resolve never leaves an animator from an earlier attempt.
            tr.animator = null;
            tr.stateFullPath = null;
            tr.layer = 0;

            if (ModelTransform == null) return;

            string path = string.IsNullOrWhiteSpace(tr.animatorPath) ? enterExitAnimatorPath : tr.animatorPath;

            if (string.IsNullOrWhiteSpace(path))
            {
                Log.Warning($"[EntityAirplanePro] EnterExit '{tr.stateShortName}' has no animator path (enterExitAnimX_path or enterExitAnimatorPath).");
                return;
            }

            Transform t = ModelTransform.Find(path);
            if (t == null)
            {
                Log.Warning($"[EntityAirplanePro] EnterExit path not found for '{tr.stateShortName}': '{path}'");
                return;
            }

            Animator an = t.GetComponent<Animator>();
            if (an == null || an.runtimeAnimatorController == null)
            {
                Log.Warning($"[EntityAirplanePro] No Animator/Controller at EnterExit path '{path}' for state '{tr.stateShortName}'");
                return;
            }

            // On failure TryFindStateOnAnimator returns the short name as the path; it is
            // discarded here.
            if (!TryFindStateOnAnimator(an, tr.stateShortName, out int layer, out string fullPath))
            {
                Log.Warning($"[EntityAirplanePro] EnterExit state '{tr.stateShortName}' not found in Animator at '{path}'");
                tr.stateFullPath = null;
                return;
            }

            tr.animator = an;
            tr.stateFullPath = fullPath;
            tr.layer = layer;
        }

        /// <summary>
        /// Snaps each resolved track to startT with the animator frozen, so the vehicle spawns in
        /// the unoccupied pose without playing the clip.
        /// </summary>
        private void ForceEnterExitPoseAtSpawn()
        {
            if (!enterExitAnimEnabled) return;

            for (int i = 0; i < enterExitTracks.Count; i++)
            {
                var tr = enterExitTracks[i];
                if (tr.animator == null || string.IsNullOrWhiteSpace(tr.stateFullPath)) continue;

                tr.t = tr.startT;
                tr.targetT = tr.startT;
                // Speed 0, then Play at a normalized time, then Update(0) applies that frame at
                // once; the animator then never advances by itself.
                tr.animator.speed = 0f;
                tr.animator.Play(tr.stateFullPath, tr.layer, tr.t);
                tr.animator.Update(0f);
            }
        }

        /// <summary>
        /// Only sets targets, endT when a driver enters and startT when they leave;
        /// UpdateEnterExitTracks moves each track over later frames.
        /// </summary>
        private void SetEnterExitTargets(bool entering)
        {
            if (!enterExitAnimEnabled) return;

            for (int i = 0; i < enterExitTracks.Count; i++)
            {
                enterExitTracks[i].targetT = entering ? enterExitTracks[i].endT : enterExitTracks[i].startT;
            }
        }

        /// <summary>
        /// Moves each track's time toward its target at a fixed rate and re-poses its animator. A
        /// full 0..1 sweep takes 1/speed seconds, with speed floored at 0.01 and the sweep floored
        /// at 0.05 s; speed 2 gives 0.5 s, so at 60 fps t moves about 0.033 per frame. Tracks
        /// within 0.0001 of their target are not re-posed.
        /// </summary>
        private void UpdateEnterExitTracks()
        {
            if (!enterExitAnimEnabled) return;

            for (int i = 0; i < enterExitTracks.Count; i++)
            {
                var tr = enterExitTracks[i];
                if (tr.animator == null || string.IsNullOrWhiteSpace(tr.stateFullPath)) continue;

                if (Mathf.Abs(tr.t - tr.targetT) < 0.0001f) continue;

                float spd = Mathf.Max(0.01f, tr.speed);
                float shotTime = Mathf.Max(0.05f, 1f / spd);
                float dt = Time.deltaTime / shotTime;

                tr.t = Mathf.MoveTowards(tr.t, tr.targetT, dt);

                tr.animator.speed = 0f;
                tr.animator.Play(tr.stateFullPath, tr.layer, tr.t);
                tr.animator.Update(0f);
            }
        }
        
        /// <summary>
        /// Same slot scheme as the enter/exit tracks but with modeTransAnim keys and
        /// modeTransAnimSpeed. A track starts at endT when the current mode is hover and at startT
        /// otherwise, so the spawn pose matches the starting mode.
        /// </summary>
        private void InitModeTransTracks()
        {
            modeTransTracks.Clear();
            if (!modeTransAnimEnabled) return;

            Vehicle v = TryGetVehicle();
            DynamicProperties p = v?.Properties;
            if (p == null) return;

            int slots = Mathf.Clamp(modeTransAnimSlots, 0, 64);

            for (int i = 0; i < slots; i++)
            {
                string baseKey = "modeTransAnim" + i;
                string state = p.GetString(baseKey);
                if (string.IsNullOrWhiteSpace(state)) continue;

                // Reutilizamos EnterExitTrack pues tiene la misma forma
                EnterExitTrack track = new EnterExitTrack
                {
                    stateShortName = state,
                    animatorPath = p.GetString(baseKey + "_path"),
                    speed = GetF(p, baseKey + "_speed", modeTransAnimSpeed),
                    startT = Mathf.Clamp01(GetF(p, baseKey + "_start", 0f)),
                    endT = Mathf.Clamp01(GetF(p, baseKey + "_end", 1f))
                };

                ResolveModeTransTrack(track);

                // Init sets flightMode before calling this, so the start pose follows the chosen
                // starting mode.
                bool isTVOL = (flightMode == FlightMode.TVOL);

                track.t = isTVOL ? track.endT : track.startT;
                track.targetT = track.t;

                modeTransTracks.Add(track);
            }
        }
        
        /// <summary>
        /// Same lookup as ResolveEnterExitTrack with modeTransAnimatorPath as the shared path; any
        /// failure logs and leaves the track inert.
        /// </summary>
        private void ResolveModeTransTrack(EnterExitTrack tr)
        {
            tr.animator = null;
            tr.stateFullPath = null;
            tr.layer = 0;

            if (ModelTransform == null) return;

            string path = string.IsNullOrWhiteSpace(tr.animatorPath) ? modeTransAnimatorPath : tr.animatorPath;

            if (string.IsNullOrWhiteSpace(path))
            {
                Log.Warning($"[EntityAirplanePro] ModeTransAnim '{tr.stateShortName}' has no animator path (modeTransAnimX_path or modeTransAnimatorPath).");
                return;
            }

            Transform t = ModelTransform.Find(path);
            if (t == null)
            {
                Log.Warning($"[EntityAirplanePro] ModeTransAnim path not found for '{tr.stateShortName}': '{path}'");
                return;
            }

            Animator an = t.GetComponent<Animator>();
            if (an == null || an.runtimeAnimatorController == null)
            {
                Log.Warning($"[EntityAirplanePro] No Animator/Controller at ModeTransAnim path '{path}' for state '{tr.stateShortName}'");
                return;
            }

            if (!TryFindStateOnAnimator(an, tr.stateShortName, out int layer, out string fullPath))
            {
                Log.Warning($"[EntityAirplanePro] ModeTransAnim state '{tr.stateShortName}' not found in Animator at '{path}'");
                tr.stateFullPath = null;
                return;
            }

            tr.animator = an;
            tr.stateFullPath = fullPath;
            tr.layer = layer;
        }
        
        /// <summary>
        /// Re-poses every resolved transition track for the current mode, endT in hover and startT
        /// otherwise, and freezes its animator.
        /// </summary>
        private void ForceModeTransPoseAtSpawn()
        {
            if (!modeTransAnimEnabled) return;

            bool isTVOL = (flightMode == FlightMode.TVOL);

            for (int i = 0; i < modeTransTracks.Count; i++)
            {
                var tr = modeTransTracks[i];
                if (tr.animator == null || string.IsNullOrWhiteSpace(tr.stateFullPath)) continue;

                tr.t = isTVOL ? tr.endT : tr.startT;
                tr.targetT = tr.t;

                tr.animator.speed = 0f;
                tr.animator.Play(tr.stateFullPath, tr.layer, tr.t);
                tr.animator.Update(0f);
            }
        }
        
        /// <summary>
        /// Hover targets endT; fixed-wing and ground mode both target startT, so switching between
        /// those two doesn't move the tracks.
        /// </summary>
        private void SetModeTransTargets(bool toTvol)
        {
            if (!modeTransAnimEnabled) return;

            for (int i = 0; i < modeTransTracks.Count; i++)
            {
                modeTransTracks[i].targetT =
                    toTvol ? modeTransTracks[i].endT : modeTransTracks[i].startT;
            }
        }
        
        /// <summary>
        /// Same timing as UpdateEnterExitTracks, but a track already at its target is still posed
        /// every frame, so its pose is written again even when idle.
        /// </summary>
        private void UpdateModeTransTracks()
        {
            if (!modeTransAnimEnabled) return;

            for (int i = 0; i < modeTransTracks.Count; i++)
            {
                var tr = modeTransTracks[i];
                if (tr.animator == null || string.IsNullOrWhiteSpace(tr.stateFullPath)) continue;

                tr.animator.speed = 0f;

                if (Mathf.Abs(tr.t - tr.targetT) < 0.0001f)
                {
                    tr.animator.Play(tr.stateFullPath, tr.layer, tr.t);
                    tr.animator.Update(0f);
                    continue;
                }

                float spd = Mathf.Max(0.01f, tr.speed);
                float shotTime = Mathf.Max(0.05f, 1f / spd);
                float dt = Time.deltaTime / shotTime;

                tr.t = Mathf.MoveTowards(tr.t, tr.targetT, dt);

                tr.animator.Play(tr.stateFullPath, tr.layer, tr.t);
                tr.animator.Update(0f);
            }
        }

        /// <summary>
        /// Looks up the gear Animator at gearAnimatorPath under ModelTransform and the layer and
        /// full path of gearAnimStateName. It returns true only when all three resolve; otherwise
        /// gearAnimator stays null and Update retries every 2 seconds.
        /// </summary>
        private bool ResolveGearAnimator_STRICT()
        {
            gearAnimator = null;
            cachedStateFullPath = null;
            cachedGearLayer = 0;

            if (!autoGearEnabled) return false;
            if (ModelTransform == null) return false;

            Transform t = ModelTransform.Find(gearAnimatorPath);
            if (t == null)
            {
                gearResolveFailed = true;
                return false;
            }

            Animator an = t.GetComponent<Animator>();
            if (an == null || an.runtimeAnimatorController == null)
            {
                gearResolveFailed = true;
                return false;
            }

            // On success the out parameters fill the cached layer and path directly; on failure
            // they hold layer 0 and the short name, but gearAnimator stays null so they aren't
            // used.
            if (!TryFindStateOnAnimator(an, gearAnimStateName, out cachedGearLayer, out cachedStateFullPath))
            {
                gearResolveFailed = true;
                return false;
            }

            gearAnimator = an;
            gearResolveFailed = false;
            return true;
        }

        /// <summary>
        /// Poses the gear down at normalized time 0 with the animator frozen, so time 0 of the gear
        /// state must be the deployed pose.
        /// </summary>
        private void ForceGearPoseAtSpawn()
        {
            if (gearAnimator == null) return;
            if (string.IsNullOrWhiteSpace(cachedStateFullPath)) return;

            gearIsDown = true;
            gearT = 0f;
            gearTargetT = 0f;

            gearAnimator.speed = 0f;
            gearAnimator.Play(cachedStateFullPath, cachedGearLayer, gearT);
            gearAnimator.Update(0f);
        }

        /// <summary>
        /// Sets the target time, 0 for down and 1 for up, and returns early when the state is
        /// unchanged. With no animator resolved it returns before touching gearIsDown, so a gear
        /// state from the network is not recorded until then. Update does the actual motion.
        /// </summary>
        private void SetGearDown(bool down)
        {
            if (gearAnimator == null) return;
            if (gearIsDown == down) return;
            gearIsDown = down;
            gearTargetT = down ? 0f : 1f;
            gearAnimator.speed = 0f;
        }

        /// <summary>
        /// Order matters: the base Init supplies vehicleRB and wheels, LoadFromVehiclesXml must run
        /// before the mode switch and every cache step because they read its values, and flightMode
        /// must be set before the transition tracks choose their start pose.
        /// </summary>
        public override void Init(int _entityClass, EntityInstanceAssets _assets, EModelInstanceAssets _eModelAssets)
        {
            base.Init(_entityClass, _assets, _eModelAssets);

            // The layer index is static and shared by every instance, looked up once until
            // ClearAll resets it.
            if (waterLayer < 0)
                waterLayer = LayerMask.NameToLayer("Water");

            // Searches inactive children too, so a wash object disabled in the model is still
            // found.
            wash = GetComponentInChildren<RotorWashController>(true);

            if (wash != null && rotorWashDebug)
            {
                wash.debugLogs = true;
                Log.Out($"[RotorWash] Controller found: {wash.name} (activeInHierarchy={wash.gameObject.activeInHierarchy})");
            }

            if (rotorWashDebug)
                Log.Out($"[RotorWash] Init: wash={(wash != null ? wash.name : "NULL")} waterLayer={waterLayer}");

            // The rigidbody is made dynamic with gravity, interpolated, with continuous dynamic
            // collision detection and 12 position and velocity solver iterations.
            rb = vehicleRB;
            if (rb != null)
            {
                rb.isKinematic = false;
                rb.useGravity = true;

                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                rb.solverIterations = 12;
                rb.solverVelocityIterations = 12;
            }

            // Later wheel work reads this cached array rather than the base field.
            cachedWheels = wheels;

            // Loads key names and all tuning before anything that depends on them runs.
            LoadFromVehiclesXml();

            if (wash != null)
            {
                try
                {
                    // A wash disabled by configuration is also stopped at once.
                    wash.enabled = rotorWashEnabled;
                    if (!rotorWashEnabled) wash.StopNow(true);
                }
                catch (Exception e)
                {
                    Log.Warning("[EntityAirplanePro] RotorWash apply error: " + e.Message);
                }
            }

            // Starting mode by vehicle type, which comes from vehicleFlightMode as read in
            // LoadFromVehiclesXml.
            switch (vehicleFlightModeType)
            {
                case VehicleFlightModeType.PlaneOnly:
                    flightMode = FlightMode.Plane;
                    break;
                case VehicleFlightModeType.TVOLOnly:
                    flightMode = FlightMode.TVOL;
                    break;
                case VehicleFlightModeType.Osprey:
                    // Osprey: empieza en TVOL
                    flightMode = (enableTVOL && startInTVOL) ? FlightMode.TVOL : FlightMode.Plane;
                    break;
                case VehicleFlightModeType.Delorean:
                    // Delorean: legacy Vanilla<->TVOL defaults
                    // (enableVanillaCycle=true, vanillaTvolOnly=true habilitado en LoadFromVehiclesXml)
                    flightMode = FlightMode.Vanilla;
                    break;
                default: // Auto: legacy behavior - sigue startInTVOL
                    flightMode = (enableTVOL && startInTVOL) ? FlightMode.TVOL : FlightMode.Plane;
                    break;
            }

            // Engine gravity is left on only in fixed-wing mode; hover mode adds gravity as a
            // force in ApplyTVOL and ground mode turns it off in PhysicsInputMove.
            if (rb != null)
                rb.useGravity = (flightMode == FlightMode.Plane);
            // _flightSoundActive starts false, so this only does work when the starting mode is
            // not ground mode.
            ApplyFlightSoundMode(flightMode != FlightMode.Vanilla);

            _tvolToggleQueued = false;
            // Stamping the switch time here makes the drag and damping ramps in ApplyAeroForces
            // and ApplyTVOL also ease in over tvolModeSwitchInertiaDuration after spawn.
            lastModeSwitchTime = Time.time;

            CacheSurfaceTransforms();
            CacheFlapTransforms();

            // Stock friction is captured before any wheel state change, so later restores return
            // the original curves.
            CacheWheelFriction();
            // Both calls stop wheel colliders from touching the vehicle's own body colliders.
            IgnoreWheelVsBodyCollisions();
            IgnoreWheelSelfCollisions();

            CacheWheelVisuals();
            CacheRotorAndPropTransforms();

            CacheEngineDistortionFX();
            
            // Landing gear is posed only when its animator, controller and state all resolved.
            bool gearOk = ResolveGearAnimator_STRICT();
            if (gearOk) ForceGearPoseAtSpawn();
            
            InitEnterExitTracks();
            ForceEnterExitPoseAtSpawn();
            
            InitModeTransTracks();
            ForceModeTransPoseAtSpawn();

            // Seeded with the start mode so Update sees no mode change on its first frame.
            lastFlightModeForTrans = flightMode;
            
            // Seeded so a vehicle that already has a driver at spawn does not trigger an enter
            // edge.
            lastHasDriver = hasDriver;
            
            // ---- ChildSizes: resolver padres (si están configurados) ----
            _tvolActiveParent = !string.IsNullOrEmpty(tvolActiveParentPath)
                ? FindModelPath(tvolActiveParentPath)
                : null;

            // Resolved after the mode is set so the hover-only object starts shown or hidden
            // correctly.
            ApplyTvolActiveParent();

            _airplaneModeActiveParent = !string.IsNullOrEmpty(airplaneModeActiveParentPath)
                ? FindModelPath(airplaneModeActiveParentPath)
                : null;

            // Shown or hidden from the current driver presence right away.
            ApplyAirplaneModeActiveParent();
        }

        /// <summary>
        /// Per-frame work: rotor wash, queuing the mode key, weapons and HUD for the local player,
        /// enter/exit and transition animation, automatic landing gear, engine FX, moving parts,
        /// flight sound and network sync. Forces are left to PhysicsInputMove.
        /// </summary>
        public override void Update()
        {
            base.Update();

            // Loot arm
            try { VehicleLootArm.Tick(this); } catch { }

            // Rotor wash: conductor u ocupantes
            bool washShow = false;
            try
            {
                // Wash shows with a driver or a stably seated occupant; otherwise its intensity is
                // set to 0.
                bool hasAuto = VehicleAutopilotManager.Get(entityId);
                bool hasOcc = VehicleAutopilotManager.HasAnyOccupantStable(this, 1.75f);
                washShow = hasDriver || hasOcc || (hasAuto && hasOcc);
                if (washShow) UpdateRotorWash();
                else wash?.SetIntensity(0f);
            }
            catch { }

            // TVOL Toggle key (solo conductor)
            if (!isEntityRemote && hasDriver && (enableTVOL || enableVanillaCycle) && allowTVOLToggle)
            {
                // Bindings are looked up per entity class name, with 'veh' when the class is
                // missing.
                string vehKey = (base.EntityClass?.entityClassName) ?? "veh";
                var kTvolToggle = VehicleKeybinds.GetKey(vehKey, -1, "TVOLToggle", KeyCode.T);
                var kTvolToggleJ = VehicleKeybinds.GetKey(vehKey, -1, "TVOLToggle_Pad", KeyCode.None);

                bool pressedNow =
                    (kTvolToggle != KeyCode.None && Input.GetKeyDown(kTvolToggle)) ||
                    (kTvolToggleJ != KeyCode.None && Input.GetKeyDown(kTvolToggleJ));

                // Only queued here; PhysicsInputMove consumes it, so the mode changes inside the
                // physics step.
                if (pressedNow)
                {
                    _tvolToggleQueued = true;
                }
            }
            else
            {
                // Dropping the flag when the conditions fail keeps a stale press from switching
                // mode later.
                _tvolToggleQueued = false;
            }
            
            // Guided Missile HUD: ocultar en entidades remotas
            if (isEntityRemote) GuidedMissileHud.Hide();

            // Weapons / HUD (LocalPlayer only, seat-aware)
            try
            {
                // A dedicated server has no local player, so weapon and HUD ticking is skipped
                // there.
                if (!GameManager.IsDedicatedServer)
                {
                    var w = GameManager.Instance?.World;
                    var lp = w?.GetPrimaryPlayer() as EntityPlayerLocal;

                    bool isLocalAboard = lp != null && lp.AttachedToEntity != null && lp.AttachedToEntity.entityId == entityId;

                    // FindAttachSlot is tried first; when it reports a negative slot, the attach
                    // slots are scanned for the player's entity id.
                    int seatIdx = -1;
                    if (isLocalAboard)
                    {
                        seatIdx = lp.AttachedToEntity.FindAttachSlot(lp);
                        if (seatIdx < 0)
                        {
                            int ac = GetAttachMaxCount();
                            for (int i = 0; i < ac; i++)
                            {
                                Entity att = GetAttached(i);
                                if (att != null && att.entityId == lp.entityId) { seatIdx = i; break; }
                            }
                        }
                    }

                    // Weapons fire from the vehicle mesh transform when there is one, else from
                    // the entity transform.
                    Transform fireT = transform;
                    try { fireT = GetVehicle()?.GetMeshTransform() ?? transform; } catch { }

                    // The third argument is true only for a remote copy the local player is not
                    // riding.
                    VehicleWeapons.Tick(entityId, fireT, isEntityRemote && !isLocalAboard, seatIdx, isLocalAboard);
                }
            }
            catch { }

            // Enter/Exit animation
            if (enterExitAnimEnabled && enterExitTracks.Count > 0)
            {
                bool nowHasDriver = hasDriver;
                // On an edge the tracks get new targets and the driver-only object is shown or
                // hidden; the tracks then move every frame.
                if (lastHasDriver != nowHasDriver)
                {
                    SetEnterExitTargets(nowHasDriver);
                    lastHasDriver = nowHasDriver;
                    ApplyAirplaneModeActiveParent();
                }
                UpdateEnterExitTracks();
            }
            else if (lastHasDriver != hasDriver)
            {
                // Without enter/exit tracks the driver-visibility object still follows the driver.
                lastHasDriver = hasDriver;
                ApplyAirplaneModeActiveParent();
            }
            
            if (modeTransAnimEnabled &&
                modeTransTracks.Count > 0)
            {
                // Detects a mode change by comparing with the last mode seen, so changes from the
                // toggle and from the network both start the transition.
                if (lastFlightModeForTrans != flightMode)
                {
                    SetModeTransTargets(flightMode == FlightMode.TVOL);
                    lastFlightModeForTrans = flightMode;
                }

                UpdateModeTransTracks();
            }
            
            // Tren de aterrizaje
            if (autoGearEnabled)
            {
                // While no gear animator is resolved, resolution is retried every 2 seconds and
                // the gear is posed down on success.
                if (gearAnimator == null)
                {
                    if (Time.time >= nextGearResolveTime)
                    {
                        nextGearResolveTime = Time.time + 2.0f;

                        ResolveGearAnimator_STRICT();
                        if (gearAnimator != null) ForceGearPoseAtSpawn();
                    }
                }

                if (gearAnimator != null)
                {
                    // Altitude is either the downward raycast height or raw world Y, chosen by
                    // gearUseAltitudeAboveGround.
                    float alt = gearUseAltitudeAboveGround ? GetAltitudeAGL() : position.y;
                    float upDot = Vector3.Dot(transform.up, Vector3.up);
                    // Gear only switches while upright; upside down the current target is kept.
                    // The gap between the two heights is hysteresis: with 30 and 60, gear retracts
                    // at 60, stays up down to 30, then deploys.
                    if (upDot > 0f)
                    {
                        if (gearIsDown && alt >= gearRetractAltitude) SetGearDown(false);
                        else if (!gearIsDown && alt <= gearDeployAltitude) SetGearDown(true);
                    }

                    if (!string.IsNullOrWhiteSpace(cachedStateFullPath))
                    {
                        // Same fixed-rate scrub as the animation tracks: a full retract or deploy
                        // takes 1/gearAnimSpeed seconds, at least 0.05 s.
                        float spd = Mathf.Max(0.01f, gearAnimSpeed);
                        float shotTime = Mathf.Max(0.05f, 1f / spd);
                        float dt = Time.deltaTime / shotTime;

                        gearT = Mathf.MoveTowards(gearT, gearTargetT, dt);

                        gearAnimator.speed = 0f;
                        gearAnimator.Play(cachedStateFullPath, cachedGearLayer, gearT);
                        gearAnimator.Update(0f);
                    }
                }
            }
            // Engine distortion FX (“parpadeo”)
            bool engOK = VanillaEngineOK();
            // Distortion particles are only started or stopped when the engine state changes, not
            // every frame.
            if (engOK != lastEngineRunningFX)
            {
                ApplyEngineDistortionFX(engOK);
                lastEngineRunningFX = engOK;
            }

            // Surfaces, wheels, rotors and props are posed from state written in the physics step
            // or by the network.
            UpdateVisuals();
            
            TickFlightSoundInput();
            
            // Network visuals in MP
            TrySendVisualsNetworkIfNeeded();
        }

        /// <summary>
        /// Sums left and right yaw from keyboard and pad bindings and clamps to -1..1: holding Q
        /// and the pad left button still gives -1, and left plus right cancels to 0. Any exception
        /// gives 0.
        /// </summary>
        private float ReadYawInput()
        {
            try
            {
                string vehKey = (base.EntityClass?.entityClassName) ?? "veh";
                var kLeft = VehicleKeybinds.GetKey(vehKey, -1, "YawLeft", KeyCode.Q);
                var kRight = VehicleKeybinds.GetKey(vehKey, -1, "YawRight", KeyCode.R);
                var kLeftJ = VehicleKeybinds.GetKey(vehKey, -1, "YawLeft_Pad", KeyCode.JoystickButton4);
                var kRightJ = VehicleKeybinds.GetKey(vehKey, -1, "YawRight_Pad", KeyCode.JoystickButton5);

                float yawInput = 0f;
                if (kLeft != KeyCode.None && Input.GetKey(kLeft)) yawInput -= 1f;
                if (kRight != KeyCode.None && Input.GetKey(kRight)) yawInput += 1f;
                if (kLeftJ != KeyCode.None && Input.GetKey(kLeftJ)) yawInput -= 1f;
                if (kRightJ != KeyCode.None && Input.GetKey(kRightJ)) yawInput += 1f;

                return Mathf.Clamp(yawInput, -1f, 1f);
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Sends the visual state at most once per 0.12 s, and only when some moving part is
        /// configured. On a client it sends to the server only while the local player sits in seat
        /// 0; on the server it broadcasts to clients. The send time is stamped only after a send,
        /// so a client not in seat 0 keeps checking every frame.
        /// </summary>
        private void TrySendVisualsNetworkIfNeeded()
        {
            try
            {
                if (world == null) return;
                if (!HasAnyVisualsConfigured()) return;

                float now = Time.time;
                // 0.12 s between sends is about eight updates per second.
                if (now - _netVisualLastSent < 0.12f) return;

                float eng = engineSpool01;
                float roll = lastRollVisual;
                float pitch = lastPitchVisual;
                float prop = propSpinAngle;
                float wheel = wheelSpinAngle;
                int flight = (int)flightMode;
                bool gDown = gearIsDown;
                int flap = (int)flapMode;
                float yaw = lastYawVisual;

                if (world.IsRemote())
                {
                    EntityPlayerLocal lp = world.GetPrimaryPlayer();
                    if (lp != null && lp.AttachedToEntity != null &&
                        lp.AttachedToEntity.entityId == entityId)
                    {
                        int seat = lp.AttachedToEntity.FindAttachSlot(lp);
                        if (seat == 0)
                        {
                            try
                            {
                                NetPackageAirplaneVisualsSync pkg = NetPackageManager
                                    .GetPackage<NetPackageAirplaneVisualsSync>()
                                    .Setup(entityId, eng, roll, pitch, prop, wheel, gDown, flap, yaw, flight);

                                SingletonMonoBehaviour<ConnectionManager>.Instance?.SendToServer(pkg, false);
                                _netVisualLastSent = now;
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    try
                    {
                        // The server reads the mode again through GetFlightModeInt just before
                        // building the package.
                        flight = GetFlightModeInt();
                        NetPackageAirplaneVisualsSync pkg = NetPackageManager
                            .GetPackage<NetPackageAirplaneVisualsSync>()
                            .Setup(entityId, eng, roll, pitch, prop, wheel, gDown, flap, yaw, flight);

                        SingletonMonoBehaviour<ConnectionManager>.Instance?
                            .SendPackage(pkg, false, -1, -1, -1, null, 192, false);
                        _netVisualLastSent = now;
                    }
                    catch { }
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Applies synced visuals by overwriting local state. Prop and wheel angles go to the
        /// network targets that AnimatePropSpin and AnimateWheelVisuals ease toward on remote
        /// copies. Flap and flight mode are clamped to 0..2, the valid enum range, and the
        /// hover-only object is refreshed after the mode is set.
        /// </summary>
        public void ApplyNetworkVisualState(float engine, float rollVisual, float pitchVisual, float propAngle, float wheelAngle, bool gearDown, int flapModeInt, float yawVisual, int flightModeInt)
        {
            try
            {
                engineSpool01 = engine;
                lastRollVisual = rollVisual;
                lastPitchVisual = pitchVisual;
                netPropSpinAngle = propAngle;
                netWheelSpinAngle = wheelAngle;

                // Gear only changes here once the gear animator has been resolved on this copy.
                SetGearDown(gearDown);

                flapMode = (FlapMode)Mathf.Clamp(flapModeInt, 0, 2);

                lastYawVisual = yawVisual;
                
                try { flightMode = (FlightMode)Mathf.Clamp(flightModeInt, 0, 2); } catch { }
                ApplyTvolActiveParent();
            }
            catch { }
        }

        /// <summary>
        /// True when any prop, rotor tilt, flap, aileron, rudder or wheel visual resolved; with
        /// none, no visual packages are sent.
        /// </summary>
        private bool HasAnyVisualsConfigured()
        {
            if ((tPropSpins != null && tPropSpins.Count > 0) ||
                (tRotorTilts != null && tRotorTilts.Count > 0))
                return true;

            if (tFlapL != null || tFlapR != null) return true;
            if (tAilL != null || tAilR != null) return true;
            if (tRudders != null && tRudders.Count > 0) return true;

            if (wheelVisuals != null && wheelVisuals.Count > 0) return true;

            return false;
        }

        /// <summary>
        /// Runs only on the owning copy. Without a driver it sets gravity by mode, holds buoyancy
        /// and runs the hover autopilot when armed and occupied. With a driver it applies a queued
        /// mode toggle, leaves hover mode when hover is disabled, hands ground mode to the base
        /// class, and otherwise runs either the hover controller or the fixed-wing model.
        /// </summary>
        public override void PhysicsInputMove()
        {
            if (isEntityRemote) return;
            if (rb == null) rb = vehicleRB;
            if (rb == null) return;
            // Runs before any mode logic in every owned physics step.
            VehicleUnderwaterLimiter.Apply(this);


            // ----------------------------
            // NO CONDUCTOR (piloto automático)
            // ----------------------------
            if (!hasDriver)
            {
                // Gravity stays on only in fixed-wing mode, so an empty hovering vehicle keeps its
                // position unless the autopilot drives it.
                rb.useGravity = (flightMode == FlightMode.Plane);
                VehicleBuoyancy.HoldInPlace(this, rb);

                // Only run autopilot physics if autopilot is armed and there is at least one occupant
                if (VehicleAutopilotManager.Get(entityId) && VehicleAutopilotManager.HasAnyOccupantStable(this, 1.75f))
                {
                    // The autopilot also requires hover mode and autopilot permissions; see
                    // ShouldRunAutoInputTVOL.
                    if (ShouldRunAutoInputTVOL())
                        AutopilotTVOLPhysicsTick();
                }
                else
                {
                    // With no occupant the autopilot state is cleared so it can't resume on its
                    // own.
                    VehicleAutopilotManager.ClearIfNoOccupants(this, 1.75f);
                }

                return;
            }

            // ----------------------------
            // TOGGLE (rising edge): Vanilla <-> TVOL o 3-modos-vanilla (Delorean)
            // ----------------------------
            if ((enableTVOL || enableVanillaCycle) && allowTVOLToggle && _tvolToggleQueued)
            {
                // Cleared before switching so one key press changes mode exactly once.
                _tvolToggleQueued = false;

                FlightMode prev = flightMode;

                if (enableVanillaCycle)
                {
                    if (vanillaTvolOnly)
                    {
                        // Delorean: legacy Vanilla <-> TVOL
                        flightMode = (flightMode == FlightMode.TVOL) ? FlightMode.Vanilla : FlightMode.TVOL;
                    }
                    else
                    {
                        // Delorean 3-mode cycle: Vanilla -> TVOL -> Plane -> Vanilla
                        switch (flightMode)
                        {
                            case FlightMode.Vanilla: flightMode = FlightMode.TVOL; break;
                            case FlightMode.TVOL: flightMode = FlightMode.Plane; break;
                            default: flightMode = FlightMode.Vanilla; break; // Plane (u otro) -> Vanilla
                        }
                    }
                }
                else
                {
                    // Without the vanilla cycle the key flips between fixed-wing and hover only;
                    // ground mode is never entered.
                    flightMode = (flightMode == FlightMode.Plane) ? FlightMode.TVOL : FlightMode.Plane;
                }

                // Flight sound is on for hover and fixed-wing, off for ground mode.
                ApplyFlightSoundMode(flightMode != FlightMode.Vanilla);

                // Uses the old and new mode to pick the clip.
                PlayTransitionSound(prev, flightMode);
                
                ApplyTvolActiveParent();

                // Entering hover mode adds a one-off angular acceleration of -2 times the current
                // spin to cut leftover rotation.
                if (flightMode == FlightMode.TVOL)
                    rb.AddTorque(-rb.angularVelocity * 2f, ForceMode.Acceleration);

                // Vanilla/Plane: restaurar fricción original de las ruedas
                if (flightMode == FlightMode.Vanilla || flightMode == FlightMode.Plane) RestoreStockWheelFriction();

                // Restarts the inertia ramps used by the drag and damping terms.
                lastModeSwitchTime = Time.time;
            }

            // ----------------------------
            // ÚLTIMO RECURSO: si TVOL disabled, no puedes estar en TVOL
            // ----------------------------
            if (!enableTVOL && flightMode == FlightMode.TVOL)
                flightMode = enableVanillaCycle ? FlightMode.Vanilla : FlightMode.Plane;

            // ----------------------------
            // VANILLA: delega TODO a EntityVehicle (coche normal) y sale
            // ----------------------------
            if (flightMode == FlightMode.Vanilla)
            {
                // Restaurar ruedas si fueron suprimidas al cambiar a Vanilla
                if (wheelsSuppressed)
                {
                    // Wheels disabled by suppression are switched back on before the base vehicle
                    // drives.
                    wheelsSuppressed = false;
                    if (cachedWheels != null)
                        for (int i = 0; i < cachedWheels.Length; i++)
                        {
                            WheelCollider w = cachedWheels[i]?.wheelC;
                            if (w != null) w.enabled = true;
                        }
                }

                // En Vanilla NO queremos nuestra física TVOL/Plane.
                rb.useGravity = false;

                // Zeroing spool stops prop spin, rotor wash and sound load while driving on the
                // ground.
                engineSpool01 = 0f;
                // Ground mode is fully the base vehicle's physics.
                base.PhysicsInputMove();
                return;
            }

            // ----------------------------
            // TVOL/PLANE: input
            // ----------------------------
            float moveForward = movementInput.moveForward;
            // Values inside controlDeadZone, 0.08 by default, are treated as 0.
            float moveForwardClamped = Mathf.Abs(moveForward) > controlDeadZone ? moveForward : 0f; // W/S
            float moveStrafeClamped = Mathf.Abs(movementInput.moveStrafe) > controlDeadZone ? movementInput.moveStrafe : 0f;     // A/D

            // Yaw keys (Q/R)
            float yawKeyClampedStrafe = ReadYawInput();
            // Stored for the rudder visuals and the network state.
            lastYawVisual = yawKeyClampedStrafe;

            // ¿Motor OK?
            bool engineOK = VanillaEngineOK();

            // ----------------------------
            // TVOL MODE
            // ----------------------------
            if (enableTVOL && flightMode == FlightMode.TVOL)
            {
                // Motor al máximo si hay combustible, sino cae a 0
                float targetSpool = engineOK ? 1f : 0f;
                // Spool ramps toward 1 while the engine can run and toward 0 otherwise; with
                // throttleUpRate 2.5 and a 0.02 s step it rises 0.05 per step and reaches full in
                // 0.4 s.
                float rampTVOL = (targetSpool > engineSpool01) ? throttleUpRate : throttleDownRate;
                engineSpool01 = Mathf.MoveTowards(engineSpool01, targetSpool, rampTVOL * Time.fixedDeltaTime);

                // Vertical velocity controller state: -1..1
                float moveUpDown = (movementInput.jump ? 1f : 0f) - (movementInput.down ? 1f : 0f);


                // Hover uses jump and down as a climb or descent command from -1 to 1.
                float verticalCommand = moveUpDown;

                // Horizontal velocity input: W/S = forward/back
                float moveForwardInput = Mathf.Abs(movementInput.moveForward) > controlDeadZone ? movementInput.moveForward : 0f;

                // invertPitch flips the forward command, so W then tilts back.
                if (invertPitch)
                    moveForwardInput = -moveForwardInput;

                // A/D drives roll and, through the four-argument ApplyTVOL overload, planar yaw as
                // well.
                float horizontalCommand = moveStrafeClamped;
                lastRollVisual = horizontalCommand;
                lastPitchVisual = moveForwardInput;

                lastTVOLYawCmd = Mathf.Clamp(horizontalCommand, -1f, 1f);

                // Applies gravity, hover lift, tilt, translation, yaw and damping; see ApplyTVOL.
                ApplyTVOL(verticalCommand, moveForwardInput, horizontalCommand, yawKeyClampedStrafe, engineOK);

                // In hover mode this zeroes wheel grip and torque.
                UpdateWheelState();
                
                // ---- Guardar comandos para autopiloto TVOL ----
                ap_lastTVOL_UpCmd = verticalCommand;
                ap_lastTVOL_PitchCmd = moveForwardInput;
                ap_lastTVOL_RollCmd = horizontalCommand;
                ap_lastYawKey = yawKeyClampedStrafe;
                ap_lastEngineSpool01 = engineSpool01;
            }
            // ----------------------------
            // PLANE MODE
            // ----------------------------
            else
            {
                // Fixed-wing mode always uses engine gravity, undoing the manual gravity used in
                // hover mode.
                rb.useGravity = true;
                // Holding S drops the floor to 0 to cut power; otherwise spool never targets less
                // than idleThrottle while the engine runs. W at 0.5 with idle 0.06 targets 0.5, no
                // input targets 0.06, and S targets 0.
                bool forceIdle = moveForwardClamped < 0f;

                float throttle = Mathf.Clamp01(moveForwardClamped);
                float minThrottle = forceIdle ? 0f : (engineOK ? Mathf.Clamp01(idleThrottle) : 0f);
                float targetSpool = engineOK ? Mathf.Max(throttle, minThrottle) : 0f;

                float rate = (targetSpool > engineSpool01) ? throttleUpRate : throttleDownRate;
                engineSpool01 = Mathf.MoveTowards(engineSpool01, targetSpool, rate * Time.fixedDeltaTime);

                // In fixed-wing mode jump and down are the pitch controls, not W/S.
                float pitchInput = (movementInput.jump ? 1f : 0f) - (movementInput.down ? 1f : 0f);

                if (invertPitch)
                    pitchInput = -pitchInput;

                // Thrust along the nose scales linearly with spool; as a force its effect depends
                // on mass, as an acceleration it does not.
                if (engineSpool01 > 0.0001f)
                {
                    rb.AddForce(transform.forward * (engineThrust * engineSpool01),
                        thrustAsAcceleration ? ForceMode.Acceleration : ForceMode.Force);
                }

                // Drag, lift and extra gravity; see ApplyAeroForces.
                ApplyAeroForces(pitchInput);

                float speed = rb.velocity.magnitude;

                // airfoil goes from 0 to 1 as speed rises from 0 to 1.5 times stallSpeed, 27 m/s
                // with the default 18; pitch and roll scale fully with it, while yaw keeps at
                // least 20% authority even when stopped.
                float airfoil = Mathf.InverseLerp(0f, stallSpeed * 1.5f, speed);
                float ctrl = Mathf.Max(airfoil, 0.2f);

                // A/D adds a small share of yaw, turnCoordination (0.08 by default), on top of the
                // yaw keys.
                float effYaw = yawKeyClampedStrafe + moveStrafeClamped * turnCoordination;

                // Torques in local axes: X pitch, Y yaw, Z roll, with roll taking the negated
                // strafe input.
                rb.AddRelativeTorque(
                    new Vector3(pitchInput * pitchTorque * airfoil,
                                effYaw * yawTorque * ctrl,
                                -moveStrafeClamped * rollTorque * airfoil),
                    ForceMode.Force);

                // Damping and auto-level run after the control torques in the same step.
                ApplyPlaneAngularDamping();
                ApplyPlaneSAS(moveStrafeClamped);

                // In fixed-wing mode grounded wheels get stock friction and airborne wheels none.
                UpdateWheelState();
                lastRollVisual = moveStrafeClamped;
                lastPitchVisual = pitchInput;
            }
        }

        /// <summary>
        /// Picks a clip name by the from/to pair; a pair with no clip name configured, or with no
        /// case here, plays nothing.
        /// </summary>
        private void PlayTransitionSound(FlightMode from, FlightMode to)
        {
            string clip = "";
            if (from == FlightMode.Vanilla && to == FlightMode.TVOL) clip = soundVanillaToTvol;
            else if (from == FlightMode.TVOL && to == FlightMode.Vanilla) clip = soundTvolToVanilla;
            else if (from == FlightMode.TVOL && to == FlightMode.Plane) clip = soundTvolToPlane;
            else if (from == FlightMode.Plane && to == FlightMode.TVOL) clip = soundPlaneToTvol;
            else if (from == FlightMode.Plane && to == FlightMode.Vanilla) clip = soundPlaneToVanilla;

            if (!string.IsNullOrEmpty(clip))
            {
                // NO silenciar el gearbox al cambiar modo con el avión estacionario
                Patch_FlightGearSound.AllowNextPlayOneShot = true;
                // Plays by name through the entity's one-shot sound call at volume 1.
                this.PlayOneShot(clip, false, false, false, null, 1f);
            }
        }

        /// <summary>
        /// In ground mode wheels 0 and 1 take the steering angle and the rest are set straight; in
        /// the flight modes only wheel 0 steers. The wheel order from the base vehicle therefore
        /// decides which wheels turn.
        /// </summary>
        public override void UpdateWheelsSteering()
        {
            if (flightMode == FlightMode.Vanilla && cachedWheels != null && cachedWheels.Length > 0)
            {
                int wheelCount = cachedWheels.Length;

                // Front wheels 0 y 1 girados
                if (wheelCount > 0 && cachedWheels[0]?.wheelC != null)
                    cachedWheels[0].wheelC.steerAngle = wheelDir;

                if (wheelCount > 1 && cachedWheels[1]?.wheelC != null)
                    cachedWheels[1].wheelC.steerAngle = wheelDir;

                // Rear wheels (2..n) en recto
                for (int i = 2; i < wheelCount; i++)
                {
                    if (cachedWheels[i]?.wheelC != null)
                        cachedWheels[i].wheelC.steerAngle = 0f;
                }
            }
            else if (cachedWheels != null && cachedWheels.Length > 0 && cachedWheels[0]?.wheelC != null)
            {
                // TVOL / Plane: solo la primera rueda girada
                cachedWheels[0].wheelC.steerAngle = wheelDir;
            }
        }

        /// <summary>
        /// angularDamping works inversely, 1 meaning none. With the default 0.995, d is 0.005 and
        /// the torque is -0.125 times the angular velocity as an acceleration each step.
        /// </summary>
        private void ApplyPlaneAngularDamping()
        {
            if (rb == null) return;

            float d = Mathf.Clamp01(1f - angularDamping);
            if (d <= 0f) return;

            rb.AddTorque(-rb.angularVelocity * (d * 25f), ForceMode.Acceleration);
        }

        /// <summary>
        /// Stability assist in fixed-wing mode: while upright it damps all spin, then, with no roll
        /// input, pushes the body toward wings-level. Only the part of the level error about the
        /// nose axis is used, so the pitch difference to level flight doesn't add torque.
        /// </summary>
        private void ApplyPlaneSAS(float rollInput)
        {
            if (rb == null) return;
            if (!planeSAS) return;

            Vector3 worldUp = Vector3.up;

            // SAS solo cuando no estás boca abajo
            float uprightSign = Vector3.Dot(transform.up, worldUp);
            if (uprightSign <= 0f) return;

            // 1) Estabilizar giro (amortiguar cualquier rotación residual)
            float airDamp = Mathf.Clamp01(1f - planeSASAngDamp);
            if (airDamp > 0.0001f)
                rb.AddTorque(-rb.angularVelocity * (airDamp * 80f), ForceMode.Acceleration);

            // 2) Auto-level SOLO si no estás haciendo giro manual (roll input ~ 0)
            if (Mathf.Abs(rollInput) > controlDeadZone) return;

            worldUp = Vector3.up;
            // Pointing straight up or down leaves no horizontal heading, so auto-level is skipped.
            Vector3 fwdFlat = Vector3.ProjectOnPlane(transform.forward, worldUp);
            if (fwdFlat.sqrMagnitude < 1e-6f) return;
            fwdFlat.Normalize();

            // The level target keeps the current heading with no pitch or roll.
            Quaternion targetLevel = Quaternion.LookRotation(fwdFlat, worldUp);
            Quaternion errLevel = targetLevel * Quaternion.Inverse(transform.rotation);

            float angLevel;
            Vector3 axLevel;
            errLevel.ToAngleAxis(out angLevel, out axLevel);
            // ToAngleAxis returns 0..360; larger than 180 is wrapped so the error takes the
            // shorter way round.
            if (angLevel > 180f) angLevel -= 360f;

            // Ruido mínimo → ignorar
            if (Mathf.Abs(angLevel) < 0.01f || axLevel.sqrMagnitude < 1e-6f)
                return;

            // Aplica torque sobre el eje forward del cuerpo
            Vector3 bodyForward = transform.forward.normalized;

            // angular error projected on body axis
            float rollErrAligned = Vector3.Dot(axLevel.normalized, bodyForward) * angLevel;
            // A 10° roll error is 0.1745 rad times planeSASTorque 6000, about 1047; the cap is
            // max(100, 7500), so it passes unclamped.
            float rad = rollErrAligned * Mathf.Deg2Rad;

            Vector3 sasTorque = bodyForward * (rad * planeSASTorque);

            // Clamp sane
            float maxT = Mathf.Max(100f, planeSASTorque * 1.25f);
            if (sasTorque.sqrMagnitude > maxT * maxT)
                sasTorque = sasTorque.normalized * maxT;

            rb.AddTorque(sasTorque, ForceMode.Force);
        }

        /// <summary>
        /// Simple aerodynamics in local axes: quadratic side and vertical drag, lift from angle of
        /// attack with a stall fade and takeoff assist, forward drag with an AoA term, then extra
        /// gravity when slow in the air. Below 0.5 m/s it returns at once, including the extra
        /// gravity part at the end.
        /// </summary>
        private void ApplyAeroForces(float pitchInput)
        {
            if (rb == null) return;

            Vector3 velWorld = rb.velocity;
            float speed = velWorld.magnitude;
            if (speed < 0.5f) return;

            // Blend tras un cambio de modo
            float timeSinceSwitch = Time.time - lastModeSwitchTime;
            float inertiaBlend = 1f;
            if (timeSinceSwitch < Mathf.Max(0.001f, tvolModeSwitchInertiaDuration))
                inertiaBlend = Mathf.Clamp01(timeSinceSwitch / Mathf.Max(0.001f, tvolModeSwitchInertiaDuration));

            Vector3 velLocal = transform.InverseTransformDirection(velWorld);

            float vx = velLocal.x;
            float vy = velLocal.y;
            float vz = velLocal.z;

            float rho = airDensity;
            float A = Mathf.Max(0.01f, wingArea);

            // v times |v| gives drag that grows with the square of speed while keeping the sign
            // needed to oppose the motion.
            float fx = -0.5f * rho * A * sideDrag * vx * Mathf.Abs(vx);
            float fy = -0.5f * rho * A * verticalDrag * vy * Mathf.Abs(vy);

            float lift = 0f;
            float drag = 0f;

            // Lift is computed only while the forward component is above -2 m/s; faster backward
            // motion takes the reverse branch.
            bool hasForwardComp = vz > -2.0f;

            if (hasForwardComp)
            {
                Vector3 relLocal = -velLocal;
                float relMag = relLocal.magnitude;

                if (relMag > 0.001f)
                {
                    // Angle of attack from the relative wind in the Y-Z plane, atan2 of -vy over
                    // vz with vz floored at 0.001: level flight gives 0, sinking at 5 m/s while
                    // moving 50 m/s forward gives about 5.7°.
                    Vector2 plane = new Vector2(relLocal.z, relLocal.y);
                    float aoa = Mathf.Atan2(plane.y, Mathf.Max(0.001f, -plane.x));

                    float aoaDeg = Mathf.Clamp(aoa * Mathf.Rad2Deg, -maxAoADeg, maxAoADeg);
                    aoa = aoaDeg * Mathf.Deg2Rad;

                    // Lift coefficient is linear in AoA, 5 per radian times liftScale; at 5.7°
                    // (0.0997 rad) with 0.9 that is about 0.45.
                    float clSlope = 5.0f;
                    float cl = aoa * clSlope * liftScale;

                    float vForward = Mathf.Max(0f, vz);
                    // Under stallSpeed lift fades linearly with forward speed; at 9 m/s with a
                    // stall speed of 18, cl is halved.
                    if (vForward < stallSpeed)
                    {
                        float stallK = Mathf.Clamp01(vForward / Mathf.Max(0.01f, stallSpeed));
                        cl *= stallK;
                    }

                    float assistAdd = 0f;
                    // Assist applies only while pitchInput is negative and forward speed is under
                    // stallSpeed times takeoffAssistSpeedMul, 21.6 m/s by default; it grows
                    // linearly toward takeoffAssistMax as speed falls, so 10.8 m/s gives 0.175.
                    if (takeoffAssistEnabled && pitchInput < 0f && vForward < (stallSpeed * takeoffAssistSpeedMul))
                    {
                        float lowT = 1f - Mathf.Clamp01(vForward / Mathf.Max(0.01f, stallSpeed * takeoffAssistSpeedMul));
                        assistAdd = takeoffAssistMax * lowT;
                    }

                    // Dynamic pressure uses total speed, not only the forward part.
                    float qAero = 0.5f * rho * speed * speed;

                    lift = qAero * A * cl * (1f + assistAdd);

                    // Lift is capped at maxLiftG times weight, never below 0.5 g; with the default
                    // 2.8 a 1000 kg body gets at most 27468 N.
                    float maxLiftForce = rb.mass * 9.81f * Mathf.Max(0.5f, maxLiftG);
                    lift = Mathf.Clamp(lift, -maxLiftForce, maxLiftForce);

                    // The drag coefficient grows with AoA squared and acts only along local Z.
                    float cdInduced = baseDrag + inducedDrag * (aoa * aoa);
                    drag = -0.5f * rho * A * cdInduced * vz * Mathf.Abs(vz);
                }
            }
            else
            {
                // En “reversa”: drag un poco más fuerte para que pueda perder velocidad en el aire
                float cdBack = Mathf.Max(0.02f, baseDrag * 2.0f);
                // Backward motion uses twice baseDrag, at least 0.02; with 0.016 that is 0.032.
                drag = -0.5f * rho * A * cdBack * vz * Mathf.Abs(vz);
                lift = 0f;
            }

            // Blend en drag lateral/vertical/frontal; la sustentación va aparte
            rb.AddRelativeForce(new Vector3(fx * inertiaBlend, fy * inertiaBlend, drag * inertiaBlend), ForceMode.Force);
            // Lift is applied along local up, so it tilts with the body.
            if (lift != 0f) rb.AddRelativeForce(new Vector3(0f, lift, 0f), ForceMode.Force);

            bool grounded = IsAnyWheelGrounded();

            if (grounded)
            {
                // Any grounded wheel resets the airborne timer and the extra gravity at once.
                airborneTimer = 0f;
                extraGravity01 = 0f;
            }
            else
            {
                airborneTimer += Time.fixedDeltaTime;

                // 1) pequeño retardo tras despegar
                bool delayOk = airborneTimer >= 0.2f;

                // 2) más caída cuanto más lento vas en el aire
                float speedNow = speed;

                // t is 1 at or below fallSpeedThreshold and 0 at 1.25 times it: with 16, full
                // extra gravity under 16 m/s, none above 20, half at 18.
                float t = 1f - Mathf.InverseLerp(
                    fallSpeedThreshold,
                    fallSpeedThreshold * 1.25f,
                    speedNow
                );
                t = Mathf.Clamp01(t);

                float targetExtraGrav = delayOk ? t : 0f;

                // Eased at 2.5 per second, so going from none to full takes 0.4 s.
                extraGravity01 = Mathf.MoveTowards(extraGravity01, targetExtraGrav, Time.fixedDeltaTime * 2.5f);

                // With extraFallMultiplier 1.6 at full blend this adds 1.6 g of downward
                // acceleration on top of normal gravity.
                float extraMul = Mathf.Max(0f, extraFallMultiplier) * extraGravity01;
                if (extraMul > 0.0001f)
                    rb.AddForce(Physics.gravity * extraMul, ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// True while UpdateWheelState has disabled all wheel colliders in flight; clearing it must
        /// go with enabling the colliders again.
        /// </summary>
        private bool wheelsSuppressed = false;
        public bool rotorWashDebug = false;
        public bool rotorWashEnabled = true;

        public float wheelDisableAgl = 3.5f;
        /// <summary>
        /// Height under which wheels may be re-enabled in UpdateWheelState's ground-mode branch.
        /// </summary>
        public float wheelEnableAgl  = 2f;     // altura a la que reactivamos
        
        private float _airborneForWheelsTimer = 0f;
        public float wheelSuppressDelay = 0.3f;

        // Wheels (visual only)
        public int maxWheelVisualSlots = 64;
        public Vector3 wheelSpinAxisLocal = new Vector3(1f, 0f, 0f); // típico WheelCollider spin axis
        public float wheelSpinSpeed = 120f;                          // multiplicador visual deg/s
        
        /// <summary>
        /// Sets wheel grip by mode after the forces of a physics step. The last branch runs for any
        /// mode other than hover and fixed-wing: it suppresses the wheels when airborne and fast,
        /// and re-enables them on ground contact or after a short time close to the ground.
        /// </summary>
        private void UpdateWheelState()
        {
            if (cachedWheels == null || cachedWheels.Length == 0) return;
            if (rb == null) return;

            // Comportamiento por modo:
            // - TVOL: neutraliza las ruedas (sin fricción ni torque)
            // - Plane: fricción original en suelo, neutra en el aire
            // - Vanilla / otros: lógica AGL/velocidad (disable/enable)

            if (flightMode == FlightMode.TVOL)
            {
                // Zero-friction curves with no torque let the hover controller move the body
                // without wheel grip.
                for (int i = 0; i < cachedWheels.Length; i++)
                {
                    WheelCollider w = cachedWheels[i]?.wheelC;
                    if (w == null || !w.enabled) continue;
                    w.motorTorque = 0f;
                    w.brakeTorque = 0f;
                    w.forwardFriction = _zeroFriction;
                    w.sidewaysFriction = _zeroFriction;
                }

                return;
            }

            if (flightMode == FlightMode.Plane)
            {
                for (int i = 0; i < cachedWheels.Length; i++)
                {
                    WheelCollider w = cachedWheels[i]?.wheelC;
                    if (w == null || !w.enabled) continue;
                    // Grounded wheels get their stock curves back; airborne wheels lose grip and
                    // torque so they don't pull the body.
                    if (w.isGrounded)
                    {
                        if (stockForward != null && i < stockForward.Length) w.forwardFriction = stockForward[i];
                        if (stockSideways != null && i < stockSideways.Length) w.sidewaysFriction = stockSideways[i];
                    }
                    else
                    {
                        w.motorTorque = 0f;
                        w.brakeTorque = 0f;
                        w.forwardFriction = _zeroFriction;
                        w.sidewaysFriction = _zeroFriction;
                    }
                }
                return;
            }

            // Vanilla / otros: comportamiento original por altura/velocidad

            float speed = rb.velocity.magnitude;
            // With the defaults, 18 times 1.05 gives 18.9 m/s, the speed above which wheels may be
            // suppressed or given high-speed friction.
            float disableWheelsSpeed = stallSpeed * wheelDisableSpeedMul;

            // --- 1) Medir AGL y nearGround (tolerancia) ---
            float agl = GetAltitudeAGL();
            // Counts continuous time under wheelEnableAgl; re-enabling needs 0.10 s of it plus low
            // speed or a fall faster than 0.5 m/s.
            bool nearGndNow = (agl <= wheelEnableAgl);          // zona ON
            if (nearGndNow) _wheelEnableNearGroundTimer += Time.fixedDeltaTime;
            else _wheelEnableNearGroundTimer = 0f;

            // A falling body can re-enable its wheels even above the speed threshold.
            bool fallingNow = (rb.velocity.y < -0.5f);

            // --- 2) ¿Debería estar activo? ---
            bool shouldEnableWheels =
                nearGndNow && _wheelEnableNearGroundTimer >= 0.10f && (speed <= disableWheelsSpeed || fallingNow);

            // --- 3) ¿Hay suelo bajo? ---
            bool anyGrounded = false;
            // Only enabled wheels count, so suppressed wheels never report ground.
            for (int i = 0; i < cachedWheels.Length; i++)
            {
                var w0 = cachedWheels[i]?.wheelC;
                if (w0 == null || !w0.enabled) continue;
                if (w0.isGrounded) { anyGrounded = true; break; }
            }

            // Seconds with no grounded wheel, checked against PROBE_INTERVAL before suppressing.
            if (anyGrounded) _wheelAirborneTimer = 0f;
            else _wheelAirborneTimer += Time.fixedDeltaTime;


            // --- 4) Si estaban suprimidas: reactivar con suelo o con "shouldEnableWheels" ---
            if (wheelsSuppressed)
            {
                // Re-enabling restores the stock friction captured at Init on every wheel.
                if (anyGrounded || shouldEnableWheels)
                {
                    wheelsSuppressed = false;

                    for (int i = 0; i < cachedWheels.Length; i++)
                    {
                        var w0 = cachedWheels[i]?.wheelC;
                        if (w0 == null) continue;

                        w0.enabled = true;

                        if (stockForward != null && i < stockForward.Length) w0.forwardFriction = stockForward[i];
                        if (stockSideways != null && i < stockSideways.Length) w0.sidewaysFriction = stockSideways[i];
                    }
                }
                else
                {
                    // sigue apagado hasta reenable
                    for (int i = 0; i < cachedWheels.Length; i++)
                    {
                        var w0 = cachedWheels[i]?.wheelC;
                        if (w0 != null) w0.enabled = false;
                    }
                    // While suppressed the rest of the method is skipped.
                    return; // mientras esté suprimido, no sigas tocando estado
                }
            }
            else
            {
                // --- 5) Si está activo y decide suprimir ---
                bool shouldSuppress = (!anyGrounded) && (_wheelAirborneTimer >= PROBE_INTERVAL) && (speed > disableWheelsSpeed);
                // Suppression needs no grounded wheel for at least PROBE_INTERVAL (0.15 s) and
                // speed above the threshold.
                if (shouldSuppress)
                {
                    wheelsSuppressed = true;
                    _wheelEnableNearGroundTimer = 0f; // IMPORTANT: requiere re-enter near-ground para ON

                    for (int i = 0; i < cachedWheels.Length; i++)
                    {
                        var w0 = cachedWheels[i]?.wheelC;
                        if (w0 != null) w0.enabled = false;
                    }
                    return;
                }
            }

            // --- 6) Estilo normal cuando están habilitadas (medio arcade) ---
            if (anyGrounded)
            {
                // Fast ground roll gets reduced grip: both curves take wheelHighSpeedFriction
                // stiffness with extremum and asymptote slip equal to wheelHighSpeedSlip, 0.25 and
                // 1.6 by default.
                if (speed > disableWheelsSpeed)
                {
                    for (int i = 0; i < cachedWheels.Length; i++)
                    {
                        var wc = cachedWheels[i]?.wheelC;
                        if (wc == null || !wc.enabled) continue;

                        var ff = wc.forwardFriction;
                        ff.stiffness = wheelHighSpeedFriction;
                        ff.extremumSlip = wheelHighSpeedSlip;
                        ff.asymptoteSlip = wheelHighSpeedSlip;
                        wc.forwardFriction = ff;

                        var sf = wc.sidewaysFriction;
                        sf.stiffness = wheelHighSpeedFriction;
                        sf.extremumSlip = wheelHighSpeedSlip;
                        sf.asymptoteSlip = wheelHighSpeedSlip;
                        wc.sidewaysFriction = sf;
                    }
                }
                else
                {
                    // At low speed the stock curves are restored.
                    for (int i = 0; i < cachedWheels.Length; i++)
                    {
                        var wc = cachedWheels[i]?.wheelC;
                        if (wc == null || !wc.enabled) continue;

                        if (stockForward != null && i < stockForward.Length) wc.forwardFriction = stockForward[i];
                        if (stockSideways != null && i < stockSideways.Length) wc.sidewaysFriction = stockSideways[i];
                    }
                }
            }
        }
        
        // Cache and restore friction when suppressing/enabling wheels
        private WheelFrictionCurve[] stockForward = null;
        /// <summary>
        /// Per-wheel friction captured once at Init, indexed like cachedWheels; entries for null
        /// wheels keep default values.
        /// </summary>
        private WheelFrictionCurve[] stockSideways = null;

        // Neutral friction used while suppressed
        private static readonly WheelFrictionCurve _zeroFriction = new WheelFrictionCurve
        {
            extremumSlip  = 1f,
            extremumValue = 0f,
            asymptoteSlip = 2f,
            asymptoteValue= 0f,
            stiffness     = 0f
        };

        private void CacheWheelFriction()
        {
            // cache friction of WheelColliders on load
            if (cachedWheels == null || cachedWheels.Length == 0) return;
            // Arrays are sized to cachedWheels so restores can index them directly.
            stockForward = new WheelFrictionCurve[cachedWheels.Length];
            stockSideways = new WheelFrictionCurve[cachedWheels.Length];
            for (int i = 0; i < cachedWheels.Length; i++)
            {
                WheelCollider w = cachedWheels[i]?.wheelC;
                if (w == null) continue;
                stockForward[i] = w.forwardFriction;
                stockSideways[i] = w.sidewaysFriction;
            }
        }

        /// <summary>
        /// Puts the Init friction back on every enabled wheel; disabled wheels keep their current
        /// curves.
        /// </summary>
        private void RestoreStockWheelFriction()
        {
            // restore cached friction (no-op if not cached)
            if (cachedWheels == null || stockForward == null || stockSideways == null) return;
            for (int i = 0; i < cachedWheels.Length; i++)
            {
                WheelCollider w = cachedWheels[i]?.wheelC;
                if (w == null || !w.enabled) continue;
                if (i < stockForward.Length) w.forwardFriction = stockForward[i];
                if (i < stockSideways.Length) w.sidewaysFriction = stockSideways[i];
            }
        }
        
        /// <summary>
        /// Runs once per instance, marked by the flag set at the end, and turns off contacts
        /// between each wheel collider and each non-trigger collider attached to the vehicle's
        /// rigidbody. The counts are logged.
        /// </summary>
        private void IgnoreWheelVsBodyCollisions()
        {
            if (_wheelBodyCollisionsIgnored) return;
            if (cachedWheels == null || cachedWheels.Length == 0) return;
            if (rb == null) return;

            // 1) recoger colliders de ruedas (WheelCollider es un Collider)
            var wheelColliders = new System.Collections.Generic.HashSet<Collider>();
            for (int i = 0; i < cachedWheels.Length; i++)
            {
                var wc = cachedWheels[i]?.wheelC;
                if (wc != null) wheelColliders.Add(wc);
            }
            // Nothing is marked done when no wheel collider exists, so the method can run again
            // later.
            if (wheelColliders.Count == 0) return;

            // 2) recoger colliders del rigidbody del vehículo (los “del body”)
            var all = rb.GetComponentsInChildren<Collider>(true);

            int pairs = 0;
            int bodyCols = 0;

            for (int i = 0; i < all.Length; i++)
            {
                var c = all[i];
                if (c == null) continue;
                if (c.isTrigger) continue;              // no nos interesan triggers
                if (wheelColliders.Contains(c)) continue; // saltar wheels

                // solo añadimos si pertenece al rigidbody del vehicle
                if (c.attachedRigidbody != rb) continue;

                bodyCols++;

                // 3) ignorar cada rueda contra este collider
                foreach (var wc in wheelColliders)
                {
                    if (wc == null) continue;
                    try
                    {
                        Physics.IgnoreCollision(wc, c, true);
                        pairs++;
                    }
                    catch { }
                }
            }

            _wheelBodyCollisionsIgnored = true;
            Log.Out($"[EntityAirplanePro] IgnoreCollision wheels<->body: {wheelColliders.Count} wheels x {bodyCols} body colliders, {pairs} pairs set");
        }
        
        /// <summary>
        /// Disabled wheels count as not grounded, so suppressed wheels read as airborne.
        /// </summary>
        private bool IsAnyWheelGrounded()
        {
            if (cachedWheels == null || cachedWheels.Length == 0) return false;
            for (int i = 0; i < cachedWheels.Length; i++)
            {
                WheelCollider wc = cachedWheels[i]?.wheelC;
                if (wc != null && wc.enabled && wc.isGrounded) return true;
            }
            return false;
        }
        
        /// <summary>
        /// Zeroes drive and brake torque on every enabled wheel.
        /// </summary>
        private void ClearWheelDriveTorques()
        {
            if (cachedWheels == null || cachedWheels.Length == 0) return;
            for (int i = 0; i < cachedWheels.Length; i++)
            {
                WheelCollider wc = cachedWheels[i]?.wheelC;
                if (wc == null || !wc.enabled) continue;
                // evita que el coche "tire" en el aire
                wc.motorTorque = 0f;
                wc.brakeTorque = 0f;
            }
        }
        
        /// <summary>
        /// Casts down from 2 m above the body, ignoring the wheel layer and triggers, and returns
        /// the origin's height over the hit, so the value includes that 2 m offset. With no hit
        /// within gearRaycastMax, or 300 when that is 0 or less, it returns world Y.
        /// </summary>
        private float GetAltitudeAGL()
        {
            Vector3 origin;
            if (rb != null)
                origin = rb.position + Vector3.up * 2f;
            else
                origin = position + Vector3.up * 2f;

            int mask = ~0;
            mask &= ~(1 << 21); // Layer 21: Wheel

            float maxDist = (gearRaycastMax > 0f ? gearRaycastMax : 300f);

            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, maxDist, mask, QueryTriggerInteraction.Ignore))
                return (origin.y - hit.point.y);

            return position.y; // fallback
        }

        /// <summary>
        /// Four-argument form used by the driver and the autopilot: the roll command also serves as
        /// the planar yaw command.
        /// </summary>
        private void ApplyTVOL(float upCmd, float pitchCmd, float rollCmd, float yawCmd, bool engineOK)
        {
            ApplyTVOL(upCmd, pitchCmd, rollCmd, yawCmd, rollCmd, engineOK);
        }

        /// <summary>
        /// Hover controller: applies gravity as its own force, holds a commanded vertical speed,
        /// tilts toward a pitch and roll target bounded by tvolMaxTiltDeg, pushes the body
        /// horizontally, applies yaw, then damps. Everything after gravity scales with throttle or
        /// returns early, so with no throttle the body just falls.
        /// </summary>
        private void ApplyTVOL(float upCmd, float pitchCmd, float rollCmd, float yawCmd, float yawPlaneCmd, bool engineOK)
        {
            if (rb == null) return;

            // Si el motor no anda, el VTOL se apaga suave
            float throttle = engineOK ? Mathf.Clamp01(engineSpool01) : 0f;

            // TVOL controla la vertical -> gravedad “manual”
            rb.useGravity = false;
            // Gravity as an explicit force, so the hover force below is weighed against it in the
            // same step.
            rb.AddForce(Physics.gravity * rb.mass, ForceMode.Force);

            if (throttle <= 0.0001f) return;

            Vector3 upDir = Vector3.up;

            float cmdRoll     = rollCmd;
            float cmdYaw      = yawCmd;
            float cmdYawPlane = yawPlaneCmd;

            // 1.02 times weight by default, so full throttle with no command lifts slightly more
            // than the body weighs.
            float hoverForce = rb.mass * Mathf.Abs(Physics.gravity.y) * tvolHoverForceMul;

            // --- PID vertical (velocidad, no aceleración) ---
            float vy = Vector3.Dot(rb.velocity, upDir);             // velocidad vertical actual
            // Holding jump while still with tvolMaxUpSpeed 10 gives an error of 10 m/s; times
            // tvolVyResponse 6 that is 60, clamped to tvolVyMaxAccel 18, so 18 m/s² of lift goes
            // on top of hover.
            float desiredVy = Mathf.Clamp(upCmd, -1f, 1f) * tvolMaxUpSpeed;

            float yErr = desiredVy - vy;

            // Error de velocidad -> aceleración deseada (limitada) -> fuerza
            float accelCmd = yErr * Mathf.Max(0.01f, tvolVyResponse);
            accelCmd = Mathf.Clamp(accelCmd, -Mathf.Abs(tvolVyMaxAccel), Mathf.Abs(tvolVyMaxAccel));

            float upLiftForce = accelCmd * rb.mass;

            // aplica: base (hover) + corrección PID
            rb.AddForce(upDir * (hoverForce + upLiftForce) * throttle, ForceMode.Force);

            // --- Orientación objetivo: up alineado + tilt limitado (pitch/roll) ---
            float maxTilt = Mathf.Clamp(tvolMaxTiltDeg, 0f, 35f);
            // Tilt is limited to 35° at most; W (positive pitchCmd) gives negative pitchDeg.
            float pitchDeg = -Mathf.Clamp(pitchCmd, -1f, 1f) * maxTilt;
            float rollDeg = Mathf.Clamp(cmdRoll, -1f, 1f) * maxTilt;

            // Target orientation: the current rotation with its up snapped to world up, then
            // rolled about its forward and pitched about its right, so heading is kept.
            Quaternion alignUp = Quaternion.FromToRotation(transform.up, upDir) * transform.rotation;
            Quaternion tiltTargetRot = Quaternion.AngleAxis(-rollDeg, alignUp * Vector3.forward)
                                     * Quaternion.AngleAxis(-pitchDeg, alignUp * Vector3.right)
                                     * alignUp;

            // Error de rotación hacia el objetivo
            Quaternion err = tiltTargetRot * Quaternion.Inverse(transform.rotation);

            // Normaliza el ángulo a (-180, 180]
            err.ToAngleAxis(out float angDeg, out Vector3 axis);
            if (angDeg > 180f) angDeg -= 360f;

            // Proportional torque on the error, capped at max(100, 1.25 times
            // tvolStabilizeTorque), 11250 with the default 9000.
            if (Mathf.Abs(angDeg) > 0.01f && axis.sqrMagnitude > 1e-6f)
            {
                Vector3 tiltTorque = axis.normalized * (angDeg * Mathf.Deg2Rad * tvolStabilizeTorque);

                // clamp anti “spin” enorme
                float maxTorque = Mathf.Max(100f, tvolStabilizeTorque * 1.25f);
                if (tiltTorque.sqrMagnitude > maxTorque * maxTorque)
                    tiltTorque = tiltTorque.normalized * maxTorque;

                rb.AddTorque(tiltTorque, ForceMode.Force);
            }

            // Corrección extra: body-up hacia el up del mundo
            Vector3 axisPlane = Vector3.Cross(transform.up, upDir);
            // A second term pulls body up toward world up with torque that grows with the sine of
            // the tilt; it acts against any tilt, the commanded one included.
            float sinAng = axisPlane.magnitude;
            if (sinAng > 0.00001f)
            {
                Vector3 upTorque = (axisPlane / sinAng) * (tvolStabilizeTorque * sinAng);

                float maxTorque = Mathf.Max(100f, tvolStabilizeTorque * 0.75f);
                if (upTorque.sqrMagnitude > maxTorque * maxTorque)
                    upTorque = upTorque.normalized * maxTorque;

                rb.AddTorque(upTorque, ForceMode.Force);
            }

            // Traslación horizontal con W/S, limitada por velocidad planar
            Vector3 planarVel = Vector3.ProjectOnPlane(rb.velocity, upDir);
            // Horizontal push along the flattened nose direction, signed by pitch, at
            // tvolTranslationalAccel times throttle, only while planar speed is under
            // tvolMaxPlanarSpeed times tvolForwardSpeedMul (27 m/s by default). The direction is
            // normalized, so any nonzero W gives the full push.
            float planarSpeed = planarVel.magnitude;
            float maxPlanarSpeed = tvolMaxPlanarSpeed * tvolForwardSpeedMul;
            if (planarSpeed < maxPlanarSpeed)
            {
                Vector3 forwardPlaneDir = Vector3.ProjectOnPlane(transform.forward, upDir).normalized;
                float pitch01 = Mathf.Clamp(-pitchDeg / Mathf.Max(1f, maxTilt), -1f, 1f); // [-1..1]

                Vector3 horizontalForceDir = forwardPlaneDir * pitch01;
                if (horizontalForceDir.sqrMagnitude > 0.0001f)
                    rb.AddForce(horizontalForceDir.normalized * (tvolTranslationalAccel * throttle), ForceMode.Acceleration);
            }

            // Yaw-strafe lateral (Q/R) + leve torque de acompañamiento
            if (flightMode == FlightMode.TVOL && Mathf.Abs(cmdYaw) > 0.001f && tvolYawStrafeEnabled)
            {
                // Yaw keys slide the body along the flattened right vector and add a torque about
                // local Z scaled by tvolYawStrafeYawMul.
                Vector3 rightProj = Vector3.ProjectOnPlane(transform.right, upDir);
                if (rightProj.sqrMagnitude > 1e-6f) rightProj.Normalize();
                else rightProj = transform.right;

                rb.AddForce(rightProj * (cmdYaw * tvolTranslationalAccel * tvolYawStrafeForceMul * throttle), ForceMode.Acceleration);

                float rotMag = cmdYaw * tvolYawTorque * tvolYawStrafeYawMul * throttle;
                rb.AddRelativeTorque(new Vector3(0f, 0f, -rotMag), ForceMode.Force);
            }

            // Yaw con A/D (cmdYawPlane)
            if (flightMode == FlightMode.TVOL && Mathf.Abs(cmdYawPlane) > 0.001f)
            {
                // The smoothed rate eases toward command times tvolYawRateDeg at tvolYawRateSmooth
                // per second; full A/D with 90 gives a target of about 1.571 rad/s.
                if (tvolUseDirectYaw)
                {
                    // Control por velocidad de yaw
                    float desiredYawRateDegPerSec = cmdYawPlane * tvolYawRateDeg;
                    _smoothedTvolYawRate = Mathf.Lerp(_smoothedTvolYawRate, desiredYawRateDegPerSec, Time.deltaTime * tvolYawRateSmooth);
                    float desiredYawRad = _smoothedTvolYawRate * Mathf.Deg2Rad;

                    Vector3 targetAngVel = transform.up * desiredYawRad;
                    Vector3 currentAngVel = rb.angularVelocity;
                    Vector3 currentYawVel = Vector3.Project(currentAngVel, transform.up);
                    Vector3 yawVelError = targetAngVel - currentYawVel;

                    // Only the yaw-rate error along body-up is corrected, as one velocity change
                    // per step, so the rate settles near tvolYawRateDeg.
                    rb.AddTorque(yawVelError, ForceMode.VelocityChange);
                }
                else
                {
                    // Modo clásico yaw directo tvolYawTorque
                    float rotMagPlane = cmdYawPlane * tvolYawTorque * throttle;
                    // Torque about local Y, scaled by throttle.
                    rb.AddRelativeTorque(new Vector3(0f, rotMagPlane, 0f), ForceMode.Force);
                }
            }

            // Damping horizontal (con rampa tras cambio de modo) y angular
            Vector3 velHoriz = Vector3.ProjectOnPlane(rb.velocity, upDir);

            // Horizontal damping ramps in after a mode switch the same way as the fixed-wing drag.
            float timeSinceSwitch = Time.time - lastModeSwitchTime;
            float inertiaMul = 1f;
            if (timeSinceSwitch < Mathf.Max(0.001f, tvolModeSwitchInertiaDuration))
            {
                inertiaMul = Mathf.Clamp01(timeSinceSwitch / Mathf.Max(0.001f, tvolModeSwitchInertiaDuration));
            }

            // With tvolVelDamp 0.985 the damping is -0.12 times planar velocity as an
            // acceleration; values of 1 or more turn it off.
            float velDamp = Mathf.Clamp01(1f - tvolVelDamp) * inertiaMul;
            if (velDamp > 0.0001f)
                rb.AddForce(-velHoriz * (velDamp * 8f), ForceMode.Acceleration);

            // With tvolAngDamp 0.985 the damping is -1.2 times angular velocity as an
            // acceleration.
            float dampAng = Mathf.Clamp01(1f - tvolAngDamp);
            rb.AddTorque(-rb.angularVelocity * (dampAng * 80f), ForceMode.Acceleration);
        }
        
        /// <summary>
        /// All conditions must hold: owning copy, autopilot and auto input allowed, autopilot on, a
        /// stable occupant, no driver, and hover mode both enabled and active.
        /// </summary>
        private bool ShouldRunAutoInputTVOL()
        {
            if (isEntityRemote) return false;
            if (!VehicleAutopilotManager.IsAllowed(this)) return false;
            if (!VehicleAutopilotManager.IsAutoInputAllowed(this)) return false;

            // require autopilot ON
            if (!VehicleAutopilotManager.Get(entityId)) return false;

            // require at least 1 occupant
            try
            {
                if (!VehicleAutopilotManager.HasAnyOccupantStable(this, 1.75f)) return false;
            }
            catch { return false; }

            // Real driver takes control
            if (hasDriver) return false;

            if (!enableTVOL || flightMode != FlightMode.TVOL) return false;

            return true;
        }

        /// <summary>
        /// Replays the last driver hover commands: spool toward the higher of the last spool and
        /// idle, the vertical command nudged toward ap_yVelTarget by up to ±0.6, pitch and roll
        /// scaled to 15% and yaw keys to 25%. Sinking at 2 m/s gives an assist of 0.7, clamped to
        /// 0.6.
        /// </summary>
        private void AutopilotTVOLPhysicsTick()
        {
            if (rb == null) rb = vehicleRB;
            if (rb == null) return;

            // advance engine spool
            bool engineOK = VanillaEngineOK();
            float idleSpool = Mathf.Clamp01(idleThrottle);
            float targetSpoolAp = engineOK ? Mathf.Max(ap_lastEngineSpool01, idleSpool) : 0f;

            float rampAp = (targetSpoolAp > engineSpool01) ? throttleUpRate : throttleDownRate;
            engineSpool01 = Mathf.MoveTowards(engineSpool01, targetSpoolAp, rampAp * Time.fixedDeltaTime);

            // ── Control vertical (Y velocity target) ──
            float upRaw = Mathf.Clamp(ap_lastTVOL_UpCmd, -1f, 1f);
            float vy = rb.velocity.y;
            float yErr = ap_yVelTarget - vy;
            float upAssist = Mathf.Clamp(yErr * ap_upAssist, -0.6f, 0.6f);
            float up = Mathf.Clamp(upRaw + upAssist, -1f, 1f);

            // ── Pitch/roll: reducidos para estabilidad ──
            float pitch = Mathf.Clamp(ap_lastTVOL_PitchCmd, -1f, 1f) * ap_pitchRollDamp;
            float roll  = Mathf.Clamp(ap_lastTVOL_RollCmd, -1f, 1f) * ap_pitchRollDamp;

            float yawKey = ap_lastYawKey * 0.25f;
            ApplyTVOL(up, pitch, roll, yawKey, engineOK);

            UpdateWheelState();
        }
        
        /// <summary>
        /// Sets wash intensity from spool times closeness to the ground and, at most every
        /// PROBE_INTERVAL, picks a surface: water by the hit collider's layer first, then the biome
        /// at the hit point. Fixed-wing mode shows no wash.
        /// </summary>
        private void UpdateRotorWash()
        {
            if (wash == null) return;

            if (flightMode == FlightMode.Plane)
            {
                wash.SetIntensity(0f);
                return;
            }
            
            // Intensidad base por throttle
            float inten = VanillaEngineOK() ? Mathf.Clamp01(engineSpool01) : 0f;

            // Altura AGL -> el humo solo se nota cerca del suelo
            float height01 = GetHeightFactor01(12f);
            // Height factor with a 12 m range: a hit 3 m below the probe origin scales intensity
            // by 0.75.
            float finalInten = inten * height01;
            wash.SetIntensity(finalInten);
            if (rotorWashDebug)
                Log.Out($"[RotorWash] UpdateRotorWash: throttle01={inten:F3} height01={height01:F3} inten={finalInten:F3}");
            // No surface probe when the wash is nearly off.
            if (finalInten <= 0.01f) return;

            if (Time.time < nextProbeTime) return;
            nextProbeTime = Time.time + PROBE_INTERVAL;

            // Starts 2 m above the body so the ray begins over the ground even on a slope.
            Vector3 origin = ((rb != null ? rb.position : transform.position) + Vector3.up * 2f);

            // Ignoramos nuestro propio vehículo
            if (!RaycastDownIgnoreSelf(origin, 250f, out RaycastHit hit))
            {
                if (rotorWashDebug) Log.Out("[RotorWash] RaycastDownIgnoreSelf -> no hit (no ground)");
                return;
            }

            if (rotorWashDebug) Log.Out($"[RotorWash] Raycast hit collider={(hit.collider != null ? hit.collider.name : "NULL")} layer={(hit.collider != null ? hit.collider.gameObject.layer : -1)} point={hit.point}");

            // 1) Water primero (layer Water)
            if (hit.collider != null)
            {
                int hitLayer = hit.collider.gameObject.layer;
                if (rotorWashDebug) Log.Out($"[RotorWash] Hit layer={hitLayer} waterLayer={waterLayer}");
                if (hitLayer == waterLayer)
                {
                    if (rotorWashDebug) Log.Out("[RotorWash] Setting surface -> Water (by collider layer)");
                    wash.SetSurface(RotorWashController.WashSurface.Water);
                    return;
                }
            }

            // 2) Biomas del World
            World w = world ?? GameManager.Instance?.World;
            // Without a world the surface falls back to Forest.
            if (w == null)
            {
                wash.SetSurface(RotorWashController.WashSurface.Forest);
                return;
            }

            // The hit point is shifted by Origin.position before conversion to a block position
            // for the biome lookup.
            Vector3 worldPos = hit.point + Origin.position;
            Vector3i bp = World.worldToBlockPos(worldPos);

            BiomeDefinition biome = w.GetBiome(bp.x, bp.z);
            var mapped = MapBiomeToWashSurface(biome);

            if (rotorWashDebug)
            {
                Log.Out($"[RotorWash] World biome={(biome == null ? "NULL" : biome.m_BiomeType.ToString())} -> mapped={mapped}");
            }

            wash.SetSurface(mapped);
        }
        
        /// <summary>
        /// Null and unlisted biome types map to Forest.
        /// </summary>
        private static RotorWashController.WashSurface MapBiomeToWashSurface(BiomeDefinition biome)
        {
            if (biome == null) return RotorWashController.WashSurface.Forest;

            switch (biome.m_BiomeType)
            {
                case BiomeDefinition.BiomeType.snow:        return RotorWashController.WashSurface.Snow;
                case BiomeDefinition.BiomeType.desert:      return RotorWashController.WashSurface.Desert;
                case BiomeDefinition.BiomeType.water:       return RotorWashController.WashSurface.Water;
                case BiomeDefinition.BiomeType.wasteland:   return RotorWashController.WashSurface.Wasteland;
                case BiomeDefinition.BiomeType.radiated:    return RotorWashController.WashSurface.Radiated;
                case BiomeDefinition.BiomeType.burnt_forest:return RotorWashController.WashSurface.Burnt;

                // Resto a Forest
                default:                                    return RotorWashController.WashSurface.Forest;
            }
        }
        
        /// <summary>
        /// 1 at the probe origin, falling linearly to 0 at maxHeight below it, with maxHeight
        /// floored at 0.01; no hit within 200 m gives 0.
        /// </summary>
        private float GetHeightFactor01(float maxHeight)
        {
            Vector3 origin = ((rb != null ? rb.position : transform.position) + Vector3.up * 1.5f);

            // Ignora el vehículo para no reportar suelo siempre
            if (RaycastDownIgnoreSelf(origin, 200f, out RaycastHit hit))
                return 1f - Mathf.Clamp01(hit.distance / Mathf.Max(0.01f, maxHeight));

            return 0f;
        }

        /// <summary>
        /// A downward cast that skips colliders parented under this entity and returns the nearest
        /// remaining hit; RaycastAll results are not sorted, so the loop keeps the smallest
        /// distance.
        /// </summary>
        private bool RaycastDownIgnoreSelf(Vector3 origin, float maxDist, out RaycastHit bestHit)
        {
            bestHit = default(RaycastHit);

            int mask = ~0;
            mask &= ~(1 << 21); // Layer 21: Wheel

            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, maxDist, mask, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0) return false;

            float best = float.MaxValue;

            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null) continue;

                Transform t = h.collider.transform;
                if (t != null && t.IsChildOf(transform)) continue; // ignorar cualquier hijo del vehículo

                if (h.distance < best)
                {
                    best = h.distance;
                    bestHit = h;
                }
            }

            return best < float.MaxValue;
        }

        /// <summary>
        /// True for hover and fixed-wing, false for ground mode.
        /// </summary>
        internal bool IsInFlightMode()
        {
            return flightMode == FlightMode.TVOL || flightMode == FlightMode.Plane;
        }
        
        /// <summary>
        /// The hover-only object is shown only in hover mode; SetActive is called only when the
        /// state differs.
        /// </summary>
        private void ApplyTvolActiveParent()
        {
            if (_tvolActiveParent == null) return;

            bool show = (flightMode == FlightMode.TVOL);  // solo TVOL muestra el objeto

            if (_tvolActiveParent.gameObject.activeSelf != show)
                _tvolActiveParent.gameObject.SetActive(show);
        }

        /// <summary>
        /// This object follows driver presence, not flight mode.
        /// </summary>
        private void ApplyAirplaneModeActiveParent()
        {
            if (_airplaneModeActiveParent == null) return;

            bool show = hasDriver;

            if (_airplaneModeActiveParent.gameObject.activeSelf != show)
                _airplaneModeActiveParent.gameObject.SetActive(show);
        }
        
        /// <summary>
        /// Visual paths resolve under a child named 'Mesh' when there is one, else under
        /// ModelTransform; animator paths use ModelTransform directly.
        /// </summary>
        private Transform GetMeshTransform()
        {
            Transform t = ModelTransform;
            if (t == null) return null;
            Transform mesh = t.Find("Mesh");
            return mesh != null ? mesh : t;
        }

        /// <summary>
        /// Null or empty paths return null without a search.
        /// </summary>
        private Transform FindModelPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            Transform mt = GetMeshTransform();
            if (mt == null) return null;
            return mt.Find(path);
        }

        private bool VanillaEngineOK()
        {
            // Respeta el motor real: apagado / sin vida / sin combustible / sin parte de motor
            if (!IsEngineRunning) return false;

            Vehicle v = TryGetVehicle();
            if (v != null)
            {
                if (!v.HasEnginePart()) return false;
                if (v.GetFuelPercent() <= 0.0001f) return false;
                if (v.GetHealth() <= 0) return false;
            }

            // Entity Health must be above 0 as well; without a Vehicle only the running flag and
            // Health count.
            return (Health > 0f);
        }

        /// <summary>
        /// Walks the type chain for an instance field or property named 'vehicle' of Vehicle type
        /// and caches the first non-null value. A null result is not cached, so the search repeats
        /// on each call until one is found.
        /// </summary>
        private Vehicle TryGetVehicle()
        {
            if (cachedVehicle != null) return cachedVehicle;

            // Busca field "vehicle" subiendo por la jerarquía
            Type t = GetType();
            while (t != null)
            {
                FieldInfo fi = t.GetField("vehicle", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (fi != null && typeof(Vehicle).IsAssignableFrom(fi.FieldType))
                {
                    cachedVehicle = (Vehicle)fi.GetValue(this);
                    if (cachedVehicle != null) return cachedVehicle;
                }

                PropertyInfo pi = t.GetProperty("vehicle", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (pi != null && typeof(Vehicle).IsAssignableFrom(pi.PropertyType))
                {
                    cachedVehicle = (Vehicle)pi.GetValue(this);
                    if (cachedVehicle != null) return cachedVehicle;
                }

                t = t.BaseType;
            }

            return null;
        }

        /// <summary>
        /// First tries 'LayerName.State' on each layer, then 'Base Layer.State' on each layer; the
        /// first match wins. State 'Open' on layer 1 named 'Doors' resolves to 'Doors.Open' on
        /// layer 1.
        /// </summary>
        private bool TryFindStateOnAnimator(Animator a, string shortName, out int layer, out string fullPath)
        {
            layer = 0;
            fullPath = null;

            // 1) probar LayerName.State en cada layer
            for (int i = 0; i < a.layerCount; i++)
            {
                string layerName = a.GetLayerName(i);
                string candidate = layerName + "." + shortName;
                int h = Animator.StringToHash(candidate);

                if (a.HasState(i, h))
                {
                    layer = i;
                    fullPath = candidate;
                    return true;
                }
            }

            // 2) fallback: Base Layer.<state>
            string baseCandidate = "Base Layer." + shortName;
            int baseHash = Animator.StringToHash(baseCandidate);

            for (int i = 0; i < a.layerCount; i++)
            {
                if (a.HasState(i, baseHash))
                {
                    layer = i;
                    fullPath = baseCandidate;
                    return true;
                }
            }

            // no encontrado
            layer = 0;
            // On failure the short name comes back as the path and layer is 0.
            fullPath = shortName;
            return false;
        }

        /// <summary>
        /// A key counts as present only when its value is non-empty.
        /// </summary>
        private static bool HasProp(DynamicProperties p, string key)
        {
            string s = p.GetString(key);
            return !string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// Accepts true or false in any case through bool.TryParse, or 0 and 1; a missing key or
        /// any other text returns the fallback.
        /// </summary>
        private static bool GetB_RequireExists(DynamicProperties p, string key, bool fallbackWhenMissing = false)
        {
            string s = p.GetString(key);
            if (string.IsNullOrEmpty(s)) return fallbackWhenMissing;

            if (bool.TryParse(s, out bool b)) return b;
            if (s == "0") return false;
            if (s == "1") return true;

            return fallbackWhenMissing;
        }

        /// <summary>
        /// Invariant culture, so '1.5' parses the same on every locale while '1,5' falls back.
        /// </summary>
        private static float GetF(DynamicProperties p, string key, float fallback)
        {
            string s = p.GetString(key);
            if (string.IsNullOrEmpty(s)) return fallback;
            return float.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : fallback;
        }

        /// <summary>
        /// Same parsing rules as GetB_RequireExists.
        /// </summary>
        private static bool GetB(DynamicProperties p, string key, bool fallback)
        {
            string s = p.GetString(key);
            if (string.IsNullOrEmpty(s)) return fallback;

            if (bool.TryParse(s, out bool b)) return b;
            if (s == "0") return false;
            if (s == "1") return true;
            return fallback;
        }

        /// <summary>
        /// An empty value counts as missing.
        /// </summary>
        private static string GetS(DynamicProperties p, string key, string fallback)
        {
            string s = p.GetString(key);
            return string.IsNullOrEmpty(s) ? fallback : s;
        }
        
        /// <summary>
        /// Expects exactly three comma-separated invariant floats, such as '1,0,0'; any other count
        /// or a bad part returns the fallback.
        /// </summary>
        private static Vector3 GetV3(DynamicProperties p, string key, Vector3 fallback)
        {
            string s = p.GetString(key);
            if (string.IsNullOrEmpty(s)) return fallback;

            string[] parts = s.Split(',');
            if (parts.Length != 3) return fallback;

            if (float.TryParse(parts[0], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                && float.TryParse(parts[2], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                return new Vector3(x, y, z);
            }

            return fallback;
        }
        
        /// <summary>
        /// Parses the KeyCode name ignoring case; single letters are upper-cased first.
        /// Enum.TryParse also accepts numeric strings.
        /// </summary>
        private static KeyCode ParseKeyCode(string s, KeyCode fallback)
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            s = s.Trim();
            if (s.Length == 1) s = s.ToUpperInvariant(); // "q"->"Q", "r"->"R"

            return Enum.TryParse(s, true, out KeyCode k) ? k : fallback;
        }
        
        /// <summary>
        /// Overlays tunable fields with same-named vehicle properties, keeping the current value
        /// when a key is missing or unparseable. enableTVOL, startInTVOL and allowTVOLToggle are
        /// different: they become false unless declared, and the vehicleFlightMode type may then
        /// switch enableTVOL and allowTVOLToggle on. It ends by forcing gearDeployAltitude below
        /// gearRetractAltitude.
        /// </summary>
        private void LoadFromVehiclesXml()
        {
            // Defaults (si falta el XML, se queda esto)
            yawLeftKC = ParseKeyCode(yawLeftKey, KeyCode.Q);
            yawRightKC = ParseKeyCode(yawRightKey, KeyCode.R);
            yawLeftJoyKC = ParseKeyCode(yawLeftJoyButton, KeyCode.None);
            yawRightJoyKC = ParseKeyCode(yawRightJoyButton, KeyCode.None);
            tvolToggleKC = ParseKeyCode(tvolToggleKey, KeyCode.T);

            Vehicle v = TryGetVehicle();
            DynamicProperties p = v?.Properties;
            // Without properties every field keeps its declared default, hover flags included.
            if (p == null)
            {
                // Sanitizar por si los defaults quedaron mal
                if (gearDeployAltitude >= gearRetractAltitude)
                    gearDeployAltitude = gearRetractAltitude - 1f;
                return;
            }

            rotorWashDebug = GetB(p, "rotorWashDebug", rotorWashDebug);
            rotorWashEnabled = GetB(p, "rotorWashEnabled", rotorWashEnabled);

            yawLeftKey = GetS(p, "yawLeftKey", yawLeftKey);
            yawRightKey = GetS(p, "yawRightKey", yawRightKey);
            yawLeftJoyButton = GetS(p, "yawLeftJoyButton", yawLeftJoyButton);
            yawRightJoyButton = GetS(p, "yawRightJoyButton", yawRightJoyButton);

            tvolToggleKey = GetS(p, "tvolToggleKey", tvolToggleKey);
            
            // Re-parsed with the first result as fallback, so an unparseable name keeps the
            // earlier key.
            yawLeftKC = ParseKeyCode(yawLeftKey, yawLeftKC);
            yawRightKC = ParseKeyCode(yawRightKey, yawRightKC);
            yawLeftJoyKC = ParseKeyCode(yawLeftJoyButton, yawLeftJoyKC);
            yawRightJoyKC = ParseKeyCode(yawRightJoyButton, yawRightJoyKC);
            tvolToggleKC = ParseKeyCode(tvolToggleKey, tvolToggleKC);

            tvolMaxTiltDeg      = GetF(p, "tvolMaxTiltDeg", tvolMaxTiltDeg);
            tvolStabilizeTorque = GetF(p, "tvolStabilizeTorque", tvolStabilizeTorque);

            tvolYawTorque = GetF(p, "tvolYawTorque", tvolYawTorque);
            tvolTranslationalAccel = GetF(p, "tvolTranslationalAccel", tvolTranslationalAccel);

            tvolForwardSpeedMul = GetF(p, "tvolForwardSpeedMul", tvolForwardSpeedMul);
            tvolHoverForceMul  = GetF(p, "tvolHoverForceMul", tvolHoverForceMul);
            tvolMaxUpSpeed = GetF(p, "tvolMaxUpSpeed", tvolMaxUpSpeed);
            tvolMaxPlanarSpeed = GetF(p, "tvolMaxPlanarSpeed", tvolMaxPlanarSpeed);
            tvolYawStrafeEnabled = GetB(p, "tvolYawStrafeEnabled", tvolYawStrafeEnabled);
            tvolYawStrafeForceMul  = GetF(p, "tvolYawStrafeForceMul", tvolYawStrafeForceMul);
            tvolYawStrafeYawMul    = GetF(p, "tvolYawStrafeYawMul", tvolYawStrafeYawMul);

            tvolVelDamp = GetF(p, "tvolVelDamp", tvolVelDamp);
            tvolAngDamp = GetF(p, "tvolAngDamp", tvolAngDamp);

            tvolModeSwitchInertiaDuration = GetF(p, "tvolModeSwitchInertiaDuration", tvolModeSwitchInertiaDuration);

            // Yaw directo por velocidad de giro
            tvolUseDirectYaw = GetB(p, "tvolUseDirectYaw", tvolUseDirectYaw);
            tvolYawRateDeg = GetF(p, "tvolYawRateDeg", tvolYawRateDeg);
            tvolYawRateSmooth = GetF(p, "tvolYawRateSmooth", tvolYawRateSmooth);

            // TVOL activable SOLO si explícitamente existe y es true
            enableTVOL = GetB_RequireExists(p, "enableTVOL", false);
            startInTVOL = GetB_RequireExists(p, "startInTVOL", false);
            allowTVOLToggle = GetB_RequireExists(p, "allowTVOLToggle", false);
            
            vehicleFlightMode = GetS(p, "vehicleFlightMode", vehicleFlightMode);
            // Type names match ignoring case; an unknown or empty value gives Auto.
            switch ((vehicleFlightMode ?? "").ToLowerInvariant())
            {
                case "plane":
                    vehicleFlightModeType = VehicleFlightModeType.PlaneOnly;
                    break;
                case "tvol":
                    vehicleFlightModeType = VehicleFlightModeType.TVOLOnly;
                    // A hover-only type turns hover on unless enableTVOL is declared.
                    if (!HasProp(p, "enableTVOL")) enableTVOL = true;
                    break;
                case "osprey":
                    vehicleFlightModeType = VehicleFlightModeType.Osprey;
                    break;
                case "delorean":
                    vehicleFlightModeType = VehicleFlightModeType.Delorean;
                    // Forzar modo cíclico Vanilla<->TVOL
                    enableVanillaCycle = true;
                    vanillaTvolOnly = true;
                    // Si las llaves no están declaradas, las activamos
                    if (!HasProp(p, "enableTVOL")) enableTVOL = true;
                    if (!HasProp(p, "allowTVOLToggle")) allowTVOLToggle = true;
                    break;
                default:
                    vehicleFlightModeType = VehicleFlightModeType.Auto;
                    break;
            }

            // Modo cíclico vanilla
            enableVanillaCycle = GetB(p, "enableVanillaCycle", enableVanillaCycle);
            // These two are read after the type switch, so declared values override what the
            // delorean type set.
            vanillaTvolOnly = GetB(p, "vanillaTvolOnly", vanillaTvolOnly);
            
            tvolActiveParentPath = GetS(p, "tvolActiveParentPath", tvolActiveParentPath);
            airplaneModeActiveParentPath = GetS(p, "airplaneModeActiveParentPath", airplaneModeActiveParentPath);
            
            flightGear1 = GetS(p, "flightGear1", flightGear1);
            // The (int) cast truncates, so 4.9 becomes 4.
            flightSoundGearSlots = (int)GetF(p, "flightSoundGearSlots", flightSoundGearSlots);
            soundVanillaToTvol = GetS(p, "soundVanillaToTvol", soundVanillaToTvol);
            soundTvolToVanilla = GetS(p, "soundTvolToVanilla", soundTvolToVanilla);
            soundTvolToPlane = GetS(p, "soundTvolToPlane", soundTvolToPlane);
            soundPlaneToTvol = GetS(p, "soundPlaneToTvol", soundPlaneToTvol);
            soundPlaneToVanilla = GetS(p, "soundPlaneToVanilla", soundPlaneToVanilla);

            // Wheels (visual only)
            maxWheelVisualSlots = (int)GetF(p, "maxWheelVisualSlots", maxWheelVisualSlots);
            wheelRearVisualPath = GetS(p, "wheelRearVisualPath", wheelRearVisualPath);
            wheelLeftVisualPath = GetS(p, "wheelLeftVisualPath", wheelLeftVisualPath);
            wheelRightVisualPath = GetS(p, "wheelRightVisualPath", wheelRightVisualPath);
            
            
            // Axis strings use the GetV3 format of three comma-separated floats.
            wheelSpinAxisLocal = GetV3(p, "wheelSpinAxisLocal", wheelSpinAxisLocal);
            wheelSpinSpeed = GetF(p, "wheelSpinSpeed", wheelSpinSpeed);

            wheelDisableAgl = GetF(p, "wheelDisableAgl", wheelDisableAgl);
            wheelEnableAgl  = GetF(p, "wheelEnableAgl",  wheelEnableAgl);
            // Flaps / Aile / Elevator (visual only)
            maxElevatorSlots = (int)GetF(p, "maxElevatorSlots", maxElevatorSlots);
            elevatorPath = GetS(p, "elevatorPath", elevatorPath);

            invertPitch = GetB(p, "invertPitch", invertPitch);

            fallSpeedThreshold = GetF(p, "fallSpeedThreshold", fallSpeedThreshold);
            
            flapLeftPath  = GetS(p, "flapLeftPath", flapLeftPath);
            flapRightPath = GetS(p, "flapRightPath", flapRightPath);
            flapTakeoffAngle = GetF(p, "flapTakeoffAngle", flapTakeoffAngle);
            flapLandingAngle = GetF(p, "flapLandingAngle", flapLandingAngle);
            flapSpeed = GetF(p, "flapSpeed", flapSpeed);
            flapAxisLocal = GetV3(p, "flapAxisLocal", flapAxisLocal);
            flapTakeoffMaxSpeed = GetF(p, "flapTakeoffMaxSpeed", flapTakeoffMaxSpeed);
            flapLandingMaxSpeed = GetF(p, "flapLandingMaxSpeed", flapLandingMaxSpeed);
            flapRetractMinSpeed = GetF(p, "flapRetractMinSpeed", flapRetractMinSpeed);

            aileronMaxAngle  = GetF(p, "aileronMaxAngle", aileronMaxAngle);
            elevatorMaxAngle = GetF(p, "elevatorMaxAngle", elevatorMaxAngle);
            surfaceSpeed     = GetF(p, "surfaceSpeed", surfaceSpeed);
            
            // EnterExit anim
            enterExitAnimEnabled   = GetB(p, "enterExitAnimEnabled", enterExitAnimEnabled);
            enterExitAnimSlots     = (int)GetF(p, "enterExitAnimSlots", enterExitAnimSlots);
            enterExitAnimSpeed     = GetF(p, "enterExitAnimSpeed", enterExitAnimSpeed);
            enterExitAnimatorPath  = GetS(p, "enterExitAnimatorPath", enterExitAnimatorPath);
            
            // Mode Trans anim
            modeTransAnimEnabled   = GetB(p, "modeTransAnimEnabled", modeTransAnimEnabled);
            modeTransAnimSlots     = (int)GetF(p, "modeTransAnimSlots", modeTransAnimSlots);
            modeTransAnimSpeed     = GetF(p, "modeTransAnimSpeed", modeTransAnimSpeed);
            modeTransAnimatorPath  = GetS(p, "modeTransAnimatorPath", modeTransAnimatorPath);
            
            // Landing Gear
            autoGearEnabled            = GetB(p, "autoGearEnabled", autoGearEnabled);
            // The closing check keeps deploy below retract: with retract 20 and deploy 25, deploy
            // becomes 19.
            gearRetractAltitude        = GetF(p, "gearRetractAltitude", gearRetractAltitude);
            gearDeployAltitude         = GetF(p, "gearDeployAltitude", gearDeployAltitude);
            gearAnimStateName           = GetS(p, "gearAnimStateName", gearAnimStateName);
            gearAnimSpeed               = GetF(p, "gearAnimSpeed", gearAnimSpeed);
            gearUseAltitudeAboveGround  = GetB(p, "gearUseAltitudeAboveGround", gearUseAltitudeAboveGround);
            gearAnimatorPath            = GetS(p, "gearAnimatorPath", gearAnimatorPath);
            gearRaycastMax              = GetF(p, "gearRaycastMax", gearRaycastMax);

            // Docile model
            engineThrust = GetF(p, "engineThrust", engineThrust);
            wingArea = GetF(p, "wingArea", wingArea);
            airDensity = GetF(p, "airDensity", airDensity);
            stallSpeed = GetF(p, "stallSpeed", stallSpeed);
            liftScale = GetF(p, "liftScale", liftScale);
            baseDrag = GetF(p, "baseDrag", baseDrag);
            inducedDrag = GetF(p, "inducedDrag", inducedDrag);
            sideDrag = GetF(p, "sideDrag", sideDrag);
            verticalDrag = GetF(p, "verticalDrag", verticalDrag);
            maxAoADeg = GetF(p, "maxAoADeg", maxAoADeg);
            extraFallMultiplier = GetF(p, "extraFallMultiplier", extraFallMultiplier);
            maxLiftG = GetF(p, "maxLiftG", maxLiftG);
            pitchTorque = GetF(p, "pitchTorque", pitchTorque);
            rollTorque = GetF(p, "rollTorque", rollTorque);
            yawTorque = GetF(p, "yawTorque", yawTorque);
            turnCoordination = GetF(p, "turnCoordination", turnCoordination);
            angularDamping = GetF(p, "angularDamping", angularDamping);
            controlDeadZone = GetF(p, "controlDeadZone", controlDeadZone);
            takeoffAssistEnabled = GetB(p, "takeoffAssistEnabled", takeoffAssistEnabled);
            takeoffAssistMax = GetF(p, "takeoffAssistMax", takeoffAssistMax);
            takeoffAssistSpeedMul = GetF(p, "takeoffAssistSpeedMul", takeoffAssistSpeedMul);
            thrustAsAcceleration = GetB(p, "thrustAsAcceleration", thrustAsAcceleration);
            throttleUpRate = GetF(p, "throttleUpRate", throttleUpRate);
            throttleDownRate = GetF(p, "throttleDownRate", throttleDownRate);
            idleThrottle = GetF(p, "idleThrottle", idleThrottle);
            wheelDisableSpeedMul = GetF(p, "wheelDisableSpeedMul", wheelDisableSpeedMul);
            wheelHighSpeedFriction = GetF(p, "wheelHighSpeedFriction", wheelHighSpeedFriction);
            wheelHighSpeedSlip = GetF(p, "wheelHighSpeedSlip", wheelHighSpeedSlip);
            planeSAS = GetB(p, "planeSAS", planeSAS);
            planeSASTorque = GetF(p, "planeSASTorque", planeSASTorque);
            planeSASAngDamp = GetF(p, "planeSASAngDamp", planeSASAngDamp);
            aileronLeftPath = GetS(p, "aileronLeftPath", aileronLeftPath);
            aileronRightPath = GetS(p, "aileronRightPath", aileronRightPath);
            rudderPath = GetS(p, "rudderPath", rudderPath);
            maxRudderSlots = (int)GetF(p, "maxRudderSlots", maxRudderSlots);
            aileronAxisLocal = GetV3(p, "aileronAxisLocal", aileronAxisLocal);
            elevatorAxisLocal = GetV3(p, "elevatorAxisLocal", elevatorAxisLocal);
            rudderAxisLocal = GetV3(p, "rudderAxisLocal", rudderAxisLocal);
            rudderMaxAngle = GetF(p, "rudderMaxAngle", rudderMaxAngle);
            maxRotorTiltSlots = (int)GetF(p, "maxRotorTiltSlots", maxRotorTiltSlots);
            maxPropSpinSlots = (int)GetF(p, "maxPropSpinSlots", maxPropSpinSlots);
            rotorTiltAxisLocal = GetV3(p, "rotorTiltAxisLocal", rotorTiltAxisLocal);
            rotorTiltPlaneDeg = GetF(p, "rotorTiltPlaneDeg", rotorTiltPlaneDeg);
            rotorTiltTVOLDeg = GetF(p, "rotorTiltTVOLDeg", rotorTiltTVOLDeg);
            rotorTiltSpeed = GetF(p, "rotorTiltSpeed", rotorTiltSpeed);

            // Wheel turning (visual only: steering per slot)
            maxWheelTurnSlots = (int)GetF(p, "maxWheelTurnSlots", maxWheelTurnSlots);
            wheelTurnAxisLocal = GetV3(p, "wheelTurnAxisLocal", wheelTurnAxisLocal);
            wheelTurnVanillaDeg = GetF(p, "wheelTurnVanillaDeg", wheelTurnVanillaDeg);
            wheelTurnTVOLDeg = GetF(p, "wheelTurnTVOLDeg", wheelTurnTVOLDeg);
            wheelTurnSpeed = GetF(p, "wheelTurnSpeed", wheelTurnSpeed);
            wheelTurnUseTireTransform = GetB(p, "wheelTurnUseTireTransform", wheelTurnUseTireTransform);
            
            propSpinAxisLocal = GetV3(p, "propSpinAxisLocal", propSpinAxisLocal);
            propRpmMax = GetF(p, "propRpmMax", propRpmMax);
            propSpinExtraTVOL = GetF(p, "propSpinExtraTVOL", propSpinExtraTVOL);
            // --- Rotor yaw twist (torsion visual en TVOL) ---
            rotorYawTwistEnabled = GetB(p, "rotorYawTwistEnabled", rotorYawTwistEnabled);
            rotorYawTwistDegMax = GetF(p, "rotorYawTwistDegMax", rotorYawTwistDegMax);
            rotorYawTwistAxisLocal =  // axis for yawTwist
                GetV3(p, "rotorYawTwistAxisLocal", rotorYawTwistAxisLocal);
            
            // --- TVOL rotor pitch tilt (forward/back, nose dip/raise) ---
            tvolRotorPitchTiltDegMax = GetF(p, "tvolRotorPitchTiltDegMax", tvolRotorPitchTiltDegMax);
            tvolRotorPitchTiltSmooth = GetF(p, "tvolRotorPitchTiltSmooth", tvolRotorPitchTiltSmooth);
            tvolVyResponse = GetF(p, "tvolVyResponse", tvolVyResponse);
            tvolVyMaxAccel = GetF(p, "tvolVyMaxAccel", tvolVyMaxAccel);

            // Engine distortion FX (visual only)
            maxEngineDistortionSlots = (int)GetF(p, "maxEngineDistortionSlots", maxEngineDistortionSlots);

            // Sanitizar
            if (gearDeployAltitude >= gearRetractAltitude)
                gearDeployAltitude = gearRetractAltitude - 1f;
        }
        
        /// <summary>
        /// Searches four candidates in order (rigidbody transform, model, entity transform, scene
        /// root) for a transform named 'Physics': first the candidate itself, then a direct child,
        /// then any descendant.
        /// </summary>
        private Transform GetPhysicsRoot()
        {
            if (cachedPhysicsRootSearched)
                return cachedPhysicsRoot;

            cachedPhysicsRootSearched = true;
            cachedPhysicsRoot = null;

            // Candidatos típicos
            Transform[] candidates = new Transform[]
            {
                (vehicleRB != null) ? vehicleRB.transform : null,
                ModelTransform,
                transform,
                transform != null ? transform.root : null
            };

            for (int c = 0; c < candidates.Length; c++)
            {
                Transform baseT = candidates[c];
                if (baseT == null) continue;

                // si el candidato mismo es el root "Physics"
                if (baseT.name == "Physics")
                {
                    cachedPhysicsRoot = baseT;
                    return cachedPhysicsRoot;
                }

                // busca hijo directo "Physics"
                Transform direct = baseT.Find("Physics");
                if (direct != null)
                {
                    cachedPhysicsRoot = direct;
                    return cachedPhysicsRoot;
                }

                // fallback: busca por nombre en todo el candidato
                Transform[] all = baseT.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null && all[i].name == "Physics")
                    {
                        cachedPhysicsRoot = all[i];
                        return cachedPhysicsRoot;
                    }
                }
            }

            return null;
        }
        
        /// <summary>
        /// Rejects a visual that is the physics root or lies under it, with a warning; with no
        /// physics root everything passes.
        /// </summary>
        private Transform ValidateVisualTransform(string label, string path, Transform t)
        {
            if (t == null) return null;

            Transform phys = GetPhysicsRoot();
            if (phys == null) return t;

            // Si el transform resuelto cuelga de Physics -> se ignora
            if (t == phys || t.IsChildOf(phys))
            {
                Log.Warning($"[EntityAirplanePro] Visual '{label}' está bajo 'Physics' -> IGNORADO. path='{path}' tr='{t.name}'");
                return null;
            }

            return t;
        }
        
        /// <summary>
        /// Moves each wheel collider's object to layer 21 and turns off collisions between that
        /// layer and the entity's layer through Physics.IgnoreLayerCollision, a global setting for
        /// every object on those layers. It then also ignores each wheel against every non-trigger
        /// collider under the entity.
        /// </summary>
        private void IgnoreWheelSelfCollisions()
        {
            if (cachedWheels == null || cachedWheels.Length == 0) return;

            // 1) layer original de la física (el vehículo completo)
            int originalLayer = base.gameObject.layer;

            // 2) layer dedicado a WheelCollider (Layer 21: Wheel)
            int wheelLayer = 21;

            // 3) "wheelLayer" y "originalLayer" no colisionan entre sí
            Physics.IgnoreLayerCollision(wheelLayer, originalLayer, true);

            // 4) mover cada WheelCollider a ese layer
            for (int i = 0; i < cachedWheels.Length; i++)
            {
                WheelCollider wc = cachedWheels[i]?.wheelC;
                if (wc == null) continue;

                wc.gameObject.layer = wheelLayer;
            }

            // 5) también ignorar WC <-> colliders del cuerpo
            Collider[] bodyColliders = base.GetComponentsInChildren<Collider>(true);
            if (bodyColliders == null || bodyColliders.Length == 0) return;

            for (int i = 0; i < cachedWheels.Length; i++)
            {
                WheelCollider wc = cachedWheels[i]?.wheelC;
                if (wc == null) continue;

                for (int j = 0; j < bodyColliders.Length; j++)
                {
                    Collider col = bodyColliders[j];
                    if (col == null) continue;
                    if (col == wc) continue;
                    if (col.isTrigger)
                        continue; // si quieres, quita esto para ignorar triggers también

                    Physics.IgnoreCollision(wc, col, true);
                }
            }
        }

        /// <summary>
        /// Poses surfaces, flaps, wheel spin, rotor tilt, prop spin and wheel turning from state
        /// set in the physics step or by the network.
        /// </summary>
        private void UpdateVisuals()
        {
            // Flaps / Aile / Elevator
            AnimateSurfaces(lastRollVisual, lastPitchVisual);

            UpdateFlapMode();
            AnimateFlaps();
            
            // Spin ruedas (visual)
            AnimateWheelVisuals();
            AnimateRotorTilt();
            AnimatePropSpin();
            
            AnimateWheelTurn();
        }

        /// <summary>
        /// Resolves ailerons, rudders and elevators and records their rest rotations, which all
        /// deflection is applied on top of. rudderN and elevatorN slots (0..64) take priority; the
        /// single rudderPath and elevatorPath are used only when no slot resolves.
        /// </summary>
        private void CacheSurfaceTransforms()
        {
            tAilL = ValidateVisualTransform("aileronLeft", aileronLeftPath, FindModelPath(aileronLeftPath));
            tAilR = ValidateVisualTransform("aileronRight", aileronRightPath, FindModelPath(aileronRightPath));

            // --- Rudders (lee rudder0..N desde Vehicle Properties) ---
            
            tRudders.Clear();
            // Each transform list and its rest-rotation list are filled together, so index i
            // matches in both.
            baseRudders.Clear();
            tElevators.Clear();
            baseElevators.Clear();
            
            Vehicle v = TryGetVehicle();
            DynamicProperties p = v?.Properties;

            bool hasMultiRudder = false;

            if (p != null)
            {
                int slots = Mathf.Clamp(maxRudderSlots, 0, 64);
                
                for (int i = 0; i < slots; i++)
                {
                    string key = "rudder" + i;
                    string path = p.GetString(key);
                    if (string.IsNullOrEmpty(path)) continue;

                    Transform t = ValidateVisualTransform("rudder", path, FindModelPath(path));
                    if (t != null)
                    {
                        tRudders.Add(t);
                        baseRudders.Add(t.localRotation);
                        hasMultiRudder = true;
                    }
                }
            }

            // Fallback single-rudder (retrocompat)
            if (!hasMultiRudder)
            {
                tRudder = ValidateVisualTransform("rudder", rudderPath, FindModelPath(rudderPath));
                if (tRudder != null)
                {
                    tRudders.Add(tRudder);
                    baseRudders.Add(tRudder.localRotation);
                }
            }
            else
            {
                // With slot rudders the single rudder field is left empty.
                tRudder = null;
            }
            
            if (tAilL != null) baseAilL = tAilL.localRotation;
            if (tAilR != null) baseAilR = tAilR.localRotation;
            
            // --- Elevators multi-slot (elevator0..N) ---
            bool hasMultiElevator = false;
            
            if (p != null)
            {
                int slots = Mathf.Clamp(maxElevatorSlots, 0, 64);

                for (int i = 0; i < slots; i++)
                {
                    string key = "elevator" + i;
                    string path = p.GetString(key);
                    if (string.IsNullOrEmpty(path)) continue;

                    Transform t = ValidateVisualTransform("elevator", path, FindModelPath(path));
                    if (t != null)
                    {
                        tElevators.Add(t);
                        baseElevators.Add(t.localRotation);
                        hasMultiElevator = true;
                    }
                }
            }

            // Fallback single-elevator (retrocompat)
            if (!hasMultiElevator)
            {
                Transform t = ValidateVisualTransform("elevator", elevatorPath, FindModelPath(elevatorPath));
                if (t != null)
                {
                    tElevators.Add(t);
                    baseElevators.Add(t.localRotation);
                }
            }
        }

        /// <summary>
        /// Flaps are optional; a path that is missing or under the physics root leaves that side
        /// null.
        /// </summary>
        private void CacheFlapTransforms()
        {
            tFlapL = ValidateVisualTransform("flapLeft", flapLeftPath, FindModelPath(flapLeftPath));
            tFlapR = ValidateVisualTransform("flapRight", flapRightPath, FindModelPath(flapRightPath));

            if (tFlapL != null) baseFlapL = tFlapL.localRotation;
            if (tFlapR != null) baseFlapR = tFlapR.localRotation;

        }
        
        // Multi-wheel visual slots: wheel0..N = transform path (same pattern as flaps/ailerons/elevator)
        private void CacheWheelVisuals()
        {
            // Slots wheel0..N with N clamped to 0..128; the legacy rear, left and right paths are
            // used only when no slot resolves.
            wheelVisuals.Clear();
            baseWheelRotations.Clear();

            Vehicle v = TryGetVehicle();
            DynamicProperties p = v?.Properties;

            bool hasMulti = false;

            if (p != null)
            {
                int slots = Mathf.Clamp(maxWheelVisualSlots, 0, 128);
                for (int i = 0; i < slots; i++)
                {
                    string key = "wheel" + i;
                    string path = p.GetString(key);
                    if (string.IsNullOrEmpty(path)) continue;

                    Transform t = ValidateVisualTransform("wheel", path, FindModelPath(path));
                    if (t != null)
                    {
                        wheelVisuals.Add(t);
                        baseWheelRotations.Add(t.localRotation);
                        hasMulti = true;
                    }
                }
            }

            // Legacy single-wheel paths support
            if (!hasMulti)
            {
                TryAddWheelVisualLegacy(wheelRearVisualPath);
                TryAddWheelVisualLegacy(wheelLeftVisualPath);
                TryAddWheelVisualLegacy(wheelRightVisualPath);
            }
        }

        /// <summary>
        /// Adds one legacy wheel and its rest rotation when the path resolves.
        /// </summary>
        private void TryAddWheelVisualLegacy(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            Transform t = ValidateVisualTransform("wheel", path, FindModelPath(path));
            if (t == null) return;
            wheelVisuals.Add(t);
            baseWheelRotations.Add(t.localRotation);
        }
        
        /// <summary>
        /// Resolves rotorTiltN, wheel-turn and propSpinN slots together with their rest rotations,
        /// each clamped to 64 slots. Without properties it returns after clearing the rotor and
        /// prop lists.
        /// </summary>
        private void CacheRotorAndPropTransforms()
        {
            tRotorTilts.Clear();
            baseRotorTilts.Clear();
            tPropSpins.Clear();
            basePropSpins.Clear();

            Vehicle v = TryGetVehicle();
            DynamicProperties p = v?.Properties;
            if (p == null) return;

            int cRot = Mathf.Clamp(maxRotorTiltSlots, 0, 64);
            for (int i = 0; i < cRot; i++)
            {
                string key = "rotorTilt" + i;
                string path = p.GetString(key);
                if (string.IsNullOrEmpty(path)) continue;

                Transform t = ValidateVisualTransform("rotorTilt", path, FindModelPath(path));
                if (t == null) continue;

                tRotorTilts.Add(t);
                baseRotorTilts.Add(t.localRotation);
            }

            tWheelTurns.Clear();
            baseWheelTurns.Clear();
            wheelTurnAxes.Clear();
            wheelTurnVanillaDegs.Clear();
            wheelTurnTVOLDegs.Clear();
            _smoothedWheelTurnDegs.Clear();

            int cTurn = Mathf.Clamp(maxWheelTurnSlots, 0, 64);

            // Añade un slot de giro con overrides por slot (eje / grados vanilla / grados TVOL)
            void AddWheelTurn(Transform t, int idx)
            {
                // Per-slot wheelTurnAxisLocalN, wheelTurnVanillaDegN and wheelTurnTVOLDegN
                // override the shared values; smoothing starts at the ground angle.
                tWheelTurns.Add(t);
                baseWheelTurns.Add(t.localRotation);

                string axKey = "wheelTurnAxisLocal" + idx;
                Vector3 ax = (p != null && !string.IsNullOrEmpty(p.GetString(axKey)))
                                   ? GetV3(p, axKey, wheelTurnAxisLocal)
                                   : wheelTurnAxisLocal;
                wheelTurnAxes.Add(ax);

                string vgKey = "wheelTurnVanillaDeg" + idx;
                float vg = (p != null && !string.IsNullOrEmpty(p.GetString(vgKey)))
                                 ? GetF(p, vgKey, wheelTurnVanillaDeg) : wheelTurnVanillaDeg;
                string tvKey = "wheelTurnTVOLDeg" + idx;
                float tv = (p != null && !string.IsNullOrEmpty(p.GetString(tvKey)))
                                 ? GetF(p, tvKey, wheelTurnTVOLDeg) : wheelTurnTVOLDeg;
                wheelTurnVanillaDegs.Add(vg);
                wheelTurnTVOLDegs.Add(tv);
                _smoothedWheelTurnDegs.Add(vg);
            }
            
            if (wheelTurnUseTireTransform)
            {
                // Derive wheel turn targets from existing cachedWheels[]
                int wheelCount = cachedWheels != null ? Mathf.Min(cachedWheels.Length, cTurn) : 0;

                // With wheelTurnUseTireTransform the tire transforms of the physics wheels are
                // turned directly, index-matched to cachedWheels and without the physics-root
                // check.
                for (int wi = 0; wi < wheelCount; wi++)
                {
                    Transform t = cachedWheels[wi]?.tireT;
                    if (t == null) continue;

                    AddWheelTurn(t, wi);
                }
            }
            else
            {
                // Standard wheelTurn paths
                for (int i = 0; i < cTurn; i++)
                {
                    string key = "wheelTurn" + i;
                    string path = p?.GetString(key);
                    if (string.IsNullOrEmpty(path)) continue;

                    Transform t = ValidateVisualTransform("wheelTurn", path, FindModelPath(path));
                    if (t == null) continue;

                    AddWheelTurn(t, i);
                }
            }

            // Hélice: guardamos BASE (localRotation) igual que el resto de superficies.
            int cProp = Mathf.Clamp(maxPropSpinSlots, 0, 64);
            // Prop rest rotations are stored so spin is applied on top of them.
            for (int i = 0; i < cProp; i++)
            {
                string key = "propSpin" + i;
                string path = p.GetString(key);
                if (string.IsNullOrEmpty(path)) continue;

                Transform t = ValidateVisualTransform("propSpin", path, FindModelPath(path));
                if (t == null) continue;

                tPropSpins.Add(t);
                basePropSpins.Add(t.localRotation);
            }
        }
        /// <summary>
        /// Thresholds are checked in order: at or above flapRetractMinSpeed always up; grounded at
        /// or below flapTakeoffMaxSpeed gives takeoff; airborne at or below flapLandingMaxSpeed
        /// gives landing; anything else is up. With the defaults a grounded plane at 20 m/s is in
        /// takeoff and an airborne one at 25 m/s is up.
        /// </summary>
        private void UpdateFlapMode()
        {
            if (rb == null) return;

            float speed3D = rb.velocity.magnitude;
            bool grounded = IsAnyWheelGrounded();

            // prioridad: si vas muy rápido -> UP
            if (speed3D >= flapRetractMinSpeed)
            {
                flapMode = FlapMode.Up;
                return;
            }

            // si estás en el suelo y bastante lento -> TAKEOFF
            if (grounded && speed3D <= flapTakeoffMaxSpeed)
            {
                flapMode = FlapMode.Takeoff;
                return;
            }

            // si estás en el aire y algo lento -> LANDING
            if (!grounded && speed3D <= flapLandingMaxSpeed)
            {
                flapMode = FlapMode.Landing;
                return;
            }

            // por defecto
            flapMode = FlapMode.Up;
        }
        
        /// <summary>
        /// Rotates each flap from its rest rotation toward the mode angle at flapSpeed degrees per
        /// second; a zero axis falls back to local X.
        /// </summary>
        private void AnimateFlaps()
        {
            // si no hay flaps configurados, no hacemos nada
            if (tFlapL == null && tFlapR == null) return;

            float targetAngle = 0f;

            if (flapMode == FlapMode.Takeoff)
                targetAngle = flapTakeoffAngle;
            else if (flapMode == FlapMode.Landing)
                targetAngle = flapLandingAngle;
            else
                targetAngle = 0f; // Up

            float step = flapSpeed * Time.deltaTime;

            Vector3 axis = (flapAxisLocal.sqrMagnitude < 1e-6f) ? Vector3.right : flapAxisLocal.normalized;

            if (tFlapL != null)
            {
                Quaternion targetL = baseFlapL * Quaternion.AngleAxis(targetAngle, axis);
                tFlapL.localRotation = Quaternion.RotateTowards(tFlapL.localRotation, targetL, step);
            }

            if (tFlapR != null)
            {
                Quaternion targetR = baseFlapR * Quaternion.AngleAxis(targetAngle, axis);
                tFlapR.localRotation = Quaternion.RotateTowards(tFlapR.localRotation, targetR, step);
            }
        }

        /// <summary>
        /// Ailerons need both sides resolved and deflect in opposite directions; elevators deflect
        /// by minus pitch times elevatorMaxAngle; rudders use the hover yaw command in hover and
        /// the yaw keys otherwise. All move at surfaceSpeed degrees per second toward targets
        /// offset from rest.
        /// </summary>
        private void AnimateSurfaces(float rollInput, float pitchInput)
        {
            float step = surfaceSpeed * Time.deltaTime;

            // ---- Ailerons (roll) ----
            if (tAilL != null && tAilR != null)
            {
                float targetRoll = rollInput * aileronMaxAngle;

                Vector3 axisLocal = (aileronAxisLocal.sqrMagnitude < 1e-6f) ? Vector3.forward : aileronAxisLocal.normalized;

                // izquierda y derecha en sentidos opuestos
                Quaternion rotL = baseAilL * Quaternion.AngleAxis(-targetRoll, axisLocal);
                Quaternion rotR = baseAilR * Quaternion.AngleAxis( targetRoll, axisLocal);

                tAilL.localRotation = Quaternion.RotateTowards(tAilL.localRotation, rotL, step);
                tAilR.localRotation = Quaternion.RotateTowards(tAilR.localRotation, rotR, step);
            }
            
            // ---- Elevators (pitch) multi-slot ----
            if (tElevators.Count > 0)
            {
                float targetPitch = pitchInput * elevatorMaxAngle;

                Vector3 axisLocal = (elevatorAxisLocal.sqrMagnitude < 1e-6f) ? Vector3.right : elevatorAxisLocal.normalized;

                for (int i = 0; i < tElevators.Count; i++)
                {
                    Transform t = tElevators[i];
                    if (t == null) continue;

                    Quaternion rotE = baseElevators[i] * Quaternion.AngleAxis(-targetPitch, axisLocal);
                    t.localRotation = Quaternion.RotateTowards(t.localRotation, rotE, step);
                }
            }

            // ---- Rudders (yaw) multi-slot ----
            if (tRudders.Count > 0)
            {
                // TVOL: usa lastTVOLYawCmd; Plane/otros: lastYawVisual
                float effectiveYawForVisual = (flightMode == FlightMode.TVOL) ? lastTVOLYawCmd : lastYawVisual;
                // Full input with the default 25° swings the rudder 25° from rest.
                float targetYaw = effectiveYawForVisual * rudderMaxAngle;

                Vector3 axisLocal = (rudderAxisLocal.sqrMagnitude < 1e-6f) ? Vector3.up : rudderAxisLocal.normalized;

                for (int i = 0; i < tRudders.Count; i++)
                {
                    Transform t = tRudders[i];
                    if (t == null) continue;

                    Quaternion rotR = baseRudders[i] * Quaternion.AngleAxis(targetYaw, axisLocal);
                    t.localRotation = Quaternion.RotateTowards(t.localRotation, rotR, step);
                }
            }
        }
        
        // Visual animation for wheels: spin using forward speed
        private void AnimateWheelVisuals()
        {
            // Spins only when moving faster than 0.05 m/s along the nose with an enabled wheel on
            // the ground. The owner adds forward speed times wheelSpinSpeed degrees per second, so
            // 10 m/s with 120 is 1200°/s; remote copies ease toward the networked angle at 12 per
            // second.
            if (rb == null) return;
            
            if (cachedWheels == null || cachedWheels.Length == 0) return;
            if (wheelVisuals.Count == 0) return;
            float speedForward = Vector3.Dot(rb.velocity, transform.forward);
            if (Mathf.Abs(speedForward) < 0.05f) return; // quieto/lento: no spin

            // Ground check via any wheel collider
            bool grounded = false;
            for (int i = 0; i < cachedWheels.Length; i++)
            {
                WheelCollider wc = cachedWheels[i]?.wheelC;
                if (wc != null && wc.enabled && wc.isGrounded)
                {
                    grounded = true;
                    break;
                }
            }
            if (!grounded) return;

            if (!isEntityRemote)
            {
                wheelSpinAngle += speedForward * wheelSpinSpeed * Time.deltaTime;
                // The modulo keeps the angle within ±360.
                if (wheelSpinAngle > 360f || wheelSpinAngle < -360f) wheelSpinAngle %= 360f;
                netWheelSpinAngle = wheelSpinAngle;
            }
            else
            {
                wheelSpinAngle = Mathf.LerpAngle(wheelSpinAngle, netWheelSpinAngle, Mathf.Clamp01(Time.deltaTime * 12f));
            }
            
            Vector3 axis = (wheelSpinAxisLocal.sqrMagnitude < 1e-6f) ? Vector3.right : wheelSpinAxisLocal.normalized;
            
            for (int i = 0; i < wheelVisuals.Count; i++)
            {
                Transform wt = wheelVisuals[i];
                if (wt == null) continue;
                float activeAngle = wheelSpinAngle;
                wt.localRotation = baseWheelRotations[i] * Quaternion.AngleAxis(activeAngle, axis);
            }
        }
        
        /// <summary>
        /// For each rotor: rest rotation, then the mode tilt about rotorTiltAxisLocal (90° in
        /// hover, 0° otherwise by default), then in hover with a driver the smoothed W/S pitch tilt
        /// on the same axis and the A/D twist about rotorYawTwistAxisLocal. The result is
        /// approached at rotorTiltSpeed degrees per second, at least 1.
        /// </summary>
        private void AnimateRotorTilt()
        {
            if (tRotorTilts == null || tRotorTilts.Count == 0) return;
            if (baseRotorTilts == null || baseRotorTilts.Count == 0) return;

            // TVOL activo → rotorTiltTVOLDeg; resto → rotorTiltPlaneDeg
            bool driverFlying = hasDriver && movementInput != null;

            // Hover must be enabled as well as active for the hover angles to apply.
            bool isTVOL = enableTVOL && flightMode == FlightMode.TVOL;

            float targetDeg = isTVOL ? rotorTiltTVOLDeg : rotorTiltPlaneDeg;
            float step = Mathf.Max(1f, rotorTiltSpeed) * Time.deltaTime;

            Vector3 axis = (rotorTiltAxisLocal.sqrMagnitude < 1e-6f)
                ? Vector3.right
                : rotorTiltAxisLocal.normalized;

            // --- YAW TWIST: differential tilt on Rotor0 vs Rotor1 based on strafe input ---
            // Only active in TVOL with driver.
            bool rotorYawTwistActive = rotorYawTwistEnabled && Mathf.Abs(rotorYawTwistDegMax) > 0.001f && isTVOL && driverFlying;
            // D twists rotor 0 one way and the other rotors the opposite way; with the default 4°,
            // full D sets rotor 0 toward -4° and the rest toward +4°.
            float cmdStrafe = (!driverFlying || Mathf.Abs(movementInput.moveStrafe) <= controlDeadZone) ? 0f : movementInput.moveStrafe;
            float strafeTwistSign = rotorYawTwistActive ? Mathf.Clamp(cmdStrafe, -1f, 1f) : 0f;
            float twistDeg = -strafeTwistSign * rotorYawTwistDegMax;

            // Smooth twist visually to avoid teleport
            float twistStep = 8f;
            _smoothedRotorYawTwistDeg = Mathf.Lerp(_smoothedRotorYawTwistDeg, twistDeg, Time.deltaTime * twistStep);

            Vector3 twistAxis = (rotorYawTwistAxisLocal.sqrMagnitude < 1e-6f)
                ? Vector3.up
                : rotorYawTwistAxisLocal.normalized;

            // --- TVOL PITCH TILT: forward/back nose dip (W/S) ---
            // Only active in TVOL with driver.
            float pitchTilt = 0f;
            bool tvolPitchTiltActive = isTVOL && driverFlying;
            if (tvolPitchTiltActive)
            {
                float cmdPitch = Mathf.Abs(movementInput.moveForward) > controlDeadZone ? movementInput.moveForward : 0f;
                // W=+1 (forward) → nose dip negative pitch, S=-1 (back) → nose raise positive
                float pitchVisual = -Mathf.Clamp(cmdPitch, -1f, 1f) * tvolRotorPitchTiltDegMax;
                float pitchStep = Mathf.Max(0.01f, tvolRotorPitchTiltSmooth);
                _smoothedRotorPitchTiltDeg = Mathf.Lerp(_smoothedRotorPitchTiltDeg, pitchVisual, Time.deltaTime * pitchStep);
                pitchTilt = _smoothedRotorPitchTiltDeg;
            }
            else
            {
                // Return to level when not pitch-tilting
                _smoothedRotorPitchTiltDeg = Mathf.Lerp(_smoothedRotorPitchTiltDeg, 0f, Time.deltaTime * 8f);
                pitchTilt = _smoothedRotorPitchTiltDeg;
            }

            int count = Mathf.Min(tRotorTilts.Count, baseRotorTilts.Count);

            for (int i = 0; i < count; i++)
            {
                Transform rotor = tRotorTilts[i];
                if (rotor == null) continue;

                // rotor0 = +twist, resto = -twist
                float sign = (i == 0) ? 1f : -1f;
                // Rotor 0 takes the positive twist, every other rotor the negative one.
                float yawTwistThisRotor = rotorYawTwistActive ? _smoothedRotorYawTwistDeg * sign : 0f;

                // Target: base + tilt de modo + pitchTilt + yawTwist
                Quaternion targetRot = baseRotorTilts[i];
                targetRot *= Quaternion.AngleAxis(targetDeg, axis);
                if (isTVOL && Mathf.Abs(pitchTilt) > 0.01f)
                    targetRot *= Quaternion.AngleAxis(pitchTilt, axis);
                if (rotorYawTwistActive && Mathf.Abs(yawTwistThisRotor) > 0.01f)
                    targetRot *= Quaternion.AngleAxis(yawTwistThisRotor, twistAxis);

                rotor.localRotation = Quaternion.RotateTowards(
                    rotor.localRotation,
                    targetRot,
                    step
                );
            }
        }
        
        /// <summary>
        /// Per slot, eases an angle toward the hover or ground target at wheelTurnSpeed degrees per
        /// second and applies it from rest. Fixed-wing mode targets the ground angle. With tire
        /// transforms, writing stops outside hover once the angle is back within 0.05° of the
        /// ground value.
        /// </summary>
        private void AnimateWheelTurn()
        {
            if (tWheelTurns == null || tWheelTurns.Count == 0) return;
            if (baseWheelTurns == null || baseWheelTurns.Count == 0) return;

            bool isVanilla = flightMode == FlightMode.Vanilla;
            bool isTVOL = enableTVOL && flightMode == FlightMode.TVOL;

            float step = Mathf.Max(1f, wheelTurnSpeed) * Time.deltaTime;

            int count = Mathf.Min(tWheelTurns.Count, baseWheelTurns.Count);

            for (int i = 0; i < count; i++)
            {
                while (_smoothedWheelTurnDegs.Count <= i) _smoothedWheelTurnDegs.Add(wheelTurnVanillaDeg);
                
                // Per-slot lists fall back to the shared values when shorter, and the smoothing
                // list is padded above, so no index runs past a list.
                float vg = (i < wheelTurnVanillaDegs.Count) ? wheelTurnVanillaDegs[i] : wheelTurnVanillaDeg;
                float tv = (i < wheelTurnTVOLDegs.Count) ? wheelTurnTVOLDegs[i] : wheelTurnTVOLDeg;
                
                float targetDeg = isTVOL ? tv : vg;
                _smoothedWheelTurnDegs[i] = Mathf.MoveTowards(_smoothedWheelTurnDegs[i], targetDeg, step);
                
                // True while the angle is still returning from a hover position.
                bool hasNormalSteer = Mathf.Abs(_smoothedWheelTurnDegs[i] - vg) > 0.05f;

                // Con tireT solo se aplica en TVOL o mientras el giro vuelve en Vanilla/Plane
                bool applyTurn = isTVOL || !wheelTurnUseTireTransform || (isVanilla && hasNormalSteer)
                                 || (flightMode == FlightMode.Plane && hasNormalSteer);
                if (!applyTurn) continue;

                Transform wt = tWheelTurns[i];
                if (wt == null) continue;

                Vector3 axis = (i < wheelTurnAxes.Count) ? wheelTurnAxes[i] : wheelTurnAxisLocal;
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.up;
                else axis = axis.normalized;

                wt.localRotation = baseWheelTurns[i] * Quaternion.AngleAxis(_smoothedWheelTurnDegs[i], axis);
            }

        }

        /// <summary>
        /// The owner advances the angle by propRpmMax times spool times 6 degrees per second (RPM
        /// to degrees per second), with up to propSpinExtraTVOL more in hover; 2200 at half spool
        /// is 6600°/s. Remote copies ease toward the networked angle.
        /// </summary>
        private void AnimatePropSpin()
        {
            if (tPropSpins.Count == 0) return;

            float baseDeg;
            if (!isEntityRemote)
            {
                float rpmRange = Mathf.Max(0f, propRpmMax);
                float spool = Mathf.Clamp01(engineSpool01);
                float rpm = rpmRange * spool;
                if (enableTVOL && flightMode == FlightMode.TVOL)
                    rpm *= (1f + Mathf.Clamp01(propSpinExtraTVOL));
                
                float deg = rpm * 6f;
                propSpinAngle += deg * Time.deltaTime;
                if (propSpinAngle > 360f || propSpinAngle < -360f) propSpinAngle %= 360f;
                netPropSpinAngle = propSpinAngle;
            }
            else
            {
                propSpinAngle = Mathf.LerpAngle(propSpinAngle, netPropSpinAngle, Mathf.Clamp01(Time.deltaTime * 12f));
            }
            baseDeg = propSpinAngle;

            Vector3 axis = (propSpinAxisLocal.sqrMagnitude < 1e-6f) ? Vector3.forward : propSpinAxisLocal.normalized;

            for (int i = 0; i < tPropSpins.Count; i++)
            {
                Transform t = tPropSpins[i];
                if (t == null) continue;

                t.localRotation = basePropSpins[i] * Quaternion.AngleAxis(baseDeg, axis);
            }
        }
        
        /// <summary>
        /// Collects particle systems from engineDistortionN slots, stopped and cleared with
        /// playOnAwake off; a slot without a ParticleSystem is warned about and skipped.
        /// lastEngineRunningFX is reset so Update starts them when the engine first reports OK.
        /// </summary>
        private void CacheEngineDistortionFX()
        {
            engineDistortions.Clear();

            Vehicle v = TryGetVehicle();
            DynamicProperties p = v?.Properties;

            if (p != null)
            {
                int slots = Mathf.Clamp(maxEngineDistortionSlots, 0, 64);
                for (int i = 0; i < slots; i++)
                {
                    string key = "engineDistortion" + i;
                    string path = p.GetString(key);
                    if (string.IsNullOrEmpty(path)) continue;

                    Transform t = ValidateVisualTransform("engineDistortion", path, FindModelPath(path));
                    if (t == null) continue;

                    ParticleSystem ps = t.GetComponent<ParticleSystem>();
                    if (ps == null)
                    {
                        Log.Warning($"[EntityAirplanePro] engineDistortion{i} found but has no ParticleSystem on '{path}'");
                        continue;
                    }

                    // Arrancamos apagado (sin “bursts”)
                    var main = ps.main;
                    main.playOnAwake = false;
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                    engineDistortions.Add(ps);
                }
            }

            // Inicializa estado para detectar cambios
            lastEngineRunningFX = false;
            // Starts with every distortion effect stopped.
            ApplyEngineDistortionFX(false);
        }

        /// <summary>
        /// Stopping uses StopEmitting, so particles already emitted finish instead of being
        /// cleared.
        /// </summary>
        private void ApplyEngineDistortionFX(bool play)
        {
            for (int i = 0; i < engineDistortions.Count; i++)
            {
                var ps = engineDistortions[i];
                if (!ps) continue;

                if (play)
                {
                    if (!ps.isPlaying) ps.Play(true);
                }
                else
                {
                    if (ps.isPlaying) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }
        
        // Flight sound
        private bool _flightSoundActive = false;
        /// <summary>
        /// Rotor sound controllers cached by TickFlightSoundInput; null means look them up again.
        /// </summary>
        private HelicopterRotorSoundController[] _cachedHeliControllers = null;

        /// <summary>
        /// Wheel visual transforms and their rest rotations, index-matched.
        /// </summary>
        private readonly List<Transform> wheelVisuals = new List<Transform>();
        private readonly List<Quaternion> baseWheelRotations = new List<Quaternion>();

        // --------------------------
        // Landing Gear: Animator sale del ModelTransform
        // --------------------------
        public bool autoGearEnabled = true;
        /// <summary>
        /// Heights in meters, above ground or world Y per gearUseAltitudeAboveGround; deploy must
        /// be lower than retract, which loading enforces.
        /// </summary>
        public float gearRetractAltitude = 60f;
        public float gearDeployAltitude = 30f;
        public string gearAnimStateName = "Airplaneanim";
        public float gearAnimSpeed = 1f;
        /// <summary>
        /// Resolved under ModelTransform, not under the 'Mesh' child.
        /// </summary>
        public string gearAnimatorPath = "GameObject/M/Fuselage";
        public bool gearUseAltitudeAboveGround = false;
        public float gearRaycastMax = 300f;

        /// <summary>
        /// Starts true to match the down pose set at spawn.
        /// </summary>
        private bool gearIsDown = true;

        // Enter/Exit anim
        public bool enterExitAnimEnabled = true;
        public int enterExitAnimSlots = 8;
        public float enterExitAnimSpeed = 1f;
        public string enterExitAnimatorPath = "";
        /// <summary>
        /// Built in Init; each track is inert when its animator or state did not resolve.
        /// </summary>
        private readonly List<EnterExitTrack> enterExitTracks = new List<EnterExitTrack>();

        // --- Autopilot TVOL defaults ---
        private float ap_upAssist = 0.35f;        // refuerzo vertical
        /// <summary>
        /// Vertical speed the autopilot assist steers toward; 0 holds height.
        /// </summary>
        private float ap_yVelTarget = 0f;         // objetivo velocity Y
        private float ap_pitchRollDamp = 0.15f;   // reduce pitch/roll piloto automático
        
        // Flap path (visual)
        public string flapLeftPath = "M/Avion/Fuselage/LandingFlapL2";
        public string flapRightPath = "M/Avion/Fuselage/LandingFlapR2";
        
        // Flap angles in degrees
        public float flapTakeoffAngle = 12f;
        public float flapLandingAngle = 25f;
        public float flapSpeed = 90f; // deg/sec hacia el target

        // Flap axis
        public Vector3 flapAxisLocal = new Vector3(1f, 0f, 0f);

        /// <summary>
        /// Recomputed every frame by UpdateFlapMode from speed and ground contact.
        /// </summary>
        private FlapMode flapMode = FlapMode.Up;

        /// <summary>
        /// Ordinals 0..2 are the values the network sync sends and clamps.
        /// </summary>
        private enum FlapMode
        {
            Up,
            Takeoff,
            Landing
        }

        // Speed thresholds en m/s
        public float flapTakeoffMaxSpeed = 30f;   // por encima de esto no hacemos takeoff
        public float flapLandingMaxSpeed = 22f;   // por encima de esto tampoco landing
        public float flapRetractMinSpeed = 35f;   // cuando superas esto, siempre UP

        // --------------------------
        // “Docile airplane” model
        // --------------------------
        public float engineThrust = 32000f;

        /// <summary>
        /// Wing area and air density enter every drag and lift term as 0.5 times rho times A.
        /// </summary>
        public float wingArea = 28f;
        public float airDensity = 1.225f;

        public float stallSpeed = 18f;          // start losing lift under this airspeed
        public float liftScale = 0.9f;          // scales lift from AoA
        public float baseDrag = 0.016f;         // parasite drag (cd-ish)
        public float inducedDrag = 0.05f;       // AoA related drag
        public float sideDrag = 0.9f;           // lateral slip drag
        public float verticalDrag = 0.35f;      // vertical damping in air
        public float maxAoADeg = 22f;           // clamp AoA for stability
        
        // Extra fall: más gravedad SOLO si estás lento en el aire
        public float extraFallMultiplier = 1.6f;
        public float fallSpeedThreshold  = 16f;    // m/s -> por debajo cae más
        
        public float maxLiftG = 2.8f;           // clamp lift so it never goes orbital

        public float pitchTorque = 2600f;
        public float rollTorque = 5200f;
        public float yawTorque = 650f;          // rudder authority
        public float turnCoordination = 0.08f;   // 0 = slip allowed, higher = bank->yaw coupling

        public float angularDamping = 0.995f;   // 1 = no damping, lower = more damping
        public float controlDeadZone = 0.08f;
        
        // Takeoff assist: extra lift only at low speed while pulling up
        public bool takeoffAssistEnabled = true;
        public float takeoffAssistMax = 0.35f;
        public float takeoffAssistSpeedMul = 1.2f; // assist si vel < stallSpeed * mul
        
        // Throttle smoothing
        public float throttleUpRate = 2.5f;
        public float throttleDownRate = 1.2f;
        public float idleThrottle = 0.06f;       // small idle so it doesn't freeze in place

        // Gears off at speed (so it flies like a plane, not a car glued)
        public float wheelDisableSpeedMul = 1.05f; // disable wheels if speed > stallSpeed * this
        // “arcade-ish” friction at high speed on the ground
        public float wheelHighSpeedFriction = 0.25f;
        public float wheelHighSpeedSlip = 1.6f;

        public bool thrustAsAcceleration = false; // keep false to feel “jet”
        
        public bool planeSAS = true;
        public float planeSASTorque = 6000f;     // fuerza de nivelación
        public float planeSASAngDamp = 0.985f;    // damping extra en aire
        
        // Input keys
        public string yawLeftKey = "Q";
        public string yawRightKey = "R";
        public string yawLeftJoyButton = "JoystickButton4";
        public string yawRightJoyButton = "JoystickButton5";

        // Aileron (roll)
        public string aileronLeftPath = "M/AileronLeft";
        public string aileronRightPath = "M/AileronRight";

        // Elevator (pitch)
        public string elevatorPath = "M/Elevator";
        public int maxElevatorSlots = 16;

        // Rudder (yaw)
        public string rudderPath = "M/Rudder";
        public int maxRudderSlots = 8;
        private readonly List<Transform> tRudders = new List<Transform>();
        private readonly List<Quaternion> baseRudders = new List<Quaternion>();
        
        // Angles
        public float aileronMaxAngle = 30f;
        public float elevatorMaxAngle = 25f;
        public float rudderMaxAngle = 25f;
        public float surfaceSpeed = 90f; // deg/sec hacia el target

        // Ejes locales de las superficies
        public Vector3 aileronAxisLocal = new Vector3(0f, 0f, 1f);
        public Vector3 elevatorAxisLocal = new Vector3(1f, 0f, 0f);
        public Vector3 rudderAxisLocal = new Vector3(0f, 1f, 0f);
        
        public bool invertPitch = false;
        
        private readonly List<Transform> tElevators = new List<Transform>();
        private readonly List<Quaternion> baseElevators = new List<Quaternion>();

        // ---- TVOL ----
        public float tvolHoverForceMul = 1.02f;   // 1.0 = anti-gravity neutralizada; >1 = te “eleva” solo
        public float tvolMaxUpSpeed = 10f;     // m/s subir (arriba) / bajar (abajo)
        public float tvolMaxPlanarSpeed = 18f;			 // velocidad máx. en el plano horizontal
        public float tvolForwardSpeedMul = 1.5f;		    // multiplicador de la velocidad planar máx.

        // --- Runtime state ---
        private FlightMode flightMode = FlightMode.TVOL;
        
        // Toggle
        public string tvolToggleKey = "T";
        public float tvolMaxTiltDeg = 18f;        // max pitch/roll when TVOL active
        public float tvolStabilizeTorque = 9000f; // torque to keep body-up aligned with world-up in TVOL

        public float tvolYawTorque = 1400f;       // torque de yaw en TVOL

        // Empuje horizontal “tipo VTOL”
        public float tvolTranslationalAccel = 18f; // m/s^2 (ForceMode.Acceleration)

        public bool tvolYawStrafeEnabled = true;
        public float tvolYawStrafeForceMul = 1f;   // fuerza lateral del yaw-strafe (Q/R)
        public float tvolYawStrafeYawMul = 0.35f;   // torque que acompaña al yaw-strafe en TVOL

        // Damping en TVOL (ayuda a parar al soltar)
        public float tvolVelDamp = 0.985f;        // escala de velocity damping
        public float tvolAngDamp = 0.985f;        // escala de angular damping

        // Rampa de inercia tras un cambio de modo (segundos)
        public float tvolModeSwitchInertiaDuration = 1f;

        /// <summary>
        /// Stays far in the past until Init stamps it.
        /// </summary>
        private float lastModeSwitchTime = -999f;

        // false = torque de yaw clásico; true = control por velocidad de yaw (tvolYawRateDeg)
        public bool tvolUseDirectYaw = false;
        public float tvolYawRateDeg = 90f;
        public float tvolYawRateSmooth = 6f;

        // Tipo de Vehículo configurable
        // "plane" -> PlaneOnly, "tvol" -> TVOLOnly, "osprey" -> Osprey, "delorean" -> Delorean, vacío -> Auto
        public string vehicleFlightMode = ""; 
        /// <summary>
        /// Set from vehicleFlightMode in LoadFromVehiclesXml and read by Init to choose the
        /// starting mode.
        /// </summary>
        private VehicleFlightModeType vehicleFlightModeType = VehicleFlightModeType.Auto;

        private enum VehicleFlightModeType
        {
            Auto,           // Lógica legacy: enableTVOL * startInTVOL
            PlaneOnly,      // Solo avión (nunca TVOL)
            TVOLOnly,       // Solo helicóptero (nunca vuelo vanilla)
            Osprey,         // Osprey: empieza en TVOL si está habilitado
            Delorean        // Delorean: vanilla-drive + TVOL (cíclico Vanilla<->TVOL por defecto; 3 modos con vanillaTvolOnly=false)
        }

        /// <summary>
        /// The ordinals (Plane 0, TVOL 1, Vanilla 2) are what the int casts send over the network.
        /// </summary>
        private enum FlightMode
        {
            Plane,
            TVOL,
            Vanilla
        }

        // Rotor yaw TWIST (differential torsion: rotor0 ±twist, resto ∓)
        public bool rotorYawTwistEnabled = true;
        public float rotorYawTwistDegMax = 4f;  // torsion angle in degrees (+/- each)
        public Vector3 rotorYawTwistAxisLocal = new Vector3(0f, 1f, 0f); // axis for yawTwist
        /// <summary>
        /// These defaults hold only without vehicle properties; with properties, loading makes them
        /// false unless declared or switched on by the vehicle type.
        /// </summary>
        public bool enableTVOL = true;
        public bool startInTVOL = true;
        public bool allowTVOLToggle = true;

        // Modo cíclico vanilla: la tecla TVOL alterna Vanilla <-> TVOL (o 3 modos)
        public bool enableVanillaCycle = false;
        /// <summary>
        /// With the vanilla cycle on, true gives the two-mode ground/hover toggle and false the
        /// three-mode cycle.
        /// </summary>
        public bool vanillaTvolOnly = false;

        // --- Flight Sounds (XML-driven) ---
        public string flightGear1 = "";
        /// <summary>
        /// Read as a float and truncated to int on load.
        /// </summary>
        public int flightSoundGearSlots = 4;
        public string soundVanillaToTvol = "";
        public string soundTvolToVanilla = "";
        public string soundTvolToPlane = "";
        public string soundPlaneToTvol = "";
        public string soundPlaneToVanilla = "";
        
        // Engine distortion FX (slot-based transforms with ParticleSystem)
        public int maxEngineDistortionSlots = 8;
        /// <summary>
        /// Particle systems toggled together by ApplyEngineDistortionFX.
        /// </summary>
        private readonly List<ParticleSystem> engineDistortions = new List<ParticleSystem>();

        // --- Rotors / Props (visual only) ---
        public int maxRotorTiltSlots = 8;
        public int maxPropSpinSlots = 8;

        // Eje local de inclinación del rotor (ej: (1,0,0) si el rotor se inclina en X)
        public Vector3 rotorTiltAxisLocal = new Vector3(1f, 0f, 0f);

        public float rotorTiltPlaneDeg = 0f;      // 0° = plano (horizontal)
        public float rotorTiltTVOLDeg = 90f;      // 90° = vertical (empuje hacia arriba)
        public float rotorTiltSpeed = 120f;      // deg/seg (cuánto rápido rota al cambiar modo)

        // Hélice (prop) spin
        public Vector3 propSpinAxisLocal = new Vector3(0f, 0f, 1f);
        public float propRpmMax = 2200f;        // visual “RPM” fake
        public float propSpinExtraTVOL = 0.15f; // giro extra visual en TVOL
        
        /// <summary>
        /// Rotor tilt transforms and their rest rotations, index-matched.
        /// </summary>
        private readonly List<Transform> tRotorTilts = new List<Transform>();
        private readonly List<Quaternion> baseRotorTilts = new List<Quaternion>();

        // Multi-prop slots
        private readonly List<Transform> tPropSpins = new List<Transform>();
        private readonly List<Quaternion> basePropSpins = new List<Quaternion>();

        // --- TVOL pitch tilt (rotors dip forward/back with W/S) ---
        public float tvolRotorPitchTiltDegMax = 25f;  // max forward/back nose dip degrees (positive/negative)
        public float tvolRotorPitchTiltSmooth = 8f;   // visual smoothing per second
        
        // --- Wheel turning (steering visual) ---
        public int maxWheelTurnSlots = 8;
        public Vector3 wheelTurnAxisLocal = new Vector3(0f, 1f, 0f);
        public float wheelTurnVanillaDeg = 0f;   // per-slot override from XML (vanilla deg)
        public float wheelTurnTVOLDeg = 90f;     // per-slot override from XML (TVOL deg)
        public float wheelTurnSpeed = 120f;             // deg/sec

        /// <summary>
        /// When true, wheel turning acts on the physics wheels' tire transforms instead of the
        /// wheelTurnN paths.
        /// </summary>
        public bool wheelTurnUseTireTransform = false;
        /// <summary>
        /// Parallel lists indexed by wheel-turn slot: transform, rest rotation, axis, ground angle,
        /// hover angle and smoothed angle.
        /// </summary>
        private readonly List<Transform> tWheelTurns = new List<Transform>();
        private readonly List<Quaternion> baseWheelTurns = new List<Quaternion>();
        private readonly List<Vector3> wheelTurnAxes = new List<Vector3>();
        private readonly List<float> wheelTurnVanillaDegs = new List<float>();
        private readonly List<float> wheelTurnTVOLDegs = new List<float>();
        private readonly List<float> _smoothedWheelTurnDegs = new List<float>();
        // --- TVOL vertical velocity controller ---
        public float tvolVyResponse    = 6f;    // upLiftForce = (desiredVy - vy) * tvolVyResponse * rb.mass
        /// <summary>
        /// Caps the corrective vertical acceleration in both directions.
        /// </summary>
        public float tvolVyMaxAccel    = 18f;    // max vertical accel cap (m/s² clamp)

        // --- ChildSizes / Active visibility (GameObject active controller) ---
        public string tvolActiveParentPath = "";
        public string airplaneModeActiveParentPath = "";
        
        // Animación genérica de mode transition (Vanilla <-> TVOL)
        public bool modeTransAnimEnabled = true;
        public int modeTransAnimSlots = 8;
        public float modeTransAnimSpeed = 1f;
        public string modeTransAnimatorPath = "";

        /// <summary>
        /// Same track type as enter/exit, driven by mode changes instead of driver changes.
        /// </summary>
        private readonly List<EnterExitTrack> modeTransTracks = new List<EnterExitTrack>();
        
        /// <summary>
        /// Seeded with the start mode in Init and compared each frame in Update.
        /// </summary>
        private FlightMode lastFlightModeForTrans = FlightMode.Vanilla;
        
        // --- Network sync vars ---
        private float _netVisualLastSent = -999f;
        /// <summary>
        /// Smoothed hover yaw rate in degrees per second for direct-yaw mode.
        /// </summary>
        private float _smoothedTvolYawRate = 0f;

        // --- Wheel lift control for aircraft/helicopters ---
        private float _wheelEnableNearGroundTimer = 0f;
        /// <summary>
        /// Set once the wheel-to-body ignore pairs are in place, so they are set only once per
        /// instance.
        /// </summary>
        private bool _wheelBodyCollisionsIgnored = false;
        private float _wheelAirborneTimer = 0f;
        /// <summary>
        /// Static, shared across instances; -1 means not yet looked up.
        /// </summary>
        private static int waterLayer = -1;
    }
}
