/*
 * Turns a suspension arm about its local X axis to follow how far a wheel has moved up or down
 * since Start. The offset is scaled, optionally inverted, shifted, clamped and then eased over
 * frames.
 */
using UnityEngine;

namespace ElreTix
{
    public class SuspensionArmRotation1 : MonoBehaviour
    {
        public Transform wheelTransform;
        public Transform suspensionArm;
        public float heightToRotationFactor = 1f;
        public float offsetRotation = 0f;
        public float maxRotation = 45f;
        public float minRotation = -45f;
        public bool invertRotation = false;
        public float smoothSpeed = 5f;

        /// <summary>
        /// Captured once in Start, so every later height is measured from the wheel's starting
        /// pose.
        /// </summary>
        private float initialWheelHeight;
        private float currentRotation;

        void Start()
        {
            if (wheelTransform != null)
            {
                initialWheelHeight = wheelTransform.localPosition.y;
            }
        }

        void Update()
        {
            if (wheelTransform != null && suspensionArm != null)
            {
                float wheelHeightDelta = wheelTransform.localPosition.y - initialWheelHeight;
                // A rise of 0.1 with a factor of 100 gives a 10° target, before the inversion,
                // offset and clamp.
                float targetRotation = wheelHeightDelta * heightToRotationFactor;
                targetRotation = invertRotation ? -targetRotation : targetRotation;
                targetRotation += offsetRotation;
                targetRotation = Mathf.Clamp(targetRotation, minRotation, maxRotation);

                // currentRotation starts at 0, so the arm also eases in from 0 at startup. At
                // smoothSpeed 5 and 0.02 s per frame, it closes 10% of the gap each frame.
                currentRotation = Mathf.Lerp(currentRotation, targetRotation, Time.deltaTime * smoothSpeed);

                // Usar localEulerAngles para evitar problemas con la rotación del cuerpo rígido
                suspensionArm.localEulerAngles = new Vector3(currentRotation, suspensionArm.localEulerAngles.y, suspensionArm.localEulerAngles.z);
            }
        }
    }
}
