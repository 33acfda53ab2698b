/*
 * The encounter log the anti-boost policy reads and writes: how often this player met one opponent
 * inside the rules' time window, and a record of a new meeting. Times are whole UTC minutes since
 * the Unix epoch.
 */
namespace PeakCSR
{
    /// <summary>防刷分交手台账。</summary>
    public interface IEncounterLedger
    {
        /// <summary>
        /// Drops the opponent's meetings older than the window and returns how many remain.
        /// </summary>
        int PruneAndCount(string opponentSteamId, long nowMinutesUtc);

        /// <summary>记一次与该对手的交手。</summary>
        void Record(string opponentSteamId, long nowMinutesUtc);
    }
}
