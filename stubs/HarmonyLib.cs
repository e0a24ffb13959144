// Stand-in for the mod loader's Harmony build, which has UnpatchSelf; Lib.Harmony does the unpatching.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
