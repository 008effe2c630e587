// Stand-in for the one HarmonyX call that Lib.Harmony lacks: UnpatchSelf, handing on to UnpatchAll(Id).
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
