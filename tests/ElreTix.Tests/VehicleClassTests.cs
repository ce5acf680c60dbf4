/*
 * Drives each vehicle class through a simulated host and held keys. Tests spawn a vehicle with the
 * player seated, hold keys for a number of engine steps, and read the rigidbody, wheel colliders,
 * pivot transforms, audio sources and log lines. The drone checks cover thrust without gravity,
 * self-levelling, yaw on strafe, and falling once fuel is cut. The four- and six-wheel checks
 * cover per-axle steering, torque split, diff lock, brakes and side grip. The autopilot checks
 * switch the connection manager between client and server roles in one process to follow toggle
 * and sync packets through VehicleAutopilotManager's table.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ElreTix.Tests
{
    public class VehicleClassTests
    {
        // A floor under the wheels (top at y 0.5) so a wheeled vehicle spawned at y 1 stands still.
        static void Ground()
        {
            var g = new GameObject("Ground").AddComponent<BoxCollider>();
            g.size = new Vector3(100f, 1f, 100f);
        }

        /// <summary>
        /// Degrees between the entity's up axis and world up; 0 means level.
        /// </summary>
        static float Tilt(Entity e) => Vector3.Angle(e.transform.up, Vector3.up);

        [Fact]
        public void DroneDrivenClimbsForwardWithoutGravityAndItsSoundPitchFollowsSpeed()
        {
            Host.NewGame();
            var d = Host.SpawnSeated("vehicleDrone");
            var snd = new GameObject("Rotors");
            snd.transform.SetParent(d.transform, false);
            var src = snd.AddComponent<AudioSource>();
            snd.AddComponent<DroneSoundController>().externalRigidbody = d.vehicleRB;
            Input.Hold(KeyCode.W);
            Input.Hold(KeyCode.Space);
            Engine.Step(20);
            Vector3 vel = d.vehicleRB.velocity;
            Assert.False(d.vehicleRB.useGravity);
            Assert.InRange(vel.z, 1.5f, 2f);
            Assert.InRange(vel.y, 0.5f, 0.8f);
            // Sound pitch maps speed over 10 onto 0.8..2, e.g. 2 m/s gives 0.8 + 1.2 × 0.2 = 1.04.
            // Lerp clamps anything above 10 m/s to 2.
            Assert.Equal(Mathf.Lerp(0.8f, 2f, vel.magnitude / 10f), src.pitch, 3);
        }

        [Theory]
        [InlineData(90f)]
        [InlineData(-9f)] // turned left: heading 351
        public void DroneTurnedAwayFromHeadingZeroLevelsItself(float heading)
        {
            Host.NewGame();
            var d = Host.SpawnSeated("vehicleDrone");
            // Start pitched 10 degrees at the chosen heading. Levelling must work whether the
            // heading is 90 or wraps to 351.
            d.SetRotation(Quaternion.Euler(10f, heading, 0f));
            Engine.Step(40);
            // Within 40 steps the tilt must fall below 6 degrees.
            Assert.InRange(Tilt(d), 0f, 6f);
        }

        [Fact]
        public void DroneStrafeYawsDownSinksAndWithoutFuelItFalls()
        {
            Host.NewGame();
            var d = Host.SpawnSeated("vehicleDrone");
            Input.Hold(KeyCode.D);
            Input.Hold(KeyCode.C);
            Engine.Step(20);
            // D turns the drone about its vertical axis instead of sliding it sideways, and C
            // makes it sink.
            Assert.InRange(d.vehicleRB.angularVelocity.y, 0.2f, 0.4f);
            Assert.Equal(0f, d.vehicleRB.velocity.x, 2);
            Assert.InRange(d.vehicleRB.velocity.y, -0.9f, -0.6f);

            // Setting fuelLevel to 0.5 must switch gravity on, so the drone falls faster than 2
            // m/s within ten steps.
            d.vehicle.fuelLevel = 0.5f;
            Engine.Step(10);
            Assert.True(d.vehicleRB.useGravity);
            Assert.True(d.vehicleRB.velocity.y < -2f);
        }

        [Fact]
        public void FourWheelSteeringTurnsTheRearWheelsAgainstTheFrontAtHalfAngle()
        {
            Host.NewGame();
            var v = Host.SpawnSeated("vehicle4WS");
            Input.Hold(KeyCode.D);
            Engine.Step(2);
            // The rear wheels turn at minus half the front angle: 25 at the front gives -12.5 at
            // the back.
            Assert.Equal(new[] { 25f, 25f, -12.5f, -12.5f }, v.wheels.Select(w => w.wheelC.steerAngle));
        }

        [Fact]
        public void AVehicleWhoseWheelsHaveNoTyreChildStaysOnTheGroundWhenDriven()
        {
            Host.NewGame();
            Ground();
            Host.Model("vehicle4WS", root =>
            {
                for (int i = 0; i < 4; i++)
                {
                    var w = new GameObject("Wheel" + i);
                    w.transform.SetParent(root, false);
                    // x alternates -1, 1, -1, 1 and z is 2 for the first two, so Wheel0 and Wheel1
                    // form the front axle. Each wheel is a bare WheelCollider with no child.
                    w.transform.localPosition = new Vector3(i % 2 * 2 - 1, 0f, i < 2 ? 2f : 0f);
                    w.AddComponent<WheelCollider>();
                }
            });
            var v = Host.SpawnSeated("vehicle4WS");
            Input.Hold(KeyCode.W);
            Engine.Step(100);
            Assert.True(v.vehicleRB.velocity.z > 1f);
            // The body must stay near its spawn height of 1 while moving forward above 1 m/s,
            // neither sinking nor lifting off.
            Assert.InRange(v.position.y, 0.9f, 1.1f);
        }

        [Fact]
        public void SixWheelSteersPerAxleBiasesTorqueToTheOuterSideAndTurnsTheSteerPivots()
        {
            Host.NewGame();
            Ground();
            var v = Host.SpawnSeated("vehicle6WD");
            Input.Hold(KeyCode.W);
            Input.Hold(KeyCode.D);
            Engine.Step(2);
            var steer = v.wheels.Select(w => w.wheelC.steerAngle).ToArray();
            // The front wheels take the full 25 degrees and the middle axle 3.75, which is 15
            // percent of it. Rounding to three places absorbs float noise.
            Assert.Equal(new[] { 25f, 25f, 3.75f, 3.75f }, steer.Take(4).Select(a => (float)System.Math.Round(a, 3)));
            // The rear pair counter-steers by at most half the front angle, and by less once the
            // vehicle is moving.
            Assert.InRange(steer[4], -12.5f, -10f);
            Assert.Equal(steer[4], steer[5]);
            // Turning right splits 1600 of drive 3:1 toward wheel 0: 1200 against 400.
            Assert.Equal(1200f, v.wheels[0].wheelC.motorTorque, 1);
            Assert.Equal(400f, v.wheels[1].wheelC.motorTorque, 1);
            Assert.Equal(25f, v.transform.Find("Wheel0").localEulerAngles.y, 1);
            // The steer pivots copy the collider angles; a negative rear angle reads back as 360
            // plus that angle.
            Assert.Equal(360f + steer[4], v.transform.Find("Wheel4").localEulerAngles.y, 1);
        }

        [Theory]
        [InlineData(4f, -6.25f)]
        [InlineData(8f, 0f)]
        public void SixWheelRearCounterSteerFadesWithSpeed(float speed, float rear)
        {
            Host.NewGame();
            Ground();
            var v = Host.SpawnSeated("vehicle6WD");
            Input.Hold(KeyCode.D);
            Engine.Step(1);
            // Set the speed after one step of steering so that the next step sees it.
            v.vehicleRB.velocity = new Vector3(0f, 0f, speed);
            Engine.Step(1);
            // The rear counter-steer is -6.25 at 4 m/s, half the -12.5 of a standstill, and gone
            // at 8; the middle axle stays at 3.75 at both speeds.
            Assert.Equal(rear, v.wheels[4].wheelC.steerAngle, 3);
            Assert.Equal(3.75f, v.wheels[2].wheelC.steerAngle, 3);
        }

        [Fact]
        public void SixWheelDiffLockKeyEvensTorqueAndBrakesAndSideGripFollowTheAxle()
        {
            Host.NewGame();
            Ground();
            var v = Host.SpawnSeated("vehicle6WD");
            Input.Hold(KeyCode.W);
            Input.Hold(KeyCode.D);
            // Space holds the brakes, so brake torque can be read alongside the torque split.
            Input.Hold(KeyCode.Space);
            Engine.Step(1);
            // L is pressed on a later step than the other keys. The lock flips on a press, so L is
            // released for a step before the second press.
            Input.Hold(KeyCode.L);
            Engine.Step(1);
            Assert.Contains("INF [EntityV6WheelDrive] Diff lock: ON", Log.Lines);
            // With the lock on, the same 1600 of drive splits evenly, 800 per side.
            Assert.Equal(800f, v.wheels[0].wheelC.motorTorque, 1);
            Assert.Equal(800f, v.wheels[1].wheelC.motorTorque, 1);
            // Braking gives the rear pair half the 1500 of the other wheels, and the rear side
            // grip is 0.8 against 1.
            Assert.Equal(new[] { 1500f, 1500f, 1500f, 1500f, 750f, 750f }, v.wheels.Select(w => w.wheelC.brakeTorque));
            Assert.Equal(new[] { 1f, 1f, 1f, 1f, 0.8f, 0.8f }, v.wheels.Select(w => w.wheelC.sidewaysFriction.stiffness));

            Input.Release(KeyCode.L);
            Engine.Step(1);
            Input.Hold(KeyCode.L);
            Engine.Step(1);
            Assert.Contains("INF [EntityV6WheelDrive] Diff lock: OFF", Log.Lines);
            // With the lock off again, the outer wheel is back to its 1200 share.
            Assert.Equal(1200f, v.wheels[0].wheelC.motorTorque, 1);
        }

        [Fact]
        public void AutopilotToggleFromAClientIsArmedByTheServerAndSyncedBack()
        {
            Host.NewGame(client: true);
            var cm = ConnectionManager.Instance;
            var v = Host.SpawnSeated("vehicle4WS");
            // On a client the toggle only sends a request packet; nothing is set locally yet.
            VehicleAutopilotManager.ClientToggle(v);
            Assert.IsType<NetPackageVehicleAutopilotToggle>(Assert.Single(cm.Sent));

            // Acting as the server, delivering the request arms autopilot and sends exactly one
            // sync packet back.
            cm.IsServer = true;
            cm.DeliverAll();
            Assert.True(VehicleAutopilotManager.Get(v.entityId));
            Assert.IsType<NetPackageVehicleAutopilotSync>(Assert.Single(cm.Sent));

            cm.IsServer = false;
            VehicleAutopilotManager.ClearAll(); // the client's own table: one process plays both sides
            cm.DeliverAll();
            Assert.True(VehicleAutopilotManager.Get(v.entityId));
        }

        [Fact]
        public void AutopilotIsRefusedForAnEmptyVehicleAndTheClientsAreToldItIsOff()
        {
            Host.NewGame();
            var cm = ConnectionManager.Instance;
            // Spawned without a seated driver.
            var v = (EntityVehicle)GameManager.Instance.World.SpawnEntity("vehicle4WS", Vector3.up);
            // As the server, a toggle for an empty vehicle is refused.
            VehicleAutopilotManager.ClientToggle(v);
            Assert.False(VehicleAutopilotManager.Get(v.entityId));

            cm.IsServer = false;
            VehicleAutopilotManager.ClientSet(v.entityId, true); // the client's own table believes it on
            // Delivering what the server sent overwrites the client's belief with off.
            cm.DeliverAll();
            Assert.False(VehicleAutopilotManager.Get(v.entityId));
        }

        [Fact]
        public void AutopilotKeepsTheVehicleAwakeAndRunningWhenTheDriverLeavesThenStopsItAfterItsDelay()
        {
            Host.NewGame();
            var v = Host.SpawnSeated("vehicle4WS");
            var src = new GameObject("Engine").AddComponent<AudioSource>();
            src.transform.SetParent(v.transform, false);
            src.Play();
            VehicleAutopilotManager.ClientToggle(v);
            // Autopilot is on before the driver leaves, so with no one aboard the vehicle must
            // keep its engine, rigidbody and engine audio going.
            Engine.Step(5);
            Host.Player.SendDetach();
            Engine.Step(10);
            Assert.True(VehicleAutopilotManager.Get(v.entityId));
            Assert.True(v.IsEngineRunning);
            Assert.True(v.RBActive && !v.vehicleRB.isKinematic);
            // The no-driver sleep timer stays near zero, so the vehicle is not put to sleep.
            Assert.InRange(v.RBNoDriverSleepTime, 0f, 0.05f);
            Assert.True(src.isPlaying);

            // Within 90 more steps the autopilot's delay runs out, turning it off and silencing
            // the engine audio.
            Engine.Step(90);
            Assert.False(VehicleAutopilotManager.Get(v.entityId));
            Assert.False(src.isPlaying);
        }
    }
}
