// Stand-in for the race add-on's RankedMenuIcons (main-menu tier icons): one
// sprite per tier name (a blank placeholder image here, created once and cached) and the tier's
// colour for light backgrounds such as the menu's wooden signs.
using System.Collections.Generic;
using UnityEngine;

namespace RankedPeak.Ui.Menu
{
    public static class RankedMenuIcons
    {
        private const int IconSize = 8;
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        public static Sprite GetTierIcon(string tierKey)
        {
            string key = Normalize(tierKey);
            if (Icons.TryGetValue(key, out Sprite cached) && cached != null) return cached;
            var tex = new Texture2D(IconSize, IconSize);
            tex.name = "RankedTier_" + key;
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f));
            sprite.name = "RankedTier_" + key;
            Icons[key] = sprite;
            return sprite;
        }

        /// <summary>Dark, saturated tier colours that stay readable on a light (wood/parchment) background.</summary>
        public static Color GetTierColorOnLight(string tierKey)
        {
            switch (Normalize(tierKey))
            {
                case "SHERPA": return new Color(0.42f, 0.11f, 0.56f, 1f);
                case "ALPINIST": return new Color(0.00f, 0.45f, 0.48f, 1f);
                case "CLIMBER": return new Color(0.13f, 0.47f, 0.13f, 1f);
                case "HIKER": return new Color(0.64f, 0.40f, 0.00f, 1f);
                case "SCOUT": return new Color(0.33f, 0.33f, 0.33f, 1f);
                default: return new Color(0.30f, 0.30f, 0.30f, 1f);
            }
        }

        private static string Normalize(string tierKey)
        {
            return string.IsNullOrEmpty(tierKey) ? "NONE" : tierKey.Trim().ToUpperInvariant();
        }
    }
}
