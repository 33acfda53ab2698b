/*
 * Maps a rating to a display tier. It scans a table of floors ordered high to low, takes the first
 * row the rating reaches, and derives from that row the localised name, roman subdivision, short
 * label, progress-bar fraction, vanilla tier key and two display colours. Names pass through an
 * injectable localizer.
 */
using System;

namespace PeakCSR
{
    public static class TierCatalog
    {
        /// <summary>由外部注入本地化；未注入时返回 key 自身便于排错。</summary>
        public static void SetLocalizer(Func<string, string> localizer)
        {
            // Passing null keeps the current localizer.
            if (localizer != null)
                _localizer = localizer;
        }

        // 云端 displayRatingTier 的分段（分高者先匹配）。
        // DarkHex  = 云端 tierColor(最亮色 #RRGGBB，用在深色底色上)。
        // LightHex = 云端 tierColor(最暗色 #RRGGBB)，用在浅色详情面板上。
        private static readonly TierDef[] Table = new TierDef[]
        {
            new TierDef { Floor = 2000, Div2Floor = 2000, Div3Floor = 2000, NoDivision = true, ProgFloor = 2000, ProgCeil = 2200, NameKey = "tier.sherpa", ShortKey = "tier.short.sherpa", VanillaKey = "SHERPA", DarkHex = "9A30C7", LightHex = "6A1B8F" },
            new TierDef { Floor = 1500, Div2Floor = 1650, Div3Floor = 1800, ProgFloor = 1500, ProgCeil = 2000, NameKey = "tier.alpinist", ShortKey = "tier.short.alpinist", VanillaKey = "ALPINIST", DarkHex = "55FFFF", LightHex = "007A7A" },
            new TierDef { Floor = 1200, Div2Floor = 1300, Div3Floor = 1400, ProgFloor = 1200, ProgCeil = 1500, NameKey = "tier.climber", ShortKey = "tier.short.climber", VanillaKey = "CLIMBER", DarkHex = "55FF55", LightHex = "1E7E1E" },
            new TierDef { Floor = 900, Div2Floor = 1000, Div3Floor = 1100, ProgFloor = 900, ProgCeil = 1200, NameKey = "tier.hiker", ShortKey = "tier.short.hiker", VanillaKey = "HIKER", DarkHex = "FFAA00", LightHex = "A86A00" },
            new TierDef { Floor = 600, Div2Floor = 700, Div3Floor = 800, ProgFloor = 600, ProgCeil = 900, NameKey = "tier.scout", ShortKey = "tier.short.scout", VanillaKey = "SCOUT", DarkHex = "FFFFFF", LightHex = "555555" },
            new TierDef { Floor = 0, Div2Floor = 400, Div3Floor = 500, ProgFloor = 0, ProgCeil = 600, NameKey = "tier.tenderfoot", ShortKey = "tier.short.tenderfoot", VanillaKey = "SCOUT", DarkHex = "AAAAAA", LightHex = "5A5A5A" }
        };

        private static Func<string, string> _localizer = (key) => key;

        /// <summary>
        /// Floor selects the row, Div2Floor and Div3Floor split it into I, II and III, and
        /// NoDivision suppresses the split. ProgFloor and ProgCeil bound the progress bar.
        /// </summary>
        public struct TierDef
        {
            public int Floor;
            public int Div2Floor;
            public int Div3Floor;
            public bool NoDivision;
            public int ProgFloor;
            public int ProgCeil;
            public string NameKey;
            public string ShortKey;
            public string VanillaKey;
            public string DarkHex;        // 云端最亮色（深色底色可读）
            public string LightHex;       // 云端最暗色（浅色底色可读）
        }

        public static TierDef GetDef(int elo)
        {
            // Row order matters: the first floor reached is the highest tier. For example, 1350
            // skips the 2000 and 1500 rows and matches 1200. A negative rating matches no row and
            // gets the last one.
            for (int i = 0; i < Table.Length; i++)
                if (elo >= Table[i].Floor) return Table[i];
            return Table[Table.Length - 1];
        }

        public static string GetTierBaseName(int elo)
        {
            return _localizer(GetDef(elo).NameKey);
        }

        public static string GetTierSubDivisionRoman(int elo)
        {
            TierDef def = GetDef(elo);
            // With floors 1200, 1300 and 1400, a rating of 1250 gives I, 1350 gives II and 1450
            // gives III. The top tier returns an empty string, so its name has no suffix.
            if (def.NoDivision) return "";
            if (elo >= def.Div3Floor) return "III";
            if (elo >= def.Div2Floor) return "II";
            return "I";
        }

        public static string GetTierName(int elo)
        {
            string roman = GetTierSubDivisionRoman(elo);
            // No space is added when there is no subdivision.
            return string.IsNullOrEmpty(roman) ? GetTierBaseName(elo) : GetTierBaseName(elo) + " " + roman;
        }

        public static string GetTierShortLabel(int elo)
        {
            string roman = GetTierSubDivisionRoman(elo);
            string baseName = _localizer(GetDef(elo).ShortKey);
            return string.IsNullOrEmpty(roman) ? baseName : baseName + " " + roman;
        }

        public static float GetTierProgress01(int elo, out int tierFloor, out int tierCeil)
        {
            TierDef def = GetDef(elo);
            tierFloor = def.ProgFloor;
            tierCeil = def.ProgCeil;
            // For 1350 in the 1200..1500 row, (1350 − 1200) / 300 = 0.5. A rating above the top
            // row's ceiling clamps to 1, and a negative rating clamps to 0. Max(1, …) guards
            // against a row with equal bounds.
            float t = (float)(elo - def.ProgFloor) / Math.Max(1, def.ProgCeil - def.ProgFloor);
            return t < 0f ? 0f : (t > 1f ? 1f : t);
        }

        public static string GetVanillaTierKey(int elo)
        {
            // Returned unlocalised. The two lowest rows share the same key.
            return GetDef(elo).VanillaKey;
        }

        /// <summary>深色底色专用：返回云端最亮的那一列(#RRGGBB)。</summary>
        public static string GetTierHexColor(int elo)
        {
            return GetDef(elo).DarkHex;
        }

        /// <summary>浅色底色(玩家档案详情面板)专用:返回云端最暗的一列。</summary>
        public static string GetTierHexColorOnLight(int elo)
        {
            return GetDef(elo).LightHex;
        }
    }
}
