using System;
using UnityEngine;
using HarmonyLib;
using System.Runtime.CompilerServices;


namespace ElreTix
{
    public class PropulsorRotation : MonoBehaviour
    {
        public Rigidbody targetRigidbody; // Reference to the Rigidbody attached to the other GameObject
        public ParticleSystem[] engineParticles; // Array of ParticleSystems to control
        public float rotationMultiplier = 100f;
        public float particleEmissionMultiplier = 10f; // Emission multiplier
        public float minEmissionRate = 5f; // Minimum emission rate when moving
        public float maxRotationAngle = 45f; // Maximum rotation angle in degrees
        public float rotationSmoothness = 5f; // Smoothness of rotation
        private Vector3 previousPosition;
        private Vector3 measuredVelocity;
        private int fixedSteps;
        private ParticleSystem.EmissionModule[] particleEmissions;
        private ParticleSystem.MainModule[] particleMainModules;

        void Start()
        {
            if (targetRigidbody == null)
            {
                enabled = false;
                return;
            }

            // Initialize particle modules array
            if (engineParticles != null && engineParticles.Length > 0)
            {
                particleEmissions = new ParticleSystem.EmissionModule[engineParticles.Length];
                particleMainModules = new ParticleSystem.MainModule[engineParticles.Length];
                for (int i = 0; i < engineParticles.Length; i++)
                {
                    if (engineParticles[i] != null)
                    {
                        particleEmissions[i] = engineParticles[i].emission;
                        particleMainModules[i] = engineParticles[i].main;
                    }
                }
            }

            // Seeds the previous position so the first Update does not see a jump from the origin.
            previousPosition = targetRigidbody.position;
        }

        void FixedUpdate()
        {
            fixedSteps++;
        }

        void Update()
        {
            if (targetRigidbody == null) return;

            // Calculate velocity based on the position change over the physics steps since the
            // last measurement; a frame without a step keeps the last value
            if (fixedSteps > 0)
            {
                measuredVelocity = (targetRigidbody.position - previousPosition) / (fixedSteps * Time.fixedDeltaTime);
                previousPosition = targetRigidbody.position;
                fixedSteps = 0;
            }
            Vector3 velocity = measuredVelocity;

            // Adjust rotation to align with the velocity
            if (velocity.sqrMagnitude > 0.01f)
            {
                Vector3 direction = velocity.normalized;
                Quaternion targetRotation = Quaternion.LookRotation(direction, Vector3.up);

                // Clamp the X-axis rotation to the maximum rotation angle
                Vector3 eulerAngles = targetRotation.eulerAngles;
                // eulerAngles returns 0..360, so this maps to signed degrees before clamping.
                // Example: 350 becomes -10.
                if (eulerAngles.x > 180f) eulerAngles.x -= 360f;
                eulerAngles.x = Mathf.Clamp(eulerAngles.x, -maxRotationAngle, maxRotationAngle);
                eulerAngles.z = 0f; // Ensure no roll is applied
                targetRotation = Quaternion.Euler(eulerAngles);

                // Slerp by rotationSmoothness * deltaTime. At 60 fps with the default 5, it covers
                // about 8% of the gap per frame.
                transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, rotationSmoothness * Time.deltaTime);
            }

            // Adjust particle emission based on speed and reverse thrust
            if (particleEmissions != null)
            {
                float emissionRate;
                bool isMoving = velocity.sqrMagnitude > 0.01f;

                for (int i = 0; i < particleEmissions.Length; i++)
                {
                    if (engineParticles[i] != null)
                    {
                        // Module structs are handles, so setting properties on this copy still
                        // updates the particle system.
                        ParticleSystem.EmissionModule emission = particleEmissions[i];

                        if (isMoving)
                        {
                            // Calculate emission rate based on the direction of thrust
                            if (velocity.y < 0) // Reverse thrust
                            {
                                emissionRate = Mathf.Max(minEmissionRate, velocity.magnitude * particleEmissionMultiplier);
                            }
                            else // Forward thrust
                            {
                                emissionRate = velocity.magnitude * particleEmissionMultiplier;
                            }

                            emission.rateOverTime = emissionRate;

                            // Adjust particle size (example)
                            ParticleSystem.MainModule main = particleMainModules[i];
                            // Lerp clamps t, so height scale runs from 0.5 at rest to 1.5 at 10
                            // units/s or more. At 5 it is 1.0.
                            Vector3 newScale = new Vector3(0.3f, Mathf.Lerp(0.5f, 1.5f, velocity.magnitude / 10f), 0.3f);
                            main.startSizeXMultiplier = newScale.x;
                            main.startSizeYMultiplier = newScale.y;
                            main.startSizeZMultiplier = newScale.z;

                            // Enable emission
                            emission.enabled = true;
                        }
                        else
                        {
                            // Disable emission if not moving
                            emission.enabled = false;
                        }
                    }
                }
            }
        }
    }
}
