// Stand-in for the race add-on's level launcher (the race add-on the plug-in builds on): remembers the
// level, seed and route a race forces on the game, sets the game's run settings for a mini run, and
// loads the level scene; ClearForcedLevel hands the game back its own run settings.
using UnityEngine.SceneManagement;

namespace RankedPeak.Services
{
    public static class RankedGameLauncher
    {
        /// <summary>The level a race forces (-1 when none).</summary>
        public static int ForcedLevel { get; private set; } = -1;
        public static int ForcedSeed { get; private set; }
        public static int ForcedRoute { get; private set; }

        public static bool HasForcedLevel => ForcedLevel >= 0;

        public static void Launch(int levelIndex, int seed, int route)
        {
            ForcedLevel = levelIndex;
            ForcedSeed = seed;
            ForcedRoute = route;
            RunSettings.Clear();
            if (RunConfigService.IsMiniRun(route))
            {
                // The game's mini run ends at the campfire whose index is the setting.
                RunSettings.isMiniRun = true;
                RunSettings.SetValue(RunSettings.SETTINGTYPE.MiniRunRoute, route - 1);
            }
            string scene = MapCatalog.GetSceneName(levelIndex);
            RankedPeakPlugin.Log?.LogInfo("loading race level " + scene + " (seed " + seed + ", route " + route + ")");
            SceneManager.LoadScene(scene);
        }

        public static void ClearForcedLevel()
        {
            if (ForcedLevel < 0 && !RunSettings.isMiniRun) return;
            ForcedLevel = -1;
            ForcedSeed = 0;
            ForcedRoute = 0;
            RunSettings.Clear();
        }
    }
}
