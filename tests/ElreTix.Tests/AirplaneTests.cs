/*
 * Drives the airplane entity through simulated steps and checks its flight modes, physics,
 * animation, sound, networking and damage against the vehicle's property values. Each test starts
 * with Host.NewGame, may rewrite entries of the "vehicleairplanepro" property map through Air.Set,
 * and spawns the plane with or without the player seated. It then holds keys and advances with
 * Engine.Step before asserting. The Air helpers build placeholder models whose child paths the
 * tests look up later, and read fields such as flightMode and engineSpool01 by reflection. Keys
 * stay held across steps until released, so the order of Hold, Step and Release decides what the
 * plane sees.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ElreTix.Tests
{
    // Tiny helpers for the airplane tests: a spawn with a placeholder model, the vehicle's properties, a ground and the mod's private state.
    internal static class Air
    {
        /// <summary>
        /// The live property set of the airplane class, so edits to its Values show up in any later
        /// lookup through Vehicle.PropertyMap.
        /// </summary>
        public static DynamicProperties Props => Vehicle.PropertyMap["vehicleairplanepro"];

        /// <summary>
        /// Parses "key=value;key=value" into the vehicle's property values and overwrites existing
        /// keys. Empty segments from a trailing or doubled ';' are dropped. A pair without '='
        /// throws IndexOutOfRangeException, and text after a second '=' is lost. Example:
        /// "startInTVOL=true;tvolUseDirectYaw=true" sets two entries.
        /// </summary>
        public static void Set(string pairs, string vehicle = "vehicleairplanepro")
        {
            foreach (string kv in pairs.Split(';', StringSplitOptions.RemoveEmptyEntries))
                Vehicle.PropertyMap[vehicle].Values[kv.Split('=')[0]] = kv.Split('=')[1];
        }

        // Spawns the entity class with a placeholder model: the body's Rigidbody, the model under "Graphics".
        public static EntityAirplanePro Spawn(Vector3 pos, Action<Transform> model = null, int id = 0)
        {
            // The model for this class gets a Rigidbody on its root, and the caller's subtree is
            // built under a "Graphics" child, so paths given to the model callback are relative to
            // that child.
            Host.Model("vehicleAirplanePro", root =>
            {
                root.gameObject.AddComponent<Rigidbody>();
                model?.Invoke(Add(root, "Graphics"));
            });
            // A positive id is written to EntityFactory.nextEntityID before spawning. The sync
            // test uses this so each new game's copy carries the same entityId as the plane that
            // sent the package.
            if (id > 0) EntityFactory.nextEntityID = id;
            return (EntityAirplanePro)GameManager.Instance.World.SpawnEntity("vehicleAirplanePro", pos);
        }

        /// <summary>
        /// Seat 0 is where the tests drive from; seat 1 leaves the plane without a driver, as the
        /// autopilot hold test asserts.
        /// </summary>
        public static EntityAirplanePro Seated(Vector3 pos, Action<Transform> model = null, int seat = 0)
        {
            var ap = Spawn(pos, model);
            Host.Player.StartAttachToEntity(ap, seat);
            return ap;
        }

        // A path of new children under the parent; returns the last one.
        public static Transform Add(Transform parent, string path)
        {
            // Each '/'-separated name reuses a direct child of that name if one exists, so
            // "M/Prop" and "M/Wheel" share one "M". SetParent with false keeps a new child's local
            // pose at the identity rather than compensating for the parent.
            foreach (string n in path.Split('/'))
            {
                Transform t = parent.Find(n) ?? new GameObject(n).transform;
                t.SetParent(parent, false);
                parent = t;
            }
            return parent;
        }

        // The spawned airplane's own part at a path of its model.
        public static T Part<T>(EntityAirplanePro ap, string path) => ap.ModelTransform.Find(path).GetComponent<T>();

        // An Animator at the path whose controller has the one state on its base layer.
        public static void Anim(Transform g, string path, string state)
        {
            // The controller gets a single "Base Layer" holding the named state. Tests then read
            // stateName as "Base Layer.<state>" and normalizedTime to see how far the plane has
            // played it.
            var a = Add(g, path).gameObject.AddComponent<Animator>();
            a.runtimeAnimatorController = new RuntimeAnimatorController();
            a.runtimeAnimatorController.AddLayer("Base Layer", state);
        }

        /// <summary>
        /// A 2000 × 1 × 2000 box centred half a metre below top, so its upper face lies exactly at
        /// top. For example, Ground(99.3f) centres it at 98.8, which puts the surface 0.7 m under a
        /// plane spawned at 100.
        /// </summary>
        public static GameObject Ground(float top = 0f, int layer = 0)
        {
            var g = new GameObject("Ground") { layer = layer };
            g.AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);
            g.transform.position = new Vector3(0f, top - 0.5f, 0f);
            return g;
        }

        public static object Get(object o, string field)
        {
            // Walks up the base types because Type.GetField with NonPublic does not return private
            // fields declared on a base class. The most derived match wins, and a name found
            // nowhere throws MissingFieldException.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(o);
            }
            throw new MissingFieldException(field);
        }

        /// <summary>
        /// The mode is compared as text, against names such as "Plane", "Vanilla" and "TVOL".
        /// </summary>
        public static string Mode(EntityAirplanePro ap) => Get(ap, "flightMode").ToString();
        /// <summary>
        /// Unboxed as float. The tests expect 0 when the engine is cut or has no fuel, and 1 at
        /// full throttle.
        /// </summary>
        public static float Spool(EntityAirplanePro ap) => (float)Get(ap, "engineSpool01");
        /// <summary>
        /// Angular velocity in the plane's own axes: y is the rate about its up axis, and z is the
        /// rate about its forward axis.
        /// </summary>
        public static Vector3 LocalAngular(EntityAirplanePro ap) => ap.transform.InverseTransformDirection(ap.vehicleRB.angularVelocity);

        /// <summary>
        /// One key tap spread over two steps: one step with the key down and one with it up, so
        /// both the press and the release are seen. Each call advances the simulation twice.
        /// </summary>
        public static void Press(KeyCode k)
        {
            Input.Hold(k);
            Engine.Step();
            Input.Release(k);
            Engine.Step();
        }

        /// <summary>
        /// Degrees between the part's local rotation and a turn of deg about axis. The tests accept
        /// under 0.1° (1° for the rotor) as having reached that deflection.
        /// </summary>
        public static float Angle(Transform t, float deg, Vector3 axis) => Quaternion.Angle(t.localRotation, Quaternion.AngleAxis(deg, axis));
    }

    public class AirplaneTests
    {
        [Fact]
        public void PlaneThrottleLiftsOffRollsYawsAndSCutsToIdle()
        {
            // Holding W and C for 200 steps must leave the plane above 10 m, faster than 10 m/s
            // forward, with the spool at 1 to three decimals. S with R and D must then give a
            // positive yaw rate and a negative roll rate within 5 steps. After 60 more steps the
            // spool must be exactly 0.
            Host.NewGame();
            Air.Ground();
            var ap = (EntityAirplanePro)Host.SpawnSeated("vehicleAirplanePro");
            Input.Hold(KeyCode.W);
            Input.Hold(KeyCode.C);
            Engine.Step(200);
            Assert.True(ap.vehicleRB.velocity.z > 10f && ap.transform.position.y > 10f, ap.transform.position + " " + ap.vehicleRB.velocity);
            Assert.Equal(1f, Air.Spool(ap), 3);

            Input.Release(KeyCode.C);
            Input.Release(KeyCode.W);
            Input.Hold(KeyCode.S);
            Input.Hold(KeyCode.R);
            Input.Hold(KeyCode.D);
            Engine.Step(5);
            Vector3 w = Air.LocalAngular(ap);
            Assert.True(w.y > 0.05f && w.z < -0.05f, w.ToString());
            Engine.Step(60);
            Assert.Equal(0f, Air.Spool(ap));
        }

        // Body-up force (lift, a little vertical drag) of one plane step, the nose level and the path 5° below it.
        [Theory]
        [InlineData(30f, KeyCode.None, 6100f)]
        [InlineData(15f, KeyCode.C, 1400f)]
        [InlineData(15f, KeyCode.Space, 1270f)]
        public void LiftFollowsTheAngleOfAttackAndTheTakeoffAssistHelpsWhilePullingUp(float speed, KeyCode key, float lift)
        {
            Host.NewGame();
            var ap = Air.Seated(new Vector3(0f, 300f, 0f));
            Input.Hold(key);
            Engine.Step();
            // The key is held for one step before the velocity is set, so the measured step
            // already runs with it. The rotation of +5° about the right axis tips forward
            // downward: at 30 m/s the velocity is about (0, -2.61, 29.89).
            Vector3 v = ap.vehicleRB.velocity = Quaternion.AngleAxis(5f, Vector3.right) * Vector3.forward * speed;
            Engine.Step();
            // Body-up force from one step: the change in vertical velocity over
            // Time.fixedDeltaTime, plus 9.81, times 1000. For 6100 the vertical acceleration must
            // be 6.1 - 9.81 = -3.71 m/s², and the ±40 window allows ±0.04 m/s² around that.
            Assert.InRange(1000f * ((ap.vehicleRB.velocity.y - v.y) / Time.fixedDeltaTime + 9.81f), lift - 40f, lift + 40f);
        }

        [Fact]
        public void TvolHoldsAClimbRateStrafesOnQAndTiltsOnW()
        {
            // With direct yaw on, Space held for 60 steps must give TVOL with a climb rate of 8 to
            // 10.5 m/s. Q then has to push x velocity below -3 while vertical speed stays within
            // ±1.
            Host.NewGame();
            Air.Set("startInTVOL=true;tvolUseDirectYaw=true");
            var ap = (EntityAirplanePro)Host.SpawnSeated("vehicleAirplanePro");
            Rigidbody rb = ap.vehicleRB;
            Input.Hold(KeyCode.Space);
            Engine.Step(60);
            Assert.Equal("TVOL", Air.Mode(ap));
            Assert.InRange(rb.velocity.y, 8f, 10.5f);

            Input.Release(KeyCode.Space);
            Input.Hold(KeyCode.Q);
            Engine.Step(50);
            Assert.True(rb.velocity.x < -3f, rb.velocity.ToString());
            Assert.InRange(rb.velocity.y, -1f, 1f);

            Input.Release(KeyCode.Q);
            Input.Hold(KeyCode.W);
            Engine.Step(30);
            // W tilts the body. Its up axis must lean 10 to 20° from vertical, the nose must point
            // below the horizon, and over 2 m/s must run along the level heading.
            Assert.InRange(Vector3.Angle(ap.transform.up, Vector3.up), 10f, 20f);
            Vector3 heading = Vector3.ProjectOnPlane(ap.transform.forward, Vector3.up).normalized;
            Assert.True(ap.transform.forward.y < 0f && Vector3.Dot(rb.velocity, heading) > 2f, ap.transform.forward + " " + rb.velocity);

            Input.Release(KeyCode.W);
            Input.Hold(KeyCode.D); // direct yaw: D turns at about tvolYawRateDeg (90 °/s)
            Engine.Step(50);
            // The yaw rate is the angular velocity projected on the body's up axis, converted to
            // degrees per second.
            Assert.InRange(Vector3.Dot(rb.angularVelocity, ap.transform.up) * Mathf.Rad2Deg, 85f, 91f);
        }

        [Fact]
        public void VanillaHandsDrivingToTheBaseVehicleAndSteersTheFrontWheels()
        {
            // With vehicleFlightMode=delorean the plane starts in Vanilla. After 50 steps of W and
            // D, the first two wheels must steer 25° and the third must stay straight. The plane
            // must also move forward faster than 2 m/s, with the spool at 0 and gravity off on the
            // rigidbody.
            Host.NewGame();
            Air.Set("vehicleFlightMode=delorean");
            Air.Ground();
            var ap = (EntityAirplanePro)Host.SpawnSeated("vehicleAirplanePro");
            Input.Hold(KeyCode.W);
            Input.Hold(KeyCode.D);
            Engine.Step(50);
            Assert.Equal("Vanilla", Air.Mode(ap));
            Assert.Equal(new[] { 25f, 25f, 0f }, ap.wheels.Select(w => w.wheelC.steerAngle));
            Assert.True(Vector3.Dot(ap.vehicleRB.velocity, ap.transform.forward) > 2f, ap.vehicleRB.velocity + " " + ap.transform.position + ap.IsEngineRunning + ap.wheelsOnGround);
            Assert.Equal(0f, Air.Spool(ap));
            Assert.False(ap.vehicleRB.useGravity);
        }

        [Fact]
        public void ToggleCyclesPlaneVanillaAndTvolWithItsSoundsActiveParentAndNacelles()
        {
            Host.NewGame();
            // The model gains a "Tvol" object and a "Nacelles" animator with a "Tilt" state.
            var ap = Air.Seated(new Vector3(0f, 50f, 0f), g => { Air.Add(g, "Tvol"); Air.Anim(g, "Nacelles", "Tilt"); });
            Transform tvol = ap.ModelTransform.Find("Tvol");
            var nacelles = Air.Part<Animator>(ap, "Nacelles");
            // Each cycle taps T and waits 60 steps so the nacelle animation can settle. It then
            // joins the mode, the Tvol object's active flag and the nacelle time (two decimals)
            // into one string.
            string Cycle()
            {
                Air.Press(KeyCode.T);
                Engine.Step(60);
                return $"{Air.Mode(ap)} {tvol.gameObject.activeSelf} {nacelles.normalizedTime:0.##}";
            }
            // One step so the starting mode is in place before the first check.
            Engine.Step();
            Assert.Equal(("Plane", false), (Air.Mode(ap), tvol.gameObject.activeSelf));
            // The order is Plane → Vanilla → TVOL → Plane. Tvol shows and the nacelles reach 1
            // only in TVOL, and each transition plays its own one-shot in that order.
            Assert.Equal(new[] { "Vanilla False 0", "TVOL True 1", "Plane False 0" }, new[] { Cycle(), Cycle(), Cycle() });
            Assert.Equal(new[] { "airplane_to_vanilla", "vanilla_to_tvol", "airplane_to_plane" }, ap.PlayedOneShots);
        }

        [Theory]
        [InlineData("enableVanillaCycle=false", "Plane,TVOL,Plane")]
        [InlineData("startInTVOL=true", "TVOL,Plane,Vanilla,TVOL")]
        [InlineData("vehicleFlightMode=delorean", "Vanilla,TVOL,Vanilla")]
        [InlineData("vehicleFlightMode=delorean;vanillaTvolOnly=false", "Vanilla,TVOL,Plane,Vanilla")]
        [InlineData("vehicleFlightMode=plane;startInTVOL=true", "Plane,Vanilla")]
        [InlineData("allowTVOLToggle=false", "Plane,Plane")]
        [InlineData("enableTVOL=false", "Plane,Vanilla,Vanilla")]
        [InlineData("enableTVOL=false;enableVanillaCycle=false", "Plane,Plane")]
        [InlineData("vehicleFlightMode=tvol;enableTVOL=", "TVOL")]
        public void ToggleFollowsTheFlightModeSettings(string props, string modes)
        {
            Host.NewGame();
            Air.Set(props);
            var ap = Air.Seated(new Vector3(0f, 50f, 0f));
            Engine.Step();
            // modes lists the expected mode before any tap, then after each T tap. For example,
            // with "enableTVOL=false" the plane starts in Plane, the first tap goes to Vanilla and
            // the second stays in Vanilla.
            string[] want = modes.Split(',');
            for (int i = 0; i < want.Length; i++)
            {
                // No tap for the first entry, so it checks the starting mode that the properties
                // select.
                if (i > 0) Air.Press(KeyCode.T);
                Assert.Equal(want[i], Air.Mode(ap));
            }
        }

        [Fact]
        public void GearEnterExitTrackAndEngineDistortionFollowHeightDriverAndEngine()
        {
            Host.NewGame();
            Air.Set("startInTVOL=true");
            // Spawned at 100 m in TVOL with no one seated, so the first asserts see the state
            // before anyone gets in: the gear track at 0 and the exhaust stopped.
            var ap = Air.Spawn(new Vector3(0f, 100f, 0f), g =>
            {
                Air.Anim(g, "GameObject/M/Fuselage", "Airplaneanim");
                Air.Anim(g, "Canopy", "Open");
                Air.Add(g, "M/Exhaust").gameObject.AddComponent<ParticleSystem>();
            });
            Animator gear = Air.Part<Animator>(ap, "GameObject/M/Fuselage"), canopy = Air.Part<Animator>(ap, "Canopy");
            var fx = Air.Part<ParticleSystem>(ap, "M/Exhaust");
            Assert.Equal(("Base Layer.Airplaneanim", 0f), (gear.stateName, gear.normalizedTime));
            Assert.False(fx.isPlaying);

            // After 60 steps with the player in seat 0, the gear track must reach 1, the canopy
            // must play "Open" to its end, and the exhaust must run.
            Host.Player.StartAttachToEntity(ap, 0);
            Engine.Step(60);
            Assert.Equal(1f, gear.normalizedTime);
            Assert.Equal("Base Layer.Open", canopy.stateName);
            Assert.Equal(1f, canopy.normalizedTime, 3);
            Assert.True(fx.isPlaying);

            // Moved to 20 m before getting out. After 60 steps the gear and canopy are back at 0
            // and the exhaust has stopped.
            ap.SetPosition(new Vector3(0f, 20f, 0f));
            Host.Player.SendDetach();
            Engine.Step(60);
            Assert.Equal(0f, gear.normalizedTime);
            Assert.Equal(0f, canopy.normalizedTime);
            Assert.False(fx.isPlaying);
        }

        [Fact]
        public void ControlSurfacesFlapsWheelsAndPropFollowThePilot()
        {
            Host.NewGame();
            Air.Ground();
            var ap = Air.Seated(new Vector3(0f, 1f, 0f), m =>
            {
                foreach (string p in new[] { "M/AileronLeft", "M/AileronRight", "M/Elevator", "M/Rudder", "M/Avion/Fuselage/LandingFlapL2", "M/Prop", "M/Wheel", "M/Rotor" })
                    Air.Add(m, p);
            });
            Transform g = ap.ModelTransform;
            // Holding W, D, C and R for 25 steps must drive each surface to its full deflection.
            // That means ailerons at ∓30° about forward, elevator and rudder at 25°, and the
            // landing flap at 12°, with the prop and wheel turned away from rest.
            foreach (KeyCode k in new[] { KeyCode.W, KeyCode.D, KeyCode.C, KeyCode.R }) Input.Hold(k);
            Engine.Step(25);
            Assert.True(Air.Angle(g.Find("M/AileronLeft"), -30f, Vector3.forward) < 0.1f);
            Assert.True(Air.Angle(g.Find("M/AileronRight"), 30f, Vector3.forward) < 0.1f);
            Assert.True(Air.Angle(g.Find("M/Elevator"), 25f, Vector3.right) < 0.1f);
            Assert.True(Air.Angle(g.Find("M/Rudder"), 25f, Vector3.up) < 0.1f);
            Assert.True(Air.Angle(g.Find("M/Avion/Fuselage/LandingFlapL2"), 12f, Vector3.right) < 0.1f);
            Assert.True(Quaternion.Angle(g.Find("M/Prop").localRotation, Quaternion.identity) > 1f);
            Assert.True(Quaternion.Angle(g.Find("M/Wheel").localRotation, Quaternion.identity) > 1f);

            foreach (KeyCode k in new[] { KeyCode.W, KeyCode.D, KeyCode.C, KeyCode.R }) Input.Release(k);
            // Two taps go Plane → Vanilla → TVOL, as in the cycle test. After 50 steps the rotor
            // must sit at 90° about its right axis.
            Air.Press(KeyCode.T);
            Air.Press(KeyCode.T);
            Engine.Step(50);
            Assert.True(Air.Angle(g.Find("M/Rotor"), 90f, Vector3.right) < 1f);
        }

        [Fact]
        public void AutopilotHoldKeepsAnEmptyCockpitTvolWhereItIs()
        {
            Host.NewGame();
            Air.Set("startInTVOL=true");
            var ap = Air.Seated(new Vector3(0f, 50f, 0f));
            Engine.Step(50);
            // Autopilot is switched on, and moving the player to seat 1 leaves no driver. Over 150
            // steps the TVOL must keep its engine running and stay within 1 m of where it started.
            VehicleAutopilotManager.ServerSet(ap.entityId, true);
            Host.Player.StartAttachToEntity(ap, 1);
            Vector3 start = ap.transform.position;
            Engine.Step(150);
            Assert.False(ap.hasDriver);
            Assert.True(ap.IsEngineRunning);
            Assert.True(Vector3.Distance(start, ap.transform.position) < 1f, start + " -> " + ap.transform.position);
        }

        [Fact]
        public void AutopilotOfAnAirplaneAllRidersLeftStopsAfterItsDelay()
        {
            Host.NewGame();
            var ap = (EntityAirplanePro)Host.SpawnSeated("vehicleAirplanePro");
            // Autopilot is set while seated and then the only rider gets out. After 250 steps the
            // autopilot flag for this entity must be off.
            VehicleAutopilotManager.ServerSet(ap.entityId, true);
            Host.Player.SendDetach();
            Engine.Step(250);
            Assert.False(VehicleAutopilotManager.Get(ap.entityId));
        }

        [Fact]
        public void StartingInFlightGivesTheFlightSound()
        {
            Host.NewGame();
            var ap = Air.Seated(new Vector3(0f, 50f, 0f), g =>
            {
                var r = Air.Add(g, "Rotor").gameObject;
                var h = r.AddComponent<HelicopterRotorSoundController>();
                h.rotorAudioSource = r.AddComponent<AudioSource>();
                // The rotor sound controller starts disabled with a silent source. 30 steps of W
                // in flight must enable it with a pitch above 1.2, while the gearbox audio stays
                // off.
                h.enabled = false;
                Air.Add(g, "Gearbox").gameObject.AddComponent<VehicleGearboxAudio>();
            });
            var heli = Air.Part<HelicopterRotorSoundController>(ap, "Rotor");
            var gearbox = Air.Part<VehicleGearboxAudio>(ap, "Gearbox");
            Input.Hold(KeyCode.W);
            Engine.Step(30);
            Assert.True(heli.enabled && heli.rotorAudioSource.isPlaying);
            Assert.True(heli.rotorAudioSource.pitch > 1.2f);
            Assert.False(gearbox.engineOn);
            // The played-sound log must hold the prop deceleration sound and not the taxi one.
            Assert.Contains("airplane_prop_decel", Audio.Manager.Played.Select(h => h.soundName));
            Assert.DoesNotContain("airplane_taxi_decel", Audio.Manager.Played.Select(h => h.soundName));
        }

        [Fact]
        public void RotorPitchStaysLowWithSAtIdleAndRisesWithW()
        {
            Host.NewGame();
            Air.Ground();
            var ap = Air.Seated(new Vector3(0f, 1f, 0f), g =>
            {
                var r = Air.Add(g, "Rotor").gameObject;
                r.AddComponent<HelicopterRotorSoundController>().rotorAudioSource = r.AddComponent<AudioSource>();
            });
            var src = Air.Part<HelicopterRotorSoundController>(ap, "Rotor").rotorAudioSource;
            // On the ground, holding S keeps the rotor pitch under 0.7. Sixty steps of W must then
            // raise it above 1.6.
            Input.Hold(KeyCode.S);
            Engine.Step(60);
            Assert.True(src.pitch < 0.7f, src.pitch.ToString());

            Input.Release(KeyCode.S);
            Input.Hold(KeyCode.W);
            Engine.Step(60);
            Assert.True(src.pitch > 1.6f, src.pitch.ToString());
        }

        [Fact]
        public void VanillaSwapsTheGroundGearsBackAndSilencesTheRotor()
        {
            Host.NewGame();
            Air.Set("vehicleFlightMode=delorean");
            var ap = Air.Seated(new Vector3(0f, 50f, 0f), g =>
            {
                var r = Air.Add(g, "Rotor").gameObject;
                r.AddComponent<HelicopterRotorSoundController>().rotorAudioSource = r.AddComponent<AudioSource>();
            });
            var heli = Air.Part<HelicopterRotorSoundController>(ap, "Rotor");
            var engine = (VPEngine)ap.vehicle.FindPart("engine");
            // From Vanilla the first tap goes to TVOL, which puts the prop sounds on the engine's
            // single gear and enables the rotor sound. The second tap returns to Vanilla with the
            // taxi sounds, and the rotor is disabled and silent.
            Air.Press(KeyCode.T);
            Assert.Equal("airplane_prop_accel", engine.gears.Single().accelSoundName);
            Assert.True(heli.enabled);
            Air.Press(KeyCode.T);
            Assert.Equal("airplane_taxi_accel", engine.gears.Single().accelSoundName);
            Assert.False(heli.enabled || heli.rotorAudioSource.isPlaying);
        }

        [Fact]
        public void FlightModeMutesOneShotsAndAnEngineWithoutUsableFlightGears()
        {
            Host.NewGame();
            // flightGear1 gets a value the code cannot use, and after 20 steps no looping sound
            // may have started.
            Air.Set("flightGear1=broken");
            var ap = (EntityAirplanePro)Host.SpawnSeated("vehicleAirplanePro");
            Engine.Step(20);
            Assert.Empty(Audio.Manager.Played.Where(h => h.loop).Select(h => h.soundName));
            ((VPEngine)ap.vehicle.FindPart("engine")).stopEngine(false);
            // With the engine stopped, two horn calls must leave exactly one "horn" in
            // PlayedOneShots.
            ap.PlayOneShot("horn");
            ap.PlayOneShot("horn");
            Assert.Equal(new[] { "horn" }, ap.PlayedOneShots);
        }

        [Fact]
        public void DriverVisibilityObjectFollowsTheDriverWithoutEnterExitTracks()
        {
            Host.NewGame();
            Air.Set("airplaneModeActiveParentPath=Pilot;enterExitAnim0=");
            var ap = Air.Spawn(new Vector3(0f, 50f, 0f), g => Air.Add(g, "Pilot"));
            GameObject pilot = ap.ModelTransform.Find("Pilot").gameObject;
            // The "Pilot" object is inactive while no one drives, and active one step after the
            // player takes seat 0.
            Engine.Step();
            Assert.False(pilot.activeSelf);
            Host.Player.StartAttachToEntity(ap, 0);
            Engine.Step();
            Assert.True(pilot.activeSelf);
        }

        [Fact]
        public void NoFuelGivesNoThrustAndAnUnpoweredTvolFalls()
        {
            Host.NewGame();
            Air.Set("startInTVOL=true");
            var ap = (EntityAirplanePro)Host.SpawnSeated("vehicleAirplanePro");
            // With an empty tank, holding Space and W for 50 steps must keep the spool at 0 and
            // let the TVOL fall faster than 5 m/s.
            ap.vehicle.fuelLevel = 0f;
            Input.Hold(KeyCode.Space);
            Input.Hold(KeyCode.W);
            Engine.Step(50);
            Assert.Equal(0f, Air.Spool(ap));
            Assert.True(ap.vehicleRB.velocity.y < -5f);
        }

        [Fact]
        public void VisualsSyncFromTheDriverThroughTheServerToRemoteCopies()
        {
            // Three games in turn: a client whose driver produces sync packages, a server that
            // applies the last one and relays it, and a client that applies the relay to a remote
            // copy.
            Host.NewGame(client: true);
            Air.Ground(99.3f); // a high runway: the gear retracts while the wheels roll
            Action<Transform> model = g => { foreach (string p in new[] { "M/AileronLeft", "M/AileronRight", "M/Prop", "M/Wheel" }) Air.Add(g, p); Air.Anim(g, "GameObject/M/Fuselage", "Airplaneanim"); };
            var ap = Air.Seated(new Vector3(0f, 100f, 0f), model);
            int id = ap.entityId;
            Input.Hold(KeyCode.D);
            Engine.Step(50);
            // Sent holds copies that ConnectionManager.Enqueue has already written and read back,
            // so the package used below has been through its own serialization. Fifty steps of D
            // must yield 8 or 9 of them.
            var sent = ConnectionManager.Instance.Sent.OfType<NetPackageAirplaneVisualsSync>().ToList();
            Assert.InRange(sent.Count, 8, 9);
            NetPackage pkg = sent.Last();

            Host.NewGame();
            // The server copy is spawned under the sender's entityId. Processing the package
            // directly must queue exactly one relayed package.
            var server = Air.Spawn(new Vector3(0f, 50f, 0f), model, id);
            pkg.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
            var relayed = ConnectionManager.Instance.Sent.OfType<NetPackageAirplaneVisualsSync>().Single();
            Engine.Step(25);
            Assert.True(Air.Angle(server.ModelTransform.Find("M/AileronLeft"), -30f, Vector3.forward) < 0.1f);

            Host.NewGame(client: true);
            Air.Ground(49.3f);
            var remote = Air.Spawn(new Vector3(0f, 50f, 0f), model, id);
            // Marked as a remote entity, as a copy seen by another client would be.
            remote.isEntityRemote = true;
            remote.vehicleRB.isKinematic = true; // the network moves it: rolling at 1 m/s
            remote.vehicleRB.velocity = Vector3.forward;
            relayed.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
            Engine.Step(60);
            Assert.True(Air.Angle(remote.ModelTransform.Find("M/AileronRight"), 30f, Vector3.forward) < 0.1f);
            Assert.Equal(1f, Air.Part<Animator>(remote, "GameObject/M/Fuselage").normalizedTime); // synced gear-up below 60 m
            // The prop and wheel must match the angles carried in the relayed package, read from
            // its fields.
            foreach (var (part, angle, axis) in new[] { ("M/Prop", "propAngle", Vector3.forward), ("M/Wheel", "wheelAngle", Vector3.right) })
                Assert.True(Air.Angle(remote.ModelTransform.Find(part), (float)Air.Get(relayed, angle), axis) < 0.1f, part + " " + Air.Get(relayed, angle));
        }

        [Theory]
        [InlineData("0.25", 75)]
        [InlineData("3", 0)]
        [InlineData("-1", 100)]
        [InlineData(null, 90)]
        public void PlayerTakesTheVehiclesDamagePercentClamped(string percent, int health)
        {
            Host.NewGame();
            // The expected health is 100 minus the 100 damage times the percent clamped to 0–1:
            // 0.25 gives 75, 3 gives 0 and -1 gives 100. With the property removed, the result
            // matches a 10% share.
            if (percent == null) Air.Props.Values.Remove("playerDamagePercent");
            else Air.Set("playerDamagePercent=" + percent);
            var ap = Host.SpawnSeated("vehicleAirplanePro");
            ap.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Crushing), 100, false);
            Assert.Equal(health, Host.Player.Health);
        }
    }
}
