using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// Moves track links around a closed loop of guiding points, spins the road wheels, and sets
    /// the track sound pitch, all driven by the slowest wheel collider.
    /// </summary>
    public class ChainMovement: MonoBehaviour
    {
        [Header("Input Settings")]
        public string inputStrafeAxis = "InputStrafe";

        [Header("Track Configuration")]
        public bool isLeftTrack; // Indicates if this is the left track - to set in code or another script.

        public bool invertTrackDirection = false; // Set to true via code for left track movement.
        public bool invertWheelDirection = false; // Set to true via code for left track movement.

        [Header("Speed Limiter Settings")]
        public float maxTrackSpeed = 10f;

        public enum RotationAxis { X, Y, Z } // Define el enum para elegir el eje de rotación
        public RotationAxis wheelRotationAxis = RotationAxis.X; // Calcula en codigo el eje que se debe rotar. Positivo de Z a Y, Negativo de Y a Z. 
        
        public Transform[] chainLinks; // Array for the chain links
        public Rigidbody tankRigidbody; // Reference to the Rigidbody of the tank.
        public WheelCollider[] referenceWheelColliders; // Reference to all the wheel colliders.

        public Transform[] guidingPoints; // Points that define the chain perimeter.
        public Transform[] rotatingWheels; // Wheels that rotate along with the chain         

        public Vector3 forwardLinkRotationOffset; // Forward rotation axis for the links, allowing to set any rotations to a specific axis.
        public Vector3 backwardLinkRotationOffset; // Backward rotation axis for the links, allowing to set any rotations to a specific axis.

        public float chainSpeedMultiplier = 1.0f; // Multiplier to adjust chain speed
        public float wheelRotationMultiplier = 1.0f; // Chain speed multipler as link wheels depends on the chain to move.

        private float offset; // Internal offset value used for movement

        public float minRPMToConsiderStopped = 0.1f; // Example value; adjust as needed

        public float strafeTorque = 100.0f; // Adjust the torque as needed for strafing.

        public float differentialTrackSpeedMultiplier = 30f; // given concist over wheel name when valocity is 0
        public float differentialTrackSpeedMultiplierForTurn = 0.5f; // given concist over wheel name when valocity is more then 0

        public float minPitch = 0.5f; // Minimum Pitch of the motor sound.
        public float maxPitch = 2.0f; // Maximum Pitch of the motor sound.
        public float maxRPMForSound = 1000f; // Maximum RPM value for full pitch.
        public float pitchSmoothingSpeed = 2.0f; // Speed at which the pitch of the audio changes.

        [Header("Audio Settings")]
        public AudioSource trackAudioSource; // audio source where is the track sound is

        private bool isWheelReady = false;

        private float targetPitch;
        private float currentPitch;

        void Start()
        {
            isWheelReady = false;

            if (trackAudioSource != null && trackAudioSource.enabled)
            {
                if (!trackAudioSource.isPlaying)
                {
                    trackAudioSource.Play();
                }
                currentPitch = minPitch;
            }
        }

        void Update()
        {                        
            // The track stays still until some reference wheel first reports a nonzero rpm. After
            // that, this check never runs again.
            if (!isWheelReady)
            {
                // Loop through each WheelCollider to find which one has a non-zero rpm.
                foreach (WheelCollider wc in referenceWheelColliders)
                {
                    if (wc == null)
                    {
                        continue; // Skip to the next iteration if this WheelCollider is null.
                    }

                    if (wc.rpm != 0)
                    {
                        isWheelReady = true;
                        break; // Exit the loop once a suitable WheelCollider is found.
                    }
                }

                // If after the loop, no suitable WheelCollider is found,
                // exit the function. Otherwise, proceed with the rest of the logic.
                if (!isWheelReady)
                {
                    return;
                }
            }

            foreach (WheelCollider wc in referenceWheelColliders)
            {
                if (wc == null)
                {
                    continue; // Skip to the next iteration if this WheelCollider is null.
                }

                WheelHit hit;
                if (!wc.GetGroundHit(out hit))
                {
                    // If the wheel is in the air, let torque and brake force decay
                    wc.motorTorque *= 0.9f;
                    wc.brakeTorque *= 0.9f;
                }
            }

            // Ensure referenceWheelColliders is valid
            if (referenceWheelColliders == null || referenceWheelColliders.Length == 0)
            {
                return;
            }

            // Find wheel collider reference
            float referenceRPM = float.MaxValue;
            float referenceRPMwithDirection = 0f;

            foreach (WheelCollider wc in referenceWheelColliders)
            {
                if (wc != null)
                {
                    // Only update if the current wc has a smaller absolute rpm than the one stored
                    if (Mathf.Abs(wc.rpm) < Mathf.Abs(referenceRPM))
                    {
                        referenceRPM = Mathf.Abs(wc.rpm);  // Store the absolute value for comparison
                        referenceRPMwithDirection = wc.rpm;  // Save the signed value for use later
                    }
                }
            }   

            // If no valid wheel colliders are found, exiting the function ahead of time.
            if (referenceRPM == float.MaxValue)
            {
                return;
            }

            if (invertTrackDirection)
            {
                referenceRPMwithDirection = -referenceRPMwithDirection;                
            }

            // If the reference RPM (wheel that has slowest speed) is below a threshold, adjust track speeds differently            
            float trackSpeed = referenceRPMwithDirection;

            // Near zero rpm, the yaw rate drives the tracks with the larger multiplier. Otherwise
            // it only adds a small turn differential.
            bool isStrafing = Mathf.Abs(trackSpeed) < minRPMToConsiderStopped;

            if (isStrafing)
            {
                float angularVelocity = tankRigidbody.angularVelocity.y;
                // The left track gets the opposite sign, so the tracks run in opposite directions
                // when turning in place.
                trackSpeed += angularVelocity * (isLeftTrack ? -1 : 1) * differentialTrackSpeedMultiplier;
            }
            else
            {
                float angularVelocity = tankRigidbody.angularVelocity.y;
                trackSpeed += angularVelocity * (isLeftTrack ? -1 : 1) * differentialTrackSpeedMultiplierForTurn;
            }

            // Scale the track speed to the chain speed
            float adjustedRPM = trackSpeed * 6;  // 6 times faster

            // Update offset value to move the chain links
            offset += adjustedRPM * chainSpeedMultiplier * Time.deltaTime;

            // Calculate the perimeter length based on the guiding points
            float perimeter = 0;
            // The loop closes from the last point back to the first. At least one guiding point is
            // needed.
            for (int i = 0; i < guidingPoints.Length - 1; i++)
            {
                perimeter += Vector3.Distance(guidingPoints[i].position, guidingPoints[i + 1].position);
            }
            perimeter += Vector3.Distance(guidingPoints[guidingPoints.Length - 1].position, guidingPoints[0].position);
            offset = Mathf.Repeat(offset, perimeter); // wrapped where the links wrap

            for (int i = 0; i < chainLinks.Length; i++)
            {
                // Calculate the position along the perimeter for this link using the offset
                float position = (offset + i * perimeter / chainLinks.Length) % perimeter;

                // Update the position of the chain link based on the calculated position
                chainLinks[i].position = GetPositionAlongPerimeter(position);

                // Calculate the tangent for orientation
                Vector3 tangent = GetTangentAlongPerimeter(position);
                Quaternion targetRotation = Quaternion.LookRotation(tangent, transform.up);

                // Check if the link is moving forward or backward
                Vector3 rotationOffsetVal = Vector3.Dot(tangent, transform.forward) >= 0 ? forwardLinkRotationOffset : backwardLinkRotationOffset;

                // Apply the rotation to the chain link with the offset
                chainLinks[i].rotation = targetRotation * Quaternion.Euler(rotationOffsetVal);
            }
            
            // Rotate the assigned wheels based on the reference wheel's angular velocity
            RotateWheels(adjustedRPM);               

            UpdateTrackSound(adjustedRPM);
        }

        /// <summary>
        /// Walks the segments in order. A position at or beyond the full perimeter falls back to
        /// the first point.
        /// </summary>
        Vector3 GetPositionAlongPerimeter(float position)
        {
            float accumulatedLength = 0;

            for (int i = 0; i < guidingPoints.Length; i++)
            {
                Transform start = guidingPoints[i];
                Transform end = guidingPoints[(i + 1) % guidingPoints.Length];

                float segmentLength = Vector3.Distance(start.position, end.position);

                if (accumulatedLength + segmentLength > position)
                {
                    float t = (position - accumulatedLength) / segmentLength;
                    return Vector3.Lerp(start.position, end.position, t);
                }

                accumulatedLength += segmentLength;
            }

            return guidingPoints[0].position; // Return the starting position if something unexpected happens
        }

        Vector3 GetTangentAlongPerimeter(float position)
        {
            float accumulatedLength = 0;

            for (int i = 0; i < guidingPoints.Length; i++)
            {
                Transform start = guidingPoints[i];
                Transform end = guidingPoints[(i + 1) % guidingPoints.Length];

                float segmentLength = Vector3.Distance(start.position, end.position);

                if (accumulatedLength + segmentLength > position)
                {
                    // Return the direction of the side as the tangent
                    return (end.position - start.position).normalized;
                }

                accumulatedLength += segmentLength;
            }

            // The fallback reads two points, so it needs at least two guiding points.
            return (guidingPoints[1].position - guidingPoints[0].position).normalized; // Return the direction of the first side if something unexpected happens
        }

        void RotateWheels(float angularVelocity)
        {
            Vector3 rotationAxis;
            // Selecciona el eje de rotación basado en la selección en el Inspector
            switch (wheelRotationAxis)
            {
                case RotationAxis.X:
                    rotationAxis = Vector3.right; // Eje X
                    break;
                case RotationAxis.Y:
                    rotationAxis = Vector3.up; // Eje Y
                    break;
                case RotationAxis.Z:
                    rotationAxis = Vector3.forward; // Eje Z
                    break;
                default:
                    rotationAxis = Vector3.right; // Por defecto eje X
                    break;
            }
            // Rotate the assigned wheels
            foreach (Transform wheel in rotatingWheels)
            {
                // Assuming referenceWheelColliders has at least one element and the radius is the same for all wheels
                float wheelRadius = referenceWheelColliders[0].radius;

                // Apply the rotation multiplier
                float rotation = -angularVelocity * Time.deltaTime / wheelRadius * Mathf.Rad2Deg * wheelRotationMultiplier;

                if (invertWheelDirection)
                {
                    rotation = -rotation;
                }

                // Rotate based on the chosen axis
                wheel.Rotate(rotationAxis, rotation, Space.Self);
            }
        }

        void UpdateTrackSound(float adjustedRPM)
        {
            if (trackAudioSource == null || !trackAudioSource.enabled)
                return;

            // Normalize the RPM value between 0 and 1 relative to maxRPMForSound
            float normalizedRPM = Mathf.Clamp(Mathf.Abs(adjustedRPM) / maxRPMForSound, 0f, 1f);

            // Set the target pitch
            targetPitch = Mathf.Lerp(minPitch, maxPitch, normalizedRPM);

            // Smoothly transition the current pitch to the target pitch
            currentPitch = Mathf.Lerp(currentPitch, targetPitch, Time.deltaTime * pitchSmoothingSpeed);

            // Set the pitch of the audio source
            trackAudioSource.pitch = currentPitch;
        }
    }
}
