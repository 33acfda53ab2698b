/*
 * Holds one player's ranked profile: the rating with its peak and seed, win, loss and draw counts,
 * a signed streak, per-format records, and game counters used to work out favourites. Map and
 * country preferences live in a private PlayerPreferences object. Match results come in through
 * ApplyRatedResult or ApplyUnratedResult, which move the rating, clamp it to EloEngine's bounds
 * and raise PeakElo. Cloud data comes in through the ApplyCloud methods, which first screen the
 * rating with IsPlausibleCloudElo and then overwrite local fields. The Favorite*Effective
 * properties prefer the local counters and fall back to the stored favourites.
 */
using System;

namespace PeakCSR
{
    public sealed class PlayerRecord
    {
        public int Elo = 1000;
        public int PeakElo = 1000;
        public int SeedElo = 1000;
        public bool SeededFromVanilla = false;
        public int Wins = 0;
        public int Losses = 0;
        public int Draws = 0;
        public int Streak = 0;
        public int BestStreak = 0;

        /// <summary>
        /// Holds one slot per rule format and is reached only through ModeIndex. The bump methods
        /// read an element, change it and store it back into the same slot.
        /// </summary>
        public ModeRecord[] Modes = new ModeRecord[3];

        private readonly PlayerPreferences _prefs = new PlayerPreferences();
        public int FavoriteMap { get { return _prefs.FavoriteBiome; } set { _prefs.FavoriteBiome = value; } }
        public int DislikedMap { get { return _prefs.DislikedBiome; } set { _prefs.DislikedBiome = value; } }
        /// <summary>
        /// Writes go through SetCountry rather than assigning the field directly.
        /// </summary>
        public string Country { get { return _prefs.Country; } set { _prefs.SetCountry(value); } }
        public int TotalGames => Wins + Losses + Draws;
        /// <summary>
        /// Draws are left out of the rate. For example, 3 wins and 1 loss give 75, and a player
        /// with no decided games gets 0 rather than a division by zero.
        /// </summary>
        public int WinRatePercent => (Wins + Losses) > 0 ? (int)Math.Round(Wins * 100.0 / (Wins + Losses)) : 0;

        /// <summary>
        /// -999 and -1 mark "no stored favourite", and the cloud-apply methods test against these
        /// markers (&gt; -900 and &gt;= 0). AscentGames stores each ascent at index ascent + 1, so
        /// ascent -1 sits in slot 0. FormatGames has one slot per format.
        /// </summary>
        public int FavoriteAscent = -999;
        public int FavoriteFormat = -1;
        public readonly int[] AscentGames = new int[10];
        public readonly int[] FormatGames = new int[3];

        private static int ModeIndex(PcsrRuleFormat format)
        {
            // Casts the enum and pins it into 0..2, so a format outside that range is counted in
            // the nearest slot instead of throwing. For example, -1 maps to 0 and 5 maps to 2.
            int idx = (int)format;
            if (idx < 0) idx = 0;
            if (idx > 2) idx = 2;
            return idx;
        }

        public int ModeWins(PcsrRuleFormat format) => Modes[ModeIndex(format)].Wins;
        public int ModeLosses(PcsrRuleFormat format) => Modes[ModeIndex(format)].Losses;
        public int ModeGames(PcsrRuleFormat format) => Modes[ModeIndex(format)].Games;
        public int ModeWinRatePercent(PcsrRuleFormat format)
        {
            ModeRecord m = Modes[ModeIndex(format)];
            return (m.Wins + m.Losses) > 0 ? (int)Math.Round(m.Wins * 100.0 / (m.Wins + m.Losses)) : 0;
        }

        /// <summary>
        /// Clamps only from above before handing the index on. With biomeCount 5, index 7 becomes
        /// 4.
        /// </summary>
        public void SetFavoriteMap(int biomeIndex, int biomeCount)
        {
            if (biomeIndex > biomeCount - 1) biomeIndex = biomeCount - 1;
            _prefs.SetFavorite(biomeIndex);
        }

        /// <summary>
        /// Returns whatever the preferences object reports for the change.
        /// </summary>
        public bool SetDislikedMap(int biomeIndex, int biomeCount)
        {
            if (biomeIndex > biomeCount - 1) biomeIndex = biomeCount - 1;
            return _prefs.SetDisliked(biomeIndex);
        }

        public void NormalizePreferences() { _prefs.Normalize(); }

        /// <summary>
        /// The rating is clamped before the peak comparison, so in this path PeakElo only ever
        /// rises to a value inside the clamp bounds. All record and streak updates below depend on
        /// actualScore alone, not on the sign of delta.
        /// </summary>
        public void ApplyRatedResult(PcsrRuleFormat format, int ascent, double actualScore, int delta)
        {
            Elo += delta;
            if (Elo < EloEngine.EloClampMin) Elo = EloEngine.EloClampMin;
            if (Elo > EloEngine.EloClampMax) Elo = EloEngine.EloClampMax;
            if (Elo > PeakElo) PeakElo = Elo;

            // Only scores above 0.75 count as wins. Everything else, including a 0.5 draw, is
            // booked as a loss, and scores from 0.25 upward log a warning. This path never
            // increments Draws.
            if (actualScore > 0.75) 
            {
                Wins++;
                // Streak is signed: positive counts consecutive wins and negative counts
                // consecutive losses. A win after losses restarts at 1 (-3 becomes 1), and a win
                // after two wins gives 3.
                Streak = Streak >= 0 ? Streak + 1 : 1;
                if (Streak > BestStreak) BestStreak = Streak;
                BumpModeStat(format, true);
            }
            else
            {
                if (actualScore >= 0.25) PcsrLog.LogWarning("[PeakCSR] 计分赛出现非 0/1 的比分 (" + actualScore + ")，按败方记账以与云端口径保持一致。");
                Losses++;
                // Mirrors the win case. A loss after any win streak restarts at -1, and a loss at
                // -2 gives -3.
                Streak = Streak <= 0 ? Streak - 1 : -1;
                BumpModeStat(format, false);
            }
            // The ascent and format counters grow on every rated game, won or lost. These counters
            // drive the Favorite*Effective properties.
            BumpPreferenceStats(format, ascent);
        }

        /// <summary>
        /// Changes only the rating and peak, with the same clamping as rated results. Records,
        /// streaks, mode stats and preference counters stay as they are.
        /// </summary>
        public void ApplyUnratedResult(int delta)
        {
            Elo += delta;
            if (Elo < EloEngine.EloClampMin) Elo = EloEngine.EloClampMin;
            if (Elo > EloEngine.EloClampMax) Elo = EloEngine.EloClampMax;
            if (Elo > PeakElo) PeakElo = Elo;
        }

        private void BumpModeStat(PcsrRuleFormat format, bool won)
        {
            ModeRecord mode = Modes[ModeIndex(format)];
            if (won) mode.Wins++;
            else mode.Losses++;
            mode.Games++;
            Modes[ModeIndex(format)] = mode;
        }

        private void BumpModeGameOnly(PcsrRuleFormat format)
        {
            ModeRecord mode = Modes[ModeIndex(format)];
            mode.Games++;
            Modes[ModeIndex(format)] = mode;
        }

        private void BumpPreferenceStats(PcsrRuleFormat format, int ascent)
        {
            // Shifts the ascent by one so that ascent -1 lands in slot 0. The range check drops
            // any value that would still fall outside the ten slots, whatever ClampAscent returns.
            int ascentIdx = RoomMagicCodec.ClampAscent(ascent) + 1;
            if (ascentIdx >= 0 && ascentIdx < AscentGames.Length) AscentGames[ascentIdx]++;
            int formatIdx = ModeIndex(format);
            FormatGames[formatIdx]++;
        }

        /// <summary>
        /// An implausible value leaves the local rating untouched and returns false. A plausible
        /// value is also clamped from below, so a positive value under EloClampMin is raised to
        /// EloClampMin.
        /// </summary>
        public bool ApplyCloudAuthoritativeElo(int cloudElo)
        {
            if (!IsPlausibleCloudElo(cloudElo))
            {
                PcsrLog.LogWarning("[PeakCSR] 云端权威分不可信 (" + cloudElo + ")，本次不落地，保留本地分数 " + Elo + "。");
                return false;
            }
            Elo = Math.Max(EloEngine.EloClampMin, Math.Min(EloEngine.EloClampMax, cloudElo));
            if (Elo > PeakElo) PeakElo = Elo;
            return true;
        }

        // draws 可选：旧云端不返回则传负数，保持当前本地平局数不动。
        public bool ApplyCloudAuthoritativeState(int elo, int peak, int wins, int losses, int draws, int streak,
            int winsAllPeak, int lossesAllPeak, int winsHardcore, int lossesHardcore, int winsSprint, int lossesSprint,
            int favoriteMap, int dislikedMap, int favoriteAscent, int favoriteFormat, int biomeCount, string country)
        {
            // If the rating fails the check, nothing in the profile changes, including records and
            // preferences.
            if (!IsPlausibleCloudElo(elo))
            {
                PcsrLog.LogWarning("[PeakCSR] 云端权威档案分数不可信 (" + elo + ")，整份档案本次不落地。");
                return false;
            }
            Elo = Math.Max(EloEngine.EloClampMin, Math.Min(EloEngine.EloClampMax, elo));
            // The peak is never set below the current rating, even if the cloud sends a lower
            // peak.
            PeakElo = Math.Max(Elo, peak);
            Wins = Math.Max(0, wins);
            Losses = Math.Max(0, losses);
            if (draws >= 0) Draws = Math.Max(0, draws);
            // The streak is taken as-is, including negative values. BestStreak is not touched
            // here.
            Streak = streak;
            // Negative counts are floored to zero before Games is rebuilt as wins plus losses. For
            // example, wins 4 and losses -2 become 4, 0, 4.
            Modes[0] = new ModeRecord(Math.Max(0, winsAllPeak), Math.Max(0, lossesAllPeak), Math.Max(0, winsAllPeak) + Math.Max(0, lossesAllPeak));
            Modes[1] = new ModeRecord(Math.Max(0, winsHardcore), Math.Max(0, lossesHardcore), Math.Max(0, winsHardcore) + Math.Max(0, lossesHardcore));
            Modes[2] = new ModeRecord(Math.Max(0, winsSprint), Math.Max(0, lossesSprint), Math.Max(0, winsSprint) + Math.Max(0, lossesSprint));
            // Preference fields change only when the incoming value is in range and not a marker,
            // so missing cloud values keep the local choice. The disliked map must differ from the
            // favourite as just updated above.
            if (favoriteMap >= 0 && favoriteMap < biomeCount) FavoriteMap = favoriteMap;
            if (favoriteAscent > -900) FavoriteAscent = favoriteAscent;
            if (favoriteFormat >= 0) FavoriteFormat = favoriteFormat;
            if (dislikedMap != -1 && dislikedMap >= 0 && dislikedMap < biomeCount && dislikedMap != FavoriteMap) DislikedMap = dislikedMap;

            // A country that normalizes to empty keeps the local one. NormalizePreferences runs
            // last so the combined preference state is settled after all assignments.
            string normalizedCountry = PcsrCountries.Normalize(country);
            if (!string.IsNullOrEmpty(normalizedCountry)) Country = normalizedCountry;
            NormalizePreferences();
            return true;
        }

        /// <summary>
        /// Performs the same preference merge as the full-state method, without touching the rating
        /// or records. It always returns true.
        /// </summary>
        public bool ApplyCloudPreferences(int favoriteMap, int dislikedMap, int favoriteAscent, int favoriteFormat, int biomeCount, string country)
        {
            if (favoriteMap >= 0 && favoriteMap < biomeCount) FavoriteMap = favoriteMap;
            if (favoriteAscent > -900) FavoriteAscent = favoriteAscent;
            if (favoriteFormat >= 0) FavoriteFormat = favoriteFormat;
            if (dislikedMap != -1 && dislikedMap >= 0 && dislikedMap < biomeCount && dislikedMap != FavoriteMap) DislikedMap = dislikedMap;

            string normalizedCountry = PcsrCountries.Normalize(country);
            if (!string.IsNullOrEmpty(normalizedCountry)) Country = normalizedCountry;
            NormalizePreferences();
            return true;
        }

        /// <summary>
        /// Accepts 1 through EloClampMax. Zero and negatives are treated as missing data, and
        /// values between 1 and EloClampMin pass and are raised by the caller's clamp.
        /// </summary>
        public static bool IsPlausibleCloudElo(int cloudElo)
        {
            if (cloudElo <= 0) return false;
            if (cloudElo > EloEngine.EloClampMax) return false;
            return true;
        }

        /// <summary>
        /// Picks the ascent with the most games. On a tie the lower ascent wins, because only a
        /// strictly larger count replaces the leader. For example, 3 games at ascent 0 and 3 at
        /// ascent 4 give 0. With no games it returns the stored FavoriteAscent.
        /// </summary>
        public int FavoriteAscentEffective
        {
            get
            {
                int bestAscent = -999;
                int maxGames = 0;
                for (int i = 0; i < AscentGames.Length; i++)
                {
                    if (AscentGames[i] > maxGames)
                    {
                        maxGames = AscentGames[i];
                        bestAscent = i - 1;
                    }
                }
                return maxGames > 0 ? bestAscent : FavoriteAscent;
            }
        }

        /// <summary>
        /// Works the same way for formats: ties go to the lower index, and with no counted games it
        /// returns FavoriteFormat.
        /// </summary>
        public int FavoriteFormatEffective
        {
            get
            {
                int bestFormat = -1;
                int maxGames = 0;
                for (int i = 0; i < FormatGames.Length; i++)
                {
                    if (FormatGames[i] > maxGames)
                    {
                        maxGames = FormatGames[i];
                        bestFormat = i;
                    }
                }
                return maxGames > 0 ? bestFormat : FavoriteFormat;
            }
        }

        /// <summary>
        /// Sets rating, peak and seed to the given value, clears the vanilla-seed flag, and empties
        /// every counter, mode record and preference.
        /// </summary>
        public void ResetToDefault(int defaultElo)
        {
            Elo = defaultElo;
            PeakElo = defaultElo;
            SeedElo = defaultElo;
            SeededFromVanilla = false;
            Wins = 0;
            Losses = 0;
            Draws = 0;
            Streak = 0;
            BestStreak = 0;
            Modes[0] = default(ModeRecord);
            Modes[1] = default(ModeRecord);
            Modes[2] = default(ModeRecord);
            _prefs.Reset();
            FavoriteAscent = -999;
            FavoriteFormat = -1;
            Array.Clear(AscentGames, 0, AscentGames.Length);
            Array.Clear(FormatGames, 0, FormatGames.Length);
        }
    }
}
