/*
 * Phase whose every tick runs the owner's TickLoadingWatchdog on the session. Enter and Exit do
 * nothing, and the phase holds only the owner reference.
 */
namespace PeakCSR
{
    public sealed class LoadingPhase : IMatchPhase
    {
        private readonly MatchCoordinator _owner;

        public LoadingPhase(MatchCoordinator owner)
        {
            _owner = owner;
        }

        public void Enter(MatchSession session) { }

        public void Tick(MatchSession session)
        {
            _owner.TickLoadingWatchdog(session);
        }

        public void Exit(MatchSession session) { }
    }
}
