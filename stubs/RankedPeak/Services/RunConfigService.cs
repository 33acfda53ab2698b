// Stand-in for the race add-on's run configuration (the race add-on the plug-in builds on): what a
// race's route number means. Route 0 is the full climb to the summit; route r (1..MiniRunBiomeCount)
// is a mini run from the foot of the mountain that ends at campfire r-1, after r biomes.

namespace RankedPeak.Services
{
    public static class RunConfigService
    {
        /// <summary>The longest mini run, in biomes, that still ends at a campfire (routes 1..3).</summary>
        public const int MiniRunBiomeCount = 3;

        public static bool IsMiniRun(int route)
        {
            return route >= 1 && route <= MiniRunBiomeCount;
        }

        /// <summary>Number of biomes the route covers on the level (the full climb: every biome before PEAK).</summary>
        public static int RouteBiomeCount(int route, int levelIndex)
        {
            int full = MapCatalog.GetBiomes(levelIndex).Length - 1;
            if (full < 0) full = 0;
            return IsMiniRun(route) && route < full ? route : full;
        }

        public static string GetRouteName(int route, int levelIndex)
        {
            string[] biomes = MapCatalog.GetBiomes(levelIndex);
            if (!IsMiniRun(route) || biomes.Length == 0) return "Full climb";
            int n = RouteBiomeCount(route, levelIndex);
            return "Mini run " + route + ": " + string.Join(" · ", biomes, 0, n) + " to campfire " + n;
        }
    }
}
