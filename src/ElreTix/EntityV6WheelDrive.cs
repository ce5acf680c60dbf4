using System.Globalization;
using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// Property-driven vehicle wheel entity with per-axle tuning for up to four axles.
    ///
    /// Steering:
    ///   - Axle 1 (wheels 0-1): same steering as the player input (+wheelDir)
    ///   - Axle 2 (wheels 2-3): same direction, scaled by steerAxle2Factor
    ///   - Axles 3-4 (wheels 4-7): counter-steer (−wheelDir), scaled by steerAxle3CounterMax / steerAxle4CounterMax
    ///   - Rear steer fade: counter-steer fades to zero as speed approaches steerRearFadeSpeed
    ///
    /// Differential:
    ///   - diffBias shifts torque left or right during cornering based on steering angle
    ///   - Optional keybind (diffLockEnabled / diffLockKey) toggles a lock that removes the bias
    ///
    /// Brakes:
    ///   - Per-axle brakeAxle1-4 multiply brake torque (front vs rear bias)
    ///
    /// Tires:
    ///   - Per-axle sideFrictionAxle1-4 control lateral grip (understeer/oversteer tuning)
    ///
    /// All parameters are read from the vehicle Properties on first use.
    /// If a property is missing or invalid, a default is used so vehicles degrade gracefully.
    /// </summary>
    public class EntityV6WheelDrive : EntityDriveable
    {
        // ── Cached parameters (read once from XML properties) ──
        private bool paramsLoaded;

        // Steering
        private float axle2SameSteerFactor;     // how much axle-2 copies axle-1 (0..1, default 0.15)
        /// <summary>
        /// The counter-steer factors are not clamped, so values above 1 turn the rear wheels
        /// further than the front.
        /// </summary>
        private float axle3CounterSteerMax;     // counter-steer factor for axle-3 (default 0.5)
        private float axle4CounterSteerMax;     // counter-steer factor for axle-4 (default 0.7)
        private float rearSteerFadeSpeed;       // speed (m/s) at which rear counter-steer fades completely (default 8)

        // Differential
        private float diffBias;                 // 0=open, 1=full left/right torque bias
        private bool diffLockEnabled;           // toggle-only mode
        private KeyCode diffLockKey;            // keybind for toggle
        private bool diffLocked;                // current toggle state

        // Brakes
        private float brakeAxle1;               // brake power for axle 1 (0..1, default 1)
        private float brakeAxle2;
        private float brakeAxle3;
        private float brakeAxle4;

        // Sideways friction
        private float sideFrictionAxle1;        // multiplier for sideFriction on axle 1
        private float sideFrictionAxle2;
        private float sideFrictionAxle3;
        private float sideFrictionAxle4;

        /// <summary>
        /// Runs once per entity. Later changes to the vehicle properties are not picked up.
        /// </summary>
        private void LoadParams()
        {
            axle2SameSteerFactor   = GetF("steerAxle2Factor", 0.15f);
            axle3CounterSteerMax   = GetF("steerAxle3CounterMax", 0.5f);
            axle4CounterSteerMax   = GetF("steerAxle4CounterMax", 0.7f);
            rearSteerFadeSpeed     = GetF("steerRearFadeSpeed", 8f);

            // Clamped to 0..1, so the left/right torque multipliers stay within 0..2.
            diffBias               = Mathf.Clamp01(GetF("diffBias", 0f));
            diffLockEnabled        = GetB("diffLockEnabled", false);
            diffLockKey            = GetKey("diffLockKey", KeyCode.L);

            // Brake factors are clamped to 0..1, so a per-axle setting can only weaken braking,
            // never boost it.
            brakeAxle1             = Mathf.Clamp01(GetF("brakeAxle1", 1f));
            brakeAxle2             = Mathf.Clamp01(GetF("brakeAxle2", 1f));
            brakeAxle3             = Mathf.Clamp01(GetF("brakeAxle3", 1f));
            brakeAxle4             = Mathf.Clamp01(GetF("brakeAxle4", 1f));

            // Side friction may exceed 1 and is only floored at 0.
            sideFrictionAxle1      = Mathf.Max(0f, GetF("sideFrictionAxle1", 1f));
            sideFrictionAxle2      = Mathf.Max(0f, GetF("sideFrictionAxle2", 1f));
            sideFrictionAxle3      = Mathf.Max(0f, GetF("sideFrictionAxle3", 1f));
            sideFrictionAxle4      = Mathf.Max(0f, GetF("sideFrictionAxle4", 1f));

            paramsLoaded = true;
            Log.Out("[EntityV6WheelDrive] Params loaded:"
                + $" steer=[a2={axle2SameSteerFactor}, a3c={axle3CounterSteerMax}, a4c={axle4CounterSteerMax}, fade={rearSteerFadeSpeed}]"
                + $" diff=[bias={diffBias}, lock={diffLockEnabled}, key={diffLockKey}]"
                + $" brake=[{brakeAxle1}, {brakeAxle2}, {brakeAxle3}, {brakeAxle4}]"
                + $" sideFric=[{sideFrictionAxle1}, {sideFrictionAxle2}, {sideFrictionAxle3}, {sideFrictionAxle4}]");
        }

        private float GetF(string key, float fb)
        {
            try
            {
                string v = vehicle?.Properties?.GetString(key);
                if (string.IsNullOrEmpty(v)) return fb;
                // Invariant culture makes "0.5" parse the same under any locale. "0,5" or junk
                // falls back to the default.
                return float.TryParse(v.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float r) ? r : fb;
            }
            catch { return fb; }
        }

        private bool GetB(string key, bool fb)
        {
            try
            {
                string v = vehicle?.Properties?.GetString(key);
                if (string.IsNullOrEmpty(v)) return fb;
                // Any non-empty value other than "true" gives false, not the fallback.
                return string.Equals(v.Trim(), "true", System.StringComparison.OrdinalIgnoreCase);
            }
            catch { return fb; }
        }

        private KeyCode GetKey(string key, KeyCode fb)
        {
            try
            {
                string v = vehicle?.Properties?.GetString(key);
                if (string.IsNullOrEmpty(v)) return fb;
                // An unknown key name throws and falls back. A numeric string is accepted as the
                // raw KeyCode value.
                return (KeyCode)System.Enum.Parse(typeof(KeyCode), v.Trim(), ignoreCase: true);
            }
            catch { return fb; }
        }

        private void EnsureParams()
        {
            if (!paramsLoaded)
                LoadParams();
        }

        // ── Steering ──

        public override void UpdateWheelsSteering()
        {
            // With fewer than two wheels, steering is left untouched and params are not loaded
            // here.
            if (wheels == null || wheels.Length < 2) return;
            EnsureParams();

            int n = wheels.Length;
            // Rigidbody speed in world units per second, compared directly against
            // rearSteerFadeSpeed.
            float speed = vehicleRB != null ? vehicleRB.velocity.magnitude : 0f;
            // Example with fade speed 8: at 2 the factor is 0.75, at 4 it is 0.5, at 8 or more it
            // is 0.
            float fadeFactor = 1f - Mathf.Clamp01(speed / rearSteerFadeSpeed);
            // fadeFactor: 1 at standstill → 0 at rearSteerFadeSpeed and above

            // Axle 1 (wheels 0-1): front steer = wheelDir
            wheels[0].wheelC.steerAngle = wheelDir;
            if (n > 1) wheels[1].wheelC.steerAngle = wheelDir;

            // Axle 2 (wheels 2-3): same-direction with reduced angle
            if (n > 2)
            {
                // Example: wheelDir 20 with the default 0.15 gives 3.
                float steer2 = wheelDir * axle2SameSteerFactor;
                wheels[2].wheelC.steerAngle = steer2;
                if (n > 3) wheels[3].wheelC.steerAngle = steer2;
            }

            // Axle 3 (wheels 4-5): counter-steer, faded at speed
            if (n > 4)
            {
                // Example: wheelDir 20, factor 0.5, fade 0.75 gives -7.5.
                float steer3 = -wheelDir * axle3CounterSteerMax * fadeFactor;
                wheels[4].wheelC.steerAngle = steer3;
                if (n > 5) wheels[5].wheelC.steerAngle = steer3;
            }

            // Axle 4 (wheels 6-7): counter-steer, faded at speed
            if (n > 6)
            {
                float steer4 = -wheelDir * axle4CounterSteerMax * fadeFactor;
                wheels[6].wheelC.steerAngle = steer4;
                if (n > 7) wheels[7].wheelC.steerAngle = steer4;
            }
        }

        public override void SetWheelsForces(float motorTorque, float motorTorqueBase, float brakeTorque, float _frictionPercent)
        {
            EnsureParams();

            // Runtime keybind toggle for differential lock
            if (diffLockEnabled && UnityEngine.Input.GetKeyDown(diffLockKey))
            {
                // Lock state lives on this entity only and is not read from properties.
                diffLocked = !diffLocked;
                Log.Out($"[EntityV6WheelDrive] Diff lock: {(diffLocked ? "ON" : "OFF")}");
            }

            // Guards the division when the base torque is zero.
            vehicle.CurrentMotorTorquePercent = motorTorqueBase != 0 ? (motorTorque / motorTorqueBase) : 0f;
            // Friction percent 1 keeps full side grip. Anything else is cut to a third, e.g. 0.6
            // gives 0.198.
            float sideFriction = _frictionPercent == 1f ? 1f : (_frictionPercent * 0.33f);

            int count = wheels.Length;

            // Differential torque redistribution (left↔right bias during cornering)
            float steerNorm = vehicle.SteerAngleMax > 0
                ? Mathf.Clamp(wheelDir / vehicle.SteerAngleMax, -1f, 1f)
                : 0f;
            // Effective bias: toggled lock removes the bias (equal torque on both sides)
            float effectiveBias = diffLocked ? 0f : diffBias;
            // Example: bias 0.5 at full lock gives 1.5 and 0.5. The pair's sum stays 2, so total
            // torque is unchanged.
            float leftMul  = 1f + effectiveBias * steerNorm;
            float rightMul = 1f - effectiveBias * steerNorm;

            for (int i = 0; i < count; i++)
            {
                Wheel w = wheels[i];

                // ── DIFFERENTIAL ──
                float wheelSideMul = (i % 2 == 0) ? leftMul : rightMul;
                w.wheelC.motorTorque = motorTorque * w.motorTorqueScale * wheelSideMul;

                // ── PER-AXLE BRAKES ──
                float brakeMul = GetBrakeMultiplier(i);
                w.wheelC.brakeTorque = brakeTorque * w.brakeTorqueScale * brakeMul;

                // ── FORWARD FRICTION ──
                w.forwardFriction.stiffness = w.forwardStiffnessBase * _frictionPercent;
                w.wheelC.forwardFriction = w.forwardFriction;

                // ── PER-AXLE SIDE FRICTION ──
                float sideMul = GetSideFrictionMultiplier(i);
                w.sideFriction.stiffness = w.sideStiffnessBase * sideFriction * sideMul;
                w.wheelC.sidewaysFriction = w.sideFriction;
            }
        }

        /// <summary>Get brake multiplier for wheel at index. One brake setting per axle.</summary>
        private float GetBrakeMultiplier(int wheelIndex)
        {
            // Example: wheel 5 is axle 2 and uses brakeAxle3. Wheels from index 8 up get the
            // neutral 1.
            int axle = wheelIndex / 2;  // 2 wheels per axle
            switch (axle)
            {
                case 0: return brakeAxle1;
                case 1: return brakeAxle2;
                case 2: return brakeAxle3;
                case 3: return brakeAxle4;
                default: return 1f;
            }
        }

        /// <summary>Get side friction multiplier for wheel at index.</summary>
        private float GetSideFrictionMultiplier(int wheelIndex)
        {
            int axle = wheelIndex / 2;
            switch (axle)
            {
                case 0: return sideFrictionAxle1;
                case 1: return sideFrictionAxle2;
                case 2: return sideFrictionAxle3;
                case 3: return sideFrictionAxle4;
                default: return 1f;
            }
        }

        /// <summary>
        /// Runs after base.Update so these visual steer rotations override whatever the base pose
        /// set this frame.
        /// </summary>
        public override void Update()
        {
            base.Update();

            if (vehicleRB == null || !RBActive)
                return;

            if (wheels == null || wheels.Length < 2)
                return;

            // Apply steering rotation to visual wheel transforms (works for any count)
            for (int i = 0; i < wheels.Length; i++)
            {
                Wheel w = wheels[i];
                if (w.steerT == null)
                    continue;

                float steerAngle = w.wheelC.steerAngle;
                Quaternion steerRot = Quaternion.Euler(0, steerAngle, 0);
                Quaternion newRot = w.steerBaseRot * steerRot;
                // When the steer transform does not parent the tire, the spin is added here so the
                // tire still rolls visibly.
                if (!w.isSteerParentOfTire)
                    newRot = newRot * Quaternion.Euler(w.tireSpin, 0, 0);
                w.steerT.localRotation = newRot;
            }
        }
    }
}
