/*
 * Drives the seat overlay and the keybind editor on an airplane and on tow vehicles through
 * simulated frames, clicks, keys and mouse events. Seated builds a fresh game, spawns the plane,
 * attaches the players and steps once so the overlay draws. Drew and Drawn search what the GUI
 * recorded as drawn, so most checks come after an Engine.Step. Player prefs keep the panel
 * position, the camera offset and the keybinds. Tests that change them reset them at the end and
 * close the editor, because the overlay object is kept between games.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ElreTix.Tests
{
    public class SeatOverlayTests
    {
        const string Plane = "vehicleAirplanePro";

        // A fresh game with the local player in the given seat of the airplane (seat 1 is its guided
        // missile gunner seat) and, if named, another player in otherSeat.
        static EntityVehicle Seated(int seat, string other = null, int otherSeat = 0, bool client = false)
        {
            // The other player is attached before the local one, so that seat is already taken
            // when the local player sits down.
            Host.NewGame(client);
            var v = (EntityVehicle)GameManager.Instance.World.SpawnEntity(Plane, new Vector3(0f, 1f, 0f));
            if (other != null)
            {
                var p = new GameObject(other).AddComponent<EntityPlayer>();
                p.EntityName = other;
                GameManager.Instance.World.AddEntity(p);
                p.StartAttachToEntity(v, otherSeat);
            }
            Host.Player.StartAttachToEntity(v, seat);
            // One step lets the overlay draw the seat panel for the new occupants.
            Engine.Step();
            return v;
        }

        static bool Drew(string text) => GUI.Drawn.Any(d => d.Text == text);

        /// <summary>
        /// Takes the first drawn element with that kind and label; First throws when none was
        /// drawn, which fails the test.
        /// </summary>
        static Rect Drawn(string kind, string text = "") => GUI.Drawn.First(d => d.Kind == kind && d.Text == text).Rect;

        /// <summary>
        /// The 5 pixel inset puts the point inside the rect rather than on its edge; dx and dy then
        /// shift it, for example by (-200, -300) for a drag.
        /// </summary>
        static Vector2 Inside(Rect r, float dx = 0f, float dy = 0f) => new Vector2(r.x + 5f + dx, r.y + 5f + dy);

        /// <summary>
        /// Steps once with the key down and once after release, so a toggle fires once and the next
        /// press is seen as a new one.
        /// </summary>
        static void Press(KeyCode key)
        {
            Input.Hold(key);
            Engine.Step();
            Input.Release(key);
            Engine.Step();
        }

        static void Mouse(EventType type, Vector2 at, int button = 0)
        {
            // Each event is followed by a step, so the overlay handles it before the next event
            // arrives.
            Event.Send(new Event { type = type, mousePosition = at, button = button });
            Engine.Step();
        }

        // Opens or closes the keybind editor with F10 (it stays on the kept overlay object).
        static void Keybinds(bool open)
        {
            Engine.Step();
            // F10 toggles, so it is pressed only when the current state differs from the wanted
            // one; the leading step refreshes the draw list first.
            if (Drew("Vehicle Keybinds") != open) Press(KeyCode.F10);
        }

        /// <summary>
        /// Reads the stored binding for seat -1 of the plane, or fallback when none is stored.
        /// </summary>
        static KeyCode Bound(string action, KeyCode fallback) => VehicleKeybinds.GetKey(Plane, -1, action, fallback);

        [Fact]
        public void OverlayShowsSeatsOccupantAmmoAndWorksTheGuidanceAndAutopilotButtons()
        {
            // The local player takes seat 1 and the other player takes the driver's seat 0. The
            // seats show as buttons 1 and 2, and the occupant's two-word name shows as its
            // initials.
            var v = Seated(1, "Ann Lee", 0);
            GuidedMissiles.SetAutoGuidanceEnabled(true);
            Host.Player.bag.AddItem(new ItemStack(ItemClass.GetItem("ammoGuidedMissile"), 3));
            Engine.Step();
            Assert.True(Drew("1") && Drew("2") && Drew("AL"));
            ((EntityAlive)v.GetAttached(0)).EntityName = "ann";
            // After renaming to the single lower-case word ann, the label becomes its upper-case
            // first letter, A.
            Engine.Step();
            Assert.True(Drew("A") && !Drew("ann"));
            // Three missiles in the bag show as Ammo 3 and as 3 of 4 in the rack.
            Assert.True(Drew("Ammo: 3   (ammoGuidedMissile)   Rack: 3/4"));

            // One click turns guidance from AUTO to OFF and another turns autopilot from OFF to
            // ON; two steps let the overlay apply both clicks and redraw.
            GUI.Click("GM: AUTO");
            GUI.Click("AP: OFF");
            Engine.Step(2);
            Assert.False(GuidedMissiles.IsAutoGuidanceEnabled);
            Assert.True(VehicleAutopilotManager.Get(v.entityId));
            Assert.True(Drew("GM: OFF") && Drew("AP: ON"));
            // Auto guidance is a global setting, so it is turned back on for other tests.
            GuidedMissiles.SetAutoGuidanceEnabled(true);
        }

        [Fact]
        public void OverlayIsHiddenOnFootShowsNoAmmoForAnUnarmedSeatAndF7TogglesIt()
        {
            Host.NewGame();
            Engine.Step();
            // On foot, no seat panel is drawn.
            Assert.False(Drew("SEATS (TAB frees mouse)"));

            Seated(0);
            // The driver's seat has no weapon, so the overlay shows No Ammo and a dash for
            // guidance.
            Assert.True(Drew("No Ammo") && Drew("GM: -") && Drew("SEATS (TAB frees mouse)"));
            Press(KeyCode.F7);
            Assert.False(Drew("SEATS (TAB frees mouse)"));
            Press(KeyCode.F7);
            Assert.True(Drew("SEATS (TAB frees mouse)"));
        }

        [Fact]
        public void DraggedSeatPanelIsSavedReadBackByANewOverlayAndRightClickResetsIt()
        {
            Seated(0);
            // A right click on the panel first clears any position saved earlier, so start is the
            // default spot.
            Mouse(EventType.MouseDown, Inside(Drawn("Box")), 1);
            Rect start = Drawn("Box");
            // Left button down, drag and up move the panel by (-200, -300) from its default.
            Mouse(EventType.MouseDown, Inside(start));
            Mouse(EventType.MouseDrag, Inside(start, -200f, -300f));
            Mouse(EventType.MouseUp, Inside(start, -200f, -300f));
            Rect moved = Drawn("Box");
            Assert.Equal(start.x - 200f, moved.x, 1);
            Assert.Equal(start.y - 300f, moved.y, 1);
            // The saved X lies in 0.01 to 1 rather than in pixels, so it is not a raw pixel
            // coordinate.
            Assert.InRange(SdPlayerPrefs.GetFloat("Zenvovan_VehicleSeatOverlay_PX", -1f), 0.01f, 1f);

            // The kept overlay is disabled and Instance cleared so that a fresh overlay starts and
            // reads the saved position. Both are put back before the assertions, so a failing
            // check still leaves the kept overlay working.
            var kept = VehicleSeatOverlay.Instance;
            kept.gameObject.SetActive(false);
            VehicleSeatOverlay.Instance = null;
            var fresh = new GameObject("fresh overlay").AddComponent<VehicleSeatOverlay>();
            Engine.Step();
            Rect readBack = Drawn("Box");
            Object.Destroy(fresh.gameObject);
            VehicleSeatOverlay.Instance = kept;
            kept.gameObject.SetActive(true);
            Assert.Equal(moved.x, readBack.x, 1);
            Assert.Equal(moved.y, readBack.y, 1);

            // A right click deletes the saved position, so GetFloat falls back to -1, and after a
            // step the panel is back at start.
            Mouse(EventType.MouseDown, Inside(moved), 1);
            Assert.Equal(-1f, SdPlayerPrefs.GetFloat("Zenvovan_VehicleSeatOverlay_PX", -1f));
            Engine.Step();
            Assert.Equal(start.x, Drawn("Box").x, 1);
        }

        [Fact]
        public void ClickingAFreeSeatMovesThePlayerThere()
        {
            var v = Seated(0);
            // Button 2 stands for seat 1; on the host the player moves directly, leaving seat 0
            // empty.
            GUI.Click("2");
            Engine.Step();
            Assert.Equal(1, v.FindAttachSlot(Host.Player));
            Assert.Null(v.GetAttached(0));
        }

        [Fact]
        public void SwitchSeatPackageDeliveredOnTheHostMovesThePlayer()
        {
            var v = Seated(0);
            // The package is only queued here and takes effect when DeliverAll runs it on the
            // host.
            ConnectionManager.Instance.SendToServer(NetPackageManager.GetPackage<NetPackageZenvovanVehicleSwitchSeat>()
                .Setup(Host.Player.entityId, v.entityId, 1));
            ConnectionManager.Instance.DeliverAll();
            Assert.Equal(1, v.FindAttachSlot(Host.Player));
        }

        [Fact]
        public void OnAClientClickingASeatSendsTheRequestAndOnlyTheServerMovesThePlayer()
        {
            // In client mode the click only sends a switch-seat request.
            var v = Seated(0, client: true);
            GUI.Click("2");
            Engine.Step();
            var request = Assert.Single(ConnectionManager.Instance.Sent.OfType<NetPackageZenvovanVehicleSwitchSeat>());
            // Processing the request while still a client leaves the seat unchanged; once IsServer
            // is set, the same package moves the player.
            request.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
            Assert.Equal(0, v.FindAttachSlot(Host.Player));

            ConnectionManager.Instance.IsServer = true;
            request.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
            Assert.Equal(1, v.FindAttachSlot(Host.Player));
        }

        [Fact]
        public void ATakenOrMissingSeatRefusesTheSwitch()
        {
            // Seat 1 is occupied, so the click on button 2 is refused, as are the packages for
            // seat 1, the missing seat 2 and seat -1.
            var v = Seated(0, "Ann Lee", 1);
            GUI.Click("2");
            Engine.Step();
            foreach (int seat in new[] { 1, 2, -1 })
                ConnectionManager.Instance.SendToServer(NetPackageManager.GetPackage<NetPackageZenvovanVehicleSwitchSeat>()
                    .Setup(Host.Player.entityId, v.entityId, seat));
            ConnectionManager.Instance.DeliverAll();
            Assert.Equal(0, v.FindAttachSlot(Host.Player));
            // The occupant of seat 1 stays in place.
            Assert.Equal("Ann Lee", ((EntityAlive)v.GetAttached(1)).EntityName);
        }

        [Fact]
        public void CameraButtonsOffsetTheThirdPersonCamera()
        {
            // R resets the offset first, so an offset saved by an earlier test does not add in.
            Seated(1);
            GUI.Click("R");
            Engine.Step();
            GUI.Click("\u2192");
            GUI.Click("Z+");
            Engine.Step();
            var cam = Host.Player.m_vp_FPCamera;
            cam.thirdPerson = true;
            // Shift is the camera position minus where the third-person camera would sit without
            // the overlay offset: the head minus the origin, plus the rotated built-in offset.
            Vector3 Shift() => cam.transform.position - (Host.Player.getHeadPosition() - Origin.position + cam.transform.rotation * cam.Position3rdPersonOffset);
            Engine.Step();
            // One right step and one Z+ step of 0.05 each give (0.05, 0, 0.05).
            Assert.True(Shift() == new Vector3(0.05f, 0f, 0.05f));

            GUI.Click("R");
            Engine.Step(2);
            // Two steps after the reset let the camera settle back to no shift.
            Assert.True(Shift() == Vector3.zero);
        }

        [Theory]
        [InlineData("\u2191", 0f, 1f, 0f)]
        [InlineData("\u2193", 0f, -1f, 0f)]
        [InlineData("\u2190", -1f, 0f, 0f)]
        [InlineData("\u2192", 1f, 0f, 0f)]
        [InlineData("Z-", 0f, 0f, -1f)]
        [InlineData("Z+", 0f, 0f, 1f)]
        public void EachCameraButtonStepsOneAxisUpToTheLimitAndIsSaved(string button, float x, float y, float z)
        {
            Seated(0);
            GUI.Click("R");
            Engine.Step();
            GUI.Click(button);
            Engine.Step();
            // One click moves its axis by 0.05 in the button's direction.
            Assert.True(VehicleSeatOverlay.CameraOffset == new Vector3(x, y, z) * 0.05f);
            // 75 more clicks would reach 76 × 0.05 = 3.8, but the offset stops at 3.5 on that axis
            // in either direction.
            for (int i = 0; i < 75; i++)
            {
                GUI.Click(button);
                Engine.Step();
            }
            Assert.True(VehicleSeatOverlay.CameraOffset == new Vector3(x, y, z) * 3.5f);
            // The default 9 would come back only if nothing was saved; X and Z match the clamped
            // offset, and are 0 on the axes that were not clicked.
            Assert.Equal(x * 3.5f, SdPlayerPrefs.GetFloat("Zenvovan_VehicleSeatOverlay_CamX", 9f), 4);
            Assert.Equal(z * 3.5f, SdPlayerPrefs.GetFloat("Zenvovan_VehicleSeatOverlay_CamZ", 9f), 4);

            GUI.Click("R");
            Engine.Step();
            Assert.True(VehicleSeatOverlay.CameraOffset == Vector3.zero);
            // After a reset, Y is saved as 0 rather than removed.
            Assert.Equal(0f, SdPlayerPrefs.GetFloat("Zenvovan_VehicleSeatOverlay_CamY", 9f));
        }

        [Fact]
        public void KeybindEditorRebindsAKeyForThisVehicleAndLeftClickResetsIt()
        {
            Seated(0);
            Keybinds(true);
            // The camera toggle row starts bound to its fallback, K.
            Rect camera = Drawn("Button", "KB: K");
            // Button 1, the right button, starts a rebind; the following steps draw the prompt and
            // then wait for a key.
            Mouse(EventType.MouseDown, Inside(camera), 1);
            Engine.Step();
            Assert.True(Drew("Press a KB for: Camera  (ESC cancels)"));
            Engine.Step();
            Input.Hold(KeyCode.L);
            Engine.Step();
            Input.Release(KeyCode.L);
            // The binding is stored under a player-prefs key built from the vehicle class, seat -1
            // and the action, with the key code as its number.
            Assert.Equal(KeyCode.L, Bound("CameraToggle", KeyCode.K));
            Assert.Equal((int)KeyCode.L, SdPlayerPrefs.GetInt("Zenvovan_VW_Keybind_vehicleAirplanePro_S-1_CameraToggle", 0));
            Engine.Step();
            Assert.True(Drew("KB: L"));

            // A left click resets the binding to the fallback K.
            Mouse(EventType.MouseDown, Inside(camera));
            Assert.Equal(KeyCode.K, Bound("CameraToggle", KeyCode.K));
            Keybinds(false);
        }

        [Fact]
        public void KeybindEditorShowsWhilePausedEscCancelsAndThePadColumnTakesAJoystickButton()
        {
            Seated(0);
            Keybinds(false);
            // While the game is paused the editor is drawn without F10, and it disappears again
            // when the game is unpaused.
            GameManager.Instance.Paused = true;
            Engine.Step();
            Assert.True(Drew("Vehicle Keybinds"));
            GameManager.Instance.Paused = false;
            Engine.Step();
            Assert.False(Drew("Vehicle Keybinds"));

            Keybinds(true);
            // Starts rebinding the TVOL toggle; Escape cancels, so the L that follows is ignored
            // and the hint line returns.
            Mouse(EventType.MouseDown, Inside(Drawn("Button", "KB: T")), 1);
            Engine.Step(2);
            Press(KeyCode.Escape);
            Press(KeyCode.L);
            Assert.Equal(KeyCode.T, Bound("TVOLToggle", KeyCode.T));
            Assert.True(Drew("Right click: rebind | Left click: reset"));

            // The pad column is a separate action, CameraToggle_Pad, which defaults to joystick
            // button 3.
            Rect pad = Drawn("Button", "PAD: JoystickButton3");
            Mouse(EventType.MouseDown, Inside(pad), 1);
            Engine.Step(2);
            // While the pad column waits, a keyboard key is ignored and only a joystick button is
            // taken; the keyboard binding stays K.
            Press(KeyCode.L);
            Press(KeyCode.JoystickButton7);
            Assert.Equal(KeyCode.JoystickButton7, Bound("CameraToggle_Pad", KeyCode.JoystickButton3));
            Assert.Equal(KeyCode.K, Bound("CameraToggle", KeyCode.K));
            // GetDown for the action fires for both the pad binding and the keyboard binding.
            Input.Hold(KeyCode.JoystickButton7);
            Assert.True(VehicleInput.GetDown(Plane, "CameraToggle", KeyCode.K, KeyCode.JoystickButton3));
            Input.Release(KeyCode.JoystickButton7);
            Input.Hold(KeyCode.K);
            Assert.True(VehicleInput.GetDown(Plane, "CameraToggle", KeyCode.K, KeyCode.JoystickButton3));
            Input.Release(KeyCode.K);

            // A left click resets the pad binding to button 3.
            Mouse(EventType.MouseDown, Inside(pad));
            Assert.Equal(KeyCode.JoystickButton3, Bound("CameraToggle_Pad", KeyCode.JoystickButton3));
            Keybinds(false);
        }

        [Theory]
        [InlineData("vehicleTowTruck", true)]
        [InlineData(Plane, false)]
        public void TowHitchRowShowsOnlyForATowHitchVehicle(string vehicle, bool shown)
        {
            Host.NewGame();
            Host.SpawnSeated(vehicle);
            Keybinds(true);
            // Both the row label and its default key H must be drawn, and only for the tow truck.
            Assert.Equal(shown, Drew("Tow Hitch") && Drew("KB: H"));
            Keybinds(false);
        }

        [Fact]
        public void AReboundTowHitchKeyHitchesAndHDoesNotAndTheRowDefaultsToTheXmlKey()
        {
            Host.NewGame();
            TowTests.Ground();
            var truck = Host.SpawnSeated("vehicleTowTruck");
            Keybinds(true);
            // Rebinds the tow hitch key from H to G, then closes the editor before driving.
            Mouse(EventType.MouseDown, Inside(Drawn("Button", "KB: H")), 1);
            Engine.Step(2);
            Press(KeyCode.G);
            Keybinds(false);
            GameManager.Instance.World.SpawnEntity("vehicleTrailer", new Vector3(0f, 1f, -6f));
            // With the binding moved, H no longer hitches the trailer 6 m behind, and G does.
            Press(KeyCode.H);
            Assert.False(VehicleTowSystem.IsTowing(truck));
            Press(KeyCode.G);
            Assert.True(VehicleTowSystem.IsTowing(truck));

            Keybinds(true);
            Mouse(EventType.MouseDown, Inside(Drawn("Button", "KB: G"))); // back to the default, H
            // The default label is read from the vehicle's properties when the row is drawn, so
            // the edited TowHitchKey shows after one step.
            truck.vehicle.Properties.Values["TowHitchKey"] = "L";
            Engine.Step();
            Assert.True(Drew("KB: H") && Drew("(def: L)"));
            Keybinds(false);
        }
    }
}
