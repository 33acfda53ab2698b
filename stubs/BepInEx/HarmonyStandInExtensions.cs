// Stand-in for the HarmonyX member Harmony.UnpatchSelf (HarmonyX ships with BepInEx 5; here the
// plain Lib.Harmony package is used, which lacks it): removes every patch made by this instance's id.
namespace HarmonyLib
{
    public static class HarmonyStandInExtensions
    {
        /// <summary>Unpatches everything this Harmony instance (by its Id) patched.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            if (harmony == null) return;
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
