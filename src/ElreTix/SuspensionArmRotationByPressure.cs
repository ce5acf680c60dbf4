/*
 * Turns a suspension arm about its local X axis according to how close the ground is below a ray
 * origin. Nearer ground means more compression and so a larger angle, which is then inverted if
 * set, offset, clamped and eased.
 */
using UnityEngine;

namespace ElreTix
{
    public class SuspensionArmRotationByPressure : MonoBehaviour
    {
        public Transform suspensionArm;         // El brazo de suspensión que queremos rotar
        public Transform rayOrigin;             // El punto desde donde se genera el rayo. En el caso de tu amortiguador, sería en la parte superior del mismo.
        public float maxCompressionDistance = 1f;    // La distancia máxima que el amortiguador puede comprimirse.
        public float heightToRotationFactor = 1f;
        public float offsetRotation = 0f;
        public float maxRotation = 45f;
        public float minRotation = -45f;
        public bool invertRotation = false;
        public float smoothSpeed = 5f;

        private float currentRotation;
        private float compressionFactor;

        void Update()
        {
            if (suspensionArm != null && rayOrigin != null)
            {
                RaycastHit hit;
                // The ray uses no layer mask, so any collider on the default raycast layers
                // counts, including the vehicle's own colliders.
                if (Physics.Raycast(rayOrigin.position, Vector3.down, out hit, maxCompressionDistance))
                {
                    // Ground touching the origin gives 1 and ground at the full distance gives 0:
                    // a hit at 0.25 with a maximum of 1 gives 0.75, and a factor of 40 then gives
                    // a 30° target.
                    compressionFactor = 1 - (hit.distance / maxCompressionDistance);
                }
                else
                {
                    // With no ground in range the arm eases back toward just the offset, clamped.
                    compressionFactor = 0;
                }

                float targetRotation = compressionFactor * heightToRotationFactor;
                targetRotation = invertRotation ? -targetRotation : targetRotation;
                targetRotation += offsetRotation;
                targetRotation = Mathf.Clamp(targetRotation, minRotation, maxRotation);

                // Eases the same way as the height-driven version, starting from 0.
                currentRotation = Mathf.Lerp(currentRotation, targetRotation, Time.deltaTime * smoothSpeed);

                suspensionArm.localEulerAngles = new Vector3(currentRotation, suspensionArm.localEulerAngles.y, suspensionArm.localEulerAngles.z);
            }
        }

        /// <summary>
        /// Draws the probe's reach as a green line in the editor, so maxCompressionDistance can be
        /// matched to the shock's length.
        /// </summary>
        void OnDrawGizmos()
        {
            if (rayOrigin != null)
            {
                Gizmos.color = Color.green;
                Gizmos.DrawLine(rayOrigin.position, rayOrigin.position + Vector3.down * maxCompressionDistance);
            }
        }
    }
}
