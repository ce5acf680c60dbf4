/*
 * Applies all Harmony patches in the calling assembly under its own id.
 */
using HarmonyLib;

namespace ElreTix
{
	public class SuspensionLoader
	{
		public static void Init()
		{
			var harmony = new Harmony("com.elretix.suspension");
			harmony.PatchAll();
		}
	}
}
