/*
 * Holds two plain data records with no logic: one timed split of a climb, and one settled match in
 * the player's ranked history.
 */
namespace PeakCSR
{
    public sealed class CloudSplitDto
    {
        public string Key = "";
        public long SegMs;
        public long CumMs;
        public bool Estimated;
        public bool Reached;
    }

    public sealed class CsrHistoryEntry
    {
        /// <summary>
        /// The string fields start as empty strings rather than null; the number and flag fields
        /// start at zero and false.
        /// </summary>
        public string MatchKey = "";
        public string InviteCode = "";
        public string OpponentSteamId = "";
        public string OpponentName = "";
        public int Seed;
        public bool Won;
        public bool IsVoid;
        public int Delta;
        public int EloBefore;
        public int EloAfter;
        public int LevelIndex;
        public int Ascent;
        public int Format;
        public int Route;
        public long DurationMs;
        public float MyProgress;
        public float OppProgress;
        public long SettledAtMs;
        public string BiomeLabel = "";
    }
}
