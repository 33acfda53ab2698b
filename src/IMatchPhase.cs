/*
 * The contract of one phase object that SessionPhaseMachine drives: Enter when the session's state
 * starts using the phase, Tick every frame while it does, Exit when it stops.
 */
namespace PeakCSR
{
    /// <summary>会话状态机的一个阶段 (搜索 / 等对手 / 加载 / 空闲)。</summary>
    public interface IMatchPhase
    {
        void Enter(MatchSession session);
        void Tick(MatchSession session);
        void Exit(MatchSession session);
    }
}
