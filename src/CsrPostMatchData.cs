/*
 * Plain record of one rated match's outcome: match identity, old and new rating values with cloud
 * flags, opponent details, a delta breakdown, tiers, split rows and total times. It has no logic,
 * so callers set and read the public fields directly.
 */
using System.Collections.Generic;

namespace PeakCSR
{
    public class CsrPostMatchData
    {
        public bool IWon;
        public bool IsVoid;
        public bool SelfSummited;
        public int LevelIndex;
        public int Seed;
        public int Ascent;

        public int Route;
        public PcsrRuleFormat Format;

        public int OldElo;
        public int NewElo;
        public int TotalDelta;
        public int AuthNewElo;
        public bool CloudSettled;
        public bool CloudDrift;
        public int LocalEstimateNewElo;

        /// <summary>
        /// These defaults mark a record as rated, keep the text fields non-null, and give the
        /// opponent a 1000 rating until real values are set.
        /// </summary>
        public bool IsRatedMatch = true;
        public string Reason = "";
        public string OpponentName = "";
        public int OpponentElo = 1000;
        public string InviteCode = "";

        public int BaseDelta;
        public int ProgressBonus;
        public bool HasBreakdown;
        public int FloorAdjust;
        public int MinWinDelta;
        public string BiomeLabel = "";
        public double ModeMultiplier = 1.0;
        public float MyProgress;
        public float OppProgress;
        public string OldTier = "";
        public string NewTier = "";

        public bool IsPlacement;

        /// <summary>
        /// Readonly fixes only the list reference, so callers add split rows to this same list
        /// rather than replacing it.
        /// </summary>
        public readonly List<CsrSplitRow> Splits = new List<CsrSplitRow>();

        public string AntiBoostNote = "";

        public long MyTotalMs;
        public long OppTotalMs;
        public float CreatedAt;
        public long CreatedAtMs;
    }
}
