/*
 * Drives vehicle animation components through Unity frames and checks the poses, sounds and
 * effects they produce against values the tests work out themselves. Helper builders assemble the
 * transforms, rigidbodies, wheel colliders and audio sources that each component's fields point
 * at. The tests then hold keys through Input, advance frames with Engine.Step and compare results
 * with Near. Each test calls Host.NewGame before building anything. Expected numbers assume 0.02 s
 * frames, so a velocity of 5 moves a body 0.1 per step.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ElreTix.Tests
{
    // Prefab components: the test builds the hierarchy their fields point at and steps frames.
    public class ComponentMotionTests
    {
        /// <summary>
        /// Parenting with worldPositionStays false makes pos a local position under the parent. pos
        /// defaults to the zero vector, so Obj("Tire", wheel) sits at its wheel's centre.
        /// </summary>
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
            // An inactive object defers the new component's Awake and OnEnable until
            // SetActive(true) below, so the values set by reflection are already in place when
            // they run.
            g.SetActive(false);
            T c = g.AddComponent<T>();
            // Fields are looked up by name among public and private instance fields. A name that
            // matches none makes GetField return null, and the SetValue call then throws, failing
            // the test at setup.
            foreach (var (n, v) in fields)
                typeof(T).GetField(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(c, v);
            g.SetActive(true);
            return c;
        }

        /// <summary>
        /// Both bounds are inclusive: with the default 2e-3, an expected 0.5 accepts 0.498 to
        /// 0.502.
        /// </summary>
        private static void Near(float expected, float actual, float tol = 2e-3f) => Assert.InRange(actual, expected - tol, expected + tol);
        /// <summary>
        /// Compares by the length of the difference vector, so the tolerance bounds the
        /// straight-line distance, not each axis separately.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual, float tol = 2e-3f) => Assert.True((expected - actual).magnitude <= tol, $"expected {expected}, got {actual}");
        /// <summary>
        /// Maps an Euler angle from 0 to 360 onto the signed range, e.g. 345 becomes -15. Exactly
        /// 180 stays 180.
        /// </summary>
        private static float Signed(float deg) => deg > 180f ? deg - 360f : deg;

        /// <summary>
        /// Kinematic by default with gravity off, so nothing built here is pulled down over the
        /// frames. The walker and propulsor builders pass kinematic false to get a dynamic body.
        /// </summary>
        private static Rigidbody Body(GameObject g, Vector3 velocity, bool kinematic = true)
        {
            var rb = g.AddComponent<Rigidbody>();
            rb.isKinematic = kinematic;
            rb.useGravity = false;
            rb.velocity = velocity;
            return rb;
        }

        // The tracked vehicle of Config/ on flat ground with the player driving: a placeholder model of a body
        // on four wheels (front left, front right, rear left, rear right; the front two steer) that parts fills.
        internal static EntityVehicle Tank(Action<Transform, WheelCollider[]> parts)
        {
            // Registers the model under the name SpawnSeated uses below. The root gets its
            // rigidbody first, so the parts callback can find it with GetComponent.
            Host.Model("vehicleTank", root =>
            {
                root.gameObject.AddComponent<Rigidbody>();
                var wheels = new WheelCollider[4];
                for (int i = 0; i < 4; i++)
                {
                    // i % 2 * 2 - 1 gives x -1 for even i and +1 for odd, and i < 2 puts the first
                    // two at z +1. The wheels land at 0 (-1,0,1), 1 (1,0,1), 2 (-1,0,-1) and 3
                    // (1,0,-1).
                    wheels[i] = Obj("Wheel" + i, root, new Vector3(i % 2 * 2 - 1, 0f, i < 2 ? 1f : -1f)).AddComponent<WheelCollider>();
                    // Each wheel's single Tire child is what the suspension tests reach with
                    // GetChild(0) or the path Wheel1/Tire.
                    Obj("Tire", wheels[i].transform);
                }
                // parts runs last, so everything it builds can refer to the wheels and tyres
                // already in place.
                parts(root, wheels);
            });
            var ground = Obj("Ground"); // top at 0.5, a wheel's radius under the wheels
            // Layer 16, the same layer the walker builders give their ground and kerb.
            ground.layer = 16;
            // A box 1 high centred at the origin, spanning y -0.5 to 0.5.
            ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
            return Host.SpawnSeated("vehicleTank");
        }

        /// <summary>
        /// Measuring in the vehicle's frame keeps the vehicle's own driving and turning out of the
        /// comparison of link positions.
        /// </summary>
        private static Vector3 Local(EntityVehicle v, Transform t) => v.transform.InverseTransformPoint(t.position);

        // A square loop of side s (2.5: perimeter 10) in the YZ plane.
        private static Transform[] Loop(Transform parent, float s) => new[]
        {
            Obj("G0", parent, new Vector3(0f, 0f, 0f)).transform, Obj("G1", parent, new Vector3(0f, 0f, s)).transform,
            Obj("G2", parent, new Vector3(0f, s, s)).transform, Obj("G3", parent, new Vector3(0f, s, 0f)).transform,
        };

        /// <summary>
        /// Mounts the track on the tank root with the root's rigidbody, the given reference wheels,
        /// a square loop of the given side, two links and one idler. Side 2.5 makes a 10-long loop
        /// and 2.25 a 9-long one.
        /// </summary>
        private static ChainMovement Track(Transform tank, WheelCollider[] wheels, bool left, float side = 2.5f)
        {
            var c = tank.gameObject.AddComponent<ChainMovement>();
            // false marks a right-hand track. The test that builds one of each expects them to run
            // in opposite directions.
            c.isLeftTrack = left;
            c.tankRigidbody = tank.GetComponent<Rigidbody>();
            c.referenceWheelColliders = wheels;
            c.guidingPoints = Loop(tank, side);
            c.chainLinks = new[] { Obj("L0", tank).transform, Obj("L1", tank).transform };
            c.rotatingWheels = new[] { Obj("Idler", tank).transform };
            return c;
        }

        [Fact]
        public void DrivenTankRunsItsTrackOnceAWheelTurnsAtTheSlowestWheelPlusYawSpinsTheIdlerAndSetsPitch()
        {
            Host.NewGame();
            EntityVehicle v = Tank((root, wheels) =>
            {
                // Wheels 1 and 3 are the front right and rear right, so this right track takes one
                // steered and one unsteered wheel.
                ChainMovement t = Track(root, new[] { wheels[1], wheels[3] }, false);
                // Scales the link travel: a track speed of 600 moves each link 600 * 0.01 * 0.02 =
                // 0.12 per frame.
                t.chainSpeedMultiplier = 0.01f;
                // The audio source is added before the model is spawned, so the track's pitch
                // updates can be checked below.
                t.trackAudioSource = root.gameObject.AddComponent<AudioSource>();
            });
            // The track was built in the model's callback, and the spawned vehicle carries it.
            ChainMovement c = v.GetComponent<ChainMovement>();
            Engine.Step(5);
            Near(Vector3.zero, Local(v, c.chainLinks[1])); // standing, the track waits: running, this link would be half a loop on

            // W drives forward and D steers right, so the tank both rolls and yaws.
            Input.Hold(KeyCode.W);
            Input.Hold(KeyCode.D);
            // Twenty frames let the wheels spin up. The values read next are the baseline for one
            // more frame.
            Engine.Step(20);
            // Baseline for the one-frame comparison: the first link's local place, the idler's
            // rotation and the pitch.
            Vector3 link = Local(v, c.chainLinks[0]);
            Quaternion idler = c.rotatingWheels[0].localRotation;
            float pitch = c.trackAudioSource.pitch;
            Engine.Step();
            // The right track runs at the slower of its turning wheels plus half the yaw rate, times 6.
            float[] rpm = c.referenceWheelColliders.Select(w => w.rpm).ToArray();
            Assert.NotEqual(rpm[0], rpm[1], 1); // the steered front wheel turns apart from the rear one
            float speed = (Mathf.Min(rpm[0], rpm[1]) + c.tankRigidbody.angularVelocity.y * 0.5f) * 6f;
            // The first link is expected still on the G0 to G1 side, which runs along local +Z, so
            // one frame moves it straight forward.
            Near(link + Vector3.forward * speed * 0.01f * 0.02f, Local(v, c.chainLinks[0]), 1e-4f);
            // The idler turns about local -X by speed * 0.02 / 0.5 radians a frame: speed 10 gives
            // 0.4 rad, about 22.9 degrees.
            Assert.True(Quaternion.Angle(idler * Quaternion.AngleAxis(-speed * 0.02f / 0.5f * Mathf.Rad2Deg, Vector3.right), c.rotatingWheels[0].localRotation) < 0.01f);
            Assert.True(c.trackAudioSource.isPlaying);
            // Pitch eases 0.04 of the way each frame toward a target. Lerp maps speed 0 to 1000
            // onto 0.5 to 2 and clamps at both ends: speed 500 targets 1.25, speed 1200 targets 2.
            Near(Mathf.Lerp(pitch, Mathf.Lerp(0.5f, 2f, speed / 1000f), 0.04f), c.trackAudioSource.pitch, 1e-5f); // pitch from the adjusted rpm
        }

        [Fact]
        public void TracksBelowTheStoppedRpmTurnInPlaceInOppositeDirectionsRunEvenlyPastAWrapAndAWheelInTheAirLetsGo()
        {
            Host.NewGame();
            var tank = Obj("Tank");
            Body(tank, new Vector3(0f, 0f, 0.0025f)).angularVelocity = new Vector3(0f, 1f, 0f); // its road wheel rolls at 0.05 rpm
            // A unit box centred at y -1 has its top at -0.5, one 0.5 wheel radius under the road
            // wheel at the origin, so only that wheel touches ground.
            Obj("Ground", null, Vector3.down).AddComponent<BoxCollider>();
            // The second wheel sits 5 up, well clear of the ground.
            WheelCollider road = Obj("W0", tank.transform).AddComponent<WheelCollider>(), air = Obj("W1", tank.transform, Vector3.up * 5f).AddComponent<WheelCollider>();
            // Torque on the airborne wheel lets the decay step be seen below.
            air.motorTorque = 100f;
            // Both tracks share the same wheels and body but differ in side and handedness: the
            // right loop is 9 long, the left 10.
            ChainMovement right = Track(tank.transform, new[] { road, air }, false, 2.25f), left = Track(tank.transform, new[] { road, air }, true);

            // A single frame, so the positions below are one step of 3.6 from G0.
            Engine.Step();
            // The wheel in the air stands still; below minRPMToConsiderStopped the yaw drives the tracks, times 30: +-3.6 along the loop.
            Near(new Vector3(0f, 3.6f - 2.25f, 2.25f), right.chainLinks[0].position);
            // Left, -3.6, is 6.4 forward on the 10 loop: 2.5 to G1, 2.5 up to G2, then 1.4 back
            // along -Z toward G3, giving (0,2.5,1.1).
            Near(new Vector3(0f, 2.5f, 2.5f - (10f - 3.6f - 5f)), left.chainLinks[0].position);
            // 81 is 100 * 0.9 * 0.9, one factor of 0.9 for each of the two tracks sharing this
            // wheel.
            Near(81f, air.motorTorque); // each track lets its torque decay
            Engine.Step(27);
            // 100.8 - 11 * 9 = 1.8, which lies on the first side, so the link is back at
            // (0,0,1.8). Any error building up per wrap would show here.
            Near(new Vector3(0f, 0f, 100.8f % 9f), right.chainLinks[0].position); // 28 * 3.6 = 100.8 along the 9-long loop, evenly across its wraps
        }

        [Fact]
        public void TrackTexturesSharingAMaterialScrollApartWithTheirWheelsAndWrapPastOne()
        {
            Host.NewGame();
            // Both tracks get the same shared material, so their offsets can only differ if each
            // scrolls its own copy.
            var shared = new Material(Shader.Find("Standard"));
            EntityVehicle v = Tank((root, wheels) =>
            {
                for (int i = 0; i < 2; i++)
                {
                    var t = Obj("Track" + i, root).AddComponent<ChainTextureMovementSmooth>();
                    t.chainRenderer = t.gameObject.AddComponent<MeshRenderer>();
                    t.chainRenderer.sharedMaterial = shared;
                    // wheels[0] is front left and wheels[1] front right. With D held, the left one
                    // is the outer wheel of the turn.
                    t.wheelCollider = wheels[i];
                }
            });
            ChainTextureMovementSmooth[] c = v.GetComponentsInChildren<ChainTextureMovementSmooth>();
            Input.Hold(KeyCode.W);
            Input.Hold(KeyCode.D);
            var scrolled = new float[2];
            // 120 frames, adding up the same per-frame step the component takes, from each wheel's
            // rpm read after that Step.
            for (int f = 0; f < 120; f++)
            {
                Engine.Step();
                // rpm * 0.01 * 0.02 per frame: 300 rpm scrolls 0.06 a frame.
                for (int i = 0; i < 2; i++) scrolled[i] += c[i].wheelCollider.rpm * 0.01f * 0.02f;
            }
            Assert.True(scrolled[1] > 1f && scrolled[0] > scrolled[1] + 0.1f); // the outer left wheel turns faster
            // renderer.material gives each renderer its own instance of the shared material, so
            // each offset is read separately. The offset is expected modulo 1, e.g. a scroll of
            // 1.37 shows as 0.37.
            for (int i = 0; i < 2; i++) Near(scrolled[i] % 1f, c[i].chainRenderer.material.GetTextureOffset("_MainTex").x);
        }

        [Fact]
        public void TrackSoundIdlesOnAStandingTankFollowsItsWheelAndTheThrottleWhenDrivenAndPausesWithTheGame()
        {
            Host.NewGame();
            EntityVehicle v = Tank((root, wheels) =>
            {
                var t = Obj("Track", root).AddComponent<TrackSoundController>();
                t.trackAudioSource = t.gameObject.AddComponent<AudioSource>();
                // The front right wheel drives the sound.
                t.referenceWheelCollider = wheels[1];
            });
            TrackSoundController t = v.GetComponentInChildren<TrackSoundController>();
            AudioSource src = t.trackAudioSource;
            // Nothing has run yet: the source starts silent and stopped.
            Assert.Equal(0f, src.volume);
            Assert.False(src.isPlaying);

            // One frame starts playback at an idle volume of 0.12. By the tenth frame the volume
            // rests at 0.22 and the pitch at its floor of 0.5.
            Engine.Step();
            Assert.True(src.isPlaying);
            Near(0.12f, src.volume);
            Engine.Step(9);
            Near(0.22f, src.volume);
            Near(0.5f, src.pitch);

            Input.Hold(KeyCode.W);
            // Forty frames of throttle bring the volume to 1.
            Engine.Step(40);
            Near(1f, src.volume);
            float before = src.pitch;
            Engine.Step();
            // The pitch of its wheel's rpm at the tank's speed, blended 0.65 toward full throttle's 2, eased at 4/s.
            float rpm = v.vehicleRB.velocity.z * 60f / Mathf.PI;
            // Worked: at v 5 the rpm is about 95.5 and the rpm pitch Lerp(0.5,2,0.0955) about
            // 0.643. Blended 0.65 toward 2 that is about 1.525, and this frame moves 0.08 (4/s *
            // 0.02) of the way there.
            Near(Mathf.Lerp(before, Mathf.Lerp(Mathf.Lerp(0.5f, 2f, rpm / 1000f), 2f, 0.65f), 0.08f), src.pitch, 1e-4f);

            Input.Release(KeyCode.W);
            // Releasing W and holding Space brings the tank to rest. After 100 frames the sound is
            // back at its idle volume and pitch but still playing.
            Input.Hold(KeyCode.Space);
            Engine.Step(100);
            Near(0.22f, src.volume);
            Near(0.5f, src.pitch);
            Assert.True(src.isPlaying);

            // With time stopped the source pauses, and the next frame at normal speed resumes it.
            Time.timeScale = 0f;
            Engine.Step();
            Assert.False(src.isPlaying);
            Time.timeScale = 1f;
            Engine.Step();
            Assert.True(src.isPlaying);
        }

        // A tank body rolling its road wheel over the ground at 500 rpm.
        private static TrackSoundController TrackSound()
        {
            var tank = Obj("Tank");
            // 500 rpm on a 0.5 radius is 500 / 60 * 2π * 0.5 = 500 / 60 * π, about 26.18 along z.
            Body(tank, new Vector3(0f, 0f, 500f / 60f * Mathf.PI));
            var track = Obj("Track", tank.transform);
            // The road wheel is a child of the track object, and Mount below sets only the audio
            // source field.
            Obj("RoadWheel", track.transform).AddComponent<WheelCollider>();
            // Ground box top at -0.5, under the road wheel at the tank's origin.
            Obj("Ground", null, Vector3.down).AddComponent<BoxCollider>();
            var src = track.AddComponent<AudioSource>();
            return Mount<TrackSoundController>(track, ("trackAudioSource", src));
        }

        /// <summary>
        /// W: the 500 rpm pitch Lerp(0.5,2,0.5) = 1.25, blended 0.65 toward 2, gives 1.25 + 0.65 *
        /// 0.75 = 1.7375.
        /// </summary>
        [Theory]
        [InlineData(KeyCode.W, 1.7375f)]
        [InlineData(KeyCode.S, 1.7375f - 0.35f)] // input against the motion counts as braking
        [InlineData(KeyCode.Space, 0.5f)]        // the brake key drops the rpm pitch to the floor
        public void TrackSoundPitchTargetsFollowInputAndBraking(KeyCode key, float target)
        {
            Host.NewGame();
            TrackSoundController t = TrackSound();
            Input.Hold(key);
            // 300 frames for the eased pitch to settle on its target.
            Engine.Step(300);
            Near(target, t.trackAudioSource.pitch);
        }

        // Two legs on a body at bodyY whose hip and knee bones lie along local +Z, bent so each foot rests 1.73 below its hip.
        private static MechLegMovement Walker(Transform mech, Rigidbody rb, float bodyY)
        {
            // At bodyY √3 the hips hang √3 over the feet, so the feet start at the root's height.
            var body = Obj("Body", mech, new Vector3(0f, bodyY, 0f));
            MechLegMovement.LegDef Leg(float x)
            {
                var hip = Obj("Hip", body.transform, new Vector3(x, 0f, 0f)).transform;
                var knee = Obj("Knee", hip, Vector3.forward).transform;
                var foot = Obj("Foot", knee, Vector3.forward).transform;
                // The hip at 120 about X points its 1-long bone to (0,-0.866,-0.5), and the knee's
                // -60 brings the shin's total to 60, (0,-0.866,0.5). The sum puts the foot √3
                // straight below the hip.
                hip.localRotation = Quaternion.Euler(120f, 0f, 0f);
                knee.localRotation = Quaternion.Euler(-60f, 0f, 0f);
                // toes = { ... } adds to the list the new LegDef already holds rather than
                // assigning a new one.
                return new MechLegMovement.LegDef { hip = hip, knee = knee, foot = foot, toes = { Obj("Toe", foot, Vector3.forward * 0.3f).transform } };
            }
            // The kerb test moves the floating origin, so resetting it here starts every walker
            // from zero.
            Origin.position = Vector3.zero;
            var m = mech.gameObject.AddComponent<MechLegMovement>();
            m.rb = rb;
            m.body = body.transform;
            // Hips 1 apart, at x -0.5 and +0.5.
            m.legLeft = Leg(-0.5f);
            m.legRight = Leg(0.5f);
            m.footstepAudioSource = mech.gameObject.AddComponent<AudioSource>();
            return m;
        }

        // A bare walker with its feet on the ground at y 0.
        private static MechLegMovement Walker(out Rigidbody rb, Vector3 velocity)
        {
            var mech = Obj("Mech");
            // A dynamic body, not kinematic, with gravity off.
            rb = Body(mech, velocity, false);
            // Ground box top at y 0, on the same layer as the tank's ground.
            var ground = Obj("Ground", null, new Vector3(0f, -0.5f, 0f));
            ground.layer = 16;
            ground.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
            return Walker(mech.transform, rb, Mathf.Sqrt(3f));
        }

        [Fact]
        public void DrivenWalkerLiftsItsFeetAndPlaysAFootstepOnEveryStep()
        {
            Host.NewGame();
            EntityVehicle v = Tank((root, wheels) =>
                Walker(root, root.GetComponent<Rigidbody>(), Mathf.Sqrt(3f) - 0.5f).footstepAudioSource.clip = new AudioClip("step", 0.05f));
            AudioSource src = v.GetComponent<MechLegMovement>().footstepAudioSource;
            Transform foot = v.transform.Find("Body/Hip/Knee/Foot"); // the walker's own left foot
            Input.Hold(KeyCode.W);
            int steps = 0;
            float lift = 0f;
            for (int i = 0; i < 100; i++)
            {
                bool was = src.isPlaying;
                Engine.Step();
                // Counts starts of playback: frames where the source plays and did not before.
                if (src.isPlaying && !was) steps++;
                // Highest foot height above the ground top at 0.5 over the 100 frames.
                lift = Mathf.Max(lift, foot.position.y - 0.5f);
            }
            Assert.InRange(lift, 0.3f, 0.7f);
            Assert.InRange(steps, 4, 16);
        }

        [Fact]
        public void WalkerPlansAStepSwingsTheFootOnAnArcTiltsTheBodyLandsWithAFootstepAndHoldsItBehindTheHip()
        {
            Host.NewGame();
            // Starts standing, so the first frame shows the planted foot.
            MechLegMovement m = Walker(out Rigidbody rb, Vector3.zero);
            Transform foot = m.legLeft.foot;
            Engine.Step();
            Near(new Vector3(-0.5f, 0f, 0f), foot.position); // the IK holds the planted foot where it stands

            // 5 along z moves the body 0.1 a frame.
            rb.velocity = new Vector3(0f, 0f, 5f);
            // Seven frames put the body 0.7 on, mid-swing for the left foot.
            Engine.Step(7);
            // The body is 0.7 on: the left foot swings toward 0.72 ahead of its rest place, toes flexed, body tilted.
            Assert.InRange(foot.position.y, 0.2f, 0.7f);
            // The toes flex to -15 about X while the foot is in the air, and Signed turns 345 into
            // -15.
            Near(-15f, Signed(m.legLeft.toes[0].localEulerAngles.x));
            // The body rolls a little to the negative side about Z during the swing.
            Assert.InRange(Signed(m.body.localEulerAngles.z), -12f, -1f);
            // No footstep plays before landing.
            Assert.False(m.footstepAudioSource.isPlaying);

            // Four more frames, eleven in all, and the foot is down.
            Engine.Step(4);
            // Landed at the planned point, 0.72 ahead of where the body stood when the step began.
            Assert.True(m.footstepAudioSource.isPlaying);
            Near(0f, Signed(m.legLeft.toes[0].localEulerAngles.x));
            Assert.InRange(foot.position.y, -0.1f, 0.1f);
            Assert.InRange(foot.position.z, 1.17f, 1.3f);

            float landed = foot.position.z;
            // Six more frames move the body 0.6.
            Engine.Step(6);
            // The body walks on: the foot bone stays where it landed, now 0.48 behind the hip.
            Near(landed + 0.48f, m.legLeft.hip.position.z, 0.01f);
            Near(landed, foot.position.z, 0.01f);
            Near(0f, foot.position.y, 0.01f);
        }

        [Fact]
        public void WalkerPlantsAFootOnAKerbAfterTheFloatingOriginMoved()
        {
            Host.NewGame();
            // Moving at 5 from the start, so eleven frames reach the landing as in the test above.
            MechLegMovement m = Walker(out Rigidbody rb, new Vector3(0f, 0f, 5f));
            Origin.position = new Vector3(0f, 0f, 3f); // scene positions stay as they are
            // A kerb box 0.2 high centred at y 0.1: its top is at 0.2 and it spans z 1.0 to 2.0,
            // where the left foot lands.
            var kerb = Obj("Kerb", null, new Vector3(0f, 0.1f, 1.5f));
            kerb.layer = 16;
            kerb.AddComponent<BoxCollider>().size = new Vector3(100f, 0.2f, 1f);
            Engine.Step(11);
            Assert.True(m.footstepAudioSource.isPlaying);
            Near(0.2f, m.legLeft.foot.position.y, 0.02f); // landed on the kerb's top
        }

        [Theory]
        [InlineData(0f)]  // facing north
        [InlineData(45f)] // facing north-east
        public void WalkerLeansTheSameAtEveryHeading(float heading)
        {
            Host.NewGame();
            MechLegMovement m = Walker(out _, Vector3.zero);
            // Yaws the whole mech, since the lean must not depend on heading.
            m.transform.rotation = Quaternion.Euler(0f, heading, 0f);
            m.legRight.hip.localPosition += Vector3.up * 0.1f; // feet 1 apart, the right one 0.1 higher
            Engine.Step(100);
            // atan(0.1 / 1) is about 5.71 degrees, the roll over feet 1 apart with one 0.1 higher.
            Near(5.71f, Signed(m.body.localEulerAngles.z), 0.05f);
        }

        [Theory]
        [InlineData(0f, false)] // standing still: no micro-steps
        [InlineData(2f, true)]  // turning in place: steps at 0.4 of the distance
        public void WalkerStepsWhileTurningInPlaceButNotWhenIdle(float yawRate, bool steps)
        {
            Host.NewGame();
            MechLegMovement m = Walker(out Rigidbody rb, Vector3.zero);
            // Yaw only, with no forward motion: 2 rad/s brings a footstep within 60 frames, zero
            // brings none.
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
            // The fender's own rest rotation, 90 about Y, must be kept with the tilt applied after
            // it.
            fender.localRotation = Quaternion.Euler(0f, 90f, 0f);
            var f = fender.gameObject.AddComponent<FenderRotation>();
            // (0,6,8) has speed 10.
            f.snowmobileRigidbody = Body(sled, new Vector3(0f, 6f, 8f));

            Engine.Step();
            // Speed 10 tilts the fender 15 about its local X, after the rest yaw.
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 90f, 0f) * Quaternion.Euler(15f, 0f, 0f), fender.localRotation) < 0.01f);
            f.snowmobileRigidbody.velocity = new Vector3(0f, 0f, 100f);
            // At speed 100 the tilt stops at the 30 maximum.
            Engine.Step();
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 90f, 0f) * Quaternion.Euler(30f, 0f, 0f), fender.localRotation) < 0.01f);
        }

        private static PropulsorRotation Propulsor(Vector3 velocity)
        {
            var craft = Obj("Craft");
            var p = Obj("Nozzle", craft.transform).AddComponent<PropulsorRotation>();
            // A dynamic body with gravity off.
            p.targetRigidbody = Body(craft, velocity, false);
            // One exhaust system as a child of the nozzle.
            p.engineParticles = new[] { Obj("Exhaust", p.transform).AddComponent<ParticleSystem>() };
            return p;
        }

        [Fact]
        public void PropulsorTurnsTowardTravelWithinItsPitchLimitAndExhaustFollowsSpeedSteadilyWhenFramesOutrunPhysics()
        {
            Host.NewGame();
            // (0,3,4): speed 5, climbing at atan(3/4), about 36.9 degrees.
            PropulsorRotation p = Propulsor(new Vector3(0f, 3f, 4f));
            p.maxRotationAngle = 30f;
            ParticleSystem ps = p.engineParticles[0];

            // 150 frames for the nozzle and emission to settle.
            Engine.Step(150);
            // Travel climbs at 36.9 degrees; the nozzle stops at the 30 degree limit.
            Assert.True(Quaternion.Angle(Quaternion.Euler(-30f, 0f, 0f), p.transform.rotation) < 0.5f);
            // At speed 5 the rate is 50, the Y size multiplier 1 and the X multiplier 0.3.
            Near(50f, ps.emission.rateOverTime.constant, 0.05f);
            Near(1f, ps.main.startSizeYMultiplier, 0.01f);
            Near(0.3f, ps.main.startSizeXMultiplier);
            Assert.True(ps.emission.enabled);

            Time.timeScale = 0.5f; // frames outrun the physics: every second frame has no step
            for (int i = 0; i < 6; i++)
            {
                Engine.Step();
                // On frames without a physics step the emission must hold, neither switching off
                // nor dropping its rate.
                Assert.True(ps.emission.enabled);
                Near(50f, ps.emission.rateOverTime.constant, 0.05f);
            }
            Time.timeScale = 1f;
            // Stopping the body switches the emission off on the next frame.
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
            // A purely vertical velocity of 0.2 up or down.
            PropulsorRotation p = Propulsor(new Vector3(0f, vy, 0f));
            Engine.Step(2);
            Near(rate, p.engineParticles[0].emission.rateOverTime.constant, 0.01f);
        }

        // Moves the vehicle up: on the ground, its tyres hang that much lower on their wheels.
        private static void Lift(EntityVehicle v, float height) => v.SetPosition(v.position + Vector3.up * height);

        [Fact]
        public void SuspensionArmsFollowTheTyreTheVehiclePosesClampedAndSmoothed()
        {
            Host.NewGame();
            EntityVehicle v = Tank((root, wheels) =>
            {
                // tire is wheel 0's Tire child, the transform the vehicle poses, and all arms
                // share one Arms parent.
                Transform tire = wheels[0].transform.GetChild(0), arms = Obj("Arms", root).transform;
                // The horizontal arm at (0,1,2) moves its x by 2 times the tyre's travel plus the
                // 0.1 offset.
                var h = Obj("ArmH", arms, new Vector3(0f, 1f, 2f)).AddComponent<SuspensionArmHorizontalMovement>();
                h.wheelTransform = tire;
                h.movementFactor = 2f;
                h.offsetPosition = 0.1f;
                // invertMovement flips the tyre's travel onto this arm's y.
                var vm = Obj("ArmV", arms, new Vector3(3f, 0f, 2f)).AddComponent<SuspensionArmVerticalMovement>();
                vm.wheelTransform = tire;
                vm.invertMovement = true;
                var r1 = arms.gameObject.AddComponent<SuspensionArmRotation1>();
                r1.wheelTransform = tire;
                r1.suspensionArm = Obj("ArmR1", arms).transform;
                // 100 degrees per unit of travel, floored at -15.
                r1.heightToRotationFactor = 100f;
                r1.minRotation = -15f;
                Transform armAxis = Obj("ArmAxis", arms).transform;
                armAxis.localRotation = Quaternion.Euler(10f, 30f, 0f);
                // Mounted so the axis fields are in place before Awake. Travel is read on axis 1
                // and turns the arm about axis 2 from its rest of (10, 30, 0).
                Mount<SuspensionArmRotationAxis>(Obj("Axis", arms), ("wheelTransform", tire), ("suspensionArm", armAxis),
                    ("wheelTravelAxis", 1), ("rotationAxis", 2), ("heightToRotationFactor", 100f), ("minRotation", -15f));
            });
            Transform arms = v.transform.Find("Arms");
            // One frame on the ground first, so the arms start from the rest pose.
            Engine.Step();
            // The tyre now hangs 0.2 lower.
            Lift(v, 0.2f);
            Engine.Step();
            Assert.InRange(Signed(arms.Find("ArmR1").localEulerAngles.x), -1.5f, -0.01f); // toward -15, eased by 5 * 0.02

            Engine.Step(200);
            // x: -0.2 * 2 + 0.1 = -0.3.
            Near(new Vector3(-0.3f, 1f, 2f), arms.Find("ArmH").localPosition);
            // y: the -0.2 drop, inverted to +0.2.
            Near(new Vector3(3f, 0.2f, 2f), arms.Find("ArmV").localPosition);
            Near(-15f, Signed(arms.Find("ArmR1").localEulerAngles.x), 0.01f); // -20 clamped
            // Travel on y turns the arm about z by -20, clamped to -15 and shown as 345. The rest
            // angles 10 and 30 stay.
            Near(new Vector3(10f, 30f, 345f), arms.Find("ArmAxis").localEulerAngles, 0.01f);
        }

        [Fact]
        public void ArmRotationAxisEasesFromAWrappedRestAngleWithoutSweeping()
        {
            Host.NewGame();
            var car = Obj("Car");
            Transform arm = Obj("Arm", car.transform).transform;
            // -10 about X reads back as 350 in localEulerAngles.
            arm.localRotation = Quaternion.Euler(-10f, 0f, 0f);
            // Every other field keeps its default.
            Mount<SuspensionArmRotationAxis>(car, ("wheelTransform", Obj("Wheel", car.transform).transform), ("suspensionArm", arm));

            Engine.Step();
            // One frame moves -10 to -10 * e^-0.3, about -7.41, easing toward 0 rather than
            // sweeping through 350 to 0 the long way.
            Near(-10f * Mathf.Exp(-0.3f), Signed(arm.localEulerAngles.x), 0.01f);
        }

        [Fact]
        public void ArmByGroundDistanceTurnsWithCompressionAndEasesBackWithoutGround()
        {
            Host.NewGame();
            var car = Obj("Car");
            var a = car.AddComponent<SuspensionArmRotationByPressure>();
            a.suspensionArm = Obj("Arm", car.transform).transform;
            // The ray starts 1 above the car's origin.
            a.rayOrigin = Obj("ShockTop", car.transform, new Vector3(0f, 1f, 0f)).transform;
            a.heightToRotationFactor = 40f;
            // A unit box centred at 0.25 has its top at 0.75, 0.25 below the ray origin.
            var ground = Obj("Ground", null, new Vector3(0f, 0.25f, 0f));
            ground.AddComponent<BoxCollider>();

            // 200 frames to settle on the eased angle.
            Engine.Step(200);
            Near(30f, Signed(a.suspensionArm.localEulerAngles.x), 0.01f); // ground 0.25 below of 1: 0.75 * 40
            // With the box inactive the ray hits nothing, and the arm eases back to 0.
            ground.SetActive(false);
            Engine.Step(200);
            Near(0f, Signed(a.suspensionArm.localEulerAngles.x), 0.01f);
        }

        [Fact]
        public void ThreePointSpringsFollowTheTyreByReferenceOrPathStretchClampTravelAndMoveFollowers()
        {
            Host.NewGame();
            EntityVehicle v = Tank((root, wheels) =>
            {
                // Two struts, each with a Top at y 1 and a Bottom at 0.5 for a 0.5 rest length.
                // A's spring visual stands 2 tall in scale.
                Transform a = Obj("StrutA", root).transform, b = Obj("StrutB", root).transform, visual = Obj("Spring", a).transform;
                foreach (Transform s in new[] { a, b })
                {
                    Obj("Top", s, new Vector3(0f, 1f, 0f));
                    Obj("Bottom", s, new Vector3(0f, 0.5f, 0f));
                }
                visual.localScale = new Vector3(1f, 2f, 1f);
                // A follows wheel 0's tyre by reference and moves its top by half of the travel.
                Mount<SuspensionThreePointSpring>(a.gameObject, ("wheelTransform", wheels[0].transform.GetChild(0)), ("springTop", a.Find("Top")),
                    ("springBottom", a.Find("Bottom")), ("springVisual", visual), ("topMovementFactor", 0.5f));
                // B finds its tyre by path from the root, clamps travel at -0.1, carries one ball
                // joint with its bottom and uses no smoothing.
                Mount<SuspensionThreePointSpring>(b.gameObject, ("wheelPath", "Wheel1/Tire"), ("springTop", b.Find("Top")), ("springBottom", b.Find("Bottom")),
                    ("bottomFollowers", new[] { Obj("BallJoint", b, new Vector3(1f, 0f, 0f)).transform }), ("minTravel", -0.1f), ("smoothing", 0f));
            });
            // Lift hangs both tyres 0.2 lower.
            Lift(v, 0.2f);
            Engine.Step(100);
            Transform sa = v.transform.Find("StrutA"), sb = v.transform.Find("StrutB");
            // A's top: 1 - 0.2 * 0.5 = 0.9.
            Near(new Vector3(0f, 0.9f, 0f), sa.Find("Top").localPosition);
            // A's bottom: 0.5 - 0.2 = 0.3, for a length of 0.6.
            Near(new Vector3(0f, 0.3f, 0f), sa.Find("Bottom").localPosition);
            Near(new Vector3(1f, 2f * 0.6f / 0.5f, 1f), sa.Find("Spring").localScale); // 0.6 of the 0.5 rest length
            // Found by its path from the root, its 0.2 of travel clamped to 0.1.
            Near(new Vector3(0f, 0.4f, 0f), sb.Find("Bottom").localPosition);
            // The follower moves with the bottom by the same -0.1.
            Near(new Vector3(1f, -0.1f, 0f), sb.Find("BallJoint").localPosition);
            // B's top keeps its place, as B sets no top factor.
            Near(new Vector3(0f, 1f, 0f), sb.Find("Top").localPosition);
        }

        [Fact]
        public void ThreePointSpringWhoseWheelAppearsAfterAwakeStaysAtRest()
        {
            Host.NewGame();
            var car = Obj("Car");
            Transform bottom = Obj("Bottom", car.transform, new Vector3(0f, 0.5f, 0f)).transform;
            // The wheel path names a child that does not exist yet when Awake runs.
            Mount<SuspensionThreePointSpring>(Obj("Strut", car.transform), ("wheelPath", "Wheel"), ("springBottom", bottom), ("smoothing", 0f));
            Engine.Step();
            Obj("Wheel", car.transform, new Vector3(1f, -0.4f, 2f)); // found by the next Update, at its rest place
            Engine.Step(3);
            // The bottom stays at its 0.5 rest.
            Near(new Vector3(0f, 0.5f, 0f), bottom.localPosition);
        }

        [Fact]
        public void WheelSmoothingEasesAGroundedTyreHoldsItInTheAirAndForgetsItOnUnload()
        {
            Host.NewGame();
            EntityVehicle v = Tank((root, wheels) => { });
            // The first wheel's tireT is the tyre transform being smoothed.
            Transform tire = v.wheels[0].tireT;
            Engine.Step();
            Near(0f, tire.localPosition.y);

            Lift(v, 0.2f); // the stand-in hangs the tyre 0.2 lower at once
            Engine.Step();
            // One frame covers only part of the 0.2.
            Assert.InRange(tire.localPosition.y, -0.19f, -0.01f);
            Engine.Step(20);
            // Twenty more frames reach it.
            Near(-0.2f, tire.localPosition.y);

            Lift(v, 0.5f); // off the ground it would drop to full droop
            Engine.Step();
            // The last grounded height is held.
            Near(-0.2f, tire.localPosition.y);

            // Unloading must remove the tyre from all three static caches.
            v.MarkToUnload();
            foreach (string cache in new[] { "lastGroundedY", "smoothedGroundY", "smoothGroundVel" })
                Assert.False(((System.Collections.IDictionary)typeof(SuspensionPatch).GetField(cache, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Contains(tire));
        }

        [Fact]
        public void WheelSmoothingHoldsADisabledWheelAndLeavesWheelsWithoutTravel()
        {
            Host.NewGame();
            EntityVehicle v = Tank((root, wheels) => { });
            EntityVehicle.Wheel w = v.wheels[0];
            Engine.Step();
            w.wheelC.enabled = false; // it finds no ground: the stand-in drops its tyre to full droop
            Engine.Step();
            // The tyre stays at its last grounded 0 rather than dropping.
            Near(0f, w.tireT.localPosition.y);

            w.wheelC.enabled = true;
            // With zero suspension travel the wheel is left unsmoothed, so the 0.2 drop shows
            // within one frame.
            w.tireSuspensionPercent = 0f;
            Lift(v, 0.2f);
            Engine.Step();
            Near(-0.2f, w.tireT.localPosition.y);
        }

        // Jet bones, a physics child and an FX root as the prefab names them.
        private static TumblerBoneVehicleController Tumbler(out GameObject trail, bool physics = true)
        {
            var car = Obj("Tumbler");
            // The Physics child carries a kinematic body at rest, and physics false leaves the car
            // without one.
            if (physics) Body(Obj("Physics", car.transform), Vector3.zero);
            Obj("bone_rear_jet_01", car.transform);
            Obj("parent_rear_jet_01", car.transform);
            // The turbine starts at 20 about Z, so a spin shows as a change from it.
            Obj("bone_turbine", car.transform).transform.localRotation = Quaternion.Euler(0f, 0f, 20f);
            var fx = Obj("FXEngine", car.transform);
            // The trail under FXEngine carries a particle system, a light and a renderer, each
            // checked below.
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
            // 200 frames to settle.
            Engine.Step(200);
            Assert.True(Quaternion.Angle(Quaternion.AngleAxis(35f, Vector3.right), blade.localRotation) < 0.1f);
            Assert.True(Quaternion.Angle(Quaternion.AngleAxis(6f, Vector3.forward), parent.localRotation) < 0.1f);
            // The fan has turned away from its 20 degree start.
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 0f, 20f), fan.localRotation) > 1f);
            Assert.True(ps.isPlaying && ps.emission.enabled);
            // At full power: rate 25, light intensity 2 and range 13.5, trail scaled to 1.45.
            Near(25f, ps.emission.rateOverTime.constant, 0.01f);
            Assert.True(light.enabled);
            Near(2f, light.intensity);
            Near(13.5f, light.range, 0.01f);
            Near(Vector3.one * 1.45f, trail.transform.localScale);

            t.vehicleBody.velocity = Vector3.zero;
            Engine.Step(200);
            // At rest the blades close to identity and every effect switches off, the trail
            // shrinking to 0.35.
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
                // 1 per frame at 0.02 s a frame is 50 m/s, and 50 * 3.6 = 180 kph.
                t.transform.position += new Vector3(0f, 0f, 1f); // 1 m per 0.02 s frame: 180 kph
                Engine.Step();
            }
            // The same full opening as with a body.
            Assert.True(Quaternion.Angle(Quaternion.AngleAxis(35f, Vector3.right), blade.localRotation) < 0.1f);
            Assert.True(trail.GetComponent<ParticleSystem>().isPlaying);
        }

        [Fact]
        public void MainLightHolderBecomesTheInstanceWithItsLight()
        {
            Host.NewGame();
            var g = Obj("Headlight");
            // The holder becomes Instance from AddComponent alone, with no frame stepped.
            var holder = g.AddComponent<Main_LightT>();
            Assert.Same(holder, Main_LightT.Instance);
            // Its Main_Light is the Light on its own object.
            Assert.Same(g.GetComponent<Light>(), holder.Main_Light);
        }
    }
}
