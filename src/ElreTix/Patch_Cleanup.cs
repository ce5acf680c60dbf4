/*
 * Harmony patch around GameManager.SaveAndCleanupWorld. It logs before and after the save and,
 * once the save is done, calls StaticCacheRegistry.ClearAll so cached state does not carry into
 * the next world.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace ElreTix
{
    [HarmonyPatch(typeof(GameManager), "SaveAndCleanupWorld")]
    public class Patch_Cleanup
    {
        private static void Prefix()
        {
            // Each log call is wrapped on its own, so a logging failure cannot interrupt the save
            // or the cleanup.
            try { Log.Out("[ElreTix] SaveAndCleanupWorld Prefix"); } catch {}
        }

        private static void Postfix()
        {
            try { Log.Out("[ElreTix] SaveAndCleanupWorld Postfix - begin"); } catch {}

            // Clears all registered static caches so static state
            // cannot survive between sessions.
            try { StaticCacheRegistry.ClearAll(); }
            catch (Exception e) { try { Log.Warning($"[ElreTix] StaticCacheRegistry.ClearAll failed: {e}"); } catch { } }

            try { Log.Out("[ElreTix] SaveAndCleanupWorld Postfix - end"); } catch {}
        }
    }
}
