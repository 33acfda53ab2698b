/*
 * No-op phase: entering, ticking or leaving it changes no session state.
 */
namespace PeakCSR
{
    public sealed class IdlePhase : IMatchPhase
    {
        public void Enter(MatchSession session) { }
        public void Tick(MatchSession session) { }
        public void Exit(MatchSession session) { }
    }
}
