/*
 * Checks that a new game has the mod apply every Harmony-attributed class in its assembly under
 * the ModApi owner id, and place exactly one seat overlay and one keybind overlay on the named
 * overlay object. It also checks that quitting the application empties the autopilot cache: the
 * entry is written just before Quit, so its absence afterwards shows the clear ran.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ElreTix.Tests
{
    public class ModApiTests
    {
        [Fact]
        public void InitModAppliesEveryPatchCreatesOverlaysAndClearsCachesOnQuit()
        {
            Host.NewGame();

            // Collects the declaring classes of patch methods of any kind whose owner equals
            // ModApi's type name, so a class counts as applied if at least one of its patches is
            // in place.
            var patchedBy = Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Where(p => p.owner == typeof(ModApi).ToString())
                .Select(p => p.PatchMethod.DeclaringType)
                .ToHashSet();
            var patchClasses = typeof(ModApi).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes<HarmonyPatch>(false).Any()).ToList();
            Assert.NotEmpty(patchClasses);
            // Selecting the full names of unapplied classes makes a failure list exactly which
            // ones are missing.
            Assert.Empty(patchClasses.Where(t => !patchedBy.Contains(t)).Select(t => t.FullName));

            var overlay = GameObject.Find("ElreTix.VehicleSeatOverlay");
            Assert.Single(overlay.GetComponents<VehicleSeatOverlay>());
            Assert.Single(overlay.GetComponents<VehicleKeybindOverlay>());

            VehicleAutopilotManager.ClientSet(4242, true);
            Assert.True(VehicleAutopilotManager.Get(4242));
            Assert.True(Application.Quit());
            Assert.False(VehicleAutopilotManager.Get(4242));
        }
    }
}
