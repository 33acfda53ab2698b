#if DLL_BUILD
using BepInEx;
using RankedPeak;
using RankedPeak.Services;
using UnityEngine;
using UnityEngine.Networking;
using Zorro.PeakPhotonCustoms.Settings;

namespace PeakCSR
{
    public sealed class CloudRankEntry
    {
        public int Rank;
        public string SteamId;
        public string PlayerName;
        public string Nickname = "";
        public int Elo;
        public int Wins;
        public int Losses;
        public int Streak;
        public int BestStreak;
        public int WinsAllPeak, LossesAllPeak, PeakElo;
        public int WinsHardcore, LossesHardcore;
        public int WinsSprint, LossesSprint;
        public int GamesAllPeak, GamesHardcore, GamesSprint;
        public int FavoriteMap = -1;
        public int DislikedMap = -1;
        public int FavoriteAscent = -999;
        public int FavoriteFormat = -1;
        public string Country = "";

        public string DisplayName
        {
            get
            {
                string n = PlayerNameSanitizer.Clean(Nickname);
                if (!string.IsNullOrEmpty(n)) return n;
                n = PlayerNameSanitizer.Clean(PlayerName);
                return string.IsNullOrEmpty(n) ? "" : n;
            }
        }
    }

    public sealed class CloudProfile
    {
        public string SteamId = "";
        public string PlayerName = "";
        public string Nickname = "";
        public int Elo = 1000;
        public int PeakElo = 1000;
        public int FavoriteMap = -1;
        public int DislikedMap = -1;
        public int FavoriteAscent = -999;
        public int FavoriteFormat = -1;
        public string Country = "";
        public int Wins;
        public int Losses;
        public int Draws;
        public int Streak;
        public int BestStreak;
        public int WinsAllPeak, LossesAllPeak;
        public int WinsHardcore, LossesHardcore;
        public int WinsSprint, LossesSprint;
        public int GamesAllPeak, GamesHardcore, GamesSprint;
        public int GlobalRank;
        public bool Loaded;

        public string DisplayName
        {
            get
            {
                string n = PlayerNameSanitizer.Clean(Nickname);
                if (!string.IsNullOrEmpty(n)) return n;
                n = PlayerNameSanitizer.Clean(PlayerName);
                return string.IsNullOrEmpty(n) ? "" : n;
            }
        }

        public static CloudProfile FromEntry(CloudRankEntry e)
        {
            return new CloudProfile
            {
                SteamId = e.SteamId,
                PlayerName = e.PlayerName,
                Nickname = e.Nickname,
                Elo = e.Elo,
                PeakElo = e.PeakElo > 0 ? e.PeakElo : e.Elo,
                Wins = e.Wins,
                Losses = e.Losses,
                Streak = e.Streak,
                BestStreak = e.BestStreak,
                WinsAllPeak = e.WinsAllPeak,
                LossesAllPeak = e.LossesAllPeak,
                WinsHardcore = e.WinsHardcore,
                LossesHardcore = e.LossesHardcore,
                WinsSprint = e.WinsSprint,
                LossesSprint = e.LossesSprint,
                GamesAllPeak = e.GamesAllPeak,
                GamesHardcore = e.GamesHardcore,
                GamesSprint = e.GamesSprint,
                FavoriteMap = e.FavoriteMap,
                DislikedMap = e.DislikedMap,
                FavoriteAscent = e.FavoriteAscent,
                FavoriteFormat = e.FavoriteFormat,
                Country = e.Country,
                GlobalRank = e.Rank,
                Loaded = true
            };
        }

        public int TotalGames { get { return Wins + Losses + Draws; } }
        public int WinRatePercent
        {
            get
            {
                int t = Wins + Losses;
                if (t <= 0) return 0;
                return Mathf.RoundToInt(Wins * 100f / t);
            }
        }
        public int ModeWinRatePercent(int format)
        {
            int w = format == (int)ChallengeRankedFormatUtility.PeakRankedFormat.Sprint ? WinsSprint
                  : format == (int)ChallengeRankedFormatUtility.PeakRankedFormat.Hardcore ? WinsHardcore
                  : WinsAllPeak;
            int l = format == (int)ChallengeRankedFormatUtility.PeakRankedFormat.Sprint ? LossesSprint
                  : format == (int)ChallengeRankedFormatUtility.PeakRankedFormat.Hardcore ? LossesHardcore
                  : LossesAllPeak;
            int t = w + l;
            return t > 0 ? Mathf.RoundToInt(w * 100f / t) : 0;
        }
    }
}
#endif
