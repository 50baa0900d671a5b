/*
 * Patches two game methods through Harmony. While MiningStrike is capturing, newly awakened item
 * drops are handed to it. Whenever ObjectDB rebuilds its registers, MiningExcavation is installed
 * again.
 */
using HarmonyLib;

namespace Fenvelor.Mining
{
    internal static class MiningPatches
    {
        private static Harmony patches;

        internal static void Start()
        {
            // Stop runs first, so calling Start again does not stack a second set of patches.
            Stop();
            patches = new Harmony("com.calnotro.fenvelor.mining.native");
            patches.Patch(AccessTools.Method(typeof(ItemDrop), "Awake"), postfix: new HarmonyMethod(typeof(MiningPatches), nameof(DropAwake)));
            patches.Patch(AccessTools.Method(typeof(ObjectDB), "UpdateRegisters"),
                postfix: new HarmonyMethod(typeof(MiningPatches), nameof(Registers)));
        }

        internal static void Stop()
        {
            patches?.UnpatchSelf();
            patches = null;
        }

        private static void DropAwake(ItemDrop __instance)
        {
            if (MiningStrike.Capturing) MiningStrike.Captured(__instance);
        }

        private static void Registers(ObjectDB __instance)
        {
            MiningExcavation.Install(__instance);
        }
    }
}
