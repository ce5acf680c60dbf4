using UnityEngine;

namespace ElreTix
{
    public class EntityDrone : EntityDriveable
    {
        public override void Init(int _entityClass, EntityInstanceAssets _assets, EModelInstanceAssets _eModelAssets)
        {
            base.Init(_entityClass, _assets, _eModelAssets);

            // Gravity stays on until the drone is powered and driven
            vehicleRB.useGravity = true;
        }

        public float stabilizationForce = 5f;
        public float liftForce = 0.02f;
        public float moveForceMultiplier = 0.05f;

        bool isStabilizing = false;

        [PublicizedFrom(EAccessModifier.Protected)]
        public override void PhysicsInputMove()
        {
            // Without a driver, an engine part or fuel above 0.01, the drone falls under gravity
            // and gets no input.
            if (!hasDriver || !IsMotorActive())
            {
                vehicleRB.useGravity = true;
                return;
            }

            vehicleRB.useGravity = false;

            // Nothing in this class clears the flag, so the damped start runs only on the first
            // powered step.
            if (!isStabilizing)
            {
                StabilizeAtStart();
                return;
            }

            // Air drag: damp linear velocity
            vehicleRB.velocity *= 0.996f;

            // Slight constant sink while hovering
            vehicleRB.velocity += new Vector3(0f, -0.001f, 0f);

            // Damp angular velocity so tilt recovers more easily
            vehicleRB.angularVelocity *= 0.98f;

            if (movementInput == null) return;

            // Example: running full forward adds 12 * 0.05 = 0.6 velocity per step. Walking adds
            // 0.1.
            float speed = movementInput.running ? 12f : 2f;

            // Forward hover motion
            wheelMotor = movementInput.moveForward;
            vehicleRB.AddRelativeForce(0f, 0f, wheelMotor * speed * moveForceMultiplier, ForceMode.VelocityChange);

            // Strafe torque control
            float strafeTorque = movementInput.moveStrafe * speed;
            // Strafe input yaws the drone rather than sliding it. Running gives 0.12 per step.
            vehicleRB.AddRelativeTorque(0f, strafeTorque * 0.01f, 0f, ForceMode.VelocityChange);

            // Vertical control
            if (movementInput.jump)
                vehicleRB.AddRelativeForce(0f, liftForce * speed, 0f, ForceMode.VelocityChange);
            if (movementInput.down)
                vehicleRB.AddRelativeForce(0f, -liftForce * speed, 0f, ForceMode.VelocityChange);

            StabilizeDrone();
        }

        void StabilizeDrone()
        {
            Quaternion currentRotation = vehicleRB.rotation;
            Quaternion desiredRotation = Quaternion.Euler(0f, currentRotation.eulerAngles.y, 0f);
            // Error rotation from the current attitude to level with the same heading. Yaw is
            // kept, so only pitch and roll are corrected.
            Quaternion rotationDifference = Quaternion.Inverse(currentRotation) * desiredRotation;
            // Quaternion x and z hold sin(half angle) on each axis, on the short path (w >= 0).
            // Example: a 10 degree tilt gives about 0.087, times 5 is 0.44.
            Vector3 torque = new Vector3(rotationDifference.x, 0, rotationDifference.z) * stabilizationForce * Mathf.Sign(rotationDifference.w);
            vehicleRB.AddRelativeTorque(torque, ForceMode.Acceleration);
        }


        void StabilizeAtStart()
        {
            // Halves the speeds carried in from the unpowered state, so power-on does not launch
            // the drone.
            vehicleRB.velocity *= 0.5f;
            vehicleRB.angularVelocity *= 0.5f;
            StabilizeDrone();
            isStabilizing = true;
        }

        private bool IsMotorActive()
        {
            return vehicle.HasEnginePart() && vehicle.GetFuelPercent() > 0.01f;
        }
    }
}
