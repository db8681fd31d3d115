/*
 * Shim for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks: it hands on to UnpatchAll with
 * the instance's own ID, so only the patches made under that ID are removed.
 */
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
