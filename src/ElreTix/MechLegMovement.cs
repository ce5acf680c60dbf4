/*
 * Procedurally walks a two-legged rig. Each frame it measures the body's horizontal speed and turn
 * rate, then raycasts for the ground under where each foot wants to be: its rest spot under the
 * body, pushed ahead along the velocity. When a planted foot falls too far behind, a step starts
 * and the foot follows an arc to the new ground point. The script then tilts the body, bends hip
 * and knee with two-bone IK and poses the toes. The per-foot fields carry state from planning to
 * foot motion to IK, so the calls in Update must run in their listed order.
 */
using UnityEngine;
using System;
using System.Reflection;
using System.Collections.Generic;

namespace ElreTix
{
    public class MechLegMovement : MonoBehaviour
    {
        /// <summary>
        /// One leg's bone chain. Hip, knee and foot are required and toes are optional; the hidden
        /// fields are filled by TryInit.
        /// </summary>
        [Serializable]
        public class LegDef
        {
            public Transform hip;
            public Transform knee;
            public Transform foot;
            public List<Transform> toes = new List<Transform>();

            /// <summary>
            /// The foot's starting position in body-local space, turned back into world space each
            /// frame as the spot the foot aims for.
            /// </summary>
            [HideInInspector] public Vector3 restOffset;
            /// <summary>
            /// Bone lengths are kept if they are already above zero and otherwise measured from the
            /// starting pose.
            /// </summary>
            [HideInInspector] public float   upperLen;
            [HideInInspector] public float   lowerLen;
        }

        public Rigidbody  rb;
        /// <summary>
        /// Gives the frame for the rest offsets and is the transform the tilt is written to; rb
        /// only supplies velocity.
        /// </summary>
        public Transform  body;

        public LegDef legLeft  = new LegDef();
        public LegDef legRight = new LegDef();

        [Header("Step")]
        public float stepDistance      = 1.2f;
        public float stepHeight        = 0.6f;
        /// <summary>
        /// Step progress per second: at 8 a step lasts 1/8 s.
        /// </summary>
        public float stepSpeed         = 8f;
        /// <summary>
        /// Degrees per second of body rotation above which the body counts as turning.
        /// </summary>
        public float turnStepThreshold = 15f;

        [Header("Body Tilt")]
        public float bodyTiltSmooth = 6f;
        public float bodyTiltMax    = 12f;

        [Header("Ground Detection")]
        public float     groundRayLength = 10f;
        public LayerMask groundMask      = 1073807360;

        [Header("Audio")]
        public AudioSource footstepAudioSource;

        /// <summary>
        /// Target is the planted ground point, current is the animated position fed to IK, liftOff
        /// is where the arc began, and stepT runs from 0 to 1 during a step.
        /// </summary>
        Vector3 leftFootTarget,  rightFootTarget;
        Vector3 leftFootCurrent, rightFootCurrent;
        Vector3 leftFootLiftOff, rightFootLiftOff;
        bool    leftStepping, rightStepping;
        float   leftStepT,    rightStepT;
        /// <summary>
        /// Rewritten by step planning every frame and read by the body tilt and the foot roll.
        /// </summary>
        Vector3 leftGroundNormal  = Vector3.up;
        Vector3 rightGroundNormal = Vector3.up;
        bool        initialized;
        Quaternion  lastBodyRot;

        // Floating origin offset, resolved lazily via reflection
        static Type         originType;
        static PropertyInfo originPosProp;
        /// <summary>
        /// Set before the lookup, so the type search runs once for all instances even when nothing
        /// is found.
        /// </summary>
        static bool         originResolved;

        static Vector3 GetOrigin()
        {
            if (!originResolved)
            {
                originResolved = true;
                // If no such type exists, GetOrigin returns zero from then on.
                originType = Type.GetType("Origin, Assembly-CSharp");
                if (originType != null)
                    originPosProp = originType.GetProperty("position",
                        BindingFlags.Public | BindingFlags.Static);
            }
            if (originPosProp != null)
                return (Vector3)originPosProp.GetValue(null);
            return Vector3.zero;
        }

        void Start()
        {
            // May fail if references are unassigned; Update keeps retrying.
            TryInit();
        }

        void TryInit()
        {
            if (initialized) return;
            if (rb == null || body == null) return;
            if (legLeft == null || legRight == null) return;
            if (legLeft.hip == null || legLeft.knee == null || legLeft.foot == null) return;
            if (legRight.hip == null || legRight.knee == null || legRight.foot == null) return;

            // Auto-measure bone lengths from initial pose
            if (legLeft.upperLen <= 0f)
                legLeft.upperLen = Vector3.Distance(legLeft.hip.position, legLeft.knee.position);
            if (legLeft.lowerLen <= 0f)
                legLeft.lowerLen = Vector3.Distance(legLeft.knee.position, legLeft.foot.position);

            if (legRight.upperLen <= 0f)
                legRight.upperLen = Vector3.Distance(legRight.hip.position, legRight.knee.position);
            if (legRight.lowerLen <= 0f)
                legRight.lowerLen = Vector3.Distance(legRight.knee.position, legRight.foot.position);

            // Store rest offsets in body-local space
            legLeft.restOffset  = body.InverseTransformPoint(legLeft.foot.position);
            legRight.restOffset = body.InverseTransformPoint(legRight.foot.position);

            // Current and target both start at the real foot pose, so the first plan measures from
            // there.
            leftFootCurrent  = legLeft.foot.position;
            rightFootCurrent = legRight.foot.position;
            leftFootTarget   = leftFootCurrent;
            rightFootTarget  = rightFootCurrent;
            // Seeded so the first turn rate is near zero.
            lastBodyRot      = body.rotation;

            initialized = true;
        }

        void Update()
        {
            if (!initialized)
            {
                TryInit();
                // Returns even when init succeeds, so animation begins on the next frame.
                return;
            }
            if (rb == null) return;

            float speed     = GetHorizontalSpeed();
            float turnSpeed = GetTurnSpeed();

            UpdateStepPlanning(speed, turnSpeed);
            UpdateFootPositions();
            UpdateBodyTilt();
            SolveLegIK(legLeft,  leftFootCurrent,  leftGroundNormal);
            SolveLegIK(legRight, rightFootCurrent, rightGroundNormal);
            UpdateToes(legLeft,  leftStepping);
            UpdateToes(legRight, rightStepping);
        }

        // ── Speed / Turn ─────────────────────────────────────────────────────────

        float GetHorizontalSpeed()
        {
            Vector3 v = rb.velocity;
            // Vertical velocity is left out, so falling or jumping alone does not lead the feet.
            return Mathf.Sqrt(v.x * v.x + v.z * v.z);
        }

        float GetTurnSpeed()
        {
            // Counts rotation about any axis, so tilt changes written by UpdateBodyTilt also add
            // to the turn rate. The deltaTime floor of 0.001 avoids dividing by zero.
            float angle  = Quaternion.Angle(lastBodyRot, body.rotation);
            lastBodyRot  = body.rotation;
            return angle / Mathf.Max(Time.deltaTime, 0.001f);
        }

        // ── Step Planning ────────────────────────────────────────────────────────

        void UpdateStepPlanning(float speed, float turnSpeed)
        {
            // Where each foot "wants" to be: rest pos + forward lead based on speed
            Vector3 leftWant  = body.TransformPoint(legLeft.restOffset);
            Vector3 rightWant = body.TransformPoint(legRight.restOffset);

            // The lead grows with speed up to a cap: with stepDistance 1.2, speed 2 gives 0.4 and
            // speed 5 is capped at 0.72.
            float lead    = Mathf.Clamp(speed * 0.2f, 0f, stepDistance * 0.6f);
            Vector3 vel   = rb.velocity;
            // Below 0.1 the direction is zeroed, so tiny drift does not nudge the targets.
            Vector3 velH  = speed > 0.1f ? new Vector3(vel.x, 0f, vel.z).normalized : Vector3.zero;
            leftWant     += velH * lead;
            rightWant    += velH * lead;

            // Raycast to find ground under wanted foot positions
            Vector3 leftGround,  rightGround;
            RaycastGround(leftWant,  out leftGround,  out leftGroundNormal);
            RaycastGround(rightWant, out rightGround, out rightGroundNormal);

            // Horizontal only, so a target sitting lower on a slope does not by itself trigger a
            // step.
            float leftDist  = HDist(leftFootTarget,  leftGround);
            float rightDist = HDist(rightFootTarget, rightGround);

            bool moving = speed > 0.3f;
            bool turning = turnSpeed > turnStepThreshold;

            // With stepDistance 1.2 the trigger is 0.48 when turning in place, 2.4 when idle, and
            // 1.2 when moving, whether or not turning.
            float threshold = stepDistance;
            if (turning && !moving) threshold *= 0.4f; // more responsive steps while turning
            else if (!moving && !turning) threshold *= 2f; // don't micro-step when idle

            // A step can start only when neither foot is mid-step, and only one foot at a time, so
            // the feet alternate. Left wins when both are equally far.
            if (!leftStepping && !rightStepping)
            {
                if (leftDist > threshold && leftDist >= rightDist)
                    BeginStep(ref leftStepping,  ref leftStepT,  ref leftFootLiftOff,  leftFootCurrent,  ref leftFootTarget,  leftGround);
                else if (rightDist > threshold)
                    BeginStep(ref rightStepping, ref rightStepT, ref rightFootLiftOff, rightFootCurrent, ref rightFootTarget, rightGround);
            }
        }

        float HDist(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Takes ref fields so one helper can start a step for either foot.
        /// </summary>
        void BeginStep(ref bool stepping, ref float t, ref Vector3 liftOff, Vector3 current, ref Vector3 target, Vector3 ground)
        {
            stepping = true;
            t        = 0f;
            liftOff  = current;
            target   = ground;
        }

        // ── Foot Movement ────────────────────────────────────────────────────────

        void UpdateFootPositions()
        {
            if (leftStepping)
            {
                leftStepT += Time.deltaTime * stepSpeed;
                // At t = 1 the foot lands on its target, the step ends and the footstep sound
                // plays.
                if (leftStepT >= 1f)
                {
                    leftStepT  = 1f;
                    leftStepping = false;
                    PlayFootstep();
                }
                leftFootCurrent = StepArc(leftFootLiftOff, leftFootTarget, leftStepT);
            }

            if (rightStepping)
            {
                rightStepT += Time.deltaTime * stepSpeed;
                if (rightStepT >= 1f)
                {
                    rightStepT    = 1f;
                    rightStepping = false;
                    PlayFootstep();
                }
                rightFootCurrent = StepArc(rightFootLiftOff, rightFootTarget, rightStepT);
            }
        }

        Vector3 StepArc(Vector3 from, Vector3 to, float t)
        {
            Vector3 pos = Vector3.Lerp(from, to, t);
            // The lift is sin(tπ)·stepHeight: zero at both ends and the full stepHeight above the
            // straight line at t = 0.5.
            pos.y += Mathf.Sin(t * Mathf.PI) * stepHeight;
            return pos;
        }

        // ── Body Tilt ────────────────────────────────────────────────────────────

        void UpdateBodyTilt()
        {
            // Pitch: forward/back from foot height difference
            Vector3 diff  = rightFootCurrent - leftFootCurrent;
            // The result is limited to ±bodyTiltMax.
            float pitch   = Mathf.Atan2(diff.y, HDist(rightFootCurrent, leftFootCurrent)) * Mathf.Rad2Deg;
            pitch         = Mathf.Clamp(pitch, -bodyTiltMax, bodyTiltMax);

            // Roll: ground slope tilts the body sideways
            Vector3 avgNorm = (leftGroundNormal + rightGroundNormal).normalized;
            float roll      = Mathf.Atan2(Vector3.Dot(avgNorm, body.forward), Vector3.Dot(avgNorm, body.up)) * Mathf.Rad2Deg;
            roll            = Mathf.Clamp(roll, -bodyTiltMax, bodyTiltMax);

            // Euler angles come back in 0..360, so they are brought into −180..180 before easing;
            // Y is kept so the heading is untouched.
            Vector3 e  = body.localRotation.eulerAngles;
            float newX = Mathf.LerpAngle(NormAngle(e.x), roll,  Time.deltaTime * bodyTiltSmooth);
            float newZ = Mathf.LerpAngle(NormAngle(e.z), pitch, Time.deltaTime * bodyTiltSmooth);
            body.localRotation = Quaternion.Euler(newX, e.y, newZ);
        }

        float NormAngle(float a)
        {
            while (a >  180f) a -= 360f;
            while (a < -180f) a += 360f;
            return a;
        }

        // ── Ground Raycast ───────────────────────────────────────────────────────

        bool RaycastGround(Vector3 worldPos, out Vector3 hitPoint, out Vector3 hitNormal)
        {
            Vector3 rayStart = worldPos;
            // Starting 5 units up lets a foot find ground that rises above the wanted point.
            rayStart.y      += 5f;

            if (Physics.Raycast(rayStart, Vector3.down, out RaycastHit hit, groundRayLength, groundMask))
            {
                hitPoint  = hit.point;
                hitNormal = hit.normal;
                return true;
            }

            // On a miss the foot still steps, to the wanted point itself, with an up normal.
            hitPoint  = worldPos;
            hitNormal = Vector3.up;
            return false;
        }

        // ── Two-Bone IK ──────────────────────────────────────────────────────────

        void SolveLegIK(LegDef leg, Vector3 footWorldPos, Vector3 groundNormal)
        {
            if (leg.hip == null || leg.knee == null || leg.foot == null) return;

            Vector3 origin = GetOrigin();
            Vector3 hip    = leg.hip.position  - origin;
            Vector3 target = footWorldPos      - origin;

            float L1    = leg.upperLen;
            float L2    = leg.lowerLen;
            float maxR  = L1 + L2;

            Vector3 toTarget = target - hip;
            float   dist     = toTarget.magnitude;
            // Kept just inside the reachable band so the acos inputs stay valid and the leg never
            // locks straight or folds flat: with both bones 1, dist stays between 0.001 and 1.998.
            dist             = Mathf.Clamp(dist, Mathf.Abs(L1 - L2) * 1.001f, maxR * 0.999f);

            // Interior angle at knee (law of cosines)
            float kneeAngle = Mathf.Acos(Mathf.Clamp((L1 * L1 + L2 * L2 - dist * dist) / (2f * L1 * L2), -1f, 1f));

            // Angle at hip between upper bone and direct hip→target line
            float hipSpreadAngle = Mathf.Acos(Mathf.Clamp((L1 * L1 + dist * dist - L2 * L2) / (2f * L1 * dist), -1f, 1f));

            // Elevation angle of the target from hip
            Vector3 targetDir = toTarget.normalized;
            // In the hip's pitch plane, from the leg's forward: a foot behind the hip is reached too.
            float   targetElevation = Mathf.Atan2(-Vector3.Dot(targetDir, leg.hip.parent.up), Vector3.Dot(targetDir, leg.hip.parent.forward));

            // For a target straight down at √2, elevation 90° plus spread 45° gives a hip pitch of
            // 135°, and 180° − 90° gives a knee bend of 90°.
            float hipPitch  = (targetElevation + hipSpreadAngle) * Mathf.Rad2Deg;
            float kneePitch = (Mathf.PI        - kneeAngle)      * Mathf.Rad2Deg;

            // Apply bone rotations (pitch axis around local X)
            leg.hip.localRotation  = Quaternion.Euler(hipPitch,  0f, 0f);
            leg.knee.localRotation = Quaternion.Euler(-kneePitch, 0f, 0f);

            // Foot counter-rotates the leg pitch; roll follows the ground normal
            float      footLocalPitch = hipPitch - kneePitch;
            Quaternion slopeRot       = Quaternion.FromToRotation(Vector3.up, groundNormal);
            Vector3    slopeEuler     = slopeRot.eulerAngles;
            leg.foot.localRotation    = Quaternion.Euler(-footLocalPitch, 0f, slopeEuler.z);
        }

        // ── Toes ─────────────────────────────────────────────────────────────────

        void UpdateToes(LegDef leg, bool isStepping)
        {
            if (leg.toes == null) return;

            foreach (Transform toe in leg.toes)
            {
                if (toe == null) continue;

                // A stepping foot's toes curl to a fixed −15° and skip the raycast.
                if (isStepping)
                {
                    toe.localRotation = Quaternion.Euler(-15f, 0f, 0f); // flex up while airborne
                    continue;
                }

                Vector3 toePos = toe.position;
                // Probes from 0.3 above the toe, 1 unit down. On a 20° slope the toe tilts by 10°,
                // signed by whether the normal leans toward the toe's forward; with no hit the toe
                // resets.
                if (Physics.Raycast(toePos + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit,
                                    1f, groundMask))
                {
                    float angle = Vector3.Angle(hit.normal, Vector3.up);
                    float sign  = Vector3.Dot(hit.normal, toe.forward) > 0f ? 1f : -1f;
                    toe.localRotation = Quaternion.Euler(sign * angle * 0.5f, 0f, 0f);
                }
                else
                {
                    toe.localRotation = Quaternion.identity;
                }
            }
        }

        void PlayFootstep()
        {
            // Both feet share one source, and a landing while a clip is still playing does not
            // restart it.
            if (footstepAudioSource != null && !footstepAudioSource.isPlaying)
                footstepAudioSource.Play();
        }
    }
}
