/*
 * Runs the mod's aircraft parts end to end: the rotor wash under spool, height, biome and water,
 * the loot arm that opens the container under the crosshair, buoyancy and the submarine's water
 * limit, steering-linked flaps on a four-wheeler, the MFD screens fed through material property
 * blocks, and wingtip vortices. Every test first calls Host.NewGame, directly or through the
 * Vortex helper. It then builds its scene, steps frames with Engine.Step and checks what the
 * components set. Vehicle settings go in as semicolon-separated key=value strings through Air.Set.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ElreTix.Tests
{
    public class AirplanePartsTests
    {
        /// <summary>
        /// Seats the player in an airplane placed at height y. Its model gets a Wash child holding
        /// the controller and a particle system at Wash/SandL. The helper then runs 40 frames
        /// before the checks. Passing true lets GetComponentInChildren find the controller even on
        /// an inactive object.
        /// </summary>
        private static RotorWashController SpawnWithWash(float y, string props)
        {
            Air.Set(props);
            var ap = Air.Seated(new Vector3(0f, y, 0f), g =>
            {
                Air.Add(g, "Wash/SandL").gameObject.AddComponent<ParticleSystem>();
                g.Find("Wash").gameObject.AddComponent<RotorWashController>();
            });
            Engine.Step(40);
            return ap.GetComponentInChildren<RotorWashController>(true);
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("rotorWashEnabled=false", false)]
        public void RotorWashFollowsSpoolHeightAndTheBiomeBelowUnlessTheVehicleTurnsItOff(string props, bool on)
        {
            Host.NewGame();
            Air.Ground(0f, 16).name = "terrainCollider"; // ground the wash accepts
            GameManager.Instance.World.Biome = new BiomeDefinition(BiomeDefinition.BiomeType.desert);
            var wash = SpawnWithWash(3f, "startInTVOL=true;" + props);
            // Intensity is checked in both rows, so it is worked out from spool and height even
            // with rotorWashEnabled=false. Only enabled, the desert emitter and currentAlpha
            // differ between the rows; currentAlpha sits at 0 instead of following intensity01.
            Assert.InRange(wash.intensity01, 0.55f, 0.7f);
            Assert.Equal("Desert", Air.Get(wash, "currentSurface").ToString());
            Assert.Equal(on, wash.enabled);
            Assert.Equal(on ? wash.intensity01 : 0f, (float)Air.Get(wash, "currentAlpha"), 3);
            Assert.Equal(on, wash.desert.left.isPlaying); // the airplane's switch to Desert never restarts a wash turned off
        }

        /// <summary>
        /// Rows: over water in TVOL the surface reads Water and intensity stays between 0.55 and
        /// 0.7. In plane mode (no startInTVOL), or at 30 m, the surface reads Forest and intensity
        /// stays between 0 and 0.15. The biome is snow in all three rows, so a snow biome reports
        /// the Forest surface.
        /// </summary>
        [Theory]
        [InlineData(3f, "startInTVOL=true", true, "Water", 0.55f)]
        [InlineData(3f, "", false, "Forest", 0f)]
        [InlineData(30f, "startInTVOL=true", false, "Forest", 0f)]
        public void RotorWashShowsWaterAndStaysOffInPlaneModeAndHigh(float y, string props, bool water, string surface, float min)
        {
            Host.NewGame();
            Air.Ground();
            GameManager.Instance.World.Biome = new BiomeDefinition(BiomeDefinition.BiomeType.snow);
            // Only the water row adds a ground on the Water layer; the other rows have the plain
            // ground alone.
            if (water) Air.Ground(0.5f, LayerMask.NameToLayer("Water"));
            var wash = SpawnWithWash(y, props);
            Assert.InRange(wash.intensity01, min, min + 0.15f);
            Assert.Equal(surface, Air.Get(wash, "currentSurface").ToString());
        }

        // A crate block 5 m in front of the seated player's camera, under its crosshair.
        private static TileEntityComposite Crate(string props, bool locked = false)
        {
            Air.Set(props);
            Host.SpawnSeated("vehicleAirplanePro");
            Engine.Step();
            Transform cam = Camera.main.transform;
            var crate = new GameObject("Crate").AddComponent<BoxCollider>();
            // The crate only needs a collider where the camera's ray meets it; the tile entity is
            // registered separately below.
            crate.transform.position = cam.position + cam.forward * 5.5f;
            var te = new TileEntityComposite { lootListName = "crate" };
            if (locked) te.Features.Add(new TEFeatureLockable { Locked = true });
            // Origin.position is added before the block position is taken, so the tile entity is
            // keyed by world coordinates while the collider sits in scene coordinates. The
            // shifted-origin test checks that the loot arm makes the same conversion from what it
            // hits.
            GameManager.Instance.World.SetTileEntity(World.worldToBlockPos(crate.transform.position + Origin.position), te);
            Engine.Step();
            return te;
        }

        [Fact]
        public void LootArmHintsAndFOpensTheContainerUnderTheCrosshairOnAShiftedOrigin()
        {
            Host.NewGame();
            // With the origin shifted by (64, 0, 32), scene and world positions differ, so a
            // lookup that left out Origin.position would miss the tile entity.
            Origin.position = new Vector3(64f, 0f, 32f);
            var te = Crate("");
            Assert.Contains("[F] Loot", GameManager.Tooltips);
            Air.Press(KeyCode.F);
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(Host.Player);
            // Success means exactly one window, "looting", is open, the loot container is the very
            // tile entity placed by Crate, and that entity is marked as being accessed.
            Assert.Equal(new[] { "looting" }, ui.windowManager.Opened);
            Assert.Same(te, ui.xui.LootContainer);
            Assert.True(te.IsUserAccessing());
        }

        /// <summary>
        /// Rows: a locked crate and a crate in use are each refused with their own message.
        /// lootArm_enabled=false, or lootArm_range=3 with the crate about 5.5 m ahead, gives no
        /// hint at all. No row opens a window.
        /// </summary>
        [Theory]
        [InlineData("", true, false, "Container is locked")]
        [InlineData("", false, true, "Container is in use")]
        [InlineData("lootArm_enabled=false", false, false, null)]
        [InlineData("lootArm_range=3", false, false, null)]
        public void LootArmRefusesLockedUsedDisabledAndFarContainers(string props, bool locked, bool inUse, string said)
        {
            Host.NewGame();
            var te = Crate(props, locked);
            te.SetUserAccessing(inUse);
            Air.Press(KeyCode.F);
            Assert.Empty(LocalPlayerUI.GetUIForPlayer(Host.Player).windowManager.Opened);
            // Distinct drops repeats from frame to frame. Assert.Equal keeps order, so a refused
            // crate must show the hint first and the reason after it.
            Assert.Equal(said == null ? new string[0] : new[] { "[F] Loot", said }, GameManager.Tooltips.Distinct());
        }

        [Fact]
        public void BuoyancyHoldsAnEmptyAirplaneOrSubAndTheSubLimitKeepsADrivenOneUnder()
        {
            Host.NewGame();
            World w = GameManager.Instance.World;
            // This water volume, from block (-5, -20, -5) to (5, 9, 5), is set again for the
            // second half, and the spawns at y 1 sit inside it.
            w.SetWater(new Vector3i(-5, -20, -5), new Vector3i(5, 9, 5));
            var floating = (EntityVehicle)w.SpawnEntity("vehicleAirplanePro", new Vector3(0f, 1f, 0f));
            var drifting = (EntityVehicle)w.SpawnEntity("vehicleAirplaneSub", new Vector3(2f, 1f, 0f));
            drifting.vehicleRB.velocity = new Vector3(0f, 0f, 2f); // left moving under water
            Engine.Step(50);
            // The empty airplane floats, staying between 0.7 and 1 m high and slowing below 0.25
            // m/s.
            Assert.InRange(floating.transform.position.y, 0.7f, 1f);
            Assert.True(floating.vehicleRB.velocity.magnitude < 0.25f);
            // Starting at z 0 with 2 m/s, the empty sub must come to rest within 0.3 m.
            Assert.InRange(drifting.transform.position.z, 0f, 0.3f);
            Assert.Equal(1f, drifting.transform.position.y, 2); // in TVOL, without gravity, it holds its height

            Host.NewGame();
            GameManager.Instance.World.SetWater(new Vector3i(-5, -20, -5), new Vector3i(5, 9, 5));
            // In a fresh game with the same water, a seated sub is moved to y 5 and Space is held
            // for 150 frames. The top of its bounding box must end between 8.5 and 9.3, near the
            // top block of the water, with the engine still running.
            var sub = (EntityAirplanePro)Host.SpawnSeated("vehicleAirplaneSub");
            sub.SetPosition(new Vector3(0f, 5f, 0f));
            Input.Hold(KeyCode.Space);
            Engine.Step(150);
            Assert.InRange(sub.boundingBox.max.y, 8.5f, 9.3f);
            Assert.True(sub.IsEngineRunning);
        }

        /// <summary>
        /// Rows: water present but buoyancy_enabled=false, and no water with buoyancy on. In both,
        /// the airplane dropped at y 1 must end below 0.
        /// </summary>
        [Theory]
        [InlineData("buoyancy_enabled=false", true)]
        [InlineData("", false)]
        public void BuoyancyHoldsOnlyWhenEnabledAndOnWater(string props, bool water)
        {
            Host.NewGame();
            Air.Set(props);
            World w = GameManager.Instance.World;
            if (water) w.SetWater(new Vector3i(-5, -20, -5), new Vector3i(5, 9, 5));
            var ap = w.SpawnEntity("vehicleAirplanePro", new Vector3(0f, 1f, 0f));
            Engine.Step(50);
            Assert.True(ap.transform.position.y < 0f);
        }

        [Fact]
        public void SubWithoutWaterStopsItsEngineAndCannotClimb()
        {
            Host.NewGame();
            var sub = (EntityAirplanePro)Host.SpawnSeated("vehicleAirplaneSub");
            Input.Hold(KeyCode.Space);
            // With no water at all, holding Space for 30 frames leaves the sub's engine stopped
            // and the sub below y 1.
            Engine.Step(30);
            Assert.False(sub.IsEngineRunning);
            Assert.True(sub.transform.position.y < 1f);
        }

        // A seated vehicle4WS whose model holds the named flaps; returns its model.
        private static Transform FourWheelerWith(params string[] flaps)
        {
            Air.Ground();
            // Each flap path is added under Graphics/ in the vehicle4WS model before the vehicle
            // is spawned.
            Host.Model("vehicle4WS", g => { foreach (string f in flaps) Air.Add(g, "Graphics/" + f); });
            return Host.SpawnSeated("vehicle4WS").ModelTransform;
        }

        [Fact]
        public void VanillaFlapsTurnWithTheSteering()
        {
            Host.NewGame();
            Transform g = FourWheelerWith("Flaps/L", "Flaps/R"), l = g.Find("Flaps/L"), r = g.Find("Flaps/R");
            Input.Hold(KeyCode.D);
            Engine.Step(30);
            // With no flap settings, holding D for 30 frames turns the left flap to +30 degrees
            // and the right to -30 about X. Releasing D returns them to 0.
            Assert.True(Air.Angle(l, 30f, Vector3.right) < 0.1f);
            Assert.True(Air.Angle(r, -30f, Vector3.right) < 0.1f);
            Input.Release(KeyCode.D);
            Engine.Step(30);
            Assert.True(Air.Angle(l, 0f, Vector3.right) < 0.1f);
        }

        [Fact]
        public void VanillaFlapsTakeTheirAngleAndMultiplierAndWarnOfMissingPaths()
        {
            Host.NewGame();
            Air.Set("vanillaFlapAngle=10;vanillaFlapLeft0Multiplier=-2", "vehicle4ws");
            Transform l = FourWheelerWith("Flaps/L").Find("Flaps/L");
            Input.Hold(KeyCode.A);
            Engine.Step(30);
            // vanillaFlapAngle=10 and a left multiplier of -2 give 20 degrees. That is 10 times
            // -2, with A taking the opposite sign to D, which gave the left flap +30 in the test
            // above.
            Assert.True(Air.Angle(l, 20f, Vector3.right) < 0.1f);
            // The model holds only Flaps/L, so the log must name the missing Flaps/R path.
            Assert.Contains(Log.Lines, s => s.Contains("Vanilla flap path no encontrado: Flaps/R"));
        }

        /// <summary>
        /// Reads a float from the renderer's property block, looked up by property name through
        /// Shader.PropertyToID.
        /// </summary>
        private static float Mpb(Renderer r, string prop)
        {
            var b = new MaterialPropertyBlock();
            r.GetPropertyBlock(b);
            return b.GetFloat(Shader.PropertyToID(prop));
        }

        [Fact]
        public void MfdScreensShowTheFlightValuesWhileTheLocalPlayerDrives()
        {
            Host.NewGame();
            var ap = Air.Spawn(new Vector3(0f, 50f, 0f), g =>
            {
                // Both screens share one material, so each renderer's values are told apart only
                // through its own property block.
                var m = new Material(Shader.Find("MFD"));
                Air.Add(g, "Cockpit/MFD").gameObject.AddComponent<MeshRenderer>().material = m;
                Air.Add(g, "Cockpit/Status").gameObject.AddComponent<MeshRenderer>().material = m;
            });
            MeshRenderer pfd = Air.Part<MeshRenderer>(ap, "Cockpit/MFD"), status = Air.Part<MeshRenderer>(ap, "Cockpit/Status");
            Engine.Step();
            // Before anyone drives, the screen stays disabled.
            Assert.False(pfd.enabled);

            Host.Player.StartAttachToEntity(ap, 0);
            Input.Hold(KeyCode.W);
            Engine.Step(20);
            Assert.True(pfd.enabled && status.enabled);
            Assert.Equal(ap.position.y, Mpb(pfd, "_Alt"), 3);
            // _Alt is the vehicle's height. _Speed is in km/h: the rigidbody speed in m/s times
            // 3.6.
            Assert.Equal(ap.vehicleRB.velocity.magnitude * 3.6f, Mpb(pfd, "_Speed"), 2);
            Assert.Equal(5f, Mpb(status, "_Page"));
            Assert.Equal(ap.vehicle.GetFuelPercent(), Mpb(status, "_Fuel01"), 4);
            // The status screen reads page 5, full hull, left engine OK and plane mode (TVOL 0).
            // Its left engine value equals the spool that Air.Spool reports.
            Assert.Equal((1f, 1f, 0f), (Mpb(status, "_Hull01"), Mpb(status, "_EngLOk"), Mpb(status, "_ModeTVOL")));
            Assert.Equal(Air.Spool(ap), Mpb(status, "_EngL01"), 4);
            foreach (float hdg in new[] { 0f, 90f }) // 10° nose-up, 20° right bank, heading north and east
            {
                ap.transform.rotation = Quaternion.Euler(-10f, hdg, -20f);
                // Angular velocity is zeroed so the step does not turn the set attitude before the
                // screens read it. Both headings must give pitch 10 and roll 20, so the readings
                // must not depend on heading.
                ap.vehicleRB.angularVelocity = Vector3.zero;
                Engine.Step();
                Assert.Equal((10f, 20f), (System.MathF.Round(Mpb(pfd, "_PitchDeg")), System.MathF.Round(Mpb(pfd, "_RollDeg"))));
            }

            Host.Player.SendDetach();
            Engine.Step();
            // Detaching turns the screen off and sets _MFDActive back to 0.
            Assert.False(pfd.enabled);
            Assert.Equal(0f, Mpb(pfd, "_MFDActive"));
        }

        /// <summary>
        /// Builds a jet at height y with no gravity, angular drag 0, the given forward speed and a
        /// steady yaw of 1 rad/s. It runs 100 frames and returns the right emitter. Both emitters
        /// must be playing even in rows that expect a rate of 0.
        /// </summary>
        private static ParticleSystem Vortex(float y, float speed)
        {
            Host.NewGame();
            Air.Ground();
            var go = new GameObject("Jet");
            // The object stays inactive until fxLeft and fxRight are set, so the controller starts
            // with its emitters in place.
            go.SetActive(false);
            var rb = go.AddComponent<Rigidbody>();
            rb.useGravity = false;
            rb.angularDrag = 0f;
            var v = go.AddComponent<WingtipVortexController>();
            v.fxLeft = Air.Add(go.transform, "L").gameObject.AddComponent<ParticleSystem>();
            v.fxRight = Air.Add(go.transform, "R").gameObject.AddComponent<ParticleSystem>();
            go.transform.position = new Vector3(0f, y, 0f);
            go.SetActive(true);
            rb.velocity = new Vector3(0f, 0f, speed);
            rb.angularVelocity = new Vector3(0f, 1f, 0f);
            Engine.Step(100);
            Assert.True(v.fxLeft.isPlaying && v.fxRight.isPlaying);
            return v.fxRight;
        }

        [Fact]
        public void WingtipVorticesGrowWithSpeedAndTurnRateNearTheGround()
        {
            ParticleSystem fx = Vortex(10f, 40f);
            // At 40 m/s the intensity is (40 - 18) / (55 - 18) * 0.75 = 0.446. That gives a rate
            // of about 15.61, a start size of about 0.284 and a start speed of about 1.314.
            float i = (40f - 18f) / (55f - 18f) * 0.75f;
            Assert.Equal(35f * i, fx.emission.rateOverTime.constant, 2);
            Assert.Equal(0.15f + 0.3f * i, fx.main.startSize.constant, 3);
            Assert.Equal(0.6f + 1.6f * i, fx.main.startSpeed.constant, 3);
        }

        /// <summary>
        /// Rows: 100 m up, standing still, and 15 m/s, which is below the 18 m/s where the
        /// intensity above starts. Each row leaves the rate at 0.
        /// </summary>
        [Theory]
        [InlineData(100f, 40f)]
        [InlineData(10f, 0f)]
        [InlineData(10f, 15f)]
        public void WingtipVorticesStayOffHighSlowOrStill(float y, float speed)
        {
            Assert.Equal(0f, Vortex(y, speed).emission.rateOverTime.constant, 3);
        }
    }
}
