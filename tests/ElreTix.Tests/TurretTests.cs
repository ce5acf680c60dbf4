/*
 * Exercises a vehicle-mounted gun turret through a simulated game host. Each test starts a fresh
 * game, builds a gunner vehicle with optional seat settings, aims the player's camera, advances
 * the engine some steps and reads the turret's yaw, pitch and muzzle transforms. The networked
 * tests capture or inject NetPackageVehicleTurretRotSync packets through the connection manager to
 * check what a client sends, how a receiver moves toward a received aim, and which senders a
 * server accepts and relays. The last tests inspect the aim laser's line renderer and its end dot.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ElreTix.Tests
{
    public class TurretTests
    {
        [Fact]
        public void TurretTurnsToTheCameraAimWithTheDefaultLimits()
        {
            Host.NewGame();
            var v = MG.Gunner();
            Transform cam = Host.Player.cameraTransform;
            cam.rotation = Quaternion.Euler(-20f, 90f, 0f);

            Engine.Step();

            Assert.Equal(90f, MG.Find(v, "mg_yaw").localEulerAngles.y, 2);
            // The muzzle must point within 0.1 degree of the camera's forward, so pitch as well as
            // yaw follows the aim.
            Assert.True(Vector3.Angle(cam.forward, MG.Find(v, "mg_muzzle").forward) < 0.1f);
        }

        /// <summary>
        /// The second and third cases use a range that wraps across 180: -170 (read as 190) lies
        /// inside it, while -100 lies outside and is held at the nearest edge, -150.
        /// </summary>
        [Theory]
        [InlineData("TurretYawMin=-45;TurretYawMax=45", 90f, 45f)]
        [InlineData("TurretYawMin=150;TurretYawMax=-150", -170f, -170f)]
        [InlineData("TurretYawMin=150;TurretYawMax=-150", -100f, -150f)]
        [InlineData("YawMin=0;YawMax=360", -90f, -90f)]
        public void YawStaysWithinTheSeatLimits(string cfg, float aim, float yaw)
        {
            Host.NewGame();
            var v = MG.Gunner(cfg);
            Host.Player.cameraTransform.rotation = Quaternion.Euler(0f, aim, 0f);

            Engine.Step();

            // localEulerAngles reports 0..360, so the check goes through DeltaAngle; the expected
            // -150 reads back as 210.
            Assert.Equal(0f, Mathf.DeltaAngle(yaw, MG.Find(v, "mg_yaw").localEulerAngles.y), 2);
        }

        [Fact]
        public void TurretTurnsAtItsSpeedWithinItsPitchLimitCarryingTheSeatOnItsBaseTurn()
        {
            Host.NewGame();
            var v = MG.Gunner("TurretYawSpeed=90;TurretPitchMin=-10", seat: 2);
            MG.Mount(v);
            Transform yaw = MG.Find(v, "mg2_yaw"), pitch = MG.Find(v, "mg2_pitch");
            Host.Player.ModelTransform.localRotation = Quaternion.Euler(0f, 10f, 0f); // the occupant's base turn
            Engine.Step();
            Assert.Equal(10f, Host.Player.ModelTransform.localEulerAngles.y, 1);
            Host.Player.cameraTransform.rotation = Quaternion.Euler(-30f, 90f, 0f);

            // At 90 degrees per second the turret covers 18 degrees in ten steps, which puts each
            // step at 0.02 s. Reaching 90 takes fifty steps, so the later 50 make 60 in all and
            // leave room.
            Engine.Step(10);
            Assert.Equal(18f, yaw.localEulerAngles.y, 1);

            Engine.Step(50);
            Assert.Equal(90f, yaw.localEulerAngles.y, 1);
            // The camera asks for a -30 pitch, but the seat's TurretPitchMin of -10 holds the
            // turret there.
            Assert.Equal(-10f, Mathf.DeltaAngle(0f, pitch.localEulerAngles.x), 1);
            // The occupant's model turns with the turret's yaw on top of its own base turn: 10 +
            // 90 = 100.
            Assert.Equal(100f, Host.Player.ModelTransform.localEulerAngles.y, 1);
        }

        [Fact]
        public void ClientSendsItsAimAndAReceivingClientSmoothsTowardIt()
        {
            Host.NewGame(client: true);
            var v = MG.Gunner();
            var cm = ConnectionManager.Instance;
            Transform yaw = MG.Find(v, "mg_yaw");
            Host.Player.cameraTransform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Engine.Step();
            // Keep the last aim packet sent while aiming at 90, then face forward again so the
            // turret settles back at 0 before that packet is replayed.
            var sync = cm.Sent.OfType<NetPackageVehicleTurretRotSync>().Last();
            Host.Player.cameraTransform.rotation = Quaternion.identity;
            Engine.Step(30);
            // Once detached, the local camera no longer drives the turret, so only the replayed
            // packet moves it.
            Host.Player.SendDetach();

            cm.Sent.Clear();
            cm.Sent.Add(sync);
            cm.DeliverAll();
            Engine.Step();
            // One step covers only 7.2 of the 90 degrees; thirty more steps close the gap.
            Assert.Equal(7.2f, yaw.localEulerAngles.y, 1);
            Engine.Step(30);
            Assert.Equal(90f, yaw.localEulerAngles.y, 1);
        }

        [Theory]
        [InlineData(1, 90f, 1)]    // seated in the turret's seat: applied and relayed
        [InlineData(2, 0f, 1)]     // the seat it sits in counts, not the packet's
        [InlineData(-1, 0f, 0)]    // not in the vehicle: dropped
        public void ServerTakesAimOnlyFromASeatedSenderAndRelaysIt(int seat, float yaw, int relayed)
        {
            Host.NewGame();
            var v = MG.Gunner(seat: -1);
            var sender = MG.Add<EntityPlayer>(Vector3.zero);
            if (seat >= 0) sender.StartAttachToEntity(v, seat);

            // The packet names seat 1 and a 90 degree yaw. Whether it applies depends on the seat
            // the sender actually occupies, and any seated sender is still relayed.
            MG.Deliver(new NetPackageVehicleTurretRotSync().Setup(v.entityId, 1, 90f, 0f), sender);

            Assert.Equal(yaw, MG.Find(v, "mg_yaw").localEulerAngles.y, 1);
            Assert.Equal(relayed, MG.Sent<NetPackageVehicleTurretRotSync>());
        }

        [Fact]
        public void AimLaserRunsFromTheMuzzleToTheHitOrItsMaxDistanceWithItsDot()
        {
            Host.NewGame();
            var v = MG.Gunner();
            var target = MG.Target();

            Engine.Step();
            var lr = MG.Laser(v);
            Assert.True(lr.enabled);
            MG.Near(new Vector3(0f, 3.7f, 1f), lr.GetPosition(0));
            // With the target in place, the beam ends 10 units ahead of the muzzle, and the dot
            // sits at that end.
            MG.Near(new Vector3(0f, 3.73f, 11f), lr.GetPosition(1));
            Transform dot = lr.transform.Find("Sphere");
            Assert.True(dot.gameObject.activeInHierarchy && dot.Find("Quad").gameObject.activeInHierarchy);
            MG.Near(lr.GetPosition(1), dot.position);

            Object.Destroy(target.gameObject);
            Engine.Step();
            // With nothing to hit, the beam reaches 60 units past the muzzle at z 1.
            MG.Near(new Vector3(0f, 3.73f, 61f), lr.GetPosition(1));
        }

        [Fact]
        public void NoLaserWhenTheSeatSwitchesItOff()
        {
            Host.NewGame();
            var v = MG.Gunner("LaserEnabled=false");

            // A few steps give the turret time to build its laser; with the laser switched off,
            // none exists.
            Engine.Step(3);

            Assert.Null(MG.Laser(v));
        }
    }
}
