/*
 * Maps each match state to a phase object and drives the phase for the session's current state on
 * every Tick. When the phase changes, Tick calls Exit on the old phase and Enter on the new one
 * first. States with no registered phase use the fallback.
 */
using System.Collections.Generic;

namespace PeakCSR
{
    public sealed class SessionPhaseMachine
    {
        private readonly Dictionary<CsMatchState, IMatchPhase> _phases = new Dictionary<CsMatchState, IMatchPhase>();
        private readonly IMatchPhase _fallback;

        private MatchSession _currentSession;
        private IMatchPhase _currentPhase;

        public SessionPhaseMachine(IMatchPhase fallback)
        {
            _fallback = fallback;
        }

        public void Register(CsMatchState state, IMatchPhase phase)
        {
            _phases[state] = phase;
        }

        public void Tick(MatchSession session)
        {
            IMatchPhase target;
            if (!_phases.TryGetValue(session.State, out target))
                target = _fallback;

            // A different session object also counts as a change, so the old phase is exited with
            // the session it was entered with.
            if (session != _currentSession || target != _currentPhase)
            {
                if (_currentPhase != null)
                    _currentPhase.Exit(_currentSession);
                _currentSession = session;
                _currentPhase = target;
                target.Enter(session);
            }

            target.Tick(session);
        }
    }
}
