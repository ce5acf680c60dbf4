using System.Reflection;
using UnityEngine;
using Xunit;

namespace ElreTix.Tests
{
    // Prefab components: the test builds the hierarchy their fields point at and steps frames.
    public class ComponentMotionTests
    {
        private static GameObject Obj(string name, Transform parent = null, Vector3 pos = default)
        {
            var g = new GameObject(name);
            if (parent != null) g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            return g;
        }

        // Adds the component with its inspector fields set before Awake, as a prefab has them.
        private static T Mount<T>(GameObject g, params (string name, object value)[] fields) where T : MonoBehaviour
        {
            g.SetActive(false);
            T c = g.AddComponent<T>();
            foreach (var (n, v) in fields)
                typeof(T).GetField(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(c, v);
            g.SetActive(true);
            return c;
        }

        private static void Near(float expected, float actual, float tol = 2e-3f) => Assert.InRange(actual, expected - tol, expected + tol);
        private static void Near(Vector3 expected, Vector3 actual, float tol = 2e-3f) => Assert.True((expected - actual).magnitude <= tol, $"expected {expected}, got {actual}");
        private static float Signed(float deg) => deg > 180f ? deg - 360f : deg;

        private static Rigidbody Body(GameObject g, Vector3 velocity, bool kinematic = true)
        {
            var rb = g.AddComponent<Rigidbody>();
            rb.isKinematic = kinematic;
            rb.useGravity = false;
            rb.velocity = velocity;
            return rb;
        }

        // A square loop of side 2.5 (perimeter 10) in the YZ plane.
        private static Transform[] Loop(Transform parent) => new[]
        {
            Obj("G0", parent, new Vector3(0f, 0f, 0f)).transform, Obj("G1", parent, new Vector3(0f, 0f, 2.5f)).transform,
            Obj("G2", parent, new Vector3(0f, 2.5f, 2.5f)).transform, Obj("G3", parent, new Vector3(0f, 2.5f, 0f)).transform,
        };

        private static ChainMovement Track(GameObject tank, WheelCollider[] wheels, bool left)
        {
            var c = tank.AddComponent<ChainMovement>();
            c.isLeftTrack = left;
            c.tankRigidbody = tank.GetComponent<Rigidbody>();
            c.referenceWheelColliders = wheels;
            c.guidingPoints = Loop(tank.transform);
            c.chainLinks = new[] { Obj("L0").transform, Obj("L1").transform };
            c.rotatingWheels = new[] { Obj("Idler", tank.transform).transform };
            return c;
        }

        [Fact]
        public void TrackLinksRunRoundTheLoopAtTheSlowestWheelPlusYawSpinTheWheelsAndSetPitch()
        {
            Host.NewGame();
            var tank = Obj("Tank");
            Body(tank, Vector3.zero).angularVelocity = new Vector3(0f, 1f, 0f);
            WheelCollider fast = Obj("W0", tank.transform).AddComponent<WheelCollider>(), slow = Obj("W1", tank.transform).AddComponent<WheelCollider>();
            fast.rpm = 20f;
            slow.rpm = 10f;
            fast.motorTorque = 100f;
            ChainMovement c = Track(tank, new[] { fast, slow }, false);
            c.trackAudioSource = tank.AddComponent<AudioSource>();
            c.maxRPMForSound = 20f;

            Engine.Step();

            // (10 rpm + 1 rad/s yaw * 0.5) * 6 * 0.02 s = 1.26 along the loop; the second link is half a loop on.
            Near(new Vector3(0f, 0f, 1.26f), c.chainLinks[0].position);
            Near(new Vector3(0f, 2.5f, 1.24f), c.chainLinks[1].position);
            Near(Vector3.back, c.chainLinks[1].forward);
            Assert.True(Quaternion.Angle(Quaternion.AngleAxis(-63f * 0.02f / 0.5f * Mathf.Rad2Deg, Vector3.right), c.rotatingWheels[0].localRotation) < 0.1f);
            Assert.True(c.trackAudioSource.isPlaying);
            Near(Mathf.Lerp(0.5f, Mathf.Lerp(0.5f, 2f, 10.5f / 20f), 0.04f), c.trackAudioSource.pitch);
            Near(90f, fast.motorTorque); // a wheel off the ground lets its torque decay
        }

        [Fact]
        public void TracksWaitForAWheelToTurnThenTurnInPlaceInOppositeDirections()
        {
            Host.NewGame();
            var tank = Obj("Tank");
            Body(tank, Vector3.zero).angularVelocity = new Vector3(0f, 1f, 0f);
            var wheel = Obj("W0", tank.transform).AddComponent<WheelCollider>();
            ChainMovement right = Track(tank, new[] { wheel }, false), left = Track(tank, new[] { wheel }, true);

            Engine.Step(3);
            Assert.Equal(Vector3.zero, right.chainLinks[0].position);

            wheel.rpm = 0.05f;
            Engine.Step();
            // Below minRPMToConsiderStopped the yaw drives the tracks, times 30: +-3.6 along the loop.
            Near(new Vector3(0f, (0.05f + 30f) * 0.12f - 2.5f, 2.5f), right.chainLinks[0].position);
            Near(new Vector3(0f, 2.5f, 2.5f - (10f + (0.05f - 30f) * 0.12f - 5f)), left.chainLinks[0].position);
        }

        [Fact]
        public void TrackTextureScrollsWithWheelRpmAndWrapsPastOne()
        {
            Host.NewGame();
            var g = Obj("Track");
            var c = g.AddComponent<ChainTextureMovementSmooth>();
            c.chainRenderer = g.AddComponent<MeshRenderer>();
            c.chainRenderer.material = new Material(Shader.Find("Standard"));
            c.wheelCollider = Obj("Wheel", g.transform).AddComponent<WheelCollider>();
            c.wheelCollider.rpm = 3000f;

            Engine.Step();
            Near(0.6f, c.chainRenderer.material.GetTextureOffset("_MainTex").x);
            Engine.Step();
            Near(0.2f, c.chainRenderer.material.GetTextureOffset("_MainTex").x);
        }

        private static TrackSoundController TrackSound(Vector3 velocity)
        {
            var tank = Obj("Tank");
            Body(tank, velocity);
            var track = Obj("Track", tank.transform);
            Obj("RoadWheel", track.transform).AddComponent<WheelCollider>().rpm = 500f;
            var src = track.AddComponent<AudioSource>();
            src.volume = 1f;
            return Mount<TrackSoundController>(track, ("trackAudioSource", src));
        }

        [Fact]
        public void TrackSoundFadesInWhileMovingPitchFollowsRpmAndInputIdlesAndPauses()
        {
            Host.NewGame();
            TrackSoundController t = TrackSound(new Vector3(0f, 0f, 5f));
            AudioSource src = t.trackAudioSource;
            Assert.Equal(0f, src.volume);
            Assert.False(src.isPlaying);

            Engine.Step();
            Assert.True(src.isPlaying);
            Near(0.12f, src.volume);
            Engine.Step(9);
            Near(1f, src.volume);
            // 500 of 1000 rpm gives 1.25, blended 0.65 toward the idle input: 0.7575, eased at 4/s.
            Near(0.7575f - 0.2575f * Mathf.Pow(0.92f, 10f), src.pitch);

            Input.Hold(KeyCode.W);
            float before = src.pitch;
            Engine.Step(10);
            Near(1.7375f - (1.7375f - before) * Mathf.Pow(0.92f, 10f), src.pitch);

            Input.Release(KeyCode.W);
            t.vehicleRb.velocity = Vector3.zero;
            Engine.Step(100);
            Near(0.22f, src.volume);
            Near(0.5f, src.pitch);
            Assert.True(src.isPlaying);

            Time.timeScale = 0f;
            Engine.Step();
            Assert.False(src.isPlaying);
            Time.timeScale = 1f;
            Engine.Step();
            Assert.True(src.isPlaying);
        }

        [Theory]
        [InlineData(KeyCode.W, 1.7375f)]
        [InlineData(KeyCode.S, 1.7375f - 0.35f)] // input against the motion counts as braking
        [InlineData(KeyCode.Space, 0.5f)]        // the brake key drops the rpm pitch to the floor
        public void TrackSoundPitchTargetsFollowInputAndBraking(KeyCode key, float target)
        {
            Host.NewGame();
            TrackSoundController t = TrackSound(new Vector3(0f, 0f, 5f));
            Input.Hold(key);
            Engine.Step(300);
            Near(target, t.trackAudioSource.pitch);
        }

        // Two legs whose hip and knee bones lie along local +Z, bent so each foot rests 1.73 below its hip.
        private static MechLegMovement Walker(out Rigidbody rb, Vector3 velocity)
        {
            var mech = Obj("Mech", null, new Vector3(0f, Mathf.Sqrt(3f), 0f));
            rb = Body(mech, velocity, false);
            var body = Obj("Body", mech.transform);
            MechLegMovement.LegDef Leg(float x)
            {
                var hip = Obj("Hip", body.transform, new Vector3(x, 0f, 0f)).transform;
                var knee = Obj("Knee", hip, Vector3.forward).transform;
                var foot = Obj("Foot", knee, Vector3.forward).transform;
                hip.localRotation = Quaternion.Euler(120f, 0f, 0f);
                knee.localRotation = Quaternion.Euler(-60f, 0f, 0f);
                return new MechLegMovement.LegDef { hip = hip, knee = knee, foot = foot, toes = { Obj("Toe", foot, Vector3.forward * 0.3f).transform } };
            }
            var ground = Obj("Ground", null, new Vector3(0f, -0.5f, 0f));
            ground.layer = 16;
            ground.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
            Origin.position = Vector3.zero;
            var m = mech.AddComponent<MechLegMovement>();
            m.rb = rb;
            m.body = body.transform;
            m.legLeft = Leg(-0.5f);
            m.legRight = Leg(0.5f);
            m.footstepAudioSource = mech.AddComponent<AudioSource>();
            return m;
        }

        [Fact]
        public void WalkerPlansAStepSwingsTheFootOnAnArcTiltsTheBodyAndLandsWithAFootstep()
        {
            Host.NewGame();
            MechLegMovement m = Walker(out Rigidbody rb, Vector3.zero);
            Transform foot = m.legLeft.foot;
            Engine.Step();
            Near(new Vector3(-0.5f, 0f, 0f), foot.position); // the IK holds the planted foot where it stands

            rb.velocity = new Vector3(0f, 0f, 5f);
            Engine.Step(7);
            // The body is 0.7 on: the left foot swings toward 0.72 ahead of its rest place, toes flexed, body tilted.
            Assert.InRange(foot.position.y, 0.2f, 0.7f);
            Near(-15f, Signed(m.legLeft.toes[0].localEulerAngles.x));
            Assert.InRange(Signed(m.body.localEulerAngles.z), -12f, -1f);
            Assert.False(m.footstepAudioSource.isPlaying);

            Engine.Step(4);
            // Landed at the planned point, 0.72 ahead of where the body stood when the step began.
            Assert.True(m.footstepAudioSource.isPlaying);
            Near(0f, Signed(m.legLeft.toes[0].localEulerAngles.x));
            Assert.InRange(foot.position.y, -0.1f, 0.1f);
            Assert.InRange(foot.position.z, 1.17f, 1.3f);
        }

        [Theory]
        [InlineData(0f, false)] // standing still: no micro-steps
        [InlineData(2f, true)]  // turning in place: steps at 0.4 of the distance
        public void WalkerStepsWhileTurningInPlaceButNotWhenIdle(float yawRate, bool steps)
        {
            Host.NewGame();
            MechLegMovement m = Walker(out Rigidbody rb, Vector3.zero);
            rb.angularVelocity = new Vector3(0f, yawRate, 0f);
            Engine.Step(60);
            Assert.Equal(steps, m.footstepAudioSource.isPlaying);
        }

        [Fact]
        public void FenderTiltsWithSpeedUpToItsMaximum()
        {
            Host.NewGame();
            var sled = Obj("Snowmobile");
            var fender = Obj("Fender", sled.transform).transform;
            fender.localRotation = Quaternion.Euler(0f, 90f, 0f);
            var f = fender.gameObject.AddComponent<FenderRotation>();
            f.snowmobileRigidbody = Body(sled, new Vector3(0f, 6f, 8f));

            Engine.Step();
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 90f, 0f) * Quaternion.Euler(15f, 0f, 0f), fender.localRotation) < 0.01f);
            f.snowmobileRigidbody.velocity = new Vector3(0f, 0f, 100f);
            Engine.Step();
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 90f, 0f) * Quaternion.Euler(30f, 0f, 0f), fender.localRotation) < 0.01f);
        }

        private static PropulsorRotation Propulsor(Vector3 velocity)
        {
            var craft = Obj("Craft");
            var p = Obj("Nozzle", craft.transform).AddComponent<PropulsorRotation>();
            p.targetRigidbody = Body(craft, velocity, false);
            p.engineParticles = new[] { Obj("Exhaust", p.transform).AddComponent<ParticleSystem>() };
            return p;
        }

        [Fact]
        public void PropulsorTurnsTowardTravelWithinItsPitchLimitAndExhaustFollowsSpeed()
        {
            Host.NewGame();
            PropulsorRotation p = Propulsor(new Vector3(0f, 3f, 4f));
            p.maxRotationAngle = 30f;
            ParticleSystem ps = p.engineParticles[0];

            Engine.Step(150);
            // Travel climbs at 36.9 degrees; the nozzle stops at the 30 degree limit.
            Assert.True(Quaternion.Angle(Quaternion.Euler(-30f, 0f, 0f), p.transform.rotation) < 0.5f);
            Near(50f, ps.emission.rateOverTime.constant, 0.05f);
            Near(1f, ps.main.startSizeYMultiplier, 0.01f);
            Near(0.3f, ps.main.startSizeXMultiplier);
            Assert.True(ps.emission.enabled);

            p.targetRigidbody.velocity = Vector3.zero;
            Engine.Step();
            Assert.False(ps.emission.enabled);
        }

        [Theory]
        [InlineData(-0.2f, 5f)] // reverse thrust keeps the minimum rate
        [InlineData(0.2f, 2f)]
        public void PropulsorMinimumEmissionAppliesOnlyToReverseThrust(float vy, float rate)
        {
            Host.NewGame();
            PropulsorRotation p = Propulsor(new Vector3(0f, vy, 0f));
            Engine.Step(2);
            Near(rate, p.engineParticles[0].emission.rateOverTime.constant, 0.01f);
        }

        [Fact]
        public void SuspensionArmsFollowTheirWheelClampedAndSmoothed()
        {
            Host.NewGame();
            var car = Obj("Car");
            Transform wheel = Obj("Wheel", car.transform).transform;
            var h = Obj("ArmH", car.transform, new Vector3(0f, 1f, 2f)).AddComponent<SuspensionArmHorizontalMovement>();
            h.wheelTransform = wheel;
            h.movementFactor = 2f;
            h.offsetPosition = 0.1f;
            var v = Obj("ArmV", car.transform, new Vector3(3f, 0f, 2f)).AddComponent<SuspensionArmVerticalMovement>();
            v.wheelTransform = wheel;
            v.invertMovement = true;
            var r1 = car.AddComponent<SuspensionArmRotation1>();
            r1.wheelTransform = wheel;
            r1.suspensionArm = Obj("ArmR1", car.transform).transform;
            r1.heightToRotationFactor = 100f;
            r1.maxRotation = 15f;
            Transform armAxis = Obj("ArmAxis", car.transform).transform;
            armAxis.localRotation = Quaternion.Euler(10f, 30f, 0f);
            Mount<SuspensionArmRotationAxis>(Obj("Axis", car.transform), ("wheelTransform", wheel), ("suspensionArm", armAxis),
                ("wheelTravelAxis", 1), ("rotationAxis", 2), ("heightToRotationFactor", 100f), ("maxRotation", 15f));

            Engine.Step();
            wheel.localPosition = new Vector3(0.3f, 0.2f, 0f);
            Engine.Step();
            Near(new Vector3(0.5f, 1f, 2f), h.transform.localPosition);
            Near(new Vector3(3f, -0.2f, 2f), v.transform.localPosition);
            Near(1.5f, Signed(r1.suspensionArm.localEulerAngles.x), 0.01f);       // 20 clamped to 15, eased by 5 * 0.02
            Near(15f * (1f - Mathf.Exp(-0.3f)), Signed(armAxis.localEulerAngles.z), 0.01f);

            Engine.Step(200);
            Near(15f, Signed(r1.suspensionArm.localEulerAngles.x), 0.01f);
            Near(new Vector3(10f, 30f, 15f), armAxis.localEulerAngles, 0.01f);
        }

        [Fact]
        public void ArmRotationAxisEasesFromAWrappedRestAngleWithoutSweeping()
        {
            Host.NewGame();
            var car = Obj("Car");
            Transform arm = Obj("Arm", car.transform).transform;
            arm.localRotation = Quaternion.Euler(-10f, 0f, 0f);
            Mount<SuspensionArmRotationAxis>(car, ("wheelTransform", Obj("Wheel", car.transform).transform), ("suspensionArm", arm));

            Engine.Step();
            Near(-10f * Mathf.Exp(-0.3f), Signed(arm.localEulerAngles.x), 0.01f);
        }

        [Fact]
        public void ArmByGroundDistanceTurnsWithCompressionAndEasesBackWithoutGround()
        {
            Host.NewGame();
            var car = Obj("Car");
            var a = car.AddComponent<SuspensionArmRotationByPressure>();
            a.suspensionArm = Obj("Arm", car.transform).transform;
            a.rayOrigin = Obj("ShockTop", car.transform, new Vector3(0f, 1f, 0f)).transform;
            a.heightToRotationFactor = 40f;
            var ground = Obj("Ground", null, new Vector3(0f, 0.25f, 0f));
            ground.AddComponent<BoxCollider>();

            Engine.Step(200);
            Near(30f, Signed(a.suspensionArm.localEulerAngles.x), 0.01f); // ground 0.25 below of 1: 0.75 * 40
            ground.SetActive(false);
            Engine.Step(200);
            Near(0f, Signed(a.suspensionArm.localEulerAngles.x), 0.01f);
        }

        private static (Transform wheel, Transform top, Transform bottom) SpringRig(out GameObject car)
        {
            car = Obj("Car");
            return (Obj("Wheel", car.transform).transform, Obj("Top", car.transform, new Vector3(0f, 1f, 0f)).transform,
                Obj("Bottom", car.transform, new Vector3(0f, 0.5f, 0f)).transform);
        }

        [Fact]
        public void ThreePointSpringPointsFollowTheWheelAndTheSpringStretches()
        {
            Host.NewGame();
            var (wheel, top, bottom) = SpringRig(out GameObject car);
            Transform visual = Obj("Spring", car.transform).transform;
            visual.localScale = new Vector3(1f, 2f, 1f);
            Mount<SuspensionThreePointSpring>(Obj("Strut", car.transform), ("wheelTransform", wheel), ("springTop", top),
                ("springBottom", bottom), ("springVisual", visual), ("topMovementFactor", 0.5f));

            wheel.localPosition = new Vector3(0f, 0.2f, 0f);
            Engine.Step(100);
            Near(new Vector3(0f, 1.1f, 0f), top.localPosition);
            Near(new Vector3(0f, 0.7f, 0f), bottom.localPosition);
            Near(new Vector3(1f, 2f * 0.4f / 0.5f, 1f), visual.localScale); // 0.4 of the 0.5 rest length
        }

        [Fact]
        public void ThreePointSpringFindsItsWheelByPathClampsTravelAndMovesFollowers()
        {
            Host.NewGame();
            var (wheel, top, bottom) = SpringRig(out GameObject car);
            Transform joint = Obj("BallJoint", car.transform, new Vector3(1f, 0f, 0f)).transform;
            wheel.name = "WheelFL";
            Mount<SuspensionThreePointSpring>(Obj("Strut", Obj("Suspension", car.transform).transform), ("wheelPath", "WheelFL"),
                ("springTop", top), ("springBottom", bottom), ("bottomFollowers", new[] { joint }), ("maxTravel", 0.1f), ("smoothing", 0f));

            wheel.localPosition = new Vector3(0f, 0.3f, 0f);
            Engine.Step();
            Near(new Vector3(0f, 0.6f, 0f), bottom.localPosition);
            Near(new Vector3(1f, 0.1f, 0f), joint.localPosition);
            Near(new Vector3(0f, 1f, 0f), top.localPosition);
        }

        private const string WheeledVehicle = "vehicle4WS";

        // A spawned vehicle, active, with ground just under its first wheel.
        private static (EntityVehicle v, EntityVehicle.Wheel w, GameObject ground) WheeledOnGround()
        {
            var v = (EntityVehicle)GameManager.Instance.World.SpawnEntity(WheeledVehicle, new Vector3(0f, 5f, 0f));
            v.RBActive = true;
            EntityVehicle.Wheel w = v.wheels[0];
            var ground = Obj("Ground", null, w.wheelC.transform.position + Vector3.down * 0.6f);
            ground.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.2f, 0.5f);
            return (v, w, ground);
        }

        [Fact]
        public void WheelSmoothingEasesAGroundedTyreAndHoldsItInTheAir()
        {
            Host.NewGame();
            var (v, w, ground) = WheeledOnGround();
            Engine.Step();
            Near(0f, w.tireT.localPosition.y);

            w.tireT.localPosition = new Vector3(0f, 0.2f, 0f);
            Engine.Step();
            float eased = w.tireT.localPosition.y;
            Assert.InRange(eased, 0.01f, 0.19f);
            for (int i = 0; i < 20; i++)
            {
                w.tireT.localPosition = new Vector3(0f, 0.2f, 0f); // the vanilla pose, set again each frame
                Engine.Step();
            }
            Near(0.2f, w.tireT.localPosition.y);

            ground.SetActive(false);
            w.tireT.localPosition = new Vector3(0f, -0.3f, 0f);
            Engine.Step();
            Near(0.2f, w.tireT.localPosition.y);
        }

        [Fact]
        public void WheelSmoothingHoldsADisabledWheelAndLeavesWheelsWithoutTravel()
        {
            Host.NewGame();
            var (v, w, ground) = WheeledOnGround();
            Engine.Step();
            w.wheelC.enabled = false;
            w.tireT.localPosition = new Vector3(0f, -0.3f, 0f);
            Engine.Step();
            Near(0f, w.tireT.localPosition.y);

            w.wheelC.enabled = true;
            w.tireSuspensionPercent = 0f;
            w.tireT.localPosition = new Vector3(0f, -0.3f, 0f);
            Engine.Step();
            Near(-0.3f, w.tireT.localPosition.y);
        }

        // Jet bones, a physics child and an FX root as the prefab names them.
        private static TumblerBoneVehicleController Tumbler(out GameObject trail, bool physics = true)
        {
            var car = Obj("Tumbler");
            if (physics) Body(Obj("Physics", car.transform), Vector3.zero);
            Obj("bone_rear_jet_01", car.transform);
            Obj("parent_rear_jet_01", car.transform);
            Obj("bone_turbine", car.transform).transform.localRotation = Quaternion.Euler(0f, 0f, 20f);
            var fx = Obj("FXEngine", car.transform);
            trail = Obj("Trail", fx.transform);
            trail.AddComponent<ParticleSystem>();
            trail.AddComponent<Light>();
            trail.AddComponent<MeshRenderer>();
            return car.AddComponent<TumblerBoneVehicleController>();
        }

        [Fact]
        public void TumblerJetsOpenAndSpinWithSpeedAndTheEngineFxFollow()
        {
            Host.NewGame();
            TumblerBoneVehicleController t = Tumbler(out GameObject trail);
            t.spinJetFans = true;
            Transform blade = t.transform.Find("bone_rear_jet_01"), parent = t.transform.Find("parent_rear_jet_01"), fan = t.transform.Find("bone_turbine");
            var ps = trail.GetComponent<ParticleSystem>();
            var light = trail.GetComponent<Light>();

            t.vehicleBody.velocity = new Vector3(0f, 0f, 50f); // 180 kph: blades fully open, FX at full power
            Engine.Step(200);
            Assert.True(Quaternion.Angle(Quaternion.AngleAxis(35f, Vector3.right), blade.localRotation) < 0.1f);
            Assert.True(Quaternion.Angle(Quaternion.AngleAxis(6f, Vector3.forward), parent.localRotation) < 0.1f);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 0f, 20f), fan.localRotation) > 1f);
            Assert.True(ps.isPlaying && ps.emission.enabled);
            Near(25f, ps.emission.rateOverTime.constant, 0.01f);
            Assert.True(light.enabled);
            Near(2f, light.intensity);
            Near(13.5f, light.range, 0.01f);
            Near(Vector3.one * 1.45f, trail.transform.localScale);

            t.vehicleBody.velocity = Vector3.zero;
            Engine.Step(200);
            Assert.True(Quaternion.Angle(Quaternion.identity, blade.localRotation) < 0.1f);
            Assert.False(ps.isPlaying || ps.emission.enabled || light.enabled || trail.GetComponent<MeshRenderer>().enabled);
            Near(Vector3.one * 0.35f, trail.transform.localScale);
        }

        [Fact]
        public void TumblerWithoutABodyInfersSpeedFromItsOwnMotion()
        {
            Host.NewGame();
            TumblerBoneVehicleController t = Tumbler(out GameObject trail, physics: false);
            Transform blade = t.transform.Find("bone_rear_jet_01");
            for (int i = 0; i < 200; i++)
            {
                t.transform.position += new Vector3(0f, 0f, 1f); // 1 m per 0.02 s frame: 180 kph
                Engine.Step();
            }
            Assert.True(Quaternion.Angle(Quaternion.AngleAxis(35f, Vector3.right), blade.localRotation) < 0.1f);
            Assert.True(trail.GetComponent<ParticleSystem>().isPlaying);
        }

        [Fact]
        public void MainLightHolderBecomesTheInstanceWithItsLight()
        {
            Host.NewGame();
            var g = Obj("Headlight");
            var holder = g.AddComponent<Main_LightT>();
            Assert.Same(holder, Main_LightT.Instance);
            Assert.Same(g.GetComponent<Light>(), holder.Main_Light);
        }
    }
}
