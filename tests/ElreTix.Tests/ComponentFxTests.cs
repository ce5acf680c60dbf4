/*
 * Drives the mod's sound and particle components through scenes built by hand: engine and rotor
 * sounds, the gearbox, wheel spray and wheel wake, a boat's shifting mass and bow bounce, the boat
 * wake emitters and trails, and the rotor wash. Each test starts from Host.NewGame. Small helpers
 * place objects, flat surfaces on chosen layers and gravity-free bodies, so hand-built bodies move
 * only by velocities the test sets. Sound is judged by AudioSource play state, pitch, volume and
 * one-shot counts. Particles are judged by play state, emitted counts and the last emit
 * parameters.
 */
using System;
using UnityEngine;
using Xunit;

namespace ElreTix.Tests
{
    // Prefab components for sound and particles: each test builds the objects the component's
    // inspector fields point at, sets them, steps frames and reads what the component set.
    public class ComponentFxTests
    {
        /// <summary>
        /// y is a local height under the parent, since SetParent with worldPositionStays false
        /// keeps local values, or a world height when there is no parent.
        /// </summary>
        private static GameObject Go(string name, Transform parent = null, float y = 0f)
        {
            var g = new GameObject(name);
            if (parent != null) g.transform.SetParent(parent, false);
            g.transform.localPosition = new Vector3(0f, y, 0f);
            return g;
        }

        // A root that stays inactive until the test has set the fields, like a prefab before Awake.
        private static GameObject Prefab(string name, float y = 0f)
        {
            GameObject g = Go(name, null, y);
            g.SetActive(false);
            return g;
        }

        // A flat box whose top is at topY.
        private static GameObject Surface(string name, int layer, float topY, float size = 1000f)
        {
            var g = new GameObject(name) { layer = layer };
            g.AddComponent<BoxCollider>().size = new Vector3(size, 1f, size);
            // The box is 1 m tall, so centring it at topY - 0.5 puts its top face at topY;
            // Water(0.5f) gives a box from -0.5 to 0.5.
            g.transform.position = new Vector3(0f, topY - 0.5f, 0f);
            return g;
        }

        private static GameObject Water(float topY = 0f) => Surface("Water", LayerMask.NameToLayer("Water"), topY);

        private static Rigidbody Body(GameObject g)
        {
            // An existing Rigidbody is reused, and gravity is turned off so the body moves only as
            // the test sets it.
            Rigidbody rb = g.GetComponent<Rigidbody>() ?? g.AddComponent<Rigidbody>();
            rb.useGravity = false;
            return rb;
        }

        // ---- Sound_Control ----

        [Fact]
        public void EngineSoundPitchAndVolumeFollowTheSpeedOfTheDrivenWheels()
        {
            Host.NewGame();
            // The tank's first two wheel colliders are given to the sound as its left and right
            // wheels.
            EntityVehicle v = ComponentMotionTests.Tank((root, wheels) =>
            {
                var sc = Go("Engine", root).AddComponent<Sound_Control>();
                sc.Left_Wheel_Collider = wheels[0];
                sc.Right_Wheel_Collider = wheels[1];
            });
            var src = v.GetComponentInChildren<Sound_Control>().GetComponent<AudioSource>();
            Input.Hold(KeyCode.W);
            Engine.Step(10);
            float speed = v.vehicleRB.velocity.z; // below the 1 m/s of full pitch
            Assert.True(src.isPlaying && src.loop);
            // Below 1 m/s, pitch is 1 + speed and volume is 0.5 + 0.5 * speed, with speed read
            // from the body; at 0.6 m/s that gives pitch 1.6 and volume 0.8.
            Assert.Equal(1f + speed, src.pitch, 3);
            Assert.Equal(0.5f + 0.5f * speed, src.volume, 3);

            Engine.Step(10);
            // Ten frames later the speed is past 1 m/s, and pitch and volume have stopped at 2 and
            // 1.
            Assert.Equal(2f, src.pitch, 3);
            Assert.Equal(1f, src.volume, 3);
        }

        [Fact]
        public void EngineSoundWithoutBothWheelsPlaysNoLoopAndSwitchesOff()
        {
            Host.NewGame();
            var car = Go("car");
            var sc = car.AddComponent<Sound_Control>();
            // Only the left wheel is set, spinning at 1000 rpm. Without the right wheel, the
            // component switches itself off within two frames.
            sc.Left_Wheel_Collider = car.AddComponent<WheelCollider>();
            sc.Left_Wheel_Collider.rpm = 1000f;
            Engine.Step(2);
            var src = car.GetComponent<AudioSource>();
            // The test never adds this AudioSource, yet it is found on the car, left stopped at
            // pitch 1 and volume 0.5.
            Assert.False(sc.enabled);
            Assert.False(src.isPlaying);
            Assert.Equal(1f, src.pitch);
            Assert.Equal(0.5f, src.volume);
        }

        // ---- HelicopterRotorSoundController ----

        private static (Rigidbody, AudioSource, HelicopterRotorSoundController) Heli()
        {
            var heli = Prefab("heli");
            Rigidbody rb = Body(heli);
            var src = heli.AddComponent<AudioSource>();
            var c = heli.AddComponent<HelicopterRotorSoundController>();
            c.rotorAudioSource = src;
            heli.SetActive(true);
            return (rb, src, c);
        }

        [Fact]
        public void RotorPitchFollowsCollectiveAndSpeedAndPausesWithTheGame()
        {
            Host.NewGame();
            var (rb, src, _) = Heli();
            Assert.True(src.isPlaying);
            Input.Hold(KeyCode.W);
            Engine.Step(150);
            // Holding W for 150 frames settles the pitch at 1.65. Adding 55 m/s of forward speed
            // raises it to 2.
            Assert.Equal(1.65f, src.pitch, 2);

            rb.velocity = new Vector3(0f, 0f, 55f);
            Engine.Step(150);
            Assert.Equal(2f, src.pitch, 2);

            // With timeScale 0 the source is paused, and it plays again once time runs.
            Time.timeScale = 0f;
            Engine.Step();
            Assert.False(src.isPlaying);
            Time.timeScale = 1f;
            Engine.Step();
            Assert.True(src.isPlaying);
        }

        /// <summary>
        /// Rows: SetExternalInput(0, 0.5) every frame holds the pitch at 1.125 despite W, while
        /// given once it lets W take over again. S and the Jump and Crouch buttons settle at the
        /// same 1.65 as W; W and Space together settle at 1.3.
        /// </summary>
        [Theory]
        [InlineData("W", true, false, 1.125f)] // external input each frame wins over the keys
        [InlineData("W", true, true, 1.65f)] // it is read once, then the keys count again
        [InlineData("Jump", false, false, 1.65f)]
        [InlineData("Crouch", false, false, 1.65f)]
        [InlineData("S", false, false, 1.65f)]
        [InlineData("W Space", false, false, 1.3f)]
        public void RotorCollectiveComesFromExternalInputElseButtonsOrKeys(string held, bool external, bool once, float pitch)
        {
            Host.NewGame();
            var (_, src, c) = Heli();
            foreach (string k in held.Split(' '))
            {
                // Names that parse as a KeyCode are held as keys; Jump and Crouch do not parse, so
                // they are held as input buttons.
                if (Enum.TryParse(k, out KeyCode key)) Input.Hold(key);
                else Input.HoldButton(k);
            }
            for (int i = 0; i < 150; i++)
            {
                // With once set, external input arrives only on the first frame.
                if (external && (!once || i == 0)) c.SetExternalInput(0f, 0.5f);
                Engine.Step();
            }
            Assert.Equal(pitch, src.pitch, 2);
        }

        [Fact]
        public void RotorSoundPausedElsewhereIsNotResumed()
        {
            Host.NewGame();
            var (_, src, _) = Heli();
            // The source is paused before the game pause, so it must stay paused when time runs
            // again.
            src.Pause();
            Time.timeScale = 0f;
            Engine.Step();
            Time.timeScale = 1f;
            Engine.Step();
            Assert.False(src.isPlaying);
        }

        // ---- VehicleGearboxAudio ----

        // The tank of Config/ with the gearbox on its body, geared down to shift at a tank's speed.
        private static VehicleGearboxAudio Gearbox()
        {
            EntityVehicle v = ComponentMotionTests.Tank((root, wheels) =>
            {
                root.gameObject.AddComponent<AudioSource>();
                var g = root.gameObject.AddComponent<VehicleGearboxAudio>();
                // The three clips get distinct names so the tests can tell from lastOneShotClip
                // which shift played.
                g.finalDrive = 20f;
                g.exhaustParticles = Go("exhaust", root).AddComponent<ParticleSystem>();
                g.shiftSfxUpClip = new AudioClip("up");
                g.shiftSfxDownClip = new AudioClip("down");
                g.shiftSfxReverseClip = new AudioClip("reverse");
            });
            return v.GetComponent<VehicleGearboxAudio>();
        }

        /// <summary>
        /// ShiftSFX is looked up by name under the gearbox object; nothing in this setup adds it.
        /// </summary>
        private static AudioSource ShiftSfx(VehicleGearboxAudio g) => g.transform.Find("ShiftSFX").GetComponent<AudioSource>();

        [Fact]
        public void GearboxShiftsUpWithWAndDownUnderBrakeWithSoundAndExhaustAndFallsSilentWhenOff()
        {
            Host.NewGame();
            VehicleGearboxAudio g = Gearbox();
            AudioSource engine = g.engineSource, sfx = ShiftSfx(g);
            Input.Hold(KeyCode.W);
            Engine.Step(90);
            // After 90 frames of W the box is in gear 1, with one "up" one-shot and 14 exhaust
            // particles. Gears count from 0, and the test below treats 0 as first.
            Assert.Equal(1, g.currentGear);
            Assert.Equal(1, sfx.oneShotCount);
            Assert.Equal("up", sfx.lastOneShotClip.name);
            Assert.Equal(14, g.exhaustParticles.emittedCount);
            Assert.True(engine.isPlaying);
            Assert.InRange(engine.pitch, 1.6f, 2f);
            Assert.Equal(1f, engine.volume, 2);

            Input.Release(KeyCode.W);
            Input.Hold(KeyCode.Space);
            Engine.Step(30);
            // Braking with Space brings it back to gear 0 with a "down" one-shot, and the exhaust
            // count rises from 14 to 24.
            Assert.Equal(0, g.currentGear);
            Assert.Equal(2, sfx.oneShotCount);
            Assert.Equal("down", sfx.lastOneShotClip.name);
            Assert.Equal(24, g.exhaustParticles.emittedCount);

            // With the engine off, within 100 frames the engine source fades below volume 0.01 and
            // its pitch settles at 0.6.
            g.SetEngineOn(false);
            Engine.Step(100);
            Assert.True(engine.volume < 0.01f);
            Assert.Equal(0.6f, engine.pitch, 2);
        }

        [Fact]
        public void GearboxEngagesReverseFromRestWithItsBurstAndSound()
        {
            Host.NewGame();
            VehicleGearboxAudio g = Gearbox();
            Input.Hold(KeyCode.S);
            Engine.Step(5);
            Assert.Equal("reverse", ShiftSfx(g).lastOneShotClip.name);
            // From rest, S engages reverse within 5 frames: the "reverse" clip plays and 6 exhaust
            // particles are emitted.
            Assert.Equal(6, g.exhaustParticles.emittedCount);
        }

        [Fact]
        public void GearboxHoldsTheGearUnderBrakeAndDropsToFirstWhenSlow()
        {
            Host.NewGame();
            VehicleGearboxAudio g = Gearbox();
            Input.Hold(KeyCode.W);
            for (int i = 0; i < 150; i++)
            {
                if (i == 90)
                {
                    Input.Release(KeyCode.W);
                    Input.Hold(KeyCode.Space);
                }
                // Braking, half then full: no upshift at the speeds that shift without it.
                if (i < 90) g.SetInputs(1f, 0.5f);
                else g.SetDriveAxis(0f, 1f);
                Engine.Step();
            }
            // Braking throughout keeps it from shifting up at speeds where it shifts without a
            // brake, so it ends in gear 0.
            Assert.Equal(0, g.currentGear);

            g.currentGear = 3; // at rest
            Engine.Step(2);
            Assert.Equal(0, g.currentGear);
            // The whole test has no one-shot and no exhaust: the braked run never shifted, and the
            // drop from gear 3 to 0 at rest, within two frames, is silent.
            Assert.Equal(0, ShiftSfx(g).oneShotCount);
            Assert.Equal(0, g.exhaustParticles.emittedCount);
        }

        // ---- WheelRPMFxController and ParticleControl ----

        private static (WheelCollider, ParticleSystem, AudioSource, WheelRPMFxController) Spray(float y)
        {
            var wheelGo = Prefab("wheel", y);
            var wheel = wheelGo.AddComponent<WheelCollider>();
            var fxGo = Go("spray", wheelGo.transform);
            var fx = wheelGo.AddComponent<WheelRPMFxController>();
            fx.fxParticles = fxGo.AddComponent<ParticleSystem>();
            fx.fxAudio = fxGo.AddComponent<AudioSource>();
            wheelGo.SetActive(true);
            return (wheel, fx.fxParticles, fx.fxAudio, fx);
        }

        [Fact]
        public void WheelSprayPlaysOnWaterByRpmAndFadesOutOffWater()
        {
            Host.NewGame();
            Water(0.5f);
            var (wheel, ps, audio, _) = Spray(1f);
            wheel.rpm = 300f;
            Engine.Step(50);
            Assert.True(ps.isPlaying && audio.isPlaying);
            // With the wheel at 1, water topping at 0.5 and 300 rpm, the spray runs at 60
            // particles per second and the audio at volume 0.4 and pitch 1.05.
            Assert.Equal(60f, ps.emission.rateOverTime.constant, 1);
            Assert.Equal(0.4f, audio.volume, 2);
            Assert.Equal(1.05f, audio.pitch, 2);

            // Lifted to 10 m, away from the water, the audio fades instead of stopping. It is
            // still playing but under 0.38 after 12 frames, and both stop after 30 more.
            wheel.transform.position = new Vector3(0f, 10f, 0f);
            Engine.Step(12);
            Assert.True(audio.isPlaying && audio.volume < 0.38f);
            Engine.Step(30);
            Assert.False(ps.isPlaying || audio.isPlaying);
        }

        [Theory]
        [InlineData(1f, 4, 10f, true, true, false)]  // below the minimum rpm
        [InlineData(1f, 0, 300f, true, true, false)] // dry ground
        [InlineData(1f, 0, 300f, false, true, true)] // water filter off
        [InlineData(2f, 4, 300f, true, false, true)] // in the air, the probe finds the water below
        [InlineData(2f, 4, 300f, true, true, false)] // in the air while grounding is required
        public void WheelSprayNeedsRpmGroundAndWater(float wheelY, int layer, float rpm, bool requireWater, bool onlyGrounded, bool plays)
        {
            Host.NewGame();
            // Per the row comments, layer 4 serves as water and layer 0 as dry ground; either
            // surface tops at 0.5.
            Surface("ground", layer, 0.5f);
            var (wheel, ps, audio, fx) = Spray(wheelY);
            fx.requireWaterLayer = requireWater;
            fx.onlyWhenGrounded = onlyGrounded;
            wheel.rpm = rpm;
            Engine.Step(20);
            Assert.Equal(plays, ps.isPlaying);
            Assert.Equal(plays, audio.isPlaying);
        }

        [Fact]
        public void WheelWakeEmitsBySpeedWhileTheWheelTouchesWater()
        {
            Host.NewGame();
            Water(0.5f);
            var boat = Go("boat", null, 1f);
            Rigidbody rb = Body(boat);
            var wheel = Go("wheel", boat.transform).AddComponent<WheelCollider>();
            var ps = Go("wake", boat.transform).AddComponent<ParticleSystem>();
            var em = ps.emission;
            // The wake's emission starts disabled, so only the component can switch it on.
            em.enabled = false;
            var pc = boat.AddComponent<ParticleControl>();
            pc.targetRigidbody = rb;
            pc.targetWheelCollider = wheel;
            pc.engineParticles = new[] { ps };
            // waterLayer is a layer mask, so the Water layer's index becomes a single bit.
            pc.waterLayer = 1 << LayerMask.NameToLayer("Water");

            rb.velocity = new Vector3(0f, 0f, 5f);
            Engine.Step(5);
            Assert.True(ps.emission.enabled);
            // At 5 m/s the rate is 50 per second and the start size is 1. Standing still switches
            // emission off within two frames.
            Assert.Equal(50f, ps.emission.rateOverTime.constant, 2);
            Assert.Equal(1f, ps.main.startSize.constant, 2);

            rb.velocity = Vector3.zero;
            Engine.Step(2);
            Assert.False(ps.emission.enabled);

            // The shore box, topping at 0.7, now lies above the 0.5 water under the wheel, so
            // emission goes off although the boat still moves.
            rb.velocity = new Vector3(0f, 0f, 5f);
            Engine.Step();
            Surface("shore", 0, 0.7f); // driven up onto land at speed
            Engine.Step(2);
            Assert.False(ps.emission.enabled);
        }

        // ---- BoatVariableCoM_Standalone ----

        private static (Rigidbody, ParticleSystem, BoatVariableCoM_Standalone) ComBoat()
        {
            var boat = Prefab("boat");
            var com = boat.AddComponent<BoatVariableCoM_Standalone>();
            Rigidbody rb = Body(boat);
            com.bowPoint = Go("Bow", boat.transform).transform;
            com.bowPoint.localPosition = new Vector3(0f, 0f, 3.5f);
            com.bowSplash = Go("splash", com.bowPoint).AddComponent<ParticleSystem>();
            boat.SetActive(true);
            return (rb, com.bowSplash, com);
        }

        [Fact]
        public void BoatMassBalanceAndInertiaFollowFuelAndCargoAndTheBowBouncesAtSpeed()
        {
            Host.NewGame();
            var (rb, splash, com) = ComBoat();
            Assert.Equal(1800f, rb.mass);
            com.fuel01 = 1f;
            com.fuelCoM = new Vector3(0f, -0.5f, 1f);
            com.cargoMass = 500f;
            com.cargoCoM = new Vector3(0f, 0f, -2f);
            Engine.Step();
            // One frame after fuel and cargo are set, the mass is still 1800; the new values are
            // in place after 12 more frames.
            Assert.Equal(1800f, rb.mass);
            Engine.Step(12);
            // The expected values fit mass-weighted averages of an 1800 kg base at the origin, 120
            // kg of full fuel and 500 kg of cargo. Mass: 1800 + 120 + 500 = 2420. z: (120 * 1 +
            // 500 * -2) / 2420 = -0.3636. y: 120 * -0.5 / 2420 = -0.0248.
            Assert.Equal(2420f, rb.mass);
            Assert.Equal(-0.0248f, rb.centerOfMass.y, 3);
            Assert.Equal(-0.3636f, rb.centerOfMass.z, 3);
            Assert.Equal(11545f, rb.inertiaTensor.x, 0);
            Assert.Equal(20167f, rb.inertiaTensor.y, 0);
            Assert.Equal(1755f, rb.inertiaTensor.z, 0);
            // Changing mass, centre and inertia leaves the angular velocity at zero.
            Assert.Equal(Vector3.zero, rb.angularVelocity);

            rb.velocity = new Vector3(0f, 0f, 15f);
            Engine.Step(100);
            // At 15 m/s the bow bounce pitches the hull, and the bow emits at least 15 splash
            // particles in 100 frames.
            Assert.NotEqual(0f, rb.angularVelocity.x);
            Assert.True(splash.emittedCount >= 15);
        }

        [Fact]
        public void BoatBelowBounceSpeedNeitherBouncesNorSplashes()
        {
            Host.NewGame();
            var (rb, splash, _) = ComBoat();
            rb.velocity = new Vector3(0f, 0f, 5f);
            Engine.Step(100);
            // At 5 m/s there is neither pitch nor splash.
            Assert.Equal(Vector3.zero, rb.angularVelocity);
            Assert.Equal(0, splash.emittedCount);
        }

        [Theory]
        [InlineData(1f, 4f, true)] // nose-down while the hull climbs, so only the pitch rate can fire it
        [InlineData(-1f, 0f, false)] // nose-up: the bow rises
        public void BowSplashFiresOnNoseDownPitchAndNotNoseUp(float pitchRate, float climb, bool splashes)
        {
            Host.NewGame();
            var (rb, splash, _) = ComBoat();
            rb.velocity = new Vector3(0f, climb, 10f);
            rb.angularVelocity = new Vector3(pitchRate, 0f, 0f);
            Engine.Step(20);
            Assert.Equal(splashes, splash.emittedCount > 0);
        }

        // ---- Boat wakes ----

        private static (Rigidbody, AudioSource, AudioSource) WakeBoat(out GameObject boat, float y)
        {
            boat = Prefab("boat", y);
            Rigidbody rb = Body(boat);
            return (rb, boat.AddComponent<AudioSource>(), Go("splash", boat.transform).AddComponent<AudioSource>());
        }

        private static ParticleSystem Ps(GameObject boat, string name, float x = 0f)
        {
            var g = Go(name, boat.transform);
            // Each emitter sits 3 m behind the boat's origin, at the given sideways offset.
            g.transform.localPosition = new Vector3(x, 0f, -3f);
            return g.AddComponent<ParticleSystem>();
        }

        [Fact]
        public void BoatWakeEmitsBySpeedOnWaterWithLoopAndEntrySplash()
        {
            Host.NewGame();
            Water();
            var (rb, loop, splash) = WakeBoat(out GameObject boat, 10f);
            var ps = Ps(boat, "wake");
            var w = ps.gameObject.AddComponent<BoatWakeEmitter>();
            w.waterLoopSource = loop;
            w.splashOneShotSource = splash;
            w.splashClip = new AudioClip("splash");
            boat.SetActive(true);
            rb.velocity = new Vector3(0f, 0f, 9.5f);
            Engine.Step(5);
            // At 10 m above the water, nothing emits or splashes yet.
            Assert.Equal(0, ps.emittedCount + splash.oneShotCount);

            // Dropping the body to 0.5, just above the water top at 0, starts the wake and gives
            // exactly one entry splash, at volume 0.575.
            rb.position = new Vector3(0f, 0.5f, rb.position.z);
            Engine.Step(150);
            Assert.Equal(1, splash.oneShotCount);
            Assert.Equal(0.575f, splash.lastOneShotVolume, 3);
            Assert.InRange(ps.emittedCount, 46, 52);
            ParticleSystem.EmitParams p = ps.lastEmitParams;
            Assert.Equal(0.725f, p.startSize, 3);
            Assert.Equal(32f / 255f, p.startColor.a, 3);
            Assert.Equal(-1.425f, p.velocity.z, 3);
            // Particles are emitted 0.03 above the water surface at 0, moving backwards along z.
            Assert.Equal(0.03f, p.position.y, 3);
            Assert.Equal(0.3f, loop.volume, 2);
            Assert.Equal(1.1f, loop.pitch, 2);
        }

        /// <summary>
        /// Rows: no water under the boat; a speed of 0.5 m/s; and no water with requireWater off.
        /// Only the last row emits and lifts the loop volume above 0.1.
        /// </summary>
        [Theory]
        [InlineData(false, 9.5f, true, false)] // no water under the boat
        [InlineData(true, 0.5f, true, false)]  // below the minimum speed
        [InlineData(false, 9.5f, false, true)] // water not required: its own height is the surface
        public void BoatWakeNeedsWaterAndSpeed(bool water, float speed, bool requireWater, bool emits)
        {
            Host.NewGame();
            if (water) Water();
            var (rb, loop, _) = WakeBoat(out GameObject boat, 0.5f);
            var ps = Ps(boat, "wake");
            var w = ps.gameObject.AddComponent<BoatWakeEmitter>();
            w.waterLoopSource = loop;
            w.requireWater = requireWater;
            boat.SetActive(true);
            rb.velocity = new Vector3(0f, 0f, speed);
            Engine.Step(100);
            Assert.Equal(emits, ps.emittedCount > 0);
            Assert.Equal(emits, loop.volume > 0.1f);
            // Without water, the boat's own height of 0.5 serves as the surface, so with the same
            // 0.03 lift seen above, particles leave at 0.53.
            if (emits) Assert.Equal(0.53f, ps.lastEmitParams.position.y, 3);
        }

        [Fact]
        public void BoatWakeMultiEmitsPerEmitterByRateSizeAndDirection()
        {
            Host.NewGame();
            Water();
            var (rb, loop, splash) = WakeBoat(out GameObject boat, 0.5f);
            var a = Ps(boat, "wakeA");
            var b = Ps(boat, "wakeB");
            var c = Ps(boat, "wakeC");
            var w = boat.AddComponent<BoatWakeEmitterMulti>();
            // The first emitter uses the defaults. The second doubles the rate, scales size by 1.5
            // and points along local X. The third halves the rate.
            w.emitters = new[]
            {
                new BoatWakeEmitterMulti.Emitter { ps = a },
                new BoatWakeEmitterMulti.Emitter { ps = b, rateMul = 2f, sizeMul = 1.5f, localDir = Vector3.right },
                new BoatWakeEmitterMulti.Emitter { ps = c, rateMul = 0.5f }
            };
            w.waterLoopSource = loop;
            w.splashOneShotSource = splash;
            w.splashClip = new AudioClip("splash");
            boat.SetActive(true);
            rb.velocity = new Vector3(0f, 0f, 10.25f);
            Engine.Step(150);
            Assert.Equal(1, splash.oneShotCount);
            Assert.InRange(a.emittedCount, 69, 74);
            // Counts follow rateMul: b emits twice as many as a, and c half as many, matched with
            // integer division.
            Assert.Equal(2 * a.emittedCount, b.emittedCount);
            Assert.Equal(a.emittedCount / 2, c.emittedCount);
            // Sizes follow sizeMul: 0.875 for a and 0.875 * 1.5 = 1.3125 for b. a moves backwards
            // and b along +X, both at 1.845.
            Assert.Equal(0.875f, a.lastEmitParams.startSize, 3);
            Assert.Equal(1.3125f, b.lastEmitParams.startSize, 3);
            Assert.Equal(0.175f, a.lastEmitParams.startColor.a, 3);
            Assert.Equal(-1.845f, a.lastEmitParams.velocity.z, 3);
            Assert.Equal(1.845f, b.lastEmitParams.velocity.x, 3);
            Assert.Equal(0.3f, loop.volume, 2);
            Assert.Equal(1.1f, loop.pitch, 2);
        }

        [Fact]
        public void BoatWakeTrailsEmitByDistanceTravelled()
        {
            Host.NewGame();
            Water();
            var (rb, _, _) = WakeBoat(out GameObject boat, 0.5f);
            var t = boat.AddComponent<BoatWakeTrail3>();
            t.wakeRear = Ps(boat, "rear");
            t.wakeLeft = Ps(boat, "left", -1f);
            t.wakeRight = Ps(boat, "right", 1f);
            boat.SetActive(true);
            rb.velocity = new Vector3(0f, 0f, 10.25f);
            Engine.Step(150);
            // The trails emit by distance covered at 10.25 m/s. The rear trail emits more often
            // than either side, and both sides emit the same count.
            Assert.InRange(t.wakeRear.emittedCount, 42, 46);
            Assert.InRange(t.wakeLeft.emittedCount, 28, 31);
            Assert.Equal(t.wakeLeft.emittedCount, t.wakeRight.emittedCount);
            ParticleSystem.EmitParams l = t.wakeLeft.lastEmitParams;
            Assert.Equal(1.56f, t.wakeRear.lastEmitParams.startSize, 3);
            // Side particles are 0.75 of the rear size (1.17 against 1.56). They sit at x -1.25
            // and +1.25, 0.03 above the water, and move backwards at 1.845.
            Assert.Equal(1.17f, l.startSize, 3);
            Assert.Equal(-1.25f, l.position.x, 3);
            Assert.Equal(1.25f, t.wakeRight.lastEmitParams.position.x, 3);
            Assert.Equal(0.03f, l.position.y, 3);
            Assert.Equal(-1.845f, l.velocity.z, 3);
        }

        // ---- RotorWashController ----

        // A vehicle from Config/ with the wash on a child and its emitters found by name.
        private static (EntityVehicle, RotorWashController) Washed(float washY = 0f)
        {
            var v = (EntityVehicle)GameManager.Instance.World.SpawnEntity("vehicleAirplanePro", new Vector3(0f, 1f, 0f));
            var wash = Go("Wash", v.transform, washY);
            // The controller finds its four emitters by these child names.
            foreach (string n in new[] { "ForestL", "ForestR", "WaterL", "WaterR" })
                Go(n, wash.transform).AddComponent<ParticleSystem>();
            return (v, wash.AddComponent<RotorWashController>());
        }

        private static ParticleSystem Emitter(RotorWashController rw, string name) => rw.transform.Find(name).GetComponent<ParticleSystem>();

        [Fact]
        public void RotorWashPlaysOnTheSurfaceUnderTheRotorWhileTheEngineRuns()
        {
            Host.NewGame();
            Surface("terrainCollider", 16, 0f);
            var (v, rw) = Washed();
            ParticleSystem fl = Emitter(rw, "ForestL"), fr = Emitter(rw, "ForestR"), wl = Emitter(rw, "WaterL");
            // Intensity 0.5 is set, but the forest emitters stay off until the player is attached
            // to the vehicle.
            rw.SetIntensity(0.5f);
            Engine.Step(10);
            Assert.False(fl.isPlaying);

            Host.Player.StartAttachToEntity(v, 0);
            Engine.Step(10);
            Assert.True(fl.isPlaying && fr.isPlaying);
            Assert.False(wl.isPlaying);
            // On forest ground both emitters play at a rate multiplier of 5. They sit 1.2 m to
            // either side of the vehicle and 0.05 above the ground at 0.
            Assert.Equal(5f, fl.emission.rateOverTimeMultiplier, 3);
            Assert.Equal(-1.2f, fl.transform.position.x - v.transform.position.x, 3);
            Assert.Equal(0.05f, fl.transform.position.y, 3);
            Assert.Equal(1.2f, fr.transform.position.x - v.transform.position.x, 3);

            Water(0.4f);
            rw.SetSurface(RotorWashController.WashSurface.Water);
            Engine.Step(2);
            Assert.False(fl.isPlaying);
            Assert.True(wl.isPlaying);
            // Switching to water stops the forest pair and starts the water emitters, at 0.45:
            // 0.05 above the water top at 0.4.
            Assert.Equal(0.45f, wl.transform.position.y, 3);
        }

        [Fact]
        public void RotorWashDimsAtNightAndStopsHighUpOrOnStopNow()
        {
            Host.NewGame();
            Surface("terrainCollider", 16, 0f);
            var (v, rw) = Washed();
            var fl = Emitter(rw, "ForestL");
            Host.Player.StartAttachToEntity(v, 0);
            rw.SetIntensity(0.5f);
            RenderSettings.ambientLight = new Color(0f, 0f, 0f, 1f);
            // RenderSettings.ambientLight is static, so finally restores white even if stepping
            // throws; otherwise later tests would run in the dark.
            try
            {
                Engine.Step(250);
            }
            finally
            {
                RenderSettings.ambientLight = Color.white;
            }
            // After 250 dark frames the rate multiplier is 1.25, a quarter of the 5 seen by day at
            // the same intensity, and the start alpha is 0.25.
            Assert.Equal(1.25f, fl.emission.rateOverTimeMultiplier, 2);
            Assert.Equal(0.25f, fl.main.startColor.color.a, 3);

            // Raised to 30 m the wash stops within two frames, and it plays again back at 1 m.
            v.SetPosition(new Vector3(0f, 30f, 0f));
            Engine.Step(2);
            Assert.False(fl.isPlaying);
            v.SetPosition(new Vector3(0f, 1f, 0f));
            Engine.Step(2);
            Assert.True(fl.isPlaying);
            // StopNow stops the emitters at once, and they stay stopped over the next 5 frames
            // though the player is still attached.
            rw.StopNow();
            Assert.False(fl.isPlaying);
            Engine.Step(5);
            Assert.False(fl.isPlaying);
        }

        [Fact]
        public void RotorWashIsBlockedByAnotherVehicleBelowButNotByTheOneItTows()
        {
            Host.NewGame();
            var (tower, rw) = Washed(6f);
            // The ground-layer and collider-name filters are off, so they cannot be what keeps the
            // wash at 6 m from playing here.
            rw.requireAllowedGroundLayers = false;
            rw.allowedColliderNameContains = new string[0];
            var fl = Emitter(rw, "ForestL");
            Host.Player.StartAttachToEntity(tower, 0);
            var cargo = (EntityVehicle)GameManager.Instance.World.SpawnEntity("vehicleAirplanePro", new Vector3(0f, 1f, -3f));
            var box = cargo.gameObject.AddComponent<BoxCollider>();
            // The cargo's box is 10 by 20 m and centred 2 m above it, reaching under the tower 3 m
            // ahead.
            box.center = new Vector3(0f, 2f, 0f);
            box.size = new Vector3(10f, 1f, 20f);
            Engine.Step(10);
            Assert.False(fl.isPlaying);

            // Once towed, the cargo no longer blocks the wash, and the forest emitter plays.
            VehicleTowSystem.ServerAttach(tower, cargo);
            try
            {
                Engine.Step(10);
                Assert.True(fl.isPlaying);
            }
            finally
            {
                // The tow is undone in finally, even after a failed assert, so it does not carry
                // into later tests.
                VehicleTowSystem.ForceDetachAll();
            }
        }
    }
}
