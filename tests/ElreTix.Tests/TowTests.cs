/*
 * Covers hitching, rope towing, joint rebuilding and the network sync of the tow system. Tests
 * start a new game, lay a ground collider and seat the player in a tow truck or crane. Press gives
 * the hitch key one clean down edge, and most effects appear only after Engine.Step, so steps
 * follow the presses. While towed, the trailer runs with mass 200, no drag and released wheels; on
 * detach its mass returns to 800 along with its earlier drag. Switching ConnectionManager.IsServer
 * shows which side changes the tow state and which side only sends packages.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ElreTix.Tests
{
    public class TowTests
    {
        // Ground under the vehicles so the driven tower stands on its wheels.
        internal static void Ground()
        {
            // A 200 by 200 m box 1 m thick, placed so that its top is at y = 0.
            var g = new GameObject("Ground").AddComponent<BoxCollider>();
            g.size = new Vector3(200f, 1f, 200f);
            g.transform.position = new Vector3(0f, -0.5f, 0f);
        }

        static EntityVehicle Spawn(string cls, Vector3 pos) => (EntityVehicle)GameManager.Instance.World.SpawnEntity(cls, pos);

        // One press of the hitch key: released, held for a frame, released.
        static void Press()
        {
            // Releasing and stepping first makes the hold a new press even if H was already down.
            Input.Release(KeyCode.H);
            Engine.Step();
            Input.Hold(KeyCode.H);
            Engine.Step();
            Input.Release(KeyCode.H);
        }

        static bool Played(string sound) => Audio.Manager.Played.Any(h => h.soundName == sound);

        // Truck with a trailer whose hitch is 2 m from the truck's; steps until the joint is built.
        static (EntityVehicle truck, EntityVehicle trailer) Hitched()
        {
            Host.NewGame();
            Ground();
            var truck = Host.SpawnSeated("vehicleTowTruck");
            var trailer = Spawn("vehicleTrailer", new Vector3(0f, 1f, -6f));
            Press();
            // Steps at most 100 times, stopping as soon as the joint is on the trailer.
            for (int i = 0; i < 100 && trailer.GetComponent<ConfigurableJoint>() == null; i++) Engine.Step();
            return (truck, trailer);
        }

        static void Deliver(NetPackage pkg)
        {
            // Queues the package as if it came from a client with entity id 99, then applies it.
            ConnectionManager.Instance.Enqueue(pkg, new ClientInfo { entityId = 99 });
            ConnectionManager.Instance.DeliverAll();
        }

        [Fact]
        public void HitchKeyHitchesNearestTowableMovesItToTheHitchAndSecondPressRestoresIt()
        {
            Host.NewGame();
            Ground();
            var truck = Host.SpawnSeated("vehicleTowTruck");
            // The trailer stands 0.5 m to the side, yet after hitching it ends within 0.1 m of the
            // hitch.
            var trailer = Spawn("vehicleTrailer", new Vector3(0.5f, 1f, -6f));
            var rb = trailer.vehicleRB;
            // Drag, engine state and brake torque are set to non-default values so the test can
            // see the tow system overwrite them and then restore the drag.
            rb.drag = 0.4f;
            trailer.IsEngineRunning = true;
            var wheel = trailer.wheels[0].wheelC;
            wheel.brakeTorque = 50f;

            Press();
            Assert.True(VehicleTowSystem.IsTowing(truck));
            // Right after the press, the trailer is already towed with mass 200 and no drag,
            // before any joint exists.
            Assert.Equal(200f, rb.mass, 3);
            Assert.Equal(0f, rb.drag);
            Assert.Equal("Trailer attached", GameManager.Tooltips.Last());
            Assert.True(Played("ui_accepted"));
            ConfigurableJoint joint = null;
            // The joint appears only after the trailer has approached the hitch, which is allowed
            // up to 200 steps.
            for (int i = 0; i < 200 && joint == null; i++)
            {
                Engine.Step();
                joint = trailer.GetComponent<ConfigurableJoint>();
            }
            Assert.NotNull(joint);
            Assert.Same(truck.vehicleRB, joint.connectedBody);
            // On the truck the joint anchors 2 m behind and 0.3 m below its origin; the rebuild
            // test shows the trailer side at 2 m ahead.
            Assert.Equal(new Vector3(0f, -0.3f, -2f), joint.connectedAnchor);
            Assert.Equal(30f, joint.highAngularXLimit.limit);
            Assert.Equal(10f, joint.angularZLimit.limit);
            Assert.Equal(150f, joint.angularXDrive.positionSpring, 3);
            Assert.True(Vector3.Distance(truck.transform.TransformPoint(joint.connectedAnchor), trailer.transform.TransformPoint(joint.anchor)) < 0.1f);
            // While towed, the trailer's wheels have no brake torque or forward friction and its
            // engine is off.
            Assert.Equal(0f, wheel.brakeTorque);
            Assert.Equal(0f, wheel.forwardFriction.stiffness);
            Assert.False(trailer.IsEngineRunning);

            // The second press detaches and puts back the values from before hitching, including
            // the custom drag of 0.4.
            Press();
            Assert.False(VehicleTowSystem.IsTowing(truck));
            Assert.Null(trailer.GetComponent<ConfigurableJoint>());
            Assert.Equal(800f, rb.mass);
            Assert.Equal(0.4f, rb.drag);
            Assert.Equal("Trailer detached", GameManager.Tooltips.Last());
        }

        [Fact]
        public void SecondPressWhileTheTrailerIsStillApproachingFreesItsBodySoItFallsOntoItsWheels()
        {
            Host.NewGame();
            Ground();
            var truck = Host.SpawnSeated("vehicleTowTruck");
            // The trailer is spawned 2 m up, so after five steps it is still approaching the
            // hitch.
            var trailer = Spawn("vehicleTrailer", new Vector3(0f, 2f, -6f));
            Press();
            Engine.Step(5);
            Assert.True(trailer.GetComponent<VehicleTowSystem.TowedTrailerBehaviour>().isApproaching);

            Press();
            Assert.False(VehicleTowSystem.IsTowing(truck));
            // Detaching mid-approach turns kinematic off, so within 30 steps the trailer falls to
            // the ground with both wheels down.
            Assert.False(trailer.vehicleRB.isKinematic);
            Engine.Step(30);
            Assert.True(trailer.position.y < 1.2f);
            Assert.Equal(2, trailer.wheelsOnGround);
        }

        [Fact]
        public void RopeLowersMagnetThenHooksTowableInReachAndDrawsSaggingRopeFromXml()
        {
            Host.NewGame();
            Ground();
            var crane = Host.SpawnSeated("vehicleTowCrane");
            var trailer = Spawn("vehicleTrailer", new Vector3(0f, 1f, -7f));

            // The first press on the crane lowers the rope; after 100 steps it is still Deploying,
            // with its tip 3 m below the hitch at (0, 3, -2) in crane space.
            Press();
            Engine.Step(100);
            var rope = crane.GetComponent<TowRopeRenderer>();
            var lr = crane.GetComponentInChildren<LineRenderer>();
            Vector3 hitch = crane.transform.TransformPoint(new Vector3(0f, 3f, -2f));
            Assert.Equal(TowRopeRenderer.Phase.Deploying, rope.phase);
            Assert.True(Vector3.Distance(hitch + Vector3.down * 3f, rope.TipPosition) < 0.05f);
            // With no magnet in the model, a generated magnet follows the tip.
            Assert.Equal(rope.TipPosition, GameObject.Find("TowMagnet_Generated").transform.position);
            // The rope's look, 8 points, width 0.05 and red, comes from the crane's XML
            // properties.
            Assert.Equal(8, lr.positionCount);
            Assert.Equal(0.05f, lr.widthMultiplier);
            Assert.Equal(Color.red, lr.startColor);
            Assert.False(VehicleTowSystem.IsTowing(crane));

            // The second press hooks the trailer within reach; one step later the rope runs from
            // the hitch to the trailer point (0, -0.3, 2).
            Press();
            Engine.Step();
            Assert.True(VehicleTowSystem.IsTowing(crane));
            Assert.Equal(TowRopeRenderer.Phase.Attached, rope.phase);
            Vector3 a = lr.GetPosition(0), b = lr.GetPosition(7), mid = (lr.GetPosition(3) + lr.GetPosition(4)) * 0.5f;
            Assert.True(Vector3.Distance(hitch, a) < 1e-3f);
            Assert.True(Vector3.Distance(trailer.transform.TransformPoint(new Vector3(0f, -0.3f, 2f)), b) < 1e-3f);
            // The midpoint of points 3 and 4 lies more than 0.5 m below the middle of the straight
            // line between the ends, so the rope sags.
            Assert.True(mid.y < (a.y + b.y) * 0.5f - 0.5f);
        }

        [Fact]
        public void RopeLowersTheMagnetOfTheCranesModelAndTheIdleMagnetTurnsWithTheCrane()
        {
            Host.NewGame();
            Ground();
            // The crane model gets a TowMagnet node at (0, 1, 1), which the rope then moves
            // instead of generating a magnet.
            Host.Model("vehicleTowCrane", root => MG.Node(root, "TowMagnet", new Vector3(0f, 1f, 1f)));
            var crane = Host.SpawnSeated("vehicleTowCrane");
            Transform magnet = GameObject.Find("TowMagnet").transform;
            // Records the idle position in crane space for comparison after the turn.
            Vector3 idle = crane.transform.InverseTransformPoint(magnet.position);
            Press();
            Engine.Step(100);
            Assert.Equal(crane.GetComponent<TowRopeRenderer>().TipPosition, magnet.position);
            Assert.Null(GameObject.Find("TowMagnet_Generated"));

            Press();
            Engine.Step(100); // retracted: idle again
            // After a 180 degree turn, the idle magnet must stay at the same crane-local spot and
            // share the crane's rotation.
            crane.SetRotation(Quaternion.Euler(0f, 180f, 0f));
            Engine.Step();
            MG.Near(crane.transform.TransformPoint(idle), magnet.position);
            Assert.True(Quaternion.Angle(crane.transform.rotation, magnet.rotation) < 0.01f);
        }

        [Fact]
        public void TowedCargoStaysAwakeAndServerSendsItsSyncData()
        {
            // Hitched has already waited for the joint; Sent is cleared so only the packages of
            // the next 150 steps count.
            var (_, trailer) = Hitched();
            ConnectionManager.Instance.Sent.Clear();

            Engine.Step(150);

            // The towed trailer's body stays active and non-kinematic, so it keeps following the
            // joint.
            Assert.True(trailer.RBActive);
            Assert.False(trailer.vehicleRB.isKinematic);
            var syncs = ConnectionManager.Instance.Sent.OfType<NetPackageVehicleDataSync>().ToList();
            // More than 50 syncs go out in 150 steps, each for this trailer and with the same
            // flags.
            Assert.True(syncs.Count > 50);
            Assert.All(syncs, p => Assert.Equal((trailer.entityId, 32768), (p.entityId, p.syncFlags)));
        }

        [Fact]
        public void ClientPressSendsTowRequestThatTheServerAttachesAndDetaches()
        {
            Host.NewGame(client: true);
            Ground();
            var cm = ConnectionManager.Instance;
            var truck = Host.SpawnSeated("vehicleTowTruck");
            var trailer = Spawn("vehicleTrailer", new Vector3(0f, 1f, -6f));

            // On a client the press only sends a tow request; nothing is towed yet.
            Press();
            Assert.False(VehicleTowSystem.IsTowing(truck));
            Assert.Single(cm.Sent.OfType<NetPackageVehicleTowRequest>());
            // This world now plays the host's part for the request.
            cm.IsServer = true;
            // A client with id 99 gives the server someone to send the tow sync to.
            cm.Clients.Add(new ClientInfo { entityId = 99 });
            cm.DeliverAll();
            // Delivering the queued request as the server hitches the trailer to this truck and
            // sends one sync.
            Assert.Equal(truck.entityId, VehicleTowSystem.GetTowerIdForCargo(trailer.entityId));
            Assert.Single(cm.Sent.OfType<NetPackageVehicleTowSync>());

            cm.IsServer = false;
            cm.Sent.Clear();
            // Back as a client, the press sends the detach request, and the local state still
            // shows towing until the server handles it.
            Press();
            Assert.True(VehicleTowSystem.IsTowing(truck));
            cm.IsServer = true;
            cm.DeliverAll();
            Assert.False(VehicleTowSystem.IsTowing(truck));
        }

        [Fact]
        public void ServerRebuildsLostJointAndSaveAndCleanupDetachesEveryTow()
        {
            var (truck, trailer) = Hitched();
            // With a client connected and the joint removed, one step later the server rebuilds it
            // with the same bodies and anchor and sends exactly one sync.
            ConnectionManager.Instance.Clients.Add(new ClientInfo { entityId = 99 });
            Object.Destroy(trailer.GetComponent<ConfigurableJoint>());

            Engine.Step();
            var joint = trailer.GetComponent<ConfigurableJoint>();
            Assert.NotNull(joint);
            Assert.Same(truck.vehicleRB, joint.connectedBody);
            Assert.Equal(new Vector3(0f, -0.3f, 2f), joint.anchor);
            Assert.Single(ConnectionManager.Instance.Sent.OfType<NetPackageVehicleTowSync>());

            var rb = trailer.vehicleRB;
            // Stopping the game clears every tow link and restores the cargo mass to 800.
            GameManager.Stop();
            Assert.Equal(-1, VehicleTowSystem.GetTowerIdForCargo(trailer.entityId));
            Assert.Equal(800f, rb.mass);
        }

        [Fact]
        public void ServerRebuildsLostJointOfAnAerialTowAtTheRopeEndBelowTheHitch()
        {
            Host.NewGame();
            Ground();
            var crane = Host.SpawnSeated("vehicleTowCrane");
            // Marks the crane's hitch as aerial before the rope is lowered and the trailer is
            // hooked.
            crane.vehicle.Properties.Values["TowHitchAerial"] = "true";
            var trailer = Spawn("vehicleTrailer", new Vector3(0f, 1f, -7f));
            Press();
            Engine.Step(100);
            Press();
            for (int i = 0; i < 200 && trailer.GetComponent<ConfigurableJoint>() == null; i++) Engine.Step();
            Object.Destroy(trailer.GetComponent<ConfigurableJoint>());

            Engine.Step();
            // The 3 m rope hangs from the hitch at (0, 3, -2): the load stays at its end.
            MG.Near(new Vector3(0f, 0f, -2f), trailer.GetComponent<ConfigurableJoint>().connectedAnchor);
        }

        [Fact]
        public void TowHitchModTheVehicleLacksRefusesWithDeniedSoundAndATruckPlacedWithItHitches()
        {
            // Without the mod, the press is refused with a single tooltip naming the missing mod
            // and the denied sound; the same truck placed with the mod hitches.
            var truck = PlacedHitchModTruck();
            Press();
            Assert.False(VehicleTowSystem.IsTowing(truck));
            Assert.Equal("Required mod not installed: modVehicleTowHitch", GameManager.Tooltips.Single());
            Assert.True(Played("ui_denied"));

            truck = PlacedHitchModTruck("modVehicleTowHitch");
            Press();
            Assert.True(VehicleTowSystem.IsTowing(truck));
        }

        // A vehicleTowTruckHitchMod placed from its item, its driver seated, a trailer 6 m behind.
        static EntityVehicle PlacedHitchModTruck(params string[] mods)
        {
            Host.NewGame();
            Ground();
            Host.Player.SetRotation(Quaternion.Euler(30f, 0f, 0f));
            // Places the truck from its item with the given mods installed.
            var truck = VehiclePatchTests.SpawnFromItem("vehicleTowTruckHitchModPlaceable", mods);
            Host.Player.StartAttachToEntity(truck, 0);
            // The trailer is placed relative to wherever the placed truck ended up.
            Spawn("vehicleTrailer", truck.position + new Vector3(0f, 1f, -6f));
            return truck;
        }

        [Fact]
        public void SearchSkipsNonTowablesAndTakesTheNearestTowableWithinRadius()
        {
            Host.NewGame();
            Ground();
            var truck = Host.SpawnSeated("vehicleTowTruck");
            // A crane 4 m behind is closer, but it is not towable, so the search skips it.
            Spawn("vehicleTowCrane", new Vector3(0f, 1f, -4f));
            // The near trailer is closer to the truck than the far one; the one at z -8.2 lies
            // outside the search radius, as the final presses show.
            var far = Spawn("vehicleTrailer", new Vector3(3f, 1f, -6f));
            var near = Spawn("vehicleTrailer", new Vector3(-1.5f, 1f, -6f));
            var beyond = Spawn("vehicleTrailer", new Vector3(0f, 1f, -8.2f));

            Press();
            Assert.Equal(truck.entityId, VehicleTowSystem.GetTowerIdForCargo(near.entityId));
            Assert.Equal(-1, VehicleTowSystem.GetTowerIdForCargo(far.entityId));

            // With near and far unloaded, the first press detaches and the second finds only the
            // trailer beyond reach, so nothing is towed.
            near.MarkToUnload();
            far.MarkToUnload();
            Press();
            Press();
            Assert.False(VehicleTowSystem.IsTowing(truck));
        }

        [Fact]
        public void HoldingTheHitchKeyTogglesOnlyOnceAndAKeyHeldWhileMountingMustBeReleasedFirst()
        {
            Host.NewGame();
            Ground();
            Spawn("vehicleTrailer", new Vector3(0f, 1f, -6f));
            // H is held on foot before mounting; that held key must not count as a press once
            // seated.
            Input.Hold(KeyCode.H);
            Engine.Step(); // on foot with the key held
            var truck = Host.SpawnSeated("vehicleTowTruck");
            Engine.Step(5);
            Assert.False(VehicleTowSystem.IsTowing(truck));

            Input.Release(KeyCode.H);
            Engine.Step();
            // After a release, holding H for 20 steps toggles only once, which leaves a single
            // tooltip.
            Input.Hold(KeyCode.H);
            Engine.Step(20);

            Assert.True(VehicleTowSystem.IsTowing(truck));
            Assert.Single(GameManager.Tooltips);
        }

        [Fact]
        public void RopeWithNothingInReachRetractsToIdle()
        {
            Host.NewGame();
            Ground();
            var crane = Host.SpawnSeated("vehicleTowCrane");
            Press();
            Engine.Step(100);

            // With nothing towable in reach, the second press retracts the rope; 100 steps later
            // it is Idle and its line is hidden.
            Press();
            var rope = crane.GetComponent<TowRopeRenderer>();
            Assert.Equal(TowRopeRenderer.Phase.Retracting, rope.phase);
            Engine.Step(100);

            Assert.Equal(TowRopeRenderer.Phase.Idle, rope.phase);
            Assert.False(crane.GetComponentInChildren<LineRenderer>().enabled);
            Assert.False(VehicleTowSystem.IsTowing(crane));
        }

        [Fact]
        public void TowSyncOnClientLinksWithoutTouchingCargoPhysicsAndUnlinks()
        {
            Host.NewGame(client: true);
            var truck = Spawn("vehicleTowTruck", new Vector3(0f, 1f, 0f));
            var trailer = Spawn("vehicleTrailer", new Vector3(0f, 1f, -6f));

            // On a client, a tow sync links the two entities and marks the behaviour as client
            // side, but leaves the trailer's mass at 800.
            Deliver(NetPackageManager.GetPackage<NetPackageVehicleTowSync>().Setup(truck.entityId, trailer.entityId, true));
            Assert.True(VehicleTowSystem.IsTowed(trailer));
            Assert.True(trailer.GetComponent<VehicleTowSystem.TowedTrailerBehaviour>().isClientSide);
            Assert.Equal(800f, trailer.vehicleRB.mass);
            Assert.Equal("Trailer attached", GameManager.Tooltips.Last());

            Deliver(NetPackageManager.GetPackage<NetPackageVehicleTowSync>().Setup(truck.entityId, trailer.entityId, false));
            Assert.False(VehicleTowSystem.IsTowed(trailer));
            Assert.Null(trailer.GetComponent<VehicleTowSystem.TowedTrailerBehaviour>());
            Assert.Equal("Trailer detached", GameManager.Tooltips.Last());
        }

        [Fact]
        public void ServerSendsRopeDeployAndTipSyncsToClients()
        {
            Host.NewGame();
            // A connected client makes the server send rope packages.
            ConnectionManager.Instance.Clients.Add(new ClientInfo { entityId = 99 });
            Host.SpawnSeated("vehicleTowCrane");

            Press();
            // Over the press and 49 steps, about 51 steps in all, the deploy is sent once and the
            // tip is synced 10 or 11 times, roughly every fifth step.
            Engine.Step(49);

            var sent = ConnectionManager.Instance.Sent;
            Assert.Single(sent.OfType<NetPackageVehicleTowRopeDeploy>());
            Assert.InRange(sent.OfType<NetPackageVehicleTowRopeTipSync>().Count(), 10, 11);
        }

        [Fact]
        public void ClientRopeFollowsDeployAndTipPackagesOfTheServer()
        {
            Host.NewGame(client: true);
            var crane = Spawn("vehicleTowCrane", new Vector3(0f, 1f, 0f));
            var tip = new Vector3(1f, 2f, -3f);

            // On a client, a deploy package and a tip sync drive a remote rope; after 40 steps its
            // tip is within 0.01 of the synced point.
            Deliver(NetPackageManager.GetPackage<NetPackageVehicleTowRopeDeploy>().Setup(crane.entityId, true));
            Deliver(NetPackageManager.GetPackage<NetPackageVehicleTowRopeTipSync>().Setup(crane.entityId, tip));
            Engine.Step(40);
            var rope = crane.GetComponent<TowRopeRenderer>();
            Assert.True(rope.isRemote);
            Assert.Equal(TowRopeRenderer.Phase.Deploying, rope.phase);
            Assert.True(Vector3.Distance(tip, rope.TipPosition) < 0.01f);

            // A deploy package with false sends the rope straight to Idle, with no Retracting
            // phase.
            Deliver(NetPackageManager.GetPackage<NetPackageVehicleTowRopeDeploy>().Setup(crane.entityId, false));
            Assert.Equal(TowRopeRenderer.Phase.Idle, rope.phase);
        }
    }
}
