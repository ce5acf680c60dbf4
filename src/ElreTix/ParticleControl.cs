/*
 * Drives particle emission from a rigidbody's measured speed, but only while a chosen wheel
 * collider rests on a water layer. Speed comes from position changes: FixedUpdate counts physics
 * steps, and Update divides the displacement since its last measurement by the physics time those
 * steps covered, so the value follows simulated movement rather than frame time. Start caches each
 * system's emission and main modules once, and Update writes rate and start size through those
 * cached module structs. Without a rigidbody or wheel the component disables itself at Start.
 */
using System.Linq;
using UnityEngine;

namespace ElreTix
{
    public class ParticleControl : MonoBehaviour
    {
        public Rigidbody targetRigidbody;
        public ParticleSystem[] engineParticles;
        public float particleEmissionMultiplier = 10f;
        public float minEmissionRate = 5f;
        public LayerMask waterLayer;
        public WheelCollider targetWheelCollider; // Reference to the WheelCollider

        private Vector3 previousPosition;
        private Vector3 measuredVelocity;
        private int fixedSteps;
        private ParticleSystem.EmissionModule[] particleEmissions;
        private ParticleSystem.MainModule[] particleMainModules;

        void Start()
        {
            // Both references are needed to measure speed and test for water, so the component
            // switches itself off instead of running idle.
            if (targetRigidbody == null || targetWheelCollider == null)
            {
                enabled = false;
                return;
            }

            // Initialize particle modules array
            if (engineParticles != null && engineParticles.Length > 0)
            {
                // Arrays match engineParticles index for index; a null entry keeps a default
                // module that Update never touches because it checks engineParticles[i] first.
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

            // Seeds the measurement from the current position so the first velocity is not taken
            // from the world origin.
            previousPosition = targetRigidbody.position;
        }

        void FixedUpdate()
        {
            // Several steps can run per frame at low frame rates and none at high ones, which is
            // why the count is kept.
            fixedSteps++;
        }

        void Update()
        {
            if (targetRigidbody == null || targetWheelCollider == null) return;

            // Calculate velocity based on the position change over the physics steps since the
            // last measurement; a frame without a step keeps the last value
            if (fixedSteps > 0)
            {
                // Example: two steps at 0.02 s with 0.5 m of movement gives 0.5 / 0.04 = 12.5 m/s.
                measuredVelocity = (targetRigidbody.position - previousPosition) / (fixedSteps * Time.fixedDeltaTime);
                previousPosition = targetRigidbody.position;
                fixedSteps = 0;
            }
            Vector3 velocity = measuredVelocity;

            // Adjust particle emission while the wheel touches water; off water, emission is off
            if (particleEmissions != null)
            {
                // A squared speed of 0.01 is 0.1 m/s, so slower drift counts as standing still.
                bool isMoving = velocity.sqrMagnitude > 0.01f && IsWheelColliderTouchingWater();

                for (int i = 0; i < particleEmissions.Length; i++)
                {
                    if (engineParticles[i] != null)
                    {
                        ParticleSystem.EmissionModule emission = particleEmissions[i];

                        if (isMoving)
                        {
                            // Calculate emission rate based on speed
                            float emissionRate = Mathf.Max(minEmissionRate, velocity.magnitude * particleEmissionMultiplier);
                            // Example: 2 m/s times 10 gives 20; 0.3 m/s gives 3, which the minimum
                            // raises to 5.
                            emission.rateOverTime = emissionRate;

                            // Adjust particle size (example)
                            ParticleSystem.MainModule main = particleMainModules[i];
                            // Lerp clamps its factor, so size runs from 0.5 at rest to 1.5 at 10
                            // m/s and stays there; 5 m/s gives 1.0.
                            main.startSize = Mathf.Lerp(0.5f, 1.5f, velocity.magnitude / 10f);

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

        bool IsWheelColliderTouchingWater()
        {
            // GetGroundHit returns false when the wheel touches nothing, so an airborne wheel
            // counts as off water.
            if (targetWheelCollider != null && targetWheelCollider.GetGroundHit(out WheelHit hit))
            {
                // Turns the hit object's layer into a single bit and tests it against the mask.
                if (((1 << hit.collider.gameObject.layer) & waterLayer) != 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
