/*
 * Decides whether map, seed and route text is shown or replaced by a hidden placeholder.
 * IsRevealed checks the coordinator's current session first, then the queue-intent window, then
 * the live race. IsHidden and Mask build on IsRevealed, so every caller gets the same answer from
 * that one chain.
 */
using RankedPeak.Services;

namespace PeakCSR;

/// <summary>有比赛时「已隐藏」按钮的统一展示门。</summary>
public static class MapRevealGate
{
    private const string HiddenKey = "hud.map.hidden";
    private const string SeedKey = "hud.seed.hidden";
    private const string RouteKey = "hud.mask.route";

    /// <summary>
    /// The pattern fails on both null and empty lookups, so a missing translation falls back to the
    /// built-in text.
    /// </summary>
    public static string HiddenText =>
        CsrLoc.T(HiddenKey) is { Length: > 0 } L ? L : "已隐藏地图";

    public static string SeedText =>
        CsrLoc.T(SeedKey) is { Length: > 0 } L ? L : "已隐藏 (盲打)";

    public static string RouteText =>
        CsrLoc.T(RouteKey) is { Length: > 0 } L ? L : "已隐藏路线";

    /// <summary>有活动比赛时：结算前隐藏，结算后可见；否则按当前比赛状态判定。</summary>
    public static bool IsRevealed()
    {
        // When there is no coordinator instance, both the session check and the queue-window check
        // are skipped and only the race check decides.
        MatchCoordinator mc = MatchCoordinator.Instance;
        MatchSession? s = mc != null ? mc.CurrentSession : null;
        if (s != null)
        {
            // A session's state takes priority over the race data, even when the race data would
            // say otherwise.
            return IsSessionRevealed(s);
        }

        // 匹配窗口内未确认：隐藏
        if (mc != null && mc.IsWithinQueueIntentWindow)
        {
            return false;
        }

        return IsRaceRevealed();
    }

    public static bool IsHidden()
    {
        return !IsRevealed();
    }

    public static string Mask(string raw)
    {
        return IsHidden() ? HiddenText : raw;
    }

    private static bool IsSessionRevealed(MatchSession s)
    {
        // Every pending stage and every flow state before settlement hides; Finished and Idle
        // reveal. For example, ArmPending returns false, so Mask yields HiddenText.
        return s.State switch
        {
            CsMatchState.QueueIntentPending or
            CsMatchState.PlayerConfirmPending or
            CsMatchState.AssemblyPending or
            CsMatchState.ArmPending or
            CsMatchState.TransportBoundPending => false,
            // 盲打：结算前全程隐藏 (the session flow never sets the pending states above).
            CsMatchState.SearchingLobby or CsMatchState.WaitingOpponent or CsMatchState.LoadingLevel or
            CsMatchState.Countdown or CsMatchState.Running => false,
            _ => true
        };
    }

    /// <summary>本局结束前隐藏；观赛放行；无法判定或出错时默认揭示。</summary>
    private static bool IsRaceRevealed()
    {
        try
        {
            // Watching other players always reveals, before any race data is read.
            if (PcsrLiveRaceGate.IsWatchingOthers())
            {
                return true;
            }

            RaceInfo? r = PcsrLiveRaceGate.CurrentRace;
            if (r == null)
            {
                // 无可靠 race 数据时优先保留地图（宁可露图也不因误判把 UI 全藏死）
                return true;
            }

            // A race whose AutoEndMs the codec does not accept is revealed.
            if (!RoomMagicCodec.IsCurrentCsrMagicMs(r.AutoEndMs))
            {
                return true;
            }

            // Only the exact, case-sensitive status "finished" reveals; "Finished" or "running"
            // keep the map hidden.
            return string.Equals(r.Status, "finished", System.StringComparison.Ordinal);
        }
        catch
        {
            // Any exception in the checks reveals rather than hides.
            return true;
        }
    }
}
