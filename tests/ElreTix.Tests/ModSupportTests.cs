/*
 * Exercises localization lookup, camera mode checks, the airplane camera anchor and the cache
 * clearing done on world cleanup. A module initializer writes a three-column CSV and points the
 * data path into its folder before any test runs. The Language helper sets the game preference and
 * then calls Localization.T once, so the new language is in force before a test reads text. Tests
 * that change the language, camera mode, a private field or a Harmony patch restore them in
 * finally blocks, because that state is static and would otherwise carry into other tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ZenvovanCamera;

namespace ElreTix.Tests
{
    public class ModSupportTests
    {
        // The game folder of this run holds a Localization.csv where Localization.cs looks (beside
        // the data folder), before the mod's first lookup reads it.
        [ModuleInitializer]
        internal static void PlaceLocalizationFile()
        {
            // The temp folder is reused between runs: CreateDirectory does nothing if it exists,
            // and WriteAllLines overwrites the file.
            string root = Path.Combine(Path.GetTempPath(), "elretix-game");
            Directory.CreateDirectory(root);
            // HUD_AMMO has only a German cell, and HUD_MODE_CAMERA has a quoted cell with an
            // embedded comma and doubled quotes, which must come back as Kamera, "frei".
            File.WriteAllLines(Path.Combine(root, "Localization.csv"), new[]
            {
                "Key,German,English",
                "HUD_AMMO,Munition",
                "HUD_MODE_CAMERA,\"Kamera, \"\"frei\"\"\",Camera View",
            });
            // Data is a child of root, so the CSV sits in the parent folder of dataPath.
            Application.dataPath = Path.Combine(root, "Data");
        }

        static bool Drew(string text) => GUI.Drawn.Any(d => d.Text == text);

        static void Language(string language)
        {
            GamePrefs.Set(EnumGamePrefs.Language, language);
            // This throwaway lookup runs Localization once with the new preference set, before any
            // assertion reads text.
            Localization.T("");
        }

        [Fact]
        public void OverlayTextFollowsTheGameLanguageWithEnglishForMissingEntries()
        {
            Host.NewGame();
            Host.SpawnSeated("vehicleAirplanePro", 1);
            try
            {
                // Seat 1 carries guided missiles, so the HUD draws the ammo line, and its label
                // comes from the German column.
                Language("german");
                Engine.Step();
                Assert.True(Drew("Munition: 0   (ammoGuidedMissile)   Rack: 0/4"));
            }
            finally { Language("english"); }
        }

        /// <summary>
        /// The cases cover a native language name, a culture code, a bare code, a key missing
        /// everywhere (the key itself comes back), and English codes. en_GB with HUD_AMMO gives
        /// Ammo even though the CSV has no English cell for that key.
        /// </summary>
        [Theory]
        [InlineData("Deutsch", "HUD_AMMO", "Munition")]
        [InlineData("de-DE", "HUD_AMMO", "Munition")]
        [InlineData("DE", "HUD_MODE_CAMERA", "Kamera, \"frei\"")]
        [InlineData("German", "NO_SUCH_KEY", "NO_SUCH_KEY")]
        [InlineData("English", "HUD_MODE_CAMERA", "Camera View")]
        [InlineData("en_GB", "HUD_AMMO", "Ammo")]
        public void TextComesFromTheNamedLanguageThenEnglishThenTheKey(string language, string key, string text)
        {
            Host.NewGame();
            try
            {
                Language(language);
                Assert.Equal(text, Localization.T(key));
            }
            finally { Language("english"); }
        }

        [Fact]
        public void KeybindEditorNamesTheFreeLookRow()
        {
            Host.NewGame();
            Host.SpawnSeated("vehicleAirplanePro");
            // F10 is held for one step to open the keybind editor; the result is captured, and
            // then F10 is pressed again to close the editor before asserting, so a failure does
            // not leave it open.
            Input.Hold(KeyCode.F10);
            Engine.Step();
            Input.Release(KeyCode.F10);
            bool named = Drew("Free Look") && !Drew("VK_ROW_FREELOOK");
            Input.Hold(KeyCode.F10);
            Engine.Step();
            Input.Release(KeyCode.F10);
            Assert.True(named);
        }

        /// <summary>
        /// Among the listed modes, only 1 and 3 are rejected.
        /// </summary>
        [Theory]
        [InlineData(0, true)]
        [InlineData(2, true)]
        [InlineData(4, true)]
        [InlineData(5, true)]
        [InlineData(6, true)]
        [InlineData(1, false)]
        [InlineData(3, false)]
        public void CameraModeIsAllowedForThirdPersonLockedFreeAndHalfTrail(int mode, bool allowed)
        {
            Host.NewGame();
            VehicleCameraCycle.CurrentMode = mode;
            try { Assert.Equal(allowed, CameraCompat.IsAllowedCameraMode()); }
            finally { VehicleCameraCycle.CurrentMode = 0; }
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(4, false)]
        public void WithoutTheReflectedModeCallOnlyThirdPersonIsAllowed(int mode, bool allowed)
        {
            Host.NewGame();
            // Running the check once before overwriting _available through reflection makes the
            // forced false the value that the next call sees; with it false, only mode 0 passes.
            CameraCompat.IsAllowedCameraMode();
            FieldInfo available = typeof(CameraCompat).GetField("_available", BindingFlags.NonPublic | BindingFlags.Static);
            available.SetValue(null, false);
            VehicleCameraCycle.CurrentMode = mode;
            try { Assert.Equal(allowed, CameraCompat.IsAllowedCameraMode()); }
            finally
            {
                available.SetValue(null, true);
                VehicleCameraCycle.CurrentMode = 0;
            }
        }

        [Fact]
        public void AirplaneGetsACameraAnchorAndItsDriversCameraSitsThere()
        {
            Host.NewGame();
            var v = Host.SpawnSeated("vehicleAirplanePro");
            Transform anchor = v.vehicleRB.transform.Find("WitosCamAnchor");
            // Unity's == on Vector3 and Quaternion compares approximately, so float rounding in
            // the anchor values does not fail these checks.
            Assert.True(anchor.localPosition == new Vector3(0.5f, 3f, -8f));
            Assert.True(anchor.localRotation == Quaternion.Euler(10f, 0f, 0f));
            Engine.Step();
            // After one step, the driver's camera is moved onto the anchor's world position.
            Assert.True(Host.Player.m_vp_FPCamera.transform.position == anchor.position);
        }

        [Theory]
        [InlineData("1, 2")]
        [InlineData("a, b, c")]
        public void MalformedAnchorPositionFallsBackToTheDefault(string pos)
        {
            Host.NewGame();
            // The property map is keyed by the lower-case class name. Two parts, or three
            // non-numeric parts, do not parse, so the anchor falls back to (0, 2, -6) instead of
            // (0.5, 3, -8).
            Vehicle.PropertyMap["vehicleairplanepro"].Values["witosCamAnchorPos"] = pos;
            var v = Host.SpawnSeated("vehicleAirplanePro");
            Assert.True(v.transform.Find("WitosCamAnchor").localPosition == new Vector3(0f, 2f, -6f));
        }

        [Fact]
        public void OnlyAnAirplaneGetsAnAnchorAndOnlyItsDriverIsMovedThere()
        {
            Host.NewGame();
            // A car spawned with nobody in it gets no anchor child.
            var car = GameManager.Instance.World.SpawnEntity("vehicle4WS", Vector3.up);
            Assert.Null(car.transform.Find("WitosCamAnchor"));

            // Seat 1 is not the driver's seat, so the camera stays at the head position shifted by
            // the floating origin.
            var v = Host.SpawnSeated("vehicleAirplanePro", 1);
            Engine.Step();
            Assert.True(Host.Player.m_vp_FPCamera.transform.position == Host.Player.getHeadPosition() - Origin.position);
        }

        [Fact]
        public void SaveAndCleanupWorldClearsTheModsCaches()
        {
            Host.NewGame();
            VehicleAutopilotManager.ClientSet(4242, true);
            // Cleaning up the world clears the autopilot entry just as quitting does, and the
            // postfix logs its end marker.
            GameManager.Instance.SaveAndCleanupWorld();
            Assert.False(VehicleAutopilotManager.Get(4242));
            Assert.Contains("INF [ElreTix] SaveAndCleanupWorld Postfix - end", Log.Lines);
        }

        /// <summary>
        /// Used as a Harmony prefix: throwing makes every call to the patched ClearAll fail.
        /// </summary>
        static bool Fail() => throw new InvalidOperationException("cache busy");

        [Fact]
        public void AFailingCacheIsLoggedAndTheOthersAreStillCleared()
        {
            Host.NewGame();
            // A separate Harmony id lets the finally block remove only this patch.
            var harmony = new Harmony("ElreTix.Tests.FailingCache");
            harmony.Patch(AccessTools.Method(typeof(VehicleWeapons), "ClearAll"), new HarmonyMethod(typeof(ModSupportTests), nameof(Fail)));
            try
            {
                VehicleAutopilotManager.ClientSet(4242, true);
                GameManager.Instance.SaveAndCleanupWorld();
            }
            finally { harmony.UnpatchAll(harmony.Id); }
            Assert.False(VehicleAutopilotManager.Get(4242));
            // Exactly one warning names the failing clear method and carries the exception text,
            // while autopilot is still cleared, so one failing cache does not stop the remaining
            // clears.
            Assert.Single(Log.Lines, l => l.StartsWith("WRN [StaticCacheRegistry] Failed to clear cache via ElreTix.VehicleWeapons.ClearAll") && l.Contains("cache busy"));
        }
    }
}
