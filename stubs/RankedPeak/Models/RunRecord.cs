// Stand-in for the race add-on's RunRecord model (the race add-on the plug-in builds on): one finished
// run as the race timer measured it, kept on disk by RunStorageService and uploaded by RunUploadService.
using System.Collections.Generic;
using RankedPeak.Services;

namespace RankedPeak.Models
{
    public class RunRecord
    {
        public string Id = "";
        public string SteamId = "";
        public string PlayerName = "";
        /// <summary>Invite code of the race the run belonged to ("" for a solo run).</summary>
        public string InviteCode = "";
        public int Seed;
        public int LevelIndex;
        public int Ascent;
        public int Route;
        public long TotalMs;
        public string GameVersion = "";
        public long FinishedAtUnixMs;
        /// <summary>Cumulative time when each biome of the route was completed.</summary>
        public List<RankedSplitRaw> Splits = new List<RankedSplitRaw>();
        /// <summary>What the timer counted about the run while it was timing it.</summary>
        public RunIntegrity Integrity = new RunIntegrity();
    }

    /// <summary>Counters the race timer keeps about one run (sampled once per frame while running).</summary>
    public class RunIntegrity
    {
        public int Ticks;
        public long GameElapsedMs;
        public long RealElapsedMs;
        public float MinTimeScale = 1f;
        public float MaxTimeScale = 1f;
        /// <summary>Frames whose time scale was not 1.</summary>
        public int TimeScaleFrames;
        /// <summary>Frames with time scale 0.</summary>
        public int PausedFrames;
        /// <summary>Frames in which the character moved farther than a climber can in one frame.</summary>
        public int TeleportTicks;
        /// <summary>Frames whose climbing speed was above the plausible limit (but not a jump).</summary>
        public int SpeedImpossibleTicks;
        /// <summary>Times the character came back to life during the run.</summary>
        public int ReviveEvents;
        /// <summary>Wins granted while the character stood below the summit.</summary>
        public int ForceWinEvents;
        public int Deaths;
    }
}
