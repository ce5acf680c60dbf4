/*
 * Drives a vehicle seat's turret by turning a yaw node and a pitch node found under the vehicle
 * transform, with one state record kept per vehicle and seat. The angles come from one of three
 * places: the seat camera's view direction each frame, a target received for a remote seat and
 * eased toward, or values set directly. Each path looks up the two nodes from seat config,
 * captures their local rotations once as a rest pose, clamps the angles to configured limits, and
 * writes the rest rotation times an axis turn. If the config asks for it, the seated entity's
 * model turns with the same angles, and ClearAll throws away every stored state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// Turret rotation for vehicle seats. The rest pose of the yaw and pitch nodes is cached
    /// on first use and the turret angles are applied on top of it.
    /// </summary>
    public static class WeaponTurretRotation
    {
        /// <summary>
        /// Per-seat record shared by every tick and apply path. All angles are in degrees, relative
        /// to the captured rest pose.
        /// </summary>
        private class State
        {
            /// <summary>
            /// Set the first time both nodes resolve. After that the rest rotations are never
            /// re-read, so later turns don't pile up on one another.
            /// </summary>
            public bool restCached;
            public Quaternion restYawLocal;
            public Quaternion restPitchLocal;
            /// <summary>
            /// Angles currently written to the nodes. They start at zero in a fresh state, and the
            /// local, remote and direct paths all continue from whatever value is here.
            /// </summary>
            public float curYaw;
            public float curPitch;

            /// <summary>
            /// Raw received target, stored unclamped. Limits are applied to it on each remote tick
            /// instead.
            /// </summary>
            public float targetYaw;
            public float targetPitch;
            /// <summary>
            /// Remote smoothing does nothing until a target has been received once. After that it
            /// keeps easing toward the last target.
            /// </summary>
            public bool hasRemoteTarget;

            public bool seatFollowsActive;
            /// <summary>
            /// Model local pose captured the first time seat follow runs, so each frame rebuilds
            /// the pose from this base instead of adding to the last frame.
            /// </summary>
            public Vector3 seatBasePosition;
            public Quaternion seatBaseRotation;
            public bool seatBaseCached;
        }

        /// <summary>
        /// State lookup keyed by the combined vehicle and seat number. It lives for the whole
        /// program until ClearAll.
        /// </summary>
        private static readonly Dictionary<int, State> st = new Dictionary<int, State>();

        /// <summary>
        /// Packs the two ids into one int, e.g. vehicle 42, seat 3 gives 42003.
        /// </summary>
        private static int Key(int vehicleId, int seat) => vehicleId * 1000 + seat;

        private static State Get(int vehicleId, int seat)
        {
            int k = Key(vehicleId, seat);
            // A missing or null entry is replaced with a fresh state, so every public call, reads
            // included, leaves an entry behind.
            if (!st.TryGetValue(k, out var s) || s == null) st[k] = s = new State();
            return s;
        }

        /// <summary>
        /// The next call for any seat starts with zero angles and takes the rest pose again from
        /// the nodes' local rotations at that moment.
        /// </summary>
        public static void ClearAll() => st.Clear();

        public static void SetRemoteTarget(int vehicleId, int seat, float yawDeg, float pitchDeg)
        {
            var s = Get(vehicleId, seat);
            s.targetYaw = yawDeg;
            s.targetPitch = pitchDeg;
            s.hasRemoteTarget = true;
        }

        /// <summary>
        /// Always returns true. A seat that was never ticked reports the zero angles of a new
        /// state.
        /// </summary>
        public static bool TryGetAngles(int vehicleId, int seat, out float yaw, out float pitch)
        {
            var s = Get(vehicleId, seat);
            yaw = s.curYaw;
            pitch = s.curPitch;
            return true;
        }

        /// <summary>
        /// Follows the seat camera and returns the resulting turret angles.
        /// camT.forward is the world view direction, so no extra vehicle->cam rotation correction is needed.
        /// </summary>
        public static bool TickFollowSeatCameraAndGetAngles(
            int vehicleId, int seat, Transform vehicleTr, VW_SeatConfig cfg, Transform camT,
            out float yaw, out float pitch, bool snap = false, bool requireTurretNodes = false)
        {
            // The out values have to be assigned before the tick. TryGetAngles then overwrites
            // them with the stored angles, so when the tick returns early the last angles (or
            // zero) come back.
            yaw = 0f;
            pitch = 0f;
            TickFollowSeatCamera(vehicleId, seat, vehicleTr, cfg, camT, snap, requireTurretNodes);
            return TryGetAngles(vehicleId, seat, out yaw, out pitch);
        }

        public static void TickFollowSeatCamera(int vehicleId, int seat, Transform vehicleTr, VW_SeatConfig cfg, Transform camT, bool snap = false, bool requireTurretNodes = false)
        {
            if (vehicleTr == null || cfg == null || camT == null) return;

            var s = Get(vehicleId, seat);

            // With requireTurretNodes set, only the Turret-prefixed keys count. Otherwise the
            // plain key is used when the turret key is empty.
            string yawName = requireTurretNodes ? cfg.GetString("TurretYawNode", "") : GetStringPreferTurret(cfg, "TurretYawNode", "YawNode");
            string pitchName = requireTurretNodes ? cfg.GetString("TurretPitchNode", "") : GetStringPreferTurret(cfg, "TurretPitchNode", "PitchNode");
            if (string.IsNullOrEmpty(yawName) || string.IsNullOrEmpty(pitchName)) return;

            var yawTr = GM_Hardpoints.FindNode(vehicleTr, yawName);
            var pitchTr = GM_Hardpoints.FindNode(vehicleTr, pitchName);
            if (yawTr == null || pitchTr == null) return;
            // Stops the whole vehicle from being turned when a lookup resolves to the root itself.
            if (yawTr == vehicleTr || pitchTr == vehicleTr) return;

            if (!s.restCached)
            {
                s.restCached = true;
                s.restYawLocal = yawTr.localRotation;
                s.restPitchLocal = pitchTr.localRotation;
            }

            // Camera transform forward is already a world-space aim direction.
            // Convert to vehicle-local before computing yaw/pitch deltas.
            var localAim = vehicleTr.InverseTransformDirection(camT.forward);

            // Yaw is measured around the vehicle's up axis from its forward axis, e.g. a local aim
            // of (1,0,1) gives 45.
            float yawDeg = Mathf.Atan2(localAim.x, localAim.z) * Mathf.Rad2Deg;
            float horizontal = Mathf.Sqrt(localAim.x * localAim.x + localAim.z * localAim.z);
            // Negated so that looking up gives a negative pitch. An aim of (0,1,1) gives
            // horizontal 0.707 and pitch -45.
            float pitchDeg = -Mathf.Atan2(localAim.y, horizontal) * Mathf.Rad2Deg;

            float yawCamScale = cfg.GetFloat("YawCameraScale", 1f);
            float pitchCamScale = cfg.GetFloat("PitchCameraScale", 1f);
            // Scale, then offset, then invert. Yaw 30 with scale 2 and offset 10 becomes 70, or
            // -70 when inverted, and only then is it clamped.
            yawDeg = yawDeg * yawCamScale + cfg.GetFloat("YawCameraOffset", 0f);
            pitchDeg = pitchDeg * pitchCamScale + cfg.GetFloat("PitchCameraOffset", 0f);
            if (cfg.GetBool("YawInvert", false)) yawDeg = -yawDeg;
            if (cfg.GetBool("PitchInvert", false)) pitchDeg = -pitchDeg;

            // The limits default to a full free yaw and ±60 pitch.
            float yawMin = GetFloatPreferTurret(cfg, "TurretYawMin", "YawMin", -180f);
            float yawMax = GetFloatPreferTurret(cfg, "TurretYawMax", "YawMax", 180f);
            float pitchMin = GetFloatPreferTurret(cfg, "TurretPitchMin", "PitchMin", -60f);
            float pitchMax = GetFloatPreferTurret(cfg, "TurretPitchMax", "PitchMax", 60f);
            yawDeg = ClampAngle(yawDeg, yawMin, yawMax);
            pitchDeg = ClampAngle(pitchDeg, pitchMin, pitchMax);

            // Snap jumps straight to the aim. Otherwise the turn is rate-limited, e.g. a speed of
            // 360 with a 0.02 s frame moves at most 7.2 degrees. A speed of zero keeps the turret
            // still.
            if (snap)
            {
                s.curYaw = yawDeg;
                s.curPitch = pitchDeg;
            }
            else
            {
                // Abs lets a negative configured speed still move toward the target instead of
                // away from it.
                float yawSpeed = Mathf.Abs(GetFloatPreferTurret(cfg, "TurretYawSpeed", "YawSpeed", 360f));
                float pitchSpeed = Mathf.Abs(GetFloatPreferTurret(cfg, "TurretPitchSpeed", "PitchSpeed", 360f));
                float dt = Time.deltaTime;
                s.curYaw = Mathf.MoveTowardsAngle(s.curYaw, yawDeg, yawSpeed * dt);
                s.curPitch = Mathf.MoveTowardsAngle(s.curPitch, pitchDeg, pitchSpeed * dt);
            }

            var yawAxis = ParseAxis(cfg.GetString("YawAxisLocal", "Y"));
            var pitchAxis = ParseAxis(cfg.GetString("PitchAxisLocal", "X"));

            // Multiplying on the right turns about the axis as seen in the node's rest frame, so a
            // node modelled with a tilt turns about its own tilted axis.
            yawTr.localRotation = s.restYawLocal * Quaternion.AngleAxis(s.curYaw, yawAxis);
            pitchTr.localRotation = s.restPitchLocal * Quaternion.AngleAxis(s.curPitch, pitchAxis);

            // Optional: follow turret with seat body.
            if (cfg.GetBool("SeatFollowsTurret", false))
            {
                ApplySeatFollowsTurret(vehicleId, seat, s, cfg);
            }
        }

        /// <summary>
        /// Remote: clamps the received target and moves towards it with the configured rotation speed.
        /// </summary>
        public static void TickRemoteSmoothing(int vehicleId, int seat, Transform vehicleTr, VW_SeatConfig cfg, bool requireTurretNodes = false)
        {
            if (vehicleTr == null || cfg == null) return;
            var s = Get(vehicleId, seat);
            // Seats with no target yet keep their current pose untouched.
            if (!s.hasRemoteTarget) return;

            string yawName = requireTurretNodes ? cfg.GetString("TurretYawNode", "") : GetStringPreferTurret(cfg, "TurretYawNode", "YawNode");
            string pitchName = requireTurretNodes ? cfg.GetString("TurretPitchNode", "") : GetStringPreferTurret(cfg, "TurretPitchNode", "PitchNode");
            if (string.IsNullOrEmpty(yawName) || string.IsNullOrEmpty(pitchName)) return;

            var yawTr = GM_Hardpoints.FindNode(vehicleTr, yawName);
            var pitchTr = GM_Hardpoints.FindNode(vehicleTr, pitchName);
            if (yawTr == null || pitchTr == null) return;
            if (yawTr == vehicleTr || pitchTr == vehicleTr) return;

            if (!s.restCached)
            {
                s.restCached = true;
                s.restYawLocal = yawTr.localRotation;
                s.restPitchLocal = pitchTr.localRotation;
            }

            float rYawMin = GetFloatPreferTurret(cfg, "TurretYawMin", "YawMin", -180f);
            float rYawMax = GetFloatPreferTurret(cfg, "TurretYawMax", "YawMax", 180f);
            float rPitchMin = GetFloatPreferTurret(cfg, "TurretPitchMin", "PitchMin", -60f);
            float rPitchMax = GetFloatPreferTurret(cfg, "TurretPitchMax", "PitchMax", 60f);
            // The stored target stays raw, so a change of limits takes effect on the next tick.
            float tgtY = ClampAngle(s.targetYaw, rYawMin, rYawMax);
            float tgtP = ClampAngle(s.targetPitch, rPitchMin, rPitchMax);

            float yawSpeed = Mathf.Abs(GetFloatPreferTurret(cfg, "TurretYawSpeed", "YawSpeed", 360f));
            float pitchSpeed = Mathf.Abs(GetFloatPreferTurret(cfg, "TurretPitchSpeed", "PitchSpeed", 360f));
            float dt = Time.deltaTime;
            s.curYaw = Mathf.MoveTowardsAngle(s.curYaw, tgtY, yawSpeed * dt);
            s.curPitch = Mathf.MoveTowardsAngle(s.curPitch, tgtP, pitchSpeed * dt);

            var yawAxis = ParseAxis(cfg.GetString("YawAxisLocal", "Y"));
            var pitchAxis = ParseAxis(cfg.GetString("PitchAxisLocal", "X"));

            yawTr.localRotation = s.restYawLocal * Quaternion.AngleAxis(s.curYaw, yawAxis);
            pitchTr.localRotation = s.restPitchLocal * Quaternion.AngleAxis(s.curPitch, pitchAxis);

            if (cfg.GetBool("SeatFollowsTurret", false))
            {
                ApplySeatFollowsTurret(vehicleId, seat, s, cfg);
            }
        }

        /// <summary>
        /// Sets the angles immediately after clamping, with no speed limit. Later smoothing ticks
        /// continue from these values.
        /// </summary>
        public static void ApplyAngles(int vehicleId, int seat, Transform vehicleTr, VW_SeatConfig cfg, float yawDeg, float pitchDeg, bool requireTurretNodes = false)
        {
            if (vehicleTr == null || cfg == null) return;

            var s = Get(vehicleId, seat);
            string yawName = requireTurretNodes ? cfg.GetString("TurretYawNode", "") : GetStringPreferTurret(cfg, "TurretYawNode", "YawNode");
            string pitchName = requireTurretNodes ? cfg.GetString("TurretPitchNode", "") : GetStringPreferTurret(cfg, "TurretPitchNode", "PitchNode");
            if (string.IsNullOrEmpty(yawName) || string.IsNullOrEmpty(pitchName)) return;

            var yawTr = GM_Hardpoints.FindNode(vehicleTr, yawName);
            var pitchTr = GM_Hardpoints.FindNode(vehicleTr, pitchName);
            if (yawTr == null || pitchTr == null) return;
            if (yawTr == vehicleTr || pitchTr == vehicleTr) return;

            if (!s.restCached)
            {
                s.restCached = true;
                s.restYawLocal = yawTr.localRotation;
                s.restPitchLocal = pitchTr.localRotation;
            }

            float yawMin = GetFloatPreferTurret(cfg, "TurretYawMin", "YawMin", -180f);
            float yawMax = GetFloatPreferTurret(cfg, "TurretYawMax", "YawMax", 180f);
            float pitchMin = GetFloatPreferTurret(cfg, "TurretPitchMin", "PitchMin", -60f);
            float pitchMax = GetFloatPreferTurret(cfg, "TurretPitchMax", "PitchMax", 60f);

            yawDeg = ClampAngle(yawDeg, yawMin, yawMax);
            pitchDeg = ClampAngle(pitchDeg, pitchMin, pitchMax);
            s.curYaw = yawDeg;
            s.curPitch = pitchDeg;

            var yawAxis = ParseAxis(cfg.GetString("YawAxisLocal", "Y"));
            var pitchAxis = ParseAxis(cfg.GetString("PitchAxisLocal", "X"));

            yawTr.localRotation = s.restYawLocal * Quaternion.AngleAxis(s.curYaw, yawAxis);
            pitchTr.localRotation = s.restPitchLocal * Quaternion.AngleAxis(s.curPitch, pitchAxis);

            if (cfg.GetBool("SeatFollowsTurret", false))
            {
                ApplySeatFollowsTurret(vehicleId, seat, s, cfg);
            }
        }

        /// <summary>
        /// Turns the model of the entity seated in this seat by the turret angles. It bails out
        /// quietly at each missing link from the game manager down to the model transform.
        /// </summary>
        private static void ApplySeatFollowsTurret(int vehicleId, int seat, State s, VW_SeatConfig cfg)
        {
            try
            {
                var gm = GameManager.Instance;
                if (gm == null) return;
                var world = gm.World;
                if (world == null) return;
                var vehicleEntity = world.GetEntity(vehicleId) as EntityVehicle;
                if (vehicleEntity == null) return;
                var attached = vehicleEntity.GetAttached(seat);
                if (attached == null) return;
                var alive = attached as EntityAlive;
                if (alive == null) return;

                var modelTr = alive.ModelTransform;
                if (modelTr == null) return;

                // Cache the base pose so we can rebase every frame.
                if (!s.seatBaseCached)
                {
                    s.seatBaseCached = true;
                    s.seatBasePosition = modelTr.localPosition;
                    s.seatBaseRotation = modelTr.localRotation;
                }

                // Yaw is always followed, scaled. Pitch follows only when SeatFollowsTurretPitch
                // is on, otherwise it stays at 0.
                float yaw = s.curYaw * cfg.GetFloat("SeatFollowsTurretYawScale", 1f);
                float pitch = cfg.GetBool("SeatFollowsTurretPitch", false)
                    ? s.curPitch * cfg.GetFloat("SeatFollowsTurretPitchScale", 1f)
                    : 0f;

                // Unity's Euler order applies the roll about Z first, then pitch about X, then yaw
                // about Y.
                var q = Quaternion.Euler(pitch, yaw, 0f);

                // Optional pivot offset: rotate around a point relative to the
                // seat base. Format: "x,y,z".
                string pivotStr = cfg.GetString("SeatFollowsPivotOffset", "");
                if (!string.IsNullOrEmpty(pivotStr))
                {
                    var pivotOffset = ParseVec3(pivotStr);
                    var pivot = s.seatBasePosition + pivotOffset;
                    // This works out to the negated offset, so the seat swings around the pivot.
                    // With offset (0,0,1) and yaw 90, the rotated delta is (-1,0,0) and the seat
                    // ends at base + (-1,0,1).
                    var offsetFromPivot = s.seatBasePosition - pivot;
                    var rotatedDelta = q * offsetFromPivot;
                    modelTr.localPosition = pivot + rotatedDelta;
                }
                else
                {
                    // With no pivot, the position is reset to the base each call, which undoes any
                    // earlier pivot swing.
                    modelTr.localPosition = s.seatBasePosition;
                }

                // The turret angles are applied on top of the cached base rotation, so any base
                // turn or tilt is kept.
                modelTr.localRotation = q * s.seatBaseRotation;
                s.seatFollowsActive = true;
            }
            catch
            {
                // Silent fallback — never crash rotation loop for cosmetic seat follow.
            }
        }

        /// <summary>
        /// Empty input gives zero. If the game parser throws, a comma split follows, where fewer
        /// than three parts give zero and any part that fails to parse becomes 0.
        /// </summary>
        private static Vector3 ParseVec3(string s)
        {
            if (string.IsNullOrEmpty(s)) return Vector3.zero;
            try
            {
                // When this call returns without throwing, its result is used as is.
                return StringParsers.ParseVector3(s);
            }
            catch
            {
            }
            try
            {
                var parts = s.Split(',');
                if (parts.Length >= 3)
                {
                    // Invariant culture makes "0, 0.5 ,1" read as (0, 0.5, 1) whatever the machine
                    // locale.
                    float.TryParse(parts[0].Trim(), global::System.Globalization.NumberStyles.Float,
                        global::System.Globalization.CultureInfo.InvariantCulture, out float x);
                    float.TryParse(parts[1].Trim(), global::System.Globalization.NumberStyles.Float,
                        global::System.Globalization.CultureInfo.InvariantCulture, out float y);
                    float.TryParse(parts[2].Trim(), global::System.Globalization.NumberStyles.Float,
                        global::System.Globalization.CultureInfo.InvariantCulture, out float z);
                    return new Vector3(x, y, z);
                }
            }
            catch
            {
            }
            return Vector3.zero;
        }

        // Prefer the turret-specific key; else the base key.
        private static float GetFloatPreferTurret(VW_SeatConfig cfg, string turretKey, string baseKey, float def)
        {
            // NaN is passed as the default so that an unset turret key can be told apart from any
            // real number, including 0.
            float v = cfg.GetFloat(turretKey, float.NaN);
            return float.IsNaN(v) ? cfg.GetFloat(baseKey, def) : v;
        }

        private static string GetStringPreferTurret(VW_SeatConfig cfg, string turretKey, string baseKey)
        {
            string v = cfg.GetString(turretKey, "");
            // A turret key that holds an empty string counts as unset.
            return string.IsNullOrEmpty(v) ? cfg.GetString(baseKey, "") : v;
        }

        /// <summary>
        /// Clamps after wrapping all three values into [-180, 180). When min &gt; max after
        /// wrapping, the allowed arc crosses ±180: with min 150 and max -150, 170 and -170 pass
        /// unchanged, while 0 snaps to whichever limit is nearer by shortest angular distance.
        /// Limits a full turn apart (the default -180 and 180) leave the angle free.
        /// </summary>
        private static float ClampAngle(float a, float min, float max)
        {
            // Checked before wrapping because -180 and 180 both wrap to -180, which would
            // otherwise squeeze the range to a single angle.
            if (max - min >= 360f) return Normalize180(a);
            a = Normalize180(a);
            min = Normalize180(min);
            max = Normalize180(max);
            // Ordinary arc, e.g. limits -60..60 take 90 to 60, and 190 (wrapped to -170) to -60.
            if (min <= max)
                return Mathf.Clamp(a, min, max);
            if (a >= min || a <= max)
                return a;
            float dMin = Mathf.Abs(Mathf.DeltaAngle(a, min));
            float dMax = Mathf.Abs(Mathf.DeltaAngle(a, max));
            return dMin < dMax ? min : max;
        }

        /// <summary>
        /// Maps into [-180, 180). For example 190 gives -170, while 180 and -180 both give -180.
        /// </summary>
        private static float Normalize180(float a)
        {
            a = Mathf.Repeat(a + 180f, 360f) - 180f;
            return a;
        }

        /// <summary>
        /// Case is ignored and spaces are trimmed, so "-x" works, and empty or unknown text falls
        /// back to up.
        /// </summary>
        private static Vector3 ParseAxis(string s)
        {
            if (string.IsNullOrEmpty(s)) return Vector3.up;
            switch (s.Trim().ToUpperInvariant())
            {
                case "X": return Vector3.right;
                case "Y": return Vector3.up;
                case "Z": return Vector3.forward;
                case "-X": return -Vector3.right;
                case "-Y": return -Vector3.up;
                case "-Z": return -Vector3.forward;
                default: return Vector3.up;
            }
        }
    }
}
