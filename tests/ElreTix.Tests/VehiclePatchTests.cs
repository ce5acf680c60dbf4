/*
 * Tests for the mod's vehicle patches, each run in a fresh game from Host.NewGame: refuelling, the
 * turbo sound, wheel and panel damage, damage-stage roots with the critical stutter, seat IK, seat
 * switching, the underwater engine stop, the boat's mass feed and placement on water. A test
 * spawns vehicles by class or through the placeable item's spawn action, builds named placeholder
 * parts under the model so the patches can find them by name, then advances time with Engine.Step
 * and asserts. Held keys, the world, the network manager and audio history are shared game state
 * that each new game resets.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ElreTix.Tests
{
    public class VehiclePatchTests
    {
        /// <summary>
        /// Read through GameManager.Instance on every use, so it always follows the world of the
        /// latest Host.NewGame.
        /// </summary>
        static World W => GameManager.Instance.World;

        /// <summary>
        /// Same spot as Host.SpawnSeated, but nobody is seated.
        /// </summary>
        static EntityVehicle Spawn(string cls) => (EntityVehicle)W.SpawnEntity(cls, Vector3.up);

        /// <summary>
        /// Passing false to SetParent gives the child an identity pose in the parent's space; the
        /// name is what hit names and Find look for.
        /// </summary>
        static Transform Child(Transform parent, string name)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            return t;
        }

        /// <summary>
        /// Each part gets its own material, so its enabled flag and its property-block tint can be
        /// checked alone.
        /// </summary>
        static Renderer Mesh(Transform parent, string name)
        {
            var r = Child(parent, name).gameObject.AddComponent<MeshRenderer>();
            r.material = new Material(Shader.Find("Standard"));
            return r;
        }

        /// <summary>
        /// The part name goes in hitTransformName; the source defaults to Internal.
        /// </summary>
        static void Hit(EntityVehicle v, EnumDamageTypes type, string part, int strength, EnumDamageSource src = EnumDamageSource.Internal)
        {
            v.DamageEntity(new DamageSource(src, type) { hitTransformName = part }, strength, false);
        }

        /// <summary>
        /// Starting from 97, Refuel reports 3 and the bag loses exactly 3 cans of the expected
        /// kind: 5 - 3 = 2 of it remain and 10 - 3 = 7 cans overall, so the other kind is left
        /// alone.
        /// </summary>
        [Theory]
        [InlineData("vehicle6WD", "dieselCan")]
        [InlineData("vehicle4WS", "gasCan")]
        public void RefuelTakesTheVehiclesFuelItemOrElseTheGamesOwn(string cls, string fuel)
        {
            Host.NewGame();
            var v = Spawn(cls);
            v.vehicle.fuelLevel = 97f;
            var bag = new Bag();
            bag.AddItem(new ItemStack(ItemClass.GetItem("gasCan"), 5));
            bag.AddItem(new ItemStack(ItemClass.GetItem("dieselCan"), 5));
            Assert.Equal(3, v.vehicle.Refuel(bag));
            Assert.Equal(2, bag.GetItemCount(ItemClass.GetItem(fuel)));
            Assert.Equal(7, bag.GetItemCount(ItemClass.GetItem("gasCan")) + bag.GetItemCount(ItemClass.GetItem("dieselCan")));
        }

        /// <summary>
        /// With W and LeftShift held for 3 steps, vehicle4WS plays no turbo by default, vehicle6WD
        /// does, and "1" in disableTurboSound silences it.
        /// </summary>
        [Theory]
        [InlineData("vehicle4WS", null, false)]
        [InlineData("vehicle6WD", null, true)]
        [InlineData("vehicle6WD", "1", false)]
        public void TurboSoundIsSilencedOnlyOnVehiclesThatDisableIt(string cls, string disable, bool plays)
        {
            Host.NewGame();
            var v = Host.SpawnSeated(cls);
            // Set on the spawned vehicle's own properties after spawning, and the test still
            // expects it to take effect.
            if (disable != null) v.vehicle.Properties.Values["disableTurboSound"] = disable;
            Input.Hold(KeyCode.W);
            Input.Hold(KeyCode.LeftShift);
            Engine.Step(3);
            // The horn is played straight away to show that other one-shot sounds still get
            // through.
            v.PlayOneShot("vehicle_horn");
            Assert.Equal(plays, v.PlayedOneShots.Contains("vehicle_turbo"));
            Assert.Contains("vehicle_horn", v.PlayedOneShots);
        }

        /// <summary>
        /// The seeded roll punctures wheel 1: radius 0.3, suspension 0.12, stiffness 0.5 forward
        /// and 0.4 sideways, while wheel 0 keeps 0.5. Only the T1 tyre mesh hides, not rim R1 or
        /// tyre T0, and a bashing hit of 10 on Box2 hides that panel.
        /// </summary>
        [Fact]
        public void HitOnAWheelPuncturesItsTyreAndAStrongHitOnAPanelHidesItAgainOnTheVehicleLoadedBackUnderItsId()
        {
            Host.NewGame();
            var v = Host.SpawnSeated("vehicle4WS");
            Transform m = v.ModelTransform;
            Renderer tyre = Mesh(m, "T1"), rim = Mesh(m, "R1"), otherTyre = Mesh(m, "T0"), panel = Mesh(m, "Box2");
            v.rand = new GameRandom(1); // first roll 0.25: within the 70% chance
            Hit(v, EnumDamageTypes.Piercing, "Wheel1", 10);
            Hit(v, EnumDamageTypes.Bashing, "Box2", 10);
            Input.Hold(KeyCode.W);
            // Checking the friction after driving shows the punctured values outlast the rebuilt
            // curves.
            Engine.Step(5); // driven: each physics step rebuilds the friction curves
            WheelCollider w = v.wheels[1].wheelC;
            Assert.Equal(0.3f, w.radius, 3);
            Assert.Equal(0.12f, w.suspensionDistance, 3);
            Assert.Equal(0.5f, w.forwardFriction.stiffness, 3);
            Assert.Equal(0.4f, w.sidewaysFriction.stiffness, 3);
            Assert.Equal(0.5f, v.wheels[0].wheelC.radius);
            Assert.False(tyre.enabled);
            Assert.True(rim.enabled && otherTyre.enabled);
            Assert.False(panel.enabled);

            int id = v.entityId; // unloaded and loaded again under its id: a fresh vehicle, whole again
            v.MarkToUnload();
            Engine.Step();
            EntityFactory.nextEntityID = id;
            v = Spawn("vehicle4WS");
            Assert.Equal(id, v.entityId);
            tyre = Mesh(v.ModelTransform, "T1");
            panel = Mesh(v.ModelTransform, "Box2");
            v.rand = new GameRandom(1);
            Hit(v, EnumDamageTypes.Piercing, "Wheel1", 10);
            Hit(v, EnumDamageTypes.Bashing, "Box2", 10);
            Assert.Equal(0.3f, v.wheels[1].wheelC.radius, 3);
            Assert.False(tyre.enabled || panel.enabled);
        }

        /// <summary>
        /// Heat on a wheel, a wheel index the vehicle lacks, a bashing hit of only 4 and an
        /// External piercing hit that misses its roll all leave every radius at 0.5 and every panel
        /// shown.
        /// </summary>
        [Fact]
        public void HeatUnknownWheelsWeakHitsAndMissedRollsBreakNothingButACollisionBreaksOneRandomPanel()
        {
            Host.NewGame();
            var v = Spawn("vehicle4WS");
            // Four panels, Box0 to Box3, named like the Box2 hit in the test above.
            var panels = Enumerable.Range(0, 4).Select(i => Mesh(v.ModelTransform, "Box" + i)).ToArray();
            v.rand = new GameRandom(1); // a roll would puncture
            Hit(v, EnumDamageTypes.Heat, "Wheel0", 10);
            Hit(v, EnumDamageTypes.Piercing, "Wheel7", 10);
            Hit(v, EnumDamageTypes.Bashing, "Box1", 4);
            v.rand = new GameRandom(0); // first roll 0.73: misses
            Hit(v, EnumDamageTypes.Piercing, "Wheel0", 10, EnumDamageSource.External); // a bullet is no collision
            Assert.All(v.wheels, w => Assert.Equal(0.5f, w.wheelC.radius));
            Assert.All(panels, p => Assert.True(p.enabled));

            // No part name: the collision is known from its type and source alone, and
            // Assert.Single checks exactly one panel goes.
            Hit(v, EnumDamageTypes.Crushing, null, 10, EnumDamageSource.External);
            Assert.Single(panels, p => !p.enabled);
        }

        // A vehicle4WS placed from its item, whose model has the healthy, damaged and critical roots,
        // each with a tinted "body".
        static EntityVehicle Staged(out GameObject[] roots, out Renderer[] bodies)
        {
            string[] names = { "Healthy", "Damaged", "Critical" };
            // Registered under the class's Prefab name before the item spawns the vehicle, so that
            // spawn uses this model.
            Host.Model("vehicle4WS", root =>
            {
                Transform g = Child(root, "Graphics");
                foreach (string n in names) Mesh(Child(g, n), "body");
            });
            // The ground gives the look ray something to hit, and the 30° pitch points it down at
            // it.
            new GameObject("Ground").AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
            Host.Player.SetRotation(Quaternion.Euler(30f, 0f, 0f));
            // SpawnFromItem takes the only vehicle in the world, so this has to come before any
            // other spawn.
            var v = SpawnFromItem("vehicle4WSPlaceable");
            roots = names.Select(n => v.ModelTransform.Find(n).gameObject).ToArray();
            bodies = roots.Select(r => r.transform.Find("body").GetComponent<Renderer>()).ToArray();
            return v;
        }

        /// <summary>
        /// Samples the engine state after each of frames steps: a stutter shows up as both values,
        /// a dead engine as no true at all.
        /// </summary>
        static List<bool> EngineOver(EntityVehicle v, int frames)
        {
            var running = new List<bool>();
            for (int i = 0; i < frames; i++)
            {
                Engine.Step();
                running.Add(v.IsEngineRunning);
            }
            return running;
        }

        /// <summary>
        /// Host makes 25 steps half a second, so 30 steps covers one tint refresh. Health 500 shows
        /// only the Damaged root, also tinted, and 200 brings in Critical, a running engine that
        /// sometimes drops out, and a looping ui_denied sound that keeps playing.
        /// </summary>
        [Fact]
        public void DamageStagesShowTheirTintedRootAndInCriticalTheEngineStuttersAtReducedPowerWithTheBeepUntilFuelRunsOut()
        {
            Host.NewGame();
            var v = Staged(out var roots, out var bodies);
            // Spawned after Staged, since SpawnFromItem needs a lone vehicle.
            Spawn("vehicle4WS"); // an untinted one beside it
            Host.Player.StartAttachToEntity(v, 0);
            var mpb = new MaterialPropertyBlock();
            Engine.Step(30); // the tint is refreshed every 0.5 s
            bodies[0].GetPropertyBlock(mpb);
            Assert.Equal(Color.red, mpb.GetColor(Shader.PropertyToID("_Color")));
            v.Health = 500;
            Engine.Step(15);
            Assert.Equal(new[] { false, true, false }, roots.Select(r => r.activeSelf));
            bodies[1].GetPropertyBlock(mpb);
            Assert.Equal(Color.red, mpb.GetColor(Shader.PropertyToID("_Color")));

            v.Health = 200;
            var running = EngineOver(v, 100);
            Assert.True(roots[2].activeSelf);
            Assert.Contains(false, running);
            Assert.Contains(true, running);
            Assert.Contains(Audio.Manager.Played, h => h.soundName == "ui_denied" && h.loop && !h.stopped);

            Input.Hold(KeyCode.W); // full throttle gets criticalPowerMul (0.55) of the motor torque
            // One step so the throttle is applied before the checks begin.
            Engine.Step();
            for (int i = 0; i < 200; i++)
            {
                bool on = v.IsEngineRunning; // the wheels take their forces before the stutter's flip
                Engine.Step();
                // For example, with a MotorTorque of 1000, a running frame expects 550 and a
                // stuttered frame 0.
                Assert.Equal(on ? 0.55f * v.vehicle.MotorTorque : 0f, v.wheels[0].wheelC.motorTorque, 2);
            }
            while (!v.IsEngineRunning) Engine.Step();
            // One step on a near-empty tank runs it dry; refilling afterwards shows the engine
            // stays off for 100 frames.
            v.vehicle.fuelLevel = 0.0001f;
            Engine.Step();
            v.vehicle.fuelLevel = 50f;
            Assert.DoesNotContain(true, EngineOver(v, 100));
        }

        /// <summary>
        /// Back at 1000 health the Healthy root returns, the engine runs and every ui_denied sound
        /// is stopped. With nobody aboard, critical health gives no running frame and starts no
        /// beep.
        /// </summary>
        [Fact]
        public void LeavingCriticalRestoresTheEngineAndStopsTheBeepAndAnEmptyVehicleNeverStutters()
        {
            Host.NewGame();
            var v = Staged(out var roots, out _);
            Host.Player.StartAttachToEntity(v, 0);
            v.Health = 200;
            Engine.Step(30);
            v.Health = 1000;
            Engine.Step(15);
            Assert.True(roots[0].activeSelf);
            Assert.True(v.IsEngineRunning);
            Assert.All(Audio.Manager.Played.Where(h => h.soundName == "ui_denied"), h => Assert.True(h.stopped));

            Host.Player.SendDetach();
            v.Health = 200;
            Assert.DoesNotContain(true, EngineOver(v, 100));
            Assert.All(Audio.Manager.Played.Where(h => h.soundName == "ui_denied"), h => Assert.True(h.stopped));
        }

        /// <summary>
        /// The IK controller is absent on the attach frame and appears one step later with a
        /// LeftHand target on the steering wheel at (-0.2, 0.1, 0) and a RightFoot target under the
        /// model root.
        /// </summary>
        [Fact]
        public void SeatIKGivesTheRiderHandAndFootTargetsAFrameLaterAndGettingOutRemovesThem()
        {
            Host.NewGame();
            var v = Spawn("vehicle4WS");
            Transform wheel = Child(v.ModelTransform, "SteeringWheel");
            var p = Host.Player;
            p.StartAttachToEntity(v, 0);
            Assert.Null(p.emodel.GetComponentInChildren<IKController>(true));
            Engine.Step(1);
            var ik = p.emodel.GetComponentInChildren<IKController>(true);
            Assert.Equal(new[] { AvatarIKGoal.LeftHand, AvatarIKGoal.RightFoot }, ik.rig.Select(t => t.avatarGoal));
            Transform hand = ik.rig[0].transform;
            Assert.Same(wheel, hand.parent);
            Assert.Equal(new Vector3(-0.2f, 0.1f, 0f), hand.localPosition);
            Assert.Same(v.ModelTransform, ik.rig[1].transform.parent);

            p.SendDetach();
            Assert.Null(p.emodel.GetComponentInChildren<IKController>(true));
            // Unity's overloaded == is true for a destroyed object, which Assert.Null would not
            // see.
            Assert.True(hand == null);
            // Seat 1 gives no IK controller, even after a step.
            p.StartAttachToEntity(v, 1);
            Engine.Step(1);
            Assert.Null(p.emodel.GetComponentInChildren<IKController>(true));
        }

        /// <summary>
        /// The request goes through the connection manager, and after delivery the player is in
        /// seat 1 with seat 0 empty.
        /// </summary>
        [Fact]
        public void SwitchSeatRequestMovesThePlayerToAFreeSeatOnTheServer()
        {
            Host.NewGame();
            var v = Host.SpawnSeated("vehicle4WS");
            var cm = ConnectionManager.Instance;
            cm.SendToServer(NetPackageManager.GetPackage<NetPackageZenvovanVehicleSwitchSeat>().Setup(Host.Player.entityId, v.entityId, 1));
            cm.DeliverAll();
            Assert.Equal(1, v.FindAttachSlot(Host.Player));
            Assert.Null(v.GetAttached(0));
        }

        /// <summary>
        /// The player stays in seat 0 when seat 1 is taken, when the player id 9999 is unknown and
        /// when the vehicle id 9999 is unknown.
        /// </summary>
        [Fact]
        public void SwitchSeatRefusesATakenSeatAMissingEntityAndAClient()
        {
            var gm = Host.NewGame();
            var v = Host.SpawnSeated("vehicle4WS");
            var ann = new GameObject("Ann").AddComponent<EntityPlayer>();
            W.AddEntity(ann);
            ann.StartAttachToEntity(v, 1);
            gm.TrySwitchSeatServer(W, Host.Player.entityId, v.entityId, 1);
            gm.TrySwitchSeatServer(W, 9999, v.entityId, 0);
            gm.TrySwitchSeatServer(W, ann.entityId, 9999, 0);
            Assert.Equal(0, v.FindAttachSlot(Host.Player));
            Assert.Equal(1, v.FindAttachSlot(ann));

            ann.SendDetach();
            // Ann has left, so seat 1 is free and only the server check can block the move.
            ConnectionManager.Instance.IsServer = false;
            gm.TrySwitchSeatServer(W, Host.Player.entityId, v.entityId, 1);
            Assert.Equal(0, v.FindAttachSlot(Host.Player));
        }

        /// <summary>
        /// The vehicle sits at y 1 in water from -40 up to waterTop. With top 5 the car runs for 40
        /// steps (0.8 s) and is off by 80; with top 1, or as MyBoat, it keeps running.
        /// </summary>
        [Theory]
        [InlineData("vehicle4WS", 5, false)]
        [InlineData("vehicle4WS", 1, true)]
        [InlineData("MyBoat", 5, true)]
        public void EngineStopsOnceTheRoofHasBeenUnderWaterForItsDelayUnlessTheVehicleOptsOut(string cls, int waterTop, bool keepsRunning)
        {
            var gm = Host.NewGame();
            new GameObject("Ground").AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
            gm.World.SetWater(new Vector3i(-3, -40, -5), new Vector3i(3, waterTop, 5));
            var v = Host.SpawnSeated(cls);
            Engine.Step(40);
            Assert.True(v.IsEngineRunning);
            Engine.Step(40);
            Assert.Equal(keepsRunning, v.IsEngineRunning);
        }

        // The entity class spawned with the boat's mass component on its model's root.
        static EntityVehicle WithBoatPhysics(string cls)
        {
            Host.Model(cls, root => root.gameObject.AddComponent<BoatVariableCoM_Standalone>());
            return Spawn(cls);
        }

        /// <summary>
        /// A fuel level of 25 gives fuel01 0.25, ten diesel cans give a cargoMass of 30, and the
        /// rigidbody ends at 1860.
        /// </summary>
        [Fact]
        public void BoatGetsItsFuelFractionAndCargoWeight()
        {
            Host.NewGame();
            var boat = WithBoatPhysics("MyBoat");
            var com = boat.GetComponent<BoatVariableCoM_Standalone>();
            boat.vehicle.fuelLevel = 25f;
            boat.bag.AddItem(new ItemStack(ItemClass.GetItem("dieselCan"), 10));
            Host.Player.StartAttachToEntity(boat, 0);
            Engine.Step(15);
            Assert.Equal(0.25f, com.fuel01, 2);
            Assert.Equal(30f, com.cargoMass);
            Assert.Equal(1860f, boat.vehicleRB.mass, 0);
        }

        /// <summary>
        /// With baseMass 0 the prefab's 900 is used, and fuel and any cargo bring it to 930.
        /// </summary>
        [Fact]
        public void BoatWithoutABaseMassTakesItsPrefabRigidbodyMass()
        {
            Host.NewGame();
            Host.Model("MyBoat", root =>
            {
                root.gameObject.AddComponent<Rigidbody>().mass = 900f;
                root.gameObject.AddComponent<BoatVariableCoM_Standalone>().baseMass = 0f;
            });
            var boat = Spawn("MyBoat");
            boat.vehicle.fuelLevel = 25f;
            Host.Player.StartAttachToEntity(boat, 0);
            Engine.Step(15);
            Assert.Equal(930f, boat.vehicleRB.mass, 0);
        }

        [Fact]
        public void OnlyMyBoatIsFedAndAnUnloadedBoatIsForgotten()
        {
            Host.NewGame();
            // The patch's private static Cache, read by reflection and keyed by entity id.
            var cache = (IDictionary)typeof(BoatPatches).GetField("Cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var car = WithBoatPhysics("vehicle4WS");
            var boat = WithBoatPhysics("MyBoat");
            Host.Player.StartAttachToEntity(car, 0);
            Engine.Step(15);
            // The car carries the same component, yet it gets no fuel fraction and no cache entry.
            Assert.Equal(0f, car.GetComponent<BoatVariableCoM_Standalone>().fuel01);
            Assert.False(cache.Contains(car.entityId));
            Assert.True(cache.Contains(boat.entityId));

            boat.MarkToUnload();
            // Checked straight after MarkToUnload, without a step.
            Assert.False(cache.Contains(boat.entityId));
        }

        // Places the vehicle of a held item (with the given mods installed) along the player's look ray.
        internal static EntityVehicle SpawnFromItem(string item, params string[] mods)
        {
            // The item's first action has to be its vehicle spawn action.
            var action = (ItemActionSpawnVehicle)ItemClass.GetItemClass(item).Actions[0];
            Host.Player.inventory.holdingItemItemValue = ItemClass.GetItem(item);
            // With no mods this is an empty array.
            Host.Player.inventory.holdingItemItemValue.Modifications = mods.Select(m => ItemClass.GetItem(m)).ToArray();
            var data = new ItemActionSpawnVehicle.ItemActionDataSpawnVehicle { invData = new ItemInventoryData { world = W, holdingEntity = Host.Player } };
            action.ExecuteAction(data, true);
            // Null when nothing was placed; SingleOrDefault throws if more than one vehicle
            // exists.
            return W.Entities.list.OfType<EntityVehicle>().SingleOrDefault();
        }

        /// <summary>
        /// Water from x -5 to 5, y -3 to -1 and z 0 to 30, ahead of a player pitched down by
        /// lookDown.
        /// </summary>
        static void Lake(float lookDown)
        {
            W.SetWater(new Vector3i(-5, -3, 0), new Vector3i(5, -1, 30));
            Host.Player.SetRotation(Quaternion.Euler(lookDown, 0f, 0f));
        }

        [Fact]
        public void BoatSpawnsOnTheWaterSurfaceAlongTheLookRay()
        {
            Host.NewGame();
            Lake(30f);
            var boat = SpawnFromItem("vehicleMyBoatPlaceable");
            Assert.Equal("MyBoat", boat.EntityClass.entityClassName);
            // The ray at 30° meets the lake, and the boat lands 3 ahead at height 0.14.
            Assert.Equal(new Vector3(0f, 0.14f, 3f), boat.position);
        }

        [Fact]
        public void WaterSpawnNeedsRoomAndReachWhileLandVehiclesSpawnAsTheGameWould()
        {
            Host.NewGame();
            Lake(30f);
            // Pointed at water, a land vehicle's item places nothing.
            Assert.Null(SpawnFromItem("vehicle4WSPlaceable"));
            var pole = new GameObject("Pole").AddComponent<BoxCollider>();
            pole.transform.position = new Vector3(0f, 1.5f, 3f);
            pole.size = new Vector3(0.2f, 3f, 0.2f);
            // A pole standing in the landing spot blocks the boat.
            Assert.Null(SpawnFromItem("vehicleMyBoatPlaceable"));
            Object.DestroyImmediate(pole.gameObject);

            Lake(5f);
            // At 5° the ray meets the water too far away until placeOnWaterRange is raised to 25,
            // set under the lowercase key "myboat".
            Assert.Null(SpawnFromItem("vehicleMyBoatPlaceable"));
            Vehicle.PropertyMap["myboat"].Values["placeOnWaterRange"] = "25";
            Assert.NotNull(SpawnFromItem("vehicleMyBoatPlaceable"));
        }
    }
}
