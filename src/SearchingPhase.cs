/*
 * Phase whose every tick hands the session to the owner's Matchmaker.TickQueuePoll. Enter and Exit
 * do nothing, so the phase keeps no state of its own.
 */
namespace PeakCSR
{
    public sealed class SearchingPhase : IMatchPhase
    {
        private readonly MatchCoordinator _owner;

        public SearchingPhase(MatchCoordinator owner)
        {
            _owner = owner;
        }

        public void Enter(MatchSession session) { }

        public void Tick(MatchSession session)
        {
            _owner.Matchmaker.TickQueuePoll(session);
        }

        public void Exit(MatchSession session) { }
    }
}
