// Stand-in for the mod loader's own Harmony build, which adds UnpatchSelf: here it hands on to
// Lib.Harmony's UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
