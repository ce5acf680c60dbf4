/*
 * Checks vehicles carried on a carrier's bed: loading when the driver gets out on the bed,
 * following the carrier's pose, release by a player, by death or by unload, and the packages
 * between server and clients. Carrier builds a tow truck with a "Carrier" box collider, OnBed
 * places a crane above that bed with the player driving, and Loaded makes the player get out
 * there. Deliver writes and reads each package through ConnectionManager.Enqueue as if sent by
 * client 99, then runs DeliverAll. Replies queued while processing stay in Sent, which is what the
 * asserts count.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ElreTix.Tests
{
    public class CarrierTests
    {
        static ConnectionManager Cm => ConnectionManager.Instance;

        static EntityVehicle Spawn(string cls, Vector3 pos) => (EntityVehicle)GameManager.Instance.World.SpawnEntity(cls, pos);

        // The tow truck as a carrier: its placeholder model holds the "Carrier" bed (top at y 1.25).
        static EntityVehicle Carrier(Vector3 pos)
        {
            Host.Model("vehicleTowTruck", root =>
            {
                // The bed sits 1 m up and 1 m back with a height of 0.5 m, so its top is at 1.25.
                // Around the truck it spans x -1.5 to 1.5 and z -4 to 2.
                var bed = new GameObject("Carrier").AddComponent<BoxCollider>();
                bed.transform.SetParent(root, false);
                bed.transform.localPosition = new Vector3(0f, 1f, -1f);
                bed.size = new Vector3(3f, 0.5f, 6f);
            });
            return Spawn("vehicleTowTruck", pos);
        }

        // A carrier and a driven vehicle (the crane) standing on its bed.
        static (EntityVehicle carrier, EntityVehicle cargo) OnBed(bool client = false, float x = 0f, float y = 2.3f)
        {
            Host.NewGame(client);
            var carrier = Carrier(Vector3.zero);
            // By default (x, 2.3, -1) puts the crane above the middle of the bed. The
            // beside-or-above theory moves it to x 3.2, past the edge at 1.5, or up to y 5.
            var cargo = Spawn("vehicleTowCrane", new Vector3(x, y, -1f));
            Host.Player.StartAttachToEntity(cargo, 0);
            return (carrier, cargo);
        }

        // The player gets out on the bed: the vehicle is loaded.
        static EntityVehicle Loaded(out EntityVehicle carrier)
        {
            EntityVehicle cargo;
            (carrier, cargo) = OnBed();
            Host.Player.SendDetach();
            return cargo;
        }

        static void Deliver(NetPackage pkg)
        {
            // Sent is not cleared first, so packages queued earlier in the test are processed here
            // too.
            Cm.Enqueue(pkg, new ClientInfo { entityId = 99 });
            Cm.DeliverAll();
        }

        /// <summary>
        /// An attach or release notice with a sequence number and the cargo's offset in the
        /// carrier's frame, with identity rotation.
        /// </summary>
        static NetPackageVehicleCarrierNotify Notify(VehicleCarrierAction a, EntityVehicle carrier, EntityVehicle cargo, int seq, Vector3 offset) =>
            NetPackageManager.GetPackage<NetPackageVehicleCarrierNotify>().Setup(a, carrier.entityId, cargo.entityId, false, seq, offset, Quaternion.identity);

        /// <summary>
        /// A full state for one carrier: a sequence number and one entry per cargo, where zero
        /// entries gives a state with no cargo.
        /// </summary>
        static NetPackageVehicleCarrierStateSync State(EntityVehicle carrier, int seq, params (EntityVehicle cargo, Vector3 offset)[] entries) =>
            NetPackageManager.GetPackage<NetPackageVehicleCarrierStateSync>().Setup(carrier.entityId, seq,
                entries.Select(e => new VehicleCarrierStateEntry { cargoId = e.cargo.entityId, localOffset = e.offset, localRot = Quaternion.identity }).ToList());

        /// <summary>
        /// Everything loading changed must be back: not cargo, active, dynamic, colliding, gravity
        /// on and mass 1.
        /// </summary>
        static void AssertFree(EntityVehicle v)
        {
            Assert.False(VehicleCarrier.IsCargoVehicle(v));
            Assert.True(v.gameObject.activeSelf);
            Assert.False(v.vehicleRB.isKinematic);
            Assert.True(v.vehicleRB.detectCollisions);
            Assert.True(v.vehicleRB.useGravity);
            Assert.Equal(1f, v.vehicleRB.mass);
        }

        [Fact]
        public void GettingOutOnCarrierBedFreezesVehicleAsCargoAndServerTellsClients()
        {
            var (carrier, cargo) = OnBed();
            // Client 99 is registered before getting out. Sent is cleared after the warm-up steps
            // so only packages caused by getting out are counted.
            Cm.Clients.Add(new ClientInfo { entityId = 99 });
            cargo.IsEngineRunning = true;
            Engine.Step(5);
            Cm.Sent.Clear();

            Host.Player.SendDetach();

            // Loading freezes the crane: it becomes kinematic with no collisions or gravity, its
            // engine is off and its physics object is inactive. Exactly one Notify and one
            // StateSync are sent.
            var rb = cargo.vehicleRB;
            Assert.True(VehicleCarrier.IsCargoVehicle(cargo));
            Assert.True(VehicleCarrier.IsCarrierWithCargo(carrier));
            Assert.True(rb.isKinematic);
            Assert.False(rb.detectCollisions);
            Assert.False(rb.useGravity);
            Assert.False(cargo.IsEngineRunning);
            Assert.False(cargo.PhysicsTransform.gameObject.activeSelf);
            Assert.Single(Cm.Sent.OfType<NetPackageVehicleCarrierNotify>());
            Assert.Single(Cm.Sent.OfType<NetPackageVehicleCarrierStateSync>());
        }

        [Fact]
        public void CargoFollowsTheCarrierPoseAtItsOffsetAndSkipsItsOwnMovement()
        {
            var cargo = Loaded(out var carrier);
            // The cargo's own motion is set, but it must have no effect.
            cargo.motion = new Vector3(1f, 0f, 0f);

            carrier.SetPosition(new Vector3(5f, 0f, 3f));
            carrier.SetRotation(Quaternion.Euler(0f, 90f, 0f));
            Engine.Step(3);

            // Worked offset: the crane sat at (0, 2.3, -1) on a truck at the origin. Turned 90°
            // about y, that offset becomes (-1, 2.3, 0), and adding the truck's (5, 0, 3) gives
            // (4, 2.3, 3). The position and transform must agree, and the crane must share the
            // truck's rotation.
            Assert.True(Vector3.Distance(new Vector3(4f, 2.3f, 3f), cargo.position) < 1e-3f);
            Assert.True(Vector3.Distance(cargo.position, cargo.transform.position) < 1e-3f);
            Assert.True(Quaternion.Angle(carrier.transform.rotation, cargo.transform.rotation) < 0.01f);
            Assert.True(cargo.vehicleRB.isKinematic);
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 0)]
        public void PlayerTakingCargoReleasesItInPlaceWithPhysicsRestored(bool local, int seat)
        {
            var cargo = Loaded(out _);
            Vector3 at = cargo.position;
            Entity player = Host.Player;
            // Either the host player or a second player added to the world takes the cargo, and
            // both must release it where it stands.
            if (!local)
            {
                player = new GameObject("RemotePlayer").AddComponent<EntityPlayer>();
                GameManager.Instance.World.AddEntity(player);
            }

            player.StartAttachToEntity(cargo, seat);

            AssertFree(cargo);
            Assert.True(Vector3.Distance(at, cargo.position) < 1e-3f);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void KillingOrUnloadingTheCarrierReleasesItsCargo(bool kill)
        {
            var cargo = Loaded(out var carrier);

            // Either 100000 damage or unloading the truck must free the crane and leave the truck
            // without cargo.
            if (kill) carrier.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Crushing), 100000, false);
            else carrier.MarkToUnload();

            AssertFree(cargo);
            Assert.False(VehicleCarrier.IsCarrierWithCargo(carrier));
        }

        [Fact]
        public void ClientAppliesNotifiesAndOnlyNewerStateSyncs()
        {
            Host.NewGame(client: true);
            var carrier = Carrier(new Vector3(2f, 0f, 0f));
            var cargo = Spawn("vehicleTowCrane", new Vector3(9f, 0f, 9f));
            var up = new Vector3(0f, 2f, -1f);
            // Riding seat 1 of the carrier for 20 steps must make the client ask once for the
            // carrier's state.
            Host.Player.StartAttachToEntity(carrier, 1);
            Engine.Step(20);
            Assert.Single(Cm.Sent.OfType<NetPackageVehicleCarrierStateRequest>());

            // Attach with offset (0, 2, -1) on the truck at (2, 0, 0) puts the crane at (2, 2,
            // -1).
            Deliver(Notify(VehicleCarrierAction.Attach, carrier, cargo, 1, up));
            Assert.True(VehicleCarrier.IsCargoVehicle(cargo));
            Assert.Equal(new Vector3(2f, 2f, -1f), cargo.position);

            // A state with sequence 1, not newer than the notice's 1, and no entries leaves the
            // crane loaded. Sequence 2 then moves it to offset (0, 2, 1), which is (2, 2, 1) after
            // a step.
            Deliver(State(carrier, 1));
            Assert.True(VehicleCarrier.IsCargoVehicle(cargo));
            Deliver(State(carrier, 2, (cargo, new Vector3(0f, 2f, 1f))));
            Engine.Step();
            Assert.Equal(new Vector3(2f, 2f, 1f), cargo.position);

            // A release with sequence 3 frees it completely.
            Deliver(Notify(VehicleCarrierAction.Release, carrier, cargo, 3, up));
            AssertFree(cargo);
        }

        [Theory]
        [InlineData(3.2f, 2.3f)]
        [InlineData(0f, 5f)]
        public void GettingOutBesideOrHighAboveTheBedLoadsNothing(float x, float y)
        {
            var (carrier, cargo) = OnBed(x: x, y: y);

            // Getting out beside the bed or 5 m above it must load nothing and leave the crane
            // active.
            Host.Player.SendDetach();

            Assert.False(VehicleCarrier.IsCargoVehicle(cargo));
            Assert.False(VehicleCarrier.IsCarrierWithCargo(carrier));
            Assert.True(cargo.gameObject.activeSelf);
        }

        [Fact]
        public void ClientGettingOutOnBedRequestsTheLoadFromTheServer()
        {
            var (carrier, cargo) = OnBed(client: true);

            // A client does not load on its own; it sends one request.
            Host.Player.SendDetach();
            Assert.False(VehicleCarrier.IsCargoVehicle(cargo));
            Assert.Single(Cm.Sent.OfType<NetPackageVehicleCarrierRequest>());
            // This world now plays the host's part for the request.
            Cm.IsServer = true;
            // DeliverAll processes the queued request in this same world, now acting as server, so
            // the crane becomes cargo.
            Cm.DeliverAll();

            Assert.True(VehicleCarrier.IsCargoVehicle(cargo));
            Assert.True(VehicleCarrier.IsCarrierWithCargo(carrier));
        }

        [Fact]
        public void ServerAnswersAttachStateAndReleaseLastRequests()
        {
            Host.NewGame();
            Cm.Clients.Add(new ClientInfo { entityId = 99 });
            var carrier = Carrier(Vector3.zero);
            var cargo = Spawn("vehicleTowCrane", new Vector3(0f, 2.3f, -1f));

            // An attach request that names carrier 0 still loads the crane standing on the bed.
            // The server must send one Notify and one StateSync.
            Deliver(NetPackageManager.GetPackage<NetPackageVehicleCarrierRequest>().Setup(VehicleCarrierAction.Attach, 0, cargo.entityId, false));
            Assert.True(VehicleCarrier.IsCargoVehicle(cargo));
            Assert.Single(Cm.Sent.OfType<NetPackageVehicleCarrierNotify>());
            Assert.Single(Cm.Sent.OfType<NetPackageVehicleCarrierStateSync>());

            Cm.Sent.Clear();
            // A state request for the truck is answered with one StateSync.
            Deliver(NetPackageManager.GetPackage<NetPackageVehicleCarrierStateRequest>().Setup(carrier.entityId));
            Assert.Single(Cm.Sent.OfType<NetPackageVehicleCarrierStateSync>());

            Cm.Sent.Clear();
            // ReleaseLast naming cargo 0 must release the crane and send one Notify.
            Deliver(NetPackageManager.GetPackage<NetPackageVehicleCarrierRequest>().Setup(VehicleCarrierAction.ReleaseLast, carrier.entityId, 0, false));
            Assert.False(VehicleCarrier.IsCargoVehicle(cargo));
            Assert.True(cargo.gameObject.activeSelf);
            Assert.Single(Cm.Sent.OfType<NetPackageVehicleCarrierNotify>());
        }

        [Fact]
        public void HostReleasingOnRequestRestoresTheCargoOnlyOnce()
        {
            var (carrier, cargo) = OnBed();
            // A collider on the crane that is disabled before loading must still be disabled after
            // the release.
            var hook = cargo.gameObject.AddComponent<BoxCollider>();
            hook.enabled = false;
            Host.Player.SendDetach();
            Assert.True(VehicleCarrier.IsCargoVehicle(cargo));

            // A release request for the loaded crane with the flag set to true must free the crane
            // fully.
            Deliver(NetPackageManager.GetPackage<NetPackageVehicleCarrierRequest>().Setup(VehicleCarrierAction.Release, carrier.entityId, cargo.entityId, true));
            AssertFree(cargo);
            Assert.False(hook.enabled);
        }

        [Fact]
        public void ClientMountingACarrierWhoseStateCameBeforeItSpawnedRequestsItAndCarriesTheCargo()
        {
            Host.NewGame(client: true);
            var carrier = Carrier(new Vector3(2f, 0f, 0f));
            var cargo = Spawn("vehicleTowCrane", new Vector3(9f, 0f, 9f));
            // The truck is removed so that the state arrives while it is absent from the world.
            GameManager.Instance.World.RemoveEntity(carrier.entityId);
            Deliver(State(carrier, 1, (cargo, new Vector3(0f, 2f, -1f))));
            Engine.Step(500); // 10 s, past the pending retries' age limit

            // Once the truck is back and mounted, the client must request the state again. The
            // answer with sequence 2 and offset (0, 2, -1) places the crane at (2, 2, -1).
            GameManager.Instance.World.AddEntity(carrier);
            Host.Player.StartAttachToEntity(carrier, 1);
            Engine.Step(20);
            Assert.Single(Cm.Sent.OfType<NetPackageVehicleCarrierStateRequest>());
            Deliver(State(carrier, 2, (cargo, new Vector3(0f, 2f, -1f)))); // the server's answer
            Engine.Step();
            Assert.True(VehicleCarrier.IsCargoVehicle(cargo));
            Assert.Equal(new Vector3(2f, 2f, -1f), cargo.position);
        }

        [Fact]
        public void ClientRetriesNotifyUntilTheCargoEntityArrives()
        {
            Host.NewGame(client: true);
            var world = GameManager.Instance.World;
            // Both entities are plain tow trucks. Removing the cargo makes the attach notice
            // arrive before its entity is in the world.
            var carrier = Spawn("vehicleTowTruck", Vector3.zero);
            var cargo = Spawn("vehicleTowTruck", new Vector3(9f, 0f, 9f));
            world.RemoveEntity(cargo.entityId);

            Deliver(Notify(VehicleCarrierAction.Attach, carrier, cargo, 1, Vector3.up));
            // Twenty steps without the cargo leave nothing attached. Once it is re-added, 15 steps
            // are enough to attach it at the truck's origin plus (0, 1, 0).
            Engine.Step(20);
            Assert.False(VehicleCarrier.IsCargoVehicle(cargo));

            world.AddEntity(cargo);
            Engine.Step(15);
            Assert.True(VehicleCarrier.IsCargoVehicle(cargo));
            Assert.Equal(Vector3.up, cargo.position);
        }
    }
}
