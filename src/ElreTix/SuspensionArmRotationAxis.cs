/*
 * Turns a suspension arm about one local Euler axis in proportion to how far a wheel has moved
 * from its starting local position along one axis. Start records the wheel's rest position and the
 * arm's rest angles. Each Update converts the wheel's displacement into a target angle, clamps it,
 * eases the current angle toward it and writes the result onto the rest angles.
 */
using UnityEngine;

namespace ElreTix
{
    public class SuspensionArmRotationAxis : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Transform wheelTransform;
        [SerializeField] private Transform suspensionArm;

        [Header("Wheel travel")]
        [Tooltip("0 = X, 1 = Y, 2 = Z. Axis read from wheelTransform.localPosition delta.")]
        [SerializeField] private int wheelTravelAxis = 1;

        [Header("Arm rotation")]
        [Tooltip("0 = X, 1 = Y, 2 = Z. Local Euler axis written on suspensionArm.")]
        [SerializeField] private int rotationAxis = 0;

        [SerializeField] private float offsetRotation;
        [SerializeField] private float heightToRotationFactor = 30f;
        [SerializeField] private float maxRotation = 45f;
        [SerializeField] private float minRotation = -45f;
        [SerializeField] private float smoothSpeed = 15f;
        [SerializeField] private bool invertRotation;

        private Vector3 initialWheelLocalPosition;
        private Vector3 initialArmLocalEuler;
        /// <summary>
        /// Current arm angle in degrees on rotationAxis. It is seeded from the rest pose and eased
        /// toward the target each frame.
        /// </summary>
        private float currentRotation;

        private void Start()
        {
            if (wheelTransform != null)
            {
                initialWheelLocalPosition = wheelTransform.localPosition;
            }

            if (suspensionArm != null)
            {
                // Angles are normalized to -180..180, so an arm resting at 350 degrees starts
                // easing from -10, on the same scale as the clamped targets.
                initialArmLocalEuler = NormalizeEuler(suspensionArm.localEulerAngles);
                currentRotation = GetAxis(initialArmLocalEuler, rotationAxis);
            }
        }

        private void Update()
        {
            if (wheelTransform == null || suspensionArm == null) return;

            Vector3 wheelOffset = wheelTransform.localPosition - initialWheelLocalPosition;
            float rawHeightDifference = Vector3.Dot(wheelOffset, AxisFromIndex(wheelTravelAxis));
            // A wheel 0.1 up along Y with factor 30 gives 3 degrees. Inversion happens before
            // offsetRotation is added, so the offset is never negated, and the min/max clamp comes
            // after the offset.
            float rawTargetRotation = rawHeightDifference * heightToRotationFactor;

            if (invertRotation)
            {
                rawTargetRotation = -rawTargetRotation;
            }

            rawTargetRotation += offsetRotation;
            float finalTargetRotation = Mathf.Clamp(rawTargetRotation, minRotation, maxRotation);

            if (smoothSpeed <= 0f)
            {
                currentRotation = finalTargetRotation;
            }
            else
            {
                // Frame-rate independent easing: with smoothSpeed 15 and a 1/60 s frame, t = 1 -
                // e^-0.25 ≈ 0.22, so about a fifth of the remaining gap closes per frame.
                float t = 1f - Mathf.Exp(-smoothSpeed * Time.deltaTime);
                currentRotation = Mathf.Lerp(currentRotation, finalTargetRotation, t);
            }

            // Starting from the rest angles each frame puts the other two axes back to their Start
            // values every time.
            Vector3 newEuler = initialArmLocalEuler;
            SetAxis(ref newEuler, rotationAxis, currentRotation);
            suspensionArm.localEulerAngles = newEuler;
        }

        /// <summary>
        /// Indices other than 0 and 2 fall back to Y here, while GetAxis and SetAxis fall back to
        /// X.
        /// </summary>
        private static Vector3 AxisFromIndex(int axisIndex)
        {
            switch (axisIndex)
            {
                case 0: return Vector3.right;
                case 2: return Vector3.forward;
                default: return Vector3.up;
            }
        }

        private static float GetAxis(Vector3 vector, int axisIndex)
        {
            switch (axisIndex)
            {
                case 0: return vector.x;
                case 1: return vector.y;
                case 2: return vector.z;
                default: return vector.x;
            }
        }

        private static void SetAxis(ref Vector3 vector, int axisIndex, float value)
        {
            switch (axisIndex)
            {
                case 0: vector.x = value; break;
                case 1: vector.y = value; break;
                case 2: vector.z = value; break;
                default: vector.x = value; break;
            }
        }

        private static Vector3 NormalizeEuler(Vector3 euler)
        {
            euler.x = NormalizeAngle(euler.x);
            euler.y = NormalizeAngle(euler.y);
            euler.z = NormalizeAngle(euler.z);
            return euler;
        }

        private static float NormalizeAngle(float angle)
        {
            while (angle > 180f) angle -= 360f;
            while (angle < -180f) angle += 360f;
            return angle;
        }
    }
}
