// Stand-in for the one HarmonyX member the plugins call that Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch that this instance's id applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
