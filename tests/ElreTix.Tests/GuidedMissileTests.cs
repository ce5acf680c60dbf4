/*
 * Exercises the guided-missile feature of the vehicle mod end to end, through simulated game
 * steps, key presses and network packages handed straight to their handlers. Each test starts a
 * fresh game with Host.NewGame, usually through Gunner, which seats the local player in the test
 * vehicle with guided ammo in the bag. Results are read from played one-shot sounds, the HUD line
 * renderer, bag counts, flying missile objects, recorded explosions and packages left in Net.Sent.
 * Some tests change static state (key bindings, auto guidance) and restore it in a finally block
 * so later tests see the defaults.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ElreTix.Tests
{
    // vehicleGMTest (Config/): seat 1 is the GM seat, its camera at (0, 3.7, -1) looking along +Z, seat 2 a
    // GM seat that fires only locked; their hardpoints rail_left/rail_right at (-1/+1, 1.5, 2) in its placeholder model.
    public class GuidedMissileTests
    {
        /// <summary>
        /// Veh names the test vehicle class described above; Ammo is guided ammo with its own blast
        /// values; Unguided is ammo that never locks, uses the default blast values and fills a
        /// rack of one.
        /// </summary>
        const string Veh = "vehicleGMTest", Ammo = "ammoGuidedMissile", Unguided = "ammoMissileUnguided";
        static World W => GameManager.Instance.World;
        static ConnectionManager Net => ConnectionManager.Instance;

        /// <summary>
        /// Registers the vehicle model before spawning. The rails sit 0.5 up in a Graphics node at
        /// the model root, and the vehicle spawns at y 1, so they end up at the 1.5 height the
        /// hardpoint tests expect.
        /// </summary>
        static EntityVehicle Vehicle(Vector3 pos)
        {
            Host.Model(Veh, root =>
            {
                Transform g = MG.Node(root, "Graphics", Vector3.zero);
                MG.Node(g, "rail_left", new Vector3(-1f, 0.5f, 2f));
                MG.Node(g, "rail_right", new Vector3(1f, 0.5f, 2f));
            });
            return (EntityVehicle)W.SpawnEntity(Veh, pos);
        }

        /// <summary>
        /// Default setup for most tests: a host game (or a client game when client is true) with
        /// the floating origin moved to x. The vehicle is spawned at (x, 1, 0), the local player
        /// takes the given seat, and ammo guided rounds go into the bag. Seat 1 fires without a
        /// lock and seat 2 only with one.
        /// </summary>
        static EntityVehicle Gunner(bool client = false, int ammo = 3, int seat = 1, float x = 0f)
        {
            Host.NewGame(client);
            Origin.position = new Vector3(x, 0f, 0f);
            var v = Vehicle(new Vector3(x, 1f, 0f));
            Host.Player.StartAttachToEntity(v, seat);
            Give(Host.Player, Ammo, ammo);
            return v;
        }

        static void Give(EntityPlayer p, string item, int n)
        {
            // Zero or negative counts add nothing, so Gunner(ammo: 0) leaves the bag empty.
            if (n > 0) p.bag.AddItem(new ItemStack(ItemClass.GetItem(item), n));
        }

        static int Count(EntityPlayer p, string item = Ammo) => p.bag.GetItemCount(ItemClass.GetItem(item));

        /// <summary>
        /// Creates a bare entity on a new GameObject with a 1 x 2 x 1 box collider. Its centre sits
        /// one unit above the entity's position, so the body spans from its feet to two units up.
        /// It is then added to the world so lock and damage code can find it.
        /// </summary>
        static T Add<T>(Vector3 pos) where T : Entity
        {
            var e = new GameObject(typeof(T).Name).AddComponent<T>();
            var box = e.gameObject.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1f, 0f);
            box.size = new Vector3(1f, 2f, 1f);
            e.SetPosition(pos);
            W.AddEntity(e);
            return e;
        }

        /// <summary>
        /// Holds the key for one step and releases it in the next, so the code under test sees one
        /// press and one release, as a tap.
        /// </summary>
        static void Press(KeyCode key)
        {
            Input.Hold(key);
            Engine.Step();
            Input.Release(key);
            Engine.Step();
        }

        static int Played(Entity e, string sound) => e.PlayedOneShots.Count(s => s == sound);

        /// <summary>
        /// The HUD square is a LineRenderer under the persistent root object. Tests read its
        /// colour, its points and whether its GameObject is active.
        /// </summary>
        static LineRenderer Hud() => GameObject.Find("ElreTix.Persistent").transform.Find("Zenvovan_GuidedMissileHud").GetComponent<LineRenderer>();

        // The flying missile objects (found by name; each is renamed while counting).
        static List<GameObject> Missiles()
        {
            // GameObject.Find returns one matching active object at a time. Renaming each hit
            // makes the next Find return a different one, and without it the loop would never end.
            // Restoring the names afterwards lets later calls find the same objects again.
            var list = new List<GameObject>();
            for (GameObject g; (g = GameObject.Find("Zenvovan_MissileVisualMP")) != null;)
            {
                g.name = "counted";
                list.Add(g);
            }
            foreach (GameObject g in list) g.name = "Zenvovan_MissileVisualMP";
            return list;
        }

        static EntityPlayer Rider(EntityVehicle v, int seat, int ammo)
        {
            // The rider stands at the vehicle's position. A negative seat leaves it unattached,
            // which the rejection tests use to model a sender outside the vehicle.
            var p = Add<EntityPlayer>(v.GetPosition());
            if (seat >= 0) p.StartAttachToEntity(v, seat);
            Give(p, Ammo, ammo);
            return p;
        }

        static void Deliver(NetPackage pkg, Entity sender = null)
        {
            // With no sender the package comes from the local client. Otherwise it carries a
            // ClientInfo with the sender's entity id, so server-side checks compare against that
            // entity. The enqueued package is taken out of Net.Sent before processing. What
            // remains in Sent is then only what the handler itself sends, which lets tests assert
            // Assert.Empty(Net.Sent).
            NetPackage got = Net.Enqueue(pkg, sender == null ? Net.LocalClient : new ClientInfo { entityId = sender.entityId });
            Net.Sent.Remove(got);
            got.ProcessPackage(W, GameManager.Instance);
        }

        /// <summary>
        /// Builds a fire request from owner in vehicle v with shot sequence seq. Aim and target
        /// point are both Ahead.
        /// </summary>
        static NetPackageGuidedMissileFire Fire(Entity owner, Entity v, int seq = 16, string ammo = Ammo) =>
            new NetPackageGuidedMissileFire().Setup(owner.entityId, v.entityId, -1, Ahead, Ahead, seq, 1, ammo, false);

        /// <summary>
        /// Builds an impact report for shot seq at a given point. It matches a Fire only when
        /// owner, vehicle and sequence agree.
        /// </summary>
        static NetPackageGuidedMissileImpact Impact(Entity owner, Entity v, Vector3 at, int seq = 16) =>
            new NetPackageGuidedMissileImpact().Setup(owner.entityId, v.entityId, seq, at, Ammo);

        /// <summary>
        /// A point 300 units straight down +Z at the seat camera's height of 3.7, so aiming here is
        /// aiming straight ahead.
        /// </summary>
        static readonly Vector3 Ahead = new Vector3(0f, 3.7f, 300f);

        /// <summary>
        /// The enemy stands 40 ahead on the centre line. After 25 steps the lock is still
        /// acquiring: beeps have played, no "gm_locked" has, and the HUD is green. Ten more steps
        /// confirm it, so the square turns red and is drawn 12 units in front of the camera toward
        /// a point 2.5 above the target. Point 4 equals point 0, so the outline is closed, and the
        /// centre is the midpoint of the diagonal from point 0 to point 2. Killing the target plays
        /// "gm_unlocked" within 5 steps. The square stays visible for a short while and is hidden
        /// within 10 more steps.
        /// </summary>
        [Fact]
        public void LockIsAcquiredConfirmedAndLostWithItsSoundsAndHudSquare()
        {
            var v = Gunner();
            var z = Add<EntityEnemy>(new Vector3(0f, 1f, 40f));
            Engine.Step(25);
            Assert.Equal(0, Played(v, "gm_locked"));
            Assert.True(Played(v, "gm_beep") > 0);
            var hud = Hud();
            Assert.True(hud.gameObject.activeSelf);
            Assert.Equal(1f, hud.startColor.g);

            Engine.Step(10);
            Assert.Equal(1, Played(v, "gm_locked"));
            Assert.Equal(new Color(1f, 0f, 0f, 0.9f), hud.startColor);
            Vector3 cam = Host.Player.m_vp_FPCamera.transform.position;
            Vector3 center = (hud.GetPosition(0) + hud.GetPosition(2)) * 0.5f;
            Assert.Equal(hud.GetPosition(0), hud.GetPosition(4));
            Assert.Equal(12f, center.z - cam.z, 1);
            Assert.True(Vector3.Angle(center - cam, z.GetPosition() + Vector3.up * 2.5f - cam) < 0.5f);

            z.Health = 0;
            Engine.Step(5);
            Assert.Equal(1, Played(v, "gm_unlocked"));
            Assert.True(hud.gameObject.activeSelf);
            Engine.Step(10);
            Assert.False(hud.gameObject.activeSelf);
        }

        /// <summary>
        /// Gunner(x: 2000) moves the origin, so positions are far from world zero. The first enemy
        /// at x 2005 gets locked. A second enemy then appears exactly on the centre line, but the
        /// lock must not jump to it, so "gm_locked" plays exactly once.
        /// </summary>
        [Fact]
        public void HeldLockStaysOnItsTargetAfterTheFloatingOriginMoved()
        {
            var v = Gunner(x: 2000f);
            Add<EntityEnemy>(new Vector3(2005f, 1f, 40f));
            Engine.Step(40);
            Add<EntityEnemy>(new Vector3(2000f, 1f, 40f)); // a newcomer nearer the centre
            Engine.Step(40);
            Assert.Equal(1, Played(v, "gm_locked"));
        }

        /// <summary>
        /// The only ammo is ammoMissileActionSet, so no lock beeps are expected even with an enemy
        /// nearby. The single missile is still flying after 140 steps and is gone by 160, leaving
        /// exactly one explosion. That brackets the lifetime this ammo sets.
        /// </summary>
        [Fact]
        public void AmmoSettingLifeTimeAndGuidedOnItsActionLocksNothingAndFliesForThatLifetime()
        {
            var v = Gunner(ammo: 0);
            Give(Host.Player, "ammoMissileActionSet", 1);
            Add<EntityEnemy>(new Vector3(5f, 1f, 40f));
            Engine.Step(60);
            Press(KeyCode.G);
            Assert.Equal(0, Played(v, "gm_beep"));
            Engine.Step(140);
            Assert.Single(Missiles());
            Engine.Step(20);
            Assert.Empty(Missiles());
            Assert.Single(GameManager.Instance.Explosions);
        }

        /// <summary>
        /// With 5 rounds and a rack of two, the first press launches one missile from each rail, at
        /// x -1 and +1 and at the 1.5 rail height, and leaves 3 in the bag. The second press finds
        /// the rack empty: it takes nothing and starts a reload with "gm_reload". After 55 steps
        /// the rack is full again and the next press takes two more, leaving 1.
        /// </summary>
        [Fact]
        public void FireKeyTakesAmmoLaunchesFromEachHardpointAndReloadsAfterTheRack()
        {
            var v = Gunner(ammo: 5);
            TowTests.Ground();
            MG.Add<EntityPlayer>(Vector3.zero).StartAttachToEntity(v, 0); // driven, it stands on its wheels
            Engine.Step(50);
            Press(KeyCode.G);
            Assert.Equal(3, Count(Host.Player));
            Assert.Equal(1, Played(v, "gm_launch"));
            // X positions are rounded so the pair compares exactly as -1 and +1 whatever small
            // drift the first step added.
            Assert.Equal(new[] { -1f, 1f }, Missiles().Select(m => (float)System.Math.Round(m.transform.position.x)).OrderBy(x => x));
            Assert.All(Missiles(), m => Assert.InRange(m.transform.position.y, 1.3f, 1.7f)); // at the hardpoints, above ground

            Press(KeyCode.G);
            Assert.Equal(3, Count(Host.Player));
            Assert.Equal(1, Played(v, "gm_reload"));
            Engine.Step(55);
            Press(KeyCode.G);
            Assert.Equal(1, Count(Host.Player));
            Assert.Equal(2, Played(v, "gm_launch"));
        }

        /// <summary>
        /// On a client, the press sends one fire package, takes two rounds (3 to 1) and shows two
        /// predicted missiles at once. No server answer follows, so within 125 steps the predicted
        /// missiles are removed, the two rounds return to the bag and no impact report is sent.
        /// </summary>
        [Fact]
        public void ClientSendsFireShowsPredictedMissilesAndGetsItsAmmoBackWithoutAnswer()
        {
            Gunner(client: true);
            Press(KeyCode.G);
            Assert.Single(Net.Sent.OfType<NetPackageGuidedMissileFire>());
            Assert.Equal(1, Count(Host.Player));
            Assert.Equal(2, Missiles().Count);

            Engine.Step(125);
            Assert.Equal(3, Count(Host.Player));
            Assert.Empty(Missiles());
            Assert.Empty(Net.Sent.OfType<NetPackageGuidedMissileImpact>());
        }

        /// <summary>
        /// A seated client's fire request on the host takes one round from that client's bag (2 to
        /// 1), broadcasts one visual-spawn package and creates one missile. After 10 steps it has
        /// moved more than half a unit along +Z.
        /// </summary>
        [Fact]
        public void ServerFireFromASeatedClientTakesItsAmmoBroadcastsAndFliesTheMissile()
        {
            Host.NewGame();
            var v = Vehicle(new Vector3(0f, 1f, 0f));
            var p = Rider(v, 1, 2);
            Deliver(Fire(p, v), p);
            Assert.Equal(1, Count(p));
            Assert.Single(Net.Sent.OfType<NetPackageGuidedMissileVisualSpawn>());
            var m = Assert.Single(Missiles());
            Vector3 start = m.transform.position;
            Engine.Step(10);
            Assert.True(m.transform.position.z > start.z + 0.5f);
        }

        /// <summary>
        /// The enemy is 8 units to the side at 40 ahead, inside the lock cone. The distance covered
        /// in one step late in the flight must exceed 1.5 times the first step's distance, so the
        /// missile speeds up. Both missiles end within 3 units of the target's head, giving two
        /// explosions.
        /// </summary>
        [Fact]
        public void LockedMissileTurnsOntoItsTargetAndExplodesThere()
        {
            var v = Gunner();
            var z = Add<EntityEnemy>(new Vector3(8f, 1f, 40f));
            Engine.Step(40);
            Press(KeyCode.G);
            var m = Missiles()[0];
            Vector3 a = m.transform.position;
            Engine.Step();
            float early = (m.transform.position - a).magnitude;
            Engine.Step(60);
            a = m.transform.position;
            Engine.Step();
            float late = (m.transform.position - a).magnitude;
            Assert.True(late > early * 1.5f);
            Engine.Step(600);
            Assert.Empty(Missiles());
            Assert.Equal(2, GameManager.Instance.Explosions.Count);
            Assert.All(GameManager.Instance.Explosions, e => Assert.True((e.pos - z.getHeadPosition()).magnitude < 3f));
        }

        /// <summary>
        /// With no target, the single missile (from rail_left at x -1) flies on. It does not
        /// explode within 480 steps but does by step 520. By then it has dropped to between 50 and
        /// 70 below ground level while still more than 80 units ahead, so it sinks rather than
        /// keeping its height.
        /// </summary>
        [Fact]
        public void UnlockedMissileFliesStraightSinksAndExplodesAtTheEndOfItsLife()
        {
            Gunner(ammo: 1);
            Press(KeyCode.G);
            Engine.Step(480);
            Assert.Empty(GameManager.Instance.Explosions);
            Engine.Step(40);
            var e = Assert.Single(GameManager.Instance.Explosions);
            Assert.InRange(e.pos.x, -1.1f, -0.9f);
            Assert.InRange(e.pos.y, -70f, -50f);
            Assert.True(e.pos.z > 80f);
        }

        /// <summary>
        /// The impact point is 2 units in front of the target. The far vehicle stands 7 units from
        /// that point, beyond the EntityRadius of 5, so only the target takes damage: 1000 down to
        /// 765. The same impact is delivered twice for shot 16, yet only one explosion follows,
        /// owned by the shooter. The host also broadcasts one impact-effect package and spawns
        /// "gm_explosion" locally.
        /// </summary>
        [Fact]
        public void ImpactExplodesOncePerShotDamagesNearbyVehiclesAndSendsTheEffect()
        {
            Host.NewGame();
            var v = Vehicle(new Vector3(0f, 1f, 0f));
            var p = Rider(v, 1, 1);
            var target = Vehicle(new Vector3(0f, 1f, 60f));
            var far = Vehicle(new Vector3(7f, 1f, 58f));
            Deliver(Fire(p, v), p);
            Engine.Step(5);
            Vector3 at = target.GetPosition() + new Vector3(0f, 0f, -2f);
            Deliver(Impact(p, v, at), p);
            Deliver(Impact(p, v, at), p);

            var ex = Assert.Single(GameManager.Instance.Explosions);
            Assert.Equal((at, p.entityId), (ex.pos, ex.entityId));
            Assert.Equal((120, 400f, 3f, 150f, 5), (ex.data.BlastPower, ex.data.BlockDamage, ex.data.BlockRadius, ex.data.EntityDamage, ex.data.EntityRadius));
            Assert.Equal((1000 - 235, 1000), (target.Health, far.Health));
            Assert.Single(Net.Sent.OfType<NetPackageGuidedMissileImpactFX>());
            Assert.Contains(ParticleEffect.Spawned, fx => fx.debugName == "gm_explosion");
        }

        /// <summary>
        /// The spawn broadcast for the client's own shot 16 destroys the predicted missiles
        /// (Unity's == null is true for destroyed objects) and creates two new ones. Delivering the
        /// same broadcast again adds none. Because the server answered, the 125-step window no
        /// longer refunds the rounds, so the bag stays at 1 and the same two missiles fly on. A
        /// client reports each hit as an impact package and never explodes locally.
        /// </summary>
        [Fact]
        public void VisualSpawnReplacesThePredictedMissilesAndARepeatedSequenceIsIgnored()
        {
            var v = Gunner(client: true);
            Press(KeyCode.G);
            var predicted = Missiles();
            var spawn = new NetPackageGuidedMissileVisualSpawn().Setup(Host.Player.entityId, v.entityId, -1, 1, 2, Ahead, Ahead, 16, Ammo, false, null);
            Deliver(spawn);
            Assert.All(predicted, m => Assert.True(m == null));
            var flying = Missiles();
            Assert.Equal(2, flying.Count);
            Deliver(spawn);
            Assert.Equal(2, Missiles().Count);
            Engine.Step(125);
            Assert.Equal(1, Count(Host.Player));
            Assert.Equal(flying, Missiles());
            Engine.Step(400);
            Assert.Equal(2, Net.Sent.OfType<NetPackageGuidedMissileImpact>().Count());
            Assert.Empty(GameManager.Instance.Explosions);
        }

        /// <summary>
        /// Another rider in seat 2 broadcasts with the same sequence 16. That adds its two missiles
        /// beside the client's two predicted ones instead of replacing them. Only the broadcast
        /// carrying the client's own entity id and seat 1 replaces the predicted pair, so the count
        /// stays at 4.
        /// </summary>
        [Fact]
        public void AnotherSeatsBroadcastWithTheSameSequenceLeavesThePredictedMissilesToTheirOwnBroadcast()
        {
            var v = Gunner(client: true);
            var other = Rider(v, 2, 0);
            Press(KeyCode.G);
            var predicted = Missiles();
            Deliver(new NetPackageGuidedMissileVisualSpawn().Setup(other.entityId, v.entityId, -1, 2, 2, Ahead, Ahead, 16, Ammo, false, null));
            Assert.Equal(4, Missiles().Count);
            Deliver(new NetPackageGuidedMissileVisualSpawn().Setup(Host.Player.entityId, v.entityId, -1, 1, 2, Ahead, Ahead, 16, Ammo, false, null));
            Assert.All(predicted, m => Assert.True(m == null));
            Assert.Equal(4, Missiles().Count);
        }

        /// <summary>
        /// An empty file in the temp folder gives AssetBundle.LoadFromFile a path, and a
        /// "MissileBoom" prefab is registered in that bundle. An effect name with the bundle prefix
        /// and "?prefab" suffix instantiates the prefab clone at point a. A plain name goes through
        /// ParticleEffect at point b. Only the second counts as a spawned particle effect.
        /// </summary>
        [Fact]
        public void ImpactFxSpawnsTheModBundleEffectOrElseTheGamesParticleEffect()
        {
            Host.NewGame(client: true);
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gm_fx.unity3d");
            System.IO.File.WriteAllText(file, "");
            AssetBundle.LoadFromFile(file).AddAsset("assets/MissileBoom.prefab", new GameObject("MissileBoom"));
            Vector3 a = new Vector3(5f, 2f, 30f), b = new Vector3(-5f, 2f, 30f);
            Deliver(new NetPackageGuidedMissileImpactFX().Setup(a, "#@modfolder:Resources/gm_fx.unity3d?MissileBoom"));
            Deliver(new NetPackageGuidedMissileImpactFX().Setup(b, "gm_explosion"));
            Assert.Equal(a, GameObject.Find("MissileBoom(Clone)").transform.position);
            Assert.Equal("gm_explosion", Assert.Single(ParticleEffect.Spawned).debugName);
            Assert.Equal(b, GameObject.Find("gm_explosion").transform.position);
        }

        /// <summary>
        /// Before any press, the rack holds 2 of 2 and the guided ammo shows 3 in the bag. A tap on
        /// R empties the rack into a reload with between 0.9 and 1 left, plays "gm_reload" once and
        /// refills in 55 steps. Holding R for 80 steps instead switches to the next ammo, unguided
        /// with 2 rounds, and plays "gm_switch". Its rack size of 1 also starts reloading.
        /// </summary>
        [Fact]
        public void AmmoKeyTapReloadsHoldCyclesTheAmmoAndTheOverlayQueriesAnswer()
        {
            var v = Gunner();
            Give(Host.Player, Unguided, 2);
            Engine.Step();
            Assert.True(GuidedMissiles.TryGetClientStatus(v.entityId, out int rack, out int size, out bool reloading, out _));
            Assert.Equal((2, 2, false), (rack, size, reloading));
            Assert.True(GuidedMissiles.TryGetClientAmmoInfo(v.entityId, out string ammo, out int count));
            Assert.Equal((Ammo, 3), (ammo, count));

            Press(KeyCode.R);
            GuidedMissiles.TryGetClientStatus(v.entityId, out rack, out _, out reloading, out float left);
            Assert.Equal((0, true), (rack, reloading));
            Assert.InRange(left, 0.9f, 1.001f);
            Assert.Equal(1, Played(v, "gm_reload"));
            Engine.Step(55);
            GuidedMissiles.TryGetClientStatus(v.entityId, out rack, out _, out reloading, out _);
            Assert.Equal((2, false), (rack, reloading));

            Input.Hold(KeyCode.R);
            Engine.Step(80);
            Input.Release(KeyCode.R);
            Engine.Step();
            GuidedMissiles.TryGetClientAmmoInfo(v.entityId, out ammo, out count);
            Assert.Equal((Unguided, 2), (ammo, count));
            Assert.Equal(1, Played(v, "gm_switch"));
            GuidedMissiles.TryGetClientStatus(v.entityId, out _, out size, out reloading, out _);
            Assert.Equal((1, true), (size, reloading));
        }

        /// <summary>
        /// The missile is created through the missile entity class rather than the hardpoints'
        /// visual path, with a lock. The target gets a larger 3 x 2 x 5 collider. It must explode
        /// within 6 of the target and then be removed from the world. The expected damage falls off
        /// with distance d over 6 units: at d = 3, 300 times (0.35 + 0.65 times 0.5) is 202.5, and
        /// Mathf.RoundToInt rounds that half to even, giving 202.
        /// </summary>
        [Fact]
        public void MissileEntitySpawnedThroughTheFactoryHomesOnItsTargetAndExplodes()
        {
            Host.NewGame();
            var shooter = Vehicle(new Vector3(0f, 1f, 0f));
            var target = Vehicle(new Vector3(10f, 1f, 60f));
            target.gameObject.AddComponent<BoxCollider>().size = new Vector3(3f, 2f, 5f);
            var cfg = new MissileConfig { ammoItem = Ammo };
            GM_Hardpoints.SpawnOneMissile(W, EntityClass.FromString(GuidedMissiles.MissileEntityClassName), Host.Player.entityId, shooter.entityId,
                target.entityId, target.GetPosition(), cfg, new Vector3(0f, 2f, 3f), 0f, true);
            var m = Assert.Single(W.Entities.list.OfType<EntityGuidedMissile>());
            Engine.Step(200);
            Assert.True(m == null);
            Assert.Empty(W.Entities.list.OfType<EntityGuidedMissile>());
            var ex = Assert.Single(GameManager.Instance.Explosions);
            Assert.Equal(150f, ex.data.EntityDamage);
            float d = Vector3.Distance(ex.pos, target.GetPosition());
            Assert.True(d < 6f);
            Assert.Equal(1000 - Mathf.RoundToInt(300 * (0.35f + 0.65f * (1f - d / 6f))), target.Health);
        }

        /// <summary>
        /// The camera looks down +Z from (0, 3.7, -1). An enemy at x 20, z 40 is about 26.6 degrees
        /// off the centre line and must not lock, while x 0 must. Z 130 is out of range while 40 is
        /// in. Dead targets and unguided ammo never lock. Enemies, vehicles and players all
        /// qualify.
        /// </summary>
        [Theory]
        [InlineData("enemy", 0f, 40f, Ammo, true)]
        [InlineData("vehicle", 0f, 40f, Ammo, true)]
        [InlineData("player", 0f, 40f, Ammo, true)]
        [InlineData("enemy", 20f, 40f, Ammo, false)]
        [InlineData("enemy", 0f, 130f, Ammo, false)]
        [InlineData("dead", 0f, 40f, Ammo, false)]
        [InlineData("enemy", 0f, 40f, Unguided, false)]
        public void LocksOnlyLiveEnemiesVehiclesAndPlayersInsideConeAndRangeWithGuidedAmmo(string kind, float x, float z, string ammo, bool locks)
        {
            var v = Gunner(ammo: 0);
            Give(Host.Player, ammo, 1);
            var pos = new Vector3(x, 1f, z);
            Entity t = kind == "vehicle" ? Vehicle(pos) : kind == "player" ? Add<EntityPlayer>(pos) : (Entity)Add<EntityEnemy>(pos);
            if (kind == "dead") ((EntityAlive)t).Health = 0;
            Engine.Step(50);
            Assert.Equal(locks ? 1 : 0, Played(v, "gm_locked"));
        }

        /// <summary>
        /// After 10 steps the lock is acquiring and the HUD is shown. Disabling the vehicle
        /// component stops its Unity updates, so nothing refreshes the square. It must remain for a
        /// short time and then hide itself within 15 steps.
        /// </summary>
        [Fact]
        public void HudSquareHidesItselfOnceTheLockNoLongerSetsIt()
        {
            var v = Gunner();
            Add<EntityEnemy>(new Vector3(0f, 1f, 40f));
            Engine.Step(10);
            v.enabled = false;
            Engine.Step(5);
            Assert.True(Hud().gameObject.activeSelf);
            Engine.Step(10);
            Assert.False(Hud().gameObject.activeSelf);
        }

        /// <summary>
        /// Seat 2 fires only with a confirmed lock, so the first press takes nothing. Once the
        /// enemy is locked, a press takes two rounds (5 to 3). After the target dies and the player
        /// moves to seat 1, a press fires again without any lock (3 to 1).
        /// </summary>
        [Fact]
        public void RequireLockToFireHoldsTheShotUntilTheLockIsConfirmedAndLeavesWithTheSeat()
        {
            var v = Gunner(seat: 2, ammo: 5);
            Press(KeyCode.G);
            Assert.Equal(5, Count(Host.Player));
            var z = Add<EntityEnemy>(new Vector3(0f, 1f, 40f));
            Engine.Step(40);
            Press(KeyCode.G);
            Assert.Equal(3, Count(Host.Player));
            z.Health = 0;
            Host.Player.StartAttachToEntity(v, 1); // seat 1 fires without a lock
            Press(KeyCode.G);
            Assert.Equal(1, Count(Host.Player));
        }

        [Fact]
        public void FireNeedsAmmoInTheBagAndFollowsTheReboundKey()
        {
            // An empty bag means the fire key launches nothing.
            var v = Gunner(ammo: 0);
            Press(KeyCode.G);
            Assert.Equal(0, Played(v, "gm_launch"));
            Give(Host.Player, Ammo, 3);
            // The binding is static and shared by later tests, so finally restores G whatever the
            // asserts do.
            VehicleKeybinds.SetKey(Veh, -1, "Key", KeyCode.F);
            try
            {
                Press(KeyCode.G);
                Assert.Equal(3, Count(Host.Player));
                Press(KeyCode.F);
                Assert.Equal(1, Count(Host.Player));
            }
            finally { VehicleKeybinds.SetKey(Veh, -1, "Key", KeyCode.G); }
        }

        /// <summary>
        /// The vehicle-wide GM_AmmoItem says guided ammo, but seat 1's AmmoItem says unguided. The
        /// press must spend the one unguided round and leave both guided rounds.
        /// </summary>
        [Fact]
        public void SeatsSingleAmmoItemReplacesTheVehiclesAmmoItemForTheFireKey()
        {
            var v = Gunner(ammo: 2);
            Give(Host.Player, Unguided, 1); // its rack holds one
            v.EntityClass.Properties.Values["GM_AmmoItem"] = Ammo;
            v.EntityClass.Properties.Values["VW_Seat1"] = "Weapon=GM;AmmoItem=ammoMissileUnguided;WeaponNode=rail_left,rail_right";
            Press(KeyCode.G);
            Assert.Equal((2, 0), (Count(Host.Player), Count(Host.Player, Unguided)));
        }

        /// <summary>
        /// GM_AlternateFire makes each press launch a single missile. The first comes from
        /// rail_left at x -1 and the next from rail_right at +1, one round each (3 to 1).
        /// </summary>
        [Fact]
        public void AlternateFireLaunchesOneMissilePerShotFromTheNextHardpoint()
        {
            var v = Gunner();
            v.EntityClass.Properties.Values["GM_AlternateFire"] = "true";
            Press(KeyCode.G);
            var first = Assert.Single(Missiles());
            Press(KeyCode.G);
            Assert.Equal(1, Count(Host.Player));
            var second = Missiles().Single(m => m != first);
            Assert.Equal((-1f, 1f), ((float)System.Math.Round(first.transform.position.x), (float)System.Math.Round(second.transform.position.x)));
        }

        /// <summary>
        /// Case (-1, 2): a rider that is not seated, with ammo. Case (1, 0): a seated rider with no
        /// ammo. Either way the host keeps the bag unchanged, sends nothing and creates no missile.
        /// </summary>
        [Theory]
        [InlineData(-1, 2)]
        [InlineData(1, 0)]
        public void ServerRejectsFireFromASenderOutsideTheVehicleOrWithoutAmmo(int seat, int ammo)
        {
            Host.NewGame();
            var v = Vehicle(new Vector3(0f, 1f, 0f));
            var p = Rider(v, seat, ammo);
            Deliver(Fire(p, v), p);
            Assert.Equal(ammo, Count(p));
            Assert.Empty(Net.Sent);
            Assert.Empty(Missiles());
        }

        /// <summary>
        /// An impact arriving in the same step as the fire is ignored as too early, and it does not
        /// use up the shot. After 3 steps, sequence 32 is an unknown shot and another rider
        /// reporting shot 16 is the wrong sender. Both are ignored, so only the shooter's own
        /// report explodes.
        /// </summary>
        [Fact]
        public void ImpactIsIgnoredTooEarlyForAnUnknownShotOrFromAnotherSender()
        {
            Host.NewGame();
            var v = Vehicle(new Vector3(0f, 1f, 0f));
            var p = Rider(v, 1, 1);
            var other = Rider(v, 0, 0);
            Deliver(Fire(p, v), p);
            Deliver(Impact(p, v, Ahead), p);
            Engine.Step(3);
            Deliver(Impact(p, v, Ahead, 32), p);
            Deliver(Impact(p, v, Ahead), other);
            Assert.Empty(GameManager.Instance.Explosions);
            Deliver(Impact(p, v, Ahead), p);
            Assert.Single(GameManager.Instance.Explosions);
        }

        /// <summary>
        /// Unguided ammo sets no blast values, so the defaults asserted here apply. Although
        /// EntityDamage is 1000, the target vehicle keeps its full 1000 health, and no
        /// impact-effect package is sent.
        /// </summary>
        [Fact]
        public void AmmoWithoutItsOwnValuesExplodesWithTheDefaultsAndSparesVehicles()
        {
            Host.NewGame();
            var v = Vehicle(new Vector3(0f, 1f, 0f));
            var p = Rider(v, 1, 0);
            Give(p, Unguided, 1);
            var target = Vehicle(new Vector3(0f, 1f, 60f));
            Deliver(Fire(p, v, ammo: Unguided), p);
            Engine.Step(3);
            Deliver(Impact(p, v, target.GetPosition()), p);
            var ex = Assert.Single(GameManager.Instance.Explosions);
            Assert.Equal((200, 2000f, 1000f, 10), (ex.data.BlastPower, ex.data.BlockDamage, ex.data.EntityDamage, ex.data.EntityRadius));
            Assert.Equal(1000, target.Health);
            Assert.Empty(Net.Sent.OfType<NetPackageGuidedMissileImpactFX>());
        }

        /// <summary>
        /// Turning auto guidance off hides the HUD at once, and it stays hidden for 40 steps.
        /// Turning it back on allows a fresh lock, so "gm_locked" has played twice. The setting is
        /// static, so finally turns it on again.
        /// </summary>
        [Fact]
        public void TurningAutoGuidanceOffDropsTheLockAndHidesTheHudUntilTurnedOn()
        {
            var v = Gunner();
            Add<EntityEnemy>(new Vector3(0f, 1f, 40f));
            Engine.Step(40);
            try
            {
                GuidedMissiles.SetAutoGuidanceEnabled(false);
                Assert.False(GuidedMissiles.IsAutoGuidanceEnabled);
                Assert.False(Hud().gameObject.activeSelf);
                Engine.Step(40);
                Assert.False(Hud().gameObject.activeSelf);
                GuidedMissiles.SetAutoGuidanceEnabled(true);
                Engine.Step(40);
                Assert.Equal(2, Played(v, "gm_locked"));
            }
            finally { GuidedMissiles.SetAutoGuidanceEnabled(true); }
        }

        /// <summary>
        /// The missile entity is spawned without a confirmed lock and stepped until it is
        /// destroyed, for at most 200 steps. "last" keeps its final position before removal, and it
        /// must stay on x 0 near the expected z. The unknown ammo ends its flight without any
        /// explosion. With a lifetime of 1, the flight ends much sooner, near z 146.
        /// </summary>
        [Theory]
        [InlineData(Ammo, 1, 10f, 348f)]
        [InlineData("noSuchAmmo", 0, 10f, 348f)]
        [InlineData(Ammo, 1, 1f, 146f)] // the ammo sets no lifetime: the config's ends the flight
        public void MissileEntityWithoutConfirmedLockFliesStraightToItsFallbackPointOrForItsLifetime(string ammo, int explosions, float life, float z)
        {
            Host.NewGame();
            var shooter = Vehicle(new Vector3(0f, 1f, 0f));
            var target = Vehicle(new Vector3(10f, 1f, 60f));
            GM_Hardpoints.SpawnOneMissile(W, EntityClass.FromString(GuidedMissiles.MissileEntityClassName), Host.Player.entityId, shooter.entityId,
                target.entityId, target.GetPosition(), new MissileConfig { ammoItem = ammo, lifeTime = life }, new Vector3(0f, 2f, 3f), 0f, false);
            var m = W.Entities.list.OfType<EntityGuidedMissile>().Single();
            Vector3 last = m.GetPosition();
            for (int i = 0; i < 200 && m != null; i++, Engine.Step()) last = m.GetPosition();
            Assert.True(m == null);
            Assert.InRange(last.x, -0.1f, 0.1f);
            Assert.InRange(last.z, z - 8f, z + 8f);
            Assert.Equal(explosions, GameManager.Instance.Explosions.Count);
        }

        /// <summary>
        /// The rotation of -90 degrees about X points the nose straight up. Without a lock the
        /// missile must climb past y 10 in 10 steps without exploding next to the shooter.
        /// </summary>
        [Fact]
        public void MissileEntityFiredStraightUpWithoutALockClimbsInsteadOfFusingBesideTheShooter()
        {
            Host.NewGame();
            var shooter = Vehicle(new Vector3(0f, 1f, 0f));
            GM_Hardpoints.SpawnOneMissile(W, EntityClass.FromString(GuidedMissiles.MissileEntityClassName), Host.Player.entityId, shooter.entityId,
                -1, Ahead, new MissileConfig { ammoItem = Ammo }, new Vector3(0f, 2f, 3f), new Vector3(-90f, 0f, 0f), false);
            var m = W.Entities.list.OfType<EntityGuidedMissile>().Single();
            Engine.Step(10);
            Assert.Empty(GameManager.Instance.Explosions);
            Assert.True(m.GetPosition().y > 10f);
        }

        /// <summary>
        /// Walls 10 x 10 x 1 stand at z 8 and z 400 across the flight path. Zero no-target gravity
        /// keeps the missile level, and a fallback distance of 1000 stops it from ending the flight
        /// short of the far wall. With no arming delay it explodes within 5 units in front of the
        /// first wall. With a delay of 2 it passes the first wall and explodes in front of the
        /// second.
        /// </summary>
        [Theory]
        [InlineData(0f, 8f)]
        [InlineData(2f, 400f)] // within its arming delay it passes the first wall
        public void MissileEntityExplodesOnAWallOnlyOnceArmed(float delay, float z)
        {
            Host.NewGame();
            var shooter = Vehicle(new Vector3(0f, 1f, 0f));
            foreach (float wz in new[] { 8f, 400f })
            {
                var wall = new GameObject("wall").AddComponent<BoxCollider>();
                wall.transform.position = new Vector3(0f, 2f, wz);
                wall.size = new Vector3(10f, 10f, 1f);
            }
            var cfg = new MissileConfig { ammoItem = Ammo, armingDelay = delay, noTargetGravity = 0f, fallbackDistance = 1000f };
            GM_Hardpoints.SpawnOneMissile(W, EntityClass.FromString(GuidedMissiles.MissileEntityClassName), Host.Player.entityId, shooter.entityId,
                -1, Ahead, cfg, new Vector3(0f, 2f, 3f), 0f, false);
            Engine.Step(200);
            Assert.InRange(Assert.Single(GameManager.Instance.Explosions).pos.z, z - 5f, z);
        }

        /// <summary>
        /// The target sits 25 across and 43.3 back from the spawn point (0, 2, 3), and 25 / 43.3 is
        /// tan 30 degrees, so it is 150 degrees off the +Z heading. With a turnRate of 90, after 25
        /// steps the heading must be 33.5 degrees off +Z, to within one degree.
        /// </summary>
        [Fact]
        public void MissileEntityTurnsWithTheLargeCorrectionStepTowardsATargetBehind()
        {
            Host.NewGame();
            var shooter = Vehicle(new Vector3(0f, 1f, 0f));
            var target = Vehicle(new Vector3(25f, 2f, 3f - 43.3f)); // 150 degrees off the heading
            GM_Hardpoints.SpawnOneMissile(W, EntityClass.FromString(GuidedMissiles.MissileEntityClassName), Host.Player.entityId, shooter.entityId,
                target.entityId, target.GetPosition(), new MissileConfig { ammoItem = Ammo, turnRate = 90f }, new Vector3(0f, 2f, 3f), 0f, true);
            var m = W.Entities.list.OfType<EntityGuidedMissile>().Single();
            Engine.Step(25);
            Assert.Equal(33.5f, Vector3.Angle(Vector3.forward, m.qrotation * Vector3.forward), 1);
        }
    }
}
