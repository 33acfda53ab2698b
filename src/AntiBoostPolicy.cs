/*
 * Decides how much a finished match should count toward rating. It returns 0 for unrated or self
 * matches, a reduced weight for a large rating gap or a third recent meeting, and 1 otherwise. It
 * also sets a localisation key naming the reason. For a known opponent every call both reads and
 * updates the encounter ledger, so calling it counts as a meeting.
 */
using System;

namespace PeakCSR
{
    // 反刷分门控：可选排名、self-play 归零、重复对手检测 (gap / limit / half)。
    public static class AntiBoostPolicy
    {
        private static readonly RatingRules R = RatingRules.Instance;
        public static double Evaluate(bool isRated, string selfSteamId, string opponentSteamId, int opponentElo, int myElo, IEncounterLedger ledger, out string warningReasonKey)
        {
            warningReasonKey = null;
            if (!isRated)
            {
                warningReasonKey = "antiboost.unrated";
                return 0.0;
            }
            if (!string.IsNullOrEmpty(opponentSteamId) && opponentSteamId == selfSteamId)
            {
                warningReasonKey = "antiboost.self";
                return 0.0;
            }
            // An opponent without an id gets full weight and is not recorded in the ledger.
            if (string.IsNullOrEmpty(opponentSteamId)) return 1.0;

            long nowMinute = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
            // The count is taken before this match is recorded, so it reflects earlier meetings
            // only. The ledger is updated even when this match then gets zero weight.
            int recentCount = ledger.PruneAndCount(opponentSteamId, nowMinute);
            ledger.Record(opponentSteamId, nowMinute);

            if (recentCount >= R.AntiBoost.MaxRecentAgainstSameOpponent)
            {
                warningReasonKey = "antiboost.limit";
                return 0.0;
            }
            // Uses the absolute gap, so it works in either direction. A 300-point gap above
            // GapThreshold reduces the weight whether this player is higher or lower.
            int gap = myElo - opponentElo;
            if (gap < 0) gap = -gap;
            if (gap > R.AntiBoost.GapThreshold)
            {
                warningReasonKey = "antiboost.gap";
                return R.AntiBoost.GapWeight;
            }
            // Exactly two earlier meetings means this is the third. The gap check runs first, so a
            // large gap takes precedence over the repeat weight.
            if (recentCount == 2)
            {
                warningReasonKey = "antiboost.half";
                return R.AntiBoost.RepeatWeight;
            }
            return 1.0;
        }
    }
}
