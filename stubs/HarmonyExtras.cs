// Stand-in for HarmonyX's extras over Harmony (HarmonyLib): UnpatchSelf, which the real Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyExtras
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
