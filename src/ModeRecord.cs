/*
 * Holds win, loss and game counts as three mutable fields; Games is stored rather than computed
 * from the other two.
 */
namespace PeakCSR
{
    public struct ModeRecord
    {
        public int Wins;
        public int Losses;
        public int Games;

        public ModeRecord(int wins, int losses, int games)
        {
            Wins = wins;
            Losses = losses;
            Games = games;
        }
    }
}
