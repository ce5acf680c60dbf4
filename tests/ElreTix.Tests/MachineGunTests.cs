/*
 * Exercises the vehicle machine gun end to end: MG builds a placeholder vehicle model with two gun
 * rigs, seats the local player, fills the bag and places targets, and MachineGunTests drive frames
 * and keys and then check ammo, health, sounds, packages and node transforms. Each test starts
 * with Host.NewGame, and Gunner must come after it because Gunner puts the model into the bundle
 * before spawning the vehicle. Network tests clear the outgoing list before delivering, so MG.Sent
 * counts only the replies to that package.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ElreTix.Tests
{
    // The host's part for the gun tests: vehicleMGTest (Config/) with its gun nodes in its placeholder model.
    // Seat 1's muzzle is at (0, 3.7, 1) looking along +Z like the seated camera; seat 2's gun sits on its mount.
    internal static class MG
    {
        /// <summary>
        /// Builds the model, spawns vehicleMGTest at (0, 1, 0), and optionally seats the local
        /// player and gives ammo. A non-empty cfg is appended to that seat's VW_Seat property. A
        /// negative seat leaves the player unseated, so another entity can be the shooter, and ammo
        /// 0 gives none.
        /// </summary>
        public static EntityVehicle Gunner(string cfg = "", int ammo = 100, int seat = 1, Action<Transform> model = null)
        {
            Host.Model("vehicleMGTest", root =>
            {
                Transform g = Node(root, "Graphics", Vector3.zero);
                // With the vehicle at y 1, the yaw node at 2.7 and the muzzle one unit forward,
                // seat 1's muzzle lands at (0, 3.7, 1) in world space.
                Transform pitch = Node(Node(g, "mg_yaw", new Vector3(0f, 2.7f, 0f)), "mg_pitch", Vector3.zero);
                Node(pitch, "mg_recoil", Vector3.zero);
                Node(pitch, "mg_spin", Vector3.zero);
                // The flash particle sits under the muzzle. The particle tests find it there and
                // check it plays.
                Node(Node(pitch, "mg_muzzle", Vector3.forward), "mg_flash", Vector3.zero).gameObject.AddComponent<ParticleSystem>();
                // Seat 2's rig hangs under a mount 5 units forward. The first test expects this
                // mount to stay hidden until the mount mod is installed.
                Transform pitch2 = Node(Node(Node(g, "mg2_mount", new Vector3(0f, 2.7f, 5f)), "mg2_yaw", Vector3.zero), "mg2_pitch", Vector3.zero);
                Node(pitch2, "mg2_spin", Vector3.zero);
                Node(pitch2, "mg2_muzzle", Vector3.forward);
                // The callback runs last, so extra nodes such as a hull collider or an FX node end
                // up under Graphics next to the guns.
                model?.Invoke(g);
            });
            var v = (EntityVehicle)GameManager.Instance.World.SpawnEntity("vehicleMGTest", new Vector3(0f, 1f, 0f));
            // The seat option is appended after a ";" only when cfg is given, e.g.
            // "FireFxNode=fx_node" for seat 1.
            if (cfg != "") v.EntityClass.Properties.Values["VW_Seat" + seat] += ";" + cfg;
            if (seat >= 0) Host.Player.StartAttachToEntity(v, seat);
            if (ammo > 0) Give("ammoVehicleMG", ammo);
            return v;
        }

        // The gun mount mod that seat 2 requires, installed on the vehicle.
        public static void Mount(EntityVehicle v) => v.vehicle.itemValue.Modifications = new[] { ItemClass.GetItem("modVehicleMGMount") };

        /// <summary>
        /// Parenting with worldPositionStays false makes pos a local offset from the parent, which
        /// the world positions above rely on.
        /// </summary>
        public static Transform Node(Transform parent, string name, Vector3 pos)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = pos;
            return t;
        }

        /// <summary>
        /// Looks a node up by name under the spawned vehicle's model, so tests reach the instance
        /// and not the prefab.
        /// </summary>
        public static Transform Find(EntityVehicle v, string name) => GM_Hardpoints.FindNode(v.ModelTransform, name);

        /// <summary>
        /// Creates a bare entity with a 2-unit box collider so shots can hit it. Health is set
        /// after it joins the world.
        /// </summary>
        public static T Add<T>(Vector3 pos, int health = 1000) where T : EntityAlive
        {
            var e = new GameObject(typeof(T).Name).AddComponent<T>();
            e.gameObject.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
            GameManager.Instance.World.AddEntity(e);
            e.SetPosition(pos);
            e.Health = health;
            return e;
        }

        /// <summary>
        /// The target sits on seat 1's firing line, 11 units ahead of the muzzle at (0, 3.7, 1).
        /// </summary>
        public static EntityAlive Target() => Add<EntityAlive>(new Vector3(0f, 3.7f, 12f));

        public static void Give(string item, int n) => Host.Player.bag.AddItem(new ItemStack(ItemClass.GetItem(item), n));

        public static int Ammo(string item = "ammoVehicleMG") => Host.Player.bag.GetItemCount(ItemClass.GetItem(item));

        /// <summary>
        /// The key is held for exactly frames steps, then released. At the host's 25 steps per half
        /// second, Hold(…, 25) is half a second of fire.
        /// </summary>
        public static void Hold(KeyCode key, int frames)
        {
            Input.Hold(key);
            Engine.Step(frames);
            Input.Release(key);
        }

        /// <summary>
        /// Counts the outgoing packages of type T in the connection manager's list.
        /// </summary>
        public static int Sent<T>() => ConnectionManager.Instance.Sent.OfType<T>().Count();

        // A package from a remote client, delivered on this side.
        public static void Deliver(NetPackage p, Entity from)
        {
            // Clearing first makes Sent reflect only what the server sends in reply to this
            // package.
            ConnectionManager.Instance.Sent.Clear();
            // The sender's entity id goes in the ClientInfo, so the receiver can tell which rider
            // fired.
            ConnectionManager.Instance.Enqueue(p, new ClientInfo { entityId = from.entityId });
            ConnectionManager.Instance.DeliverAll();
        }

        /// <summary>
        /// Vectors count as equal within a distance of 0.001.
        /// </summary>
        public static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).magnitude < 0.001f, $"{want} != {got}");

        /// <summary>
        /// Finds the laser by its vehicle-and-seat name. The result is null when no such object
        /// exists.
        /// </summary>
        public static LineRenderer Laser(EntityVehicle v, int seat = 1) =>
            GameObject.Find($"MG_Laser_{v.entityId}_{seat}")?.GetComponent<LineRenderer>();
    }

    public class MachineGunTests
    {
        [Fact]
        public void WeaponsTickRunsTheSeatsGunOnlyWithItsModAndDrivesOtherSeatsVisuals()
        {
            Host.NewGame();
            var v = MG.Gunner(seat: 2);
            Transform mount = MG.Find(v, "mg2_mount"), spin = MG.Find(v, "mg_spin");

            MG.Hold(KeyCode.Mouse0, 25);
            Assert.False(mount.gameObject.activeSelf);
            Assert.Equal(100, MG.Ammo());

            MG.Mount(v);
            MG.Hold(KeyCode.Mouse0, 22);
            Assert.True(mount.gameObject.activeSelf);
            Assert.Equal(99, MG.Ammo());

            MG.Deliver(new NetPackageVehicleMGFireFX().Setup(v.entityId, 1, Vector3.zero, Vector3.forward), v);
            Engine.Step(3);
            Assert.NotEqual(Quaternion.identity, spin.localRotation);
        }

        [Fact]
        public void HeldKeyFiresAtItsRateTakingAmmoAndDamagingWithSoundAndFxPackageWhileTheVehicleIsDriven()
        {
            Host.NewGame();
            TowTests.Ground();
            var v = MG.Gunner();
            // Waiting 50 frames lets the vehicle settle on the ground before firing.
            MG.Add<EntityPlayer>(Vector3.zero).StartAttachToEntity(v, 0);
            var target = MG.Target();
            Engine.Step(50);

            MG.Hold(KeyCode.Mouse0, 25);

            Assert.Equal(95, MG.Ammo());
            Assert.Equal(1000 - 5 * 25 * 2, target.Health);
            Assert.Equal(5, v.PlayedOneShots.Count(s => s == "mg_fire"));
            Assert.Equal(5, MG.Sent<NetPackageVehicleMGFireFX>());
        }

        [Fact]
        public void BelowSpinMinToFireTheGunWaitsThenItsRackEmptiesIntoAReloadWithItsSound()
        {
            Host.NewGame();
            var v = MG.Gunner(seat: 2);
            MG.Mount(v);

            MG.Hold(KeyCode.Mouse0, 15);
            Assert.Equal(100, MG.Ammo());
            MG.Hold(KeyCode.Mouse0, 7);
            Assert.Equal(99, MG.Ammo());

            MG.Hold(KeyCode.Mouse0, 20);
            Assert.Equal(98, MG.Ammo());
            Assert.Single(v.PlayedOneShots, "mg_reload");

            MG.Hold(KeyCode.Mouse0, 20);
            Assert.Equal(96, MG.Ammo());
        }

        [Fact]
        public void WithoutAmmoTheGunStaysSilent()
        {
            Host.NewGame();
            var v = MG.Gunner(ammo: 0);
            var target = MG.Target();

            MG.Hold(KeyCode.Mouse0, 10);

            Assert.Equal(1000, target.Health);
            Assert.DoesNotContain("mg_fire", v.PlayedOneShots);
        }

        [Theory]
        [InlineData(0f)]
        [InlineData(100f)] // the floating origin has moved
        public void ShotsPassTheOwnHullButNeverHitARider(float originZ)
        {
            Host.NewGame();
            Origin.position = new Vector3(0f, 0f, originZ);
            var v = MG.Gunner(model: g => MG.Node(g, "hull", new Vector3(0f, 2.7f, 2.5f)).gameObject.AddComponent<BoxCollider>());
            var target = MG.Target();

            MG.Hold(KeyCode.Mouse0, 1);
            Assert.Equal(950, target.Health);

            var rider = MG.Add<EntityPlayer>(Vector3.zero, 100);
            rider.StartAttachToEntity(v, 2);
            MG.Hold(KeyCode.Mouse0, 10);
            Assert.Equal(100, rider.Health);
            Assert.Equal(950, target.Health);
            Assert.Equal(99, MG.Ammo());
        }

        [Fact]
        public void ARebindingReplacesTheSeatKey()
        {
            Host.NewGame();
            var v = MG.Gunner();
            VehicleKeybinds.SetKey(v, -1, "Key", KeyCode.F);
            try
            {
                MG.Hold(KeyCode.Mouse0, 3);
                Assert.Equal(100, MG.Ammo());
                MG.Hold(KeyCode.F, 3);
                Assert.Equal(99, MG.Ammo());
            }
            finally { VehicleKeybinds.SetKey(v, -1, "Key", KeyCode.Mouse0); }
        }

        [Fact]
        public void ClientSpendsItsAmmoSendsTheShotAndTakesTheServersAmmoAck()
        {
            Host.NewGame(client: true);
            var v = MG.Gunner();
            MG.Give("ammoVehicleMGAP", 7);
            var target = MG.Target();

            MG.Hold(KeyCode.Mouse0, 1);
            Assert.Equal(99, MG.Ammo());
            Assert.Equal(NetPackageDirection.ToServer, ConnectionManager.Instance.Sent.OfType<NetPackageVehicleMGFire>().Single().PackageDirection);
            Assert.Equal(1000, target.Health);

            ConnectionManager.Instance.Sent.Clear();
            // A null ClientInfo stands for a package coming from the server.
            ConnectionManager.Instance.Enqueue(new NetPackageVehicleMGAmmoAck().Setup(v.entityId, 1, "ammoVehicleMGAP", 0), null);
            ConnectionManager.Instance.DeliverAll();
            Assert.True(Weapon_MG.TryGetClientAmmoInfo(v.entityId, 1, out string name, out int count));
            Assert.Equal(("ammoVehicleMGAP", 7), (name, count));
        }

        [Fact]
        public void ServerAppliesASeatedClientsShotAcksItAndBroadcastsTheFx()
        {
            Host.NewGame();
            var v = MG.Gunner(seat: -1);
            var shooter = MG.Add<EntityPlayer>(Vector3.zero);
            shooter.StartAttachToEntity(v, 1);
            var target = MG.Target();
            var muzzle = MG.Find(v, "mg_muzzle").position;

            MG.Deliver(new NetPackageVehicleMGFire().Setup(v.entityId, 0, muzzle, Vector3.forward, 10, "ammoVehicleMGAP"), shooter);

            Assert.Equal(1000 - 40 * 2, target.Health);
            Assert.Equal(1, MG.Sent<NetPackageVehicleMGAmmoAck>());
            Assert.Equal(1, MG.Sent<NetPackageVehicleMGFireFX>());
            Assert.Contains("mg_fire", v.PlayedOneShots);
        }

        [Theory]
        [InlineData(10, "ammoVehicleMG")]        // the same fire sequence again: a replay
        [InlineData(11, "modVehicleMGMount")]    // an item the seat does not list
        [InlineData(11, "")]
        public void ServerDropsReplayedShotsAndForeignAmmo(int seq, string ammo)
        {
            Host.NewGame();
            var v = MG.Gunner(seat: -1);
            var shooter = MG.Add<EntityPlayer>(Vector3.zero);
            shooter.StartAttachToEntity(v, 1);
            var target = MG.Target();
            var muzzle = MG.Find(v, "mg_muzzle").position;
            Engine.Step();
            MG.Deliver(new NetPackageVehicleMGFire().Setup(v.entityId, 1, muzzle, Vector3.forward, 10, "ammoVehicleMG"), shooter);

            MG.Deliver(new NetPackageVehicleMGFire().Setup(v.entityId, 1, muzzle, Vector3.forward, seq, ammo), shooter);

            Assert.Equal(950, target.Health);
            Assert.Equal(0, MG.Sent<NetPackageVehicleMGAmmoAck>());
        }

        [Fact]
        public void TapReloadsAndALongHoldSwitchesToTheNextAmmoThePlayerHas()
        {
            Host.NewGame();
            var v = MG.Gunner();
            MG.Give("ammoVehicleMGAP", 5);
            var target = MG.Target();

            MG.Hold(KeyCode.R, 2);
            Engine.Step();
            Assert.Single(v.PlayedOneShots, "mg_reload");
            MG.Hold(KeyCode.Mouse0, 10);
            Assert.Equal(100, MG.Ammo());

            MG.Hold(KeyCode.R, 80);
            Engine.Step(20);
            Assert.Single(v.PlayedOneShots, "mg_switch");
            Assert.True(Weapon_MG.TryGetClientAmmoInfo(v.entityId, 1, out string name, out int count));
            Assert.Equal(("ammoVehicleMGAP", 5), (name, count));
            MG.Hold(KeyCode.Mouse0, 1);
            Assert.Equal(4, MG.Ammo("ammoVehicleMGAP"));
            Assert.Equal(1000 - 40 * 2, target.Health);
        }

        [Fact]
        public void BarrelSpinsUpWhileFiringAndDownAfterWithItsSounds()
        {
            Host.NewGame();
            var v = MG.Gunner();
            Transform spin = MG.Find(v, "mg_spin");

            MG.Hold(KeyCode.Mouse0, 20);
            Quaternion a = spin.localRotation;
            Engine.Step();
            Assert.NotEqual(a, spin.localRotation);
            Assert.Single(v.PlayedOneShots, "mg_spin_start");
            var loop = Assert.Single(Audio.Manager.Played, h => h.soundName == "mg_spin_loop");
            Assert.False(loop.stopped);

            Engine.Step(80);
            a = spin.localRotation;
            Engine.Step();
            Assert.Equal(a, spin.localRotation);
            Assert.True(loop.stopped);
            Assert.Single(v.PlayedOneShots, "mg_spin_stop");
        }

        [Fact]
        public void AShotKicksTheRecoilNodeAndTickReturnsIt()
        {
            Host.NewGame();
            var v = MG.Gunner();
            Transform recoil = MG.Find(v, "mg_recoil");

            MG.Hold(KeyCode.Mouse0, 1);
            Assert.Equal(3f, recoil.localEulerAngles.x, 3);
            Engine.Step(2);
            Assert.Equal(1.8f, recoil.localEulerAngles.x, 3);
            Engine.Step(10);
            Assert.Equal(0f, Mathf.DeltaAngle(0f, recoil.localEulerAngles.x), 3);
        }

        [Fact]
        public void RecoilIsKeptPerVehicle()
        {
            Host.NewGame();
            MG.Gunner();
            MG.Hold(KeyCode.Mouse0, 1);

            var other = MG.Gunner();
            Engine.Step(10);

            Assert.Equal(0f, Mathf.DeltaAngle(0f, MG.Find(other, "mg_recoil").localEulerAngles.x), 3);
        }

        [Fact]
        public void MuzzleParticleRestartsOnEachShotAndStopsAfterItsDuration()
        {
            Host.NewGame();
            var v = MG.Gunner();
            var ps = MG.Find(v, "mg_flash").GetComponent<ParticleSystem>();

            MG.Hold(KeyCode.Mouse0, 1);
            Assert.True(ps.isPlaying);
            Engine.Step(6);
            Assert.False(ps.isPlaying);
            Assert.False(ps.gameObject.activeSelf);

            MG.Hold(KeyCode.Mouse0, 1);
            Assert.True(ps.isPlaying && ps.gameObject.activeSelf);
        }

        [Theory]
        [InlineData("FireFxNode=fx_node", "fx_node")]
        [InlineData("MuzzleNode=no_such_node", "weapon_muzzle")]
        public void MuzzleParticleSitsAtFireFxNodeElseTheMuzzleFallbacks(string cfg, string node)
        {
            Host.NewGame();
            var v = MG.Gunner(cfg, model: g => MG.Node(MG.Node(g, node, Vector3.zero), "mg_flash", Vector3.zero).gameObject.AddComponent<ParticleSystem>());
            var ps = MG.Find(v, node).Find("mg_flash").GetComponent<ParticleSystem>();

            MG.Hold(KeyCode.Mouse0, 1);

            Assert.True(ps.isPlaying);
            Assert.False(MG.Find(v, "mg_muzzle").Find("mg_flash").GetComponent<ParticleSystem>().isPlaying);
        }

        [Fact]
        public void RemoteShotShowsParticleSoundLaserAndSpinUntilItLapses()
        {
            Host.NewGame(client: true);
            var v = MG.Gunner(seat: -1);
            Transform muzzle = MG.Find(v, "mg_muzzle"), spin = MG.Find(v, "mg_spin");

            MG.Deliver(new NetPackageVehicleMGFireFX().Setup(v.entityId, 1, muzzle.position, Vector3.forward), v);

            Assert.True(MG.Find(v, "mg_flash").GetComponent<ParticleSystem>().isPlaying);
            Assert.Contains("mg_fire", v.PlayedOneShots);
            var lr = MG.Laser(v);
            Assert.True(lr.enabled);
            MG.Near(new Vector3(0f, 3.73f, 61f), lr.GetPosition(1));
            Engine.Step(2);
            Assert.NotEqual(Quaternion.identity, spin.localRotation);
            Assert.True(lr.enabled);

            Engine.Step(10);
            Assert.False(lr.enabled);
        }

        [Fact]
        public void SeatOverlayShowsAmmoRackAndReloadFromTheHudQueries()
        {
            Host.NewGame();
            MG.Mount(MG.Gunner(seat: 2, ammo: 10));

            MG.Hold(KeyCode.Mouse0, 22);
            Assert.Contains(GUI.Drawn, d => d.Text == "Ammo: 9   (ammoVehicleMG)   Rack: 1/2");

            MG.Hold(KeyCode.Mouse0, 10);
            Assert.Contains(GUI.Drawn, d => d.Text.StartsWith("Ammo: 8   (ammoVehicleMG)   Rack: 2/2   Reload: 0."));
        }
    }
}
