/*
 * Lists the states one ranked one-on-one session moves through. The everyday flow is Idle,
 * SearchingLobby, WaitingOpponent, LoadingLevel, Countdown, Running and Finished. The five
 * "Pending" states name the confirmation stages between a queue intent and a bound race room; map
 * reveal treats every one of them as hidden. Idle is the default (zero) value, so an unset field
 * reads as idle.
 */
namespace PeakCSR
{
    /// <summary>
    /// CSR 1v1 会话状态机的状态。
    /// The order follows the flow of a session; no caller compares states by number.
    /// </summary>
    public enum CsMatchState
    {
        /// <summary>无会话 / 待机。Default value of the enum.</summary>
        Idle = 0,

        // ---- 排队到房间绑定之间的确认阶段 (地图揭示一律隐藏) ----
        /// <summary>已表达排队意图, 尚未开始搜索。</summary>
        QueueIntentPending,
        /// <summary>等待玩家确认。</summary>
        PlayerConfirmPending,
        /// <summary>等待双方组装成局。</summary>
        AssemblyPending,
        /// <summary>等待开局装填。</summary>
        ArmPending,
        /// <summary>等待绑定到实际的竞速房间。</summary>
        TransportBoundPending,

        // ---- 主流程 ----
        /// <summary>正在拉取公开大厅寻找对手房间。</summary>
        SearchingLobby,
        /// <summary>已在房间内, 等待对手加入与握手。</summary>
        WaitingOpponent,
        /// <summary>服务端已开赛, 正在加载地图。</summary>
        LoadingLevel,
        /// <summary>开赛倒计时。</summary>
        Countdown,
        /// <summary>比赛进行中。</summary>
        Running,
        /// <summary>已结算 (胜/负/作废), 不再改变。</summary>
        Finished
    }
}
