// Stand-in for the race add-on's map catalog (the race add-on the plug-in builds on): the levels a race
// can be held on, their scenes and biome routes, and a hash that tells two clients' catalogs apart.
using System.Text;
using UnityEngine;

namespace RankedPeak.Services
{
    public static class MapCatalog
    {
        /// <summary>Levels "Level_0" .. "Level_7".</summary>
        public const int LevelCount = 8;

        public static string GameVersion => Application.version;

        public static bool IsValidLevel(int levelIndex)
        {
            return levelIndex >= 0 && levelIndex < LevelCount;
        }

        public static string GetSceneName(int levelIndex)
        {
            return "Level_" + levelIndex;
        }

        /// <summary>Biome titles of the level in climbing order (the game's own route).</summary>
        public static string[] GetBiomes(int levelIndex)
        {
            if (!IsValidLevel(levelIndex)) return new string[0];
            return StandInGame.LevelBiomes(levelIndex);
        }

        /// <summary>The one-character biome codes of the route joined, e.g. "STAVKP".</summary>
        public static string GetBiomeId(int levelIndex)
        {
            string[] biomes = GetBiomes(levelIndex);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < biomes.Length; i++) sb.Append(BiomeCode(biomes[i]));
            return sb.ToString();
        }

        /// <summary>The biome titles joined with " · ".</summary>
        public static string GetBiomeLabel(int levelIndex)
        {
            return string.Join(" · ", GetBiomes(levelIndex));
        }

        /// <summary>
        /// FNV-1a over the game version and every level's scene and biome route, as 8 hex digits: two
        /// clients with the same hash hold the same maps.
        /// </summary>
        public static string CatalogHash
        {
            get
            {
                uint h = 2166136261;
                StringBuilder sb = new StringBuilder(GameVersion ?? "");
                for (int i = 0; i < LevelCount; i++) sb.Append('|').Append(GetSceneName(i)).Append('=').Append(GetBiomeId(i));
                string s = sb.ToString();
                for (int i = 0; i < s.Length; i++)
                {
                    h ^= s[i];
                    h *= 16777619;
                }
                return h.ToString("x8");
            }
        }

        private static char BiomeCode(string title)
        {
            switch ((title ?? "").Trim().ToUpperInvariant())
            {
                case "SHORE": return 'S';
                case "TROPICS": return 'T';
                case "ROOTS": return 'R';
                case "ALPINE": return 'A';
                case "MESA": return 'M';
                case "CALDERA": return 'V';
                case "THE KILN": return 'K';
                case "GLOOM": return 'G';
                case "THE CITADEL": return 'W';
                case "PEAK": return 'P';
                case "NADIR": return 'N';
                default: return '?';
            }
        }
    }
}
