using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ElreTix
{
	public class ModApi : IModApi
	{
        // Quit-to-menu guard: ensures we install wantsToQuit once.
        private static bool quitHookInstalled = false;

        public void InitMod(Mod _modInstance)
		{
			Log.Out(" Loading Patch: " + GetType().ToString());

			// The Harmony id is this class's full type name, so these patches can be found or
			// removed by that id.
			var harmony = new Harmony(GetType().ToString());
			harmony.PatchAll(Assembly.GetExecutingAssembly());

			// Create overlay GameObject and attach the seat and keybind overlay components
			try
			{
				// Reuses an existing overlay object, so a second InitMod call does not create a
				// duplicate.
				var go = GameObject.Find("ElreTix.VehicleSeatOverlay");
				if (go == null)
					go = new GameObject("ElreTix.VehicleSeatOverlay");
				// Keeps the overlay alive across scene loads.
				UnityEngine.Object.DontDestroyOnLoad(go);
				// Each component is added only if missing, so repeated init never stacks overlays.
				if (go.GetComponent<VehicleSeatOverlay>() == null)
					go.AddComponent<VehicleSeatOverlay>();
				if (go.GetComponent<VehicleKeybindOverlay>() == null)
					go.AddComponent<VehicleKeybindOverlay>();
			}
			catch (Exception oex)
			{
				Log.Out($"ElreTix: failed to create overlay GameObject: {oex}");
			}

            // Install application quit hook once to clear caches on quit
            if (!quitHookInstalled)
            {
                // The flag is set before subscribing, so the handler is attached at most once per
                // process.
                quitHookInstalled = true;
                UnityEngine.Application.wantsToQuit += OnWantsToQuit;
            }
        }

        private static bool OnWantsToQuit()
        {
            try
            {
                // The inner try around the warning means a failing cleanup or logger can never
                // stop the quit.
                ElreTix.StaticCacheRegistry.ClearAll();
            }
            catch (Exception ex)
            {
                try { Log.Warning($"ElreTix: quit cleanup failed: {ex}"); } catch { }
            }
            // Returning false from wantsToQuit would cancel the quit.
            return true; // allow quitting after cleanup
        }
    }
}
