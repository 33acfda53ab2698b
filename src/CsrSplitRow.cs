/*
 * One row of a post-match split table: the segment key and its display label, this player's and
 * the opponent's cumulative time and segment time, whether each side reached the segment, whether
 * a time is an estimate, how far into the segment an unreached side got (0..1), and whether the
 * row is the route's final segment. Times are milliseconds; 0 means no time.
 */
namespace PeakCSR
{
    /// <summary>战报分段表的一行。</summary>
    public sealed class CsrSplitRow
    {
        /// <summary>段 key (规范化群系标题)。</summary>
        public string Key;
        /// <summary>本地化后的段名。</summary>
        public string Label;

        // ---- 我方 ----
        /// <summary>累计用时。</summary>
        public long MyMs;
        /// <summary>本段用时。</summary>
        public long MySegMs;
        public bool MyEstimated;
        public bool MyReached;
        /// <summary>未到达时在本段内走到的比例。</summary>
        public float MyFraction;

        // ---- 对手 ----
        public long OppMs;
        public long OppSegMs;
        public bool OppEstimated;
        public bool OppReached;
        public float OppFraction;

        /// <summary>终段。</summary>
        public bool IsFinal;
    }
}
