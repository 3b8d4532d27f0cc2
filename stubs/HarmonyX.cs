// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which Lib.Harmony lacks: it hands on to UnpatchAll.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
