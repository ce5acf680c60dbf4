/*
 * Moves a spring's upper and lower mount points, plus any attached parts, along one local
 * direction as a wheel moves, and stretches a spring mesh to match the new gap between the points.
 * Awake caches rest positions, the rest scale and the rest distance. Each Update turns the wheel's
 * displacement along one axis into a clamped signed travel and scales it separately for the top
 * and bottom. It then eases each transform toward its rest position plus that travel and rescales
 * the visual. OnValidate keeps inspector values in usable ranges.
 */
using UnityEngine;

namespace ElreTix
{
    public class SuspensionThreePointSpring : MonoBehaviour
    {
        [Header("Wheel source")]
        [SerializeField] private Transform wheelTransform;
        /// <summary>
        /// Used only when wheelTransform is unset. It is looked up from the hierarchy's root with
        /// Transform.Find, so it is a slash-separated path below the root.
        /// </summary>
        [SerializeField] private string wheelPath;

        [Header("Spring points")]
        [SerializeField] private Transform springTop;
        [SerializeField] private Transform springBottom;
        [SerializeField] private Transform springVisual;

        [Header("Extra moving parts")]
        [Tooltip("Parts that must move with the lower spring point, for example the lower ball joint.")]
        [SerializeField] private Transform[] bottomFollowers;
        [Tooltip("Parts that must move with the upper spring point, if needed.")]
        [SerializeField] private Transform[] topFollowers;

        [Header("Wheel to suspension travel")]
        [Tooltip("0 = X, 1 = Y, 2 = Z. Axis read from wheelTransform.localPosition delta.")]
        [SerializeField] private int wheelTravelAxis = 1;

        [Tooltip("Local movement direction for TOP/BOTTOM. Use 0,1,0 for local Y, 0,0,1 for local Z, etc.")]
        [SerializeField] private Vector3 movementAxisLocal = Vector3.up;

        [SerializeField] private bool invertMovement;
        [SerializeField] private float bottomMovementFactor = 1f;
        [SerializeField] private float topMovementFactor = 0f;
        [SerializeField] private float offsetPosition;
        [SerializeField] private float minTravel = -999f;
        [SerializeField] private float maxTravel = 999f;
        [SerializeField] private float smoothing = 20f;

        [Header("Spring visual stretch")]
        [SerializeField] private bool stretchSpringVisual = true;
        [Tooltip("0 = X, 1 = Y, 2 = Z")]
        [SerializeField] private int springLengthAxis = 1;
        [SerializeField] private float springLengthMultiplier = 1f;

        private Vector3 topBaseLocalPosition;
        private Vector3 bottomBaseLocalPosition;
        private Vector3[] topFollowerBaseLocalPositions;
        private Vector3[] bottomFollowerBaseLocalPositions;
        private Vector3 wheelBaseLocalPosition;
        private Vector3 springBaseLocalScale;
        /// <summary>
        /// World-space rest distance between the spring points. Awake replaces a value near zero
        /// with 1, so StretchSpringVisual never divides by zero.
        /// </summary>
        private float baseDistance;

        private void Awake()
        {
            // Resolving the wheel first lets a wheel found by path get its rest position captured
            // below.
            ResolveWheelTransform();

            if (wheelTransform != null)
            {
                wheelBaseLocalPosition = wheelTransform.localPosition;
            }

            if (springTop != null)
            {
                topBaseLocalPosition = springTop.localPosition;
            }

            if (springBottom != null)
            {
                bottomBaseLocalPosition = springBottom.localPosition;
            }

            topFollowerBaseLocalPositions = CacheBasePositions(topFollowers);
            bottomFollowerBaseLocalPositions = CacheBasePositions(bottomFollowers);

            if (springVisual != null)
            {
                springBaseLocalScale = springVisual.localScale;
            }

            baseDistance = GetPointDistance();

            if (baseDistance <= 0.0001f)
            {
                baseDistance = 1f;
            }
        }

        /// <summary>
        /// Unity calls this in the editor when inspector values change. It forces maxTravel to at
        /// least minTravel, replaces a near-zero movement axis with up because normalizing it would
        /// give a zero direction, and resets a non-positive length multiplier to 1.
        /// </summary>
        private void OnValidate()
        {
            if (maxTravel < minTravel)
            {
                maxTravel = minTravel;
            }

            if (movementAxisLocal.sqrMagnitude <= 0.0001f)
            {
                movementAxisLocal = Vector3.up;
            }

            if (springLengthMultiplier <= 0f)
            {
                springLengthMultiplier = 1f;
            }
        }

        private void Update()
        {
            if (wheelTransform == null)
            {
                ResolveWheelTransform();

                if (wheelTransform == null)
                {
                    return;
                }

                // A wheel resolved late takes its rest position from the frame in which it is
                // found, so its first offset is zero.
                wheelBaseLocalPosition = wheelTransform.localPosition;
            }

            Vector3 wheelOffset = wheelTransform.localPosition - wheelBaseLocalPosition;
            float signed = Vector3.Dot(wheelOffset, AxisFromIndex(wheelTravelAxis));
            signed = invertMovement ? -signed : signed;
            // If the wheel drops 0.05 on Y with no inversion and offsetPosition 0, signed is
            // -0.05. With the default factors, the bottom moves -0.05 along movementAxisLocal and
            // the top stays put.
            signed = Mathf.Clamp(signed + offsetPosition, minTravel, maxTravel);

            float topTravel = signed * topMovementFactor;
            float bottomTravel = signed * bottomMovementFactor;

            MovePoint(springTop, topBaseLocalPosition, topTravel);
            MovePoint(springBottom, bottomBaseLocalPosition, bottomTravel);

            MoveFollowers(topFollowers, topFollowerBaseLocalPositions, topTravel);
            MoveFollowers(bottomFollowers, bottomFollowerBaseLocalPositions, bottomTravel);

            // The visual is scaled only when it is a separate object from this transform and from
            // both points, so rescaling never touches the objects being positioned.
            if (stretchSpringVisual
                && springVisual != null
                && springTop != null
                && springBottom != null
                && springVisual != transform
                && springVisual != springTop
                && springVisual != springBottom)
            {
                StretchSpringVisual();
            }
        }

        private void MovePoint(Transform point, Vector3 basePosition, float travelOffset)
        {
            if (point == null)
            {
                return;
            }

            // The axis is normalized, so travel is in local units whatever the axis vector's
            // length. Each point eases from its own current position, and smoothing of 0 or less
            // snaps straight to the target.
            Vector3 targetPosition = basePosition + movementAxisLocal.normalized * travelOffset;

            if (smoothing <= 0f)
            {
                point.localPosition = targetPosition;
                return;
            }

            float t = 1f - Mathf.Exp(-smoothing * Time.deltaTime);
            point.localPosition = Vector3.Lerp(point.localPosition, targetPosition, t);
        }

        private void MoveFollowers(Transform[] followers, Vector3[] basePositions, float travelOffset)
        {
            if (followers == null || basePositions == null)
            {
                return;
            }

            // Taking the shorter length keeps the loop inside both arrays if followers was resized
            // after Awake cached the base positions. Null entries are skipped by MovePoint.
            int count = Mathf.Min(followers.Length, basePositions.Length);

            for (int i = 0; i < count; i++)
            {
                MovePoint(followers[i], basePositions[i], travelOffset);
            }
        }

        private static Vector3[] CacheBasePositions(Transform[] transforms)
        {
            if (transforms == null)
            {
                // Returns an empty array rather than null; null entries keep a zero base position.
                return new Vector3[0];
            }

            Vector3[] positions = new Vector3[transforms.Length];

            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] != null)
                {
                    positions[i] = transforms[i].localPosition;
                }
            }

            return positions;
        }

        private static Vector3 AxisFromIndex(int axisIndex)
        {
            switch (axisIndex)
            {
                case 0: return Vector3.right;
                case 2: return Vector3.forward;
                default: return Vector3.up;
            }
        }

        private void StretchSpringVisual()
        {
            float currentDistance = GetPointDistance();
            // A rest distance of 0.4 and a current distance of 0.3 with multiplier 1 give 0.75, so
            // the chosen axis becomes 0.75 times its rest scale. The rest scale is the starting
            // point every frame, so the factor never compounds; an axis index outside 0..2 leaves
            // the rest scale unchanged.
            float stretchRatio = (currentDistance / baseDistance) * springLengthMultiplier;

            Vector3 scale = springBaseLocalScale;

            switch (springLengthAxis)
            {
                case 0: scale.x = springBaseLocalScale.x * stretchRatio; break;
                case 1: scale.y = springBaseLocalScale.y * stretchRatio; break;
                case 2: scale.z = springBaseLocalScale.z * stretchRatio; break;
            }

            springVisual.localScale = scale;
        }

        private float GetPointDistance()
        {
            if (springTop == null || springBottom == null)
            {
                // Returns 0 when either point is missing, which Awake turns into the fallback of
                // 1.
                return 0f;
            }

            return Vector3.Distance(springTop.position, springBottom.position);
        }

        private void ResolveWheelTransform()
        {
            if (wheelTransform != null || string.IsNullOrEmpty(wheelPath))
            {
                return;
            }

            Transform root = transform.root;

            if (root != null)
            {
                wheelTransform = root.Find(wheelPath);
            }
        }
    }
}
