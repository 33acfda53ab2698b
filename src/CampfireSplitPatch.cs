/*
 * Records campfire split times during CSR runs and gates race starts. A Harmony prefix on
 * Campfire.Light_Rpc works out, before the game advances, which progress-point boundary was just
 * completed and its title key, or the route end for a mini-run ending campfire, and parks them in
 * static fields. The postfix reads and clears them, aligns the boundary with the session's route
 * segments, and records a campfire split or a completion using the race timer's elapsed
 * milliseconds. A second patch runs before RaceService.StartRace and refuses the start unless
 * room, session, opponent count, opponent verification and the session block reason all pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace PeakCSR;

/// <summary>
/// 篝火赛段计时。
///
/// Prefix 在原版推进之前读取篝火要推进到的段, 记下已完成的那一段的进度点索引与标题 key;
/// 小局终点篝火则记下路线终点。Postfix 把边界按本局段模型归一后写入 CSR 会话的分段记录。
/// 顶峰段与终段不在这里写入, 由完赛信号处理。
/// </summary>
[HarmonyPatch(typeof(Campfire), nameof(Campfire.Light_Rpc))]
public static class CampfireSplitPatch
{
    /// <summary>
    /// Hand-off from Prefix to Postfix of the same Light_Rpc call. The other fields mean something
    /// only while _pendingValid is true, and Postfix consumes them by clearing that flag.
    /// </summary>
    private static string _pendingKey;
    private static int _pendingBoundary;   // 推进前的进度点索引 (已完成的最后一个赛段)
    private static bool _pendingValid;
    /// <summary>
    /// When set, the Postfix skips normalization and the final-boundary check and records a
    /// completion instead of a campfire split.
    /// </summary>
    private static bool _pendingIsMiniRunEnd;

    public static void Prefix(Campfire __instance, bool updateSegment)
    {
        // Reset first, so an early return below never leaves a previous call's boundary for the
        // Postfix to write.
        _pendingValid = false;
        _pendingKey = null;
        _pendingBoundary = 0;
        _pendingIsMiniRunEnd = false;
        try
        {
            if (!MatchCoordinator.IsCurrentCsrRun())
            {
                return;
            }
            if (__instance == null)
            {
                return;
            }

            // This is checked before updateSegment, so a mini-run ending campfire is recorded even
            // when it does not advance the segment.
            if (IsMiniRunEnding(__instance))
            {
                _pendingIsMiniRunEnd = true;
                _pendingValid = true;
                _pendingKey = ResolveRouteEndKey();
                _pendingBoundary = ResolveRouteEndBoundary();
                return;
            }

            // Campfires that do not advance the segment record nothing.
            if (!updateSegment)
            {
                return;
            }
            if (__instance.advanceToSegment == Segment.Peak)
            {
                PcsrLog.LogInfo("[PeakCSR] 已推进至顶峰段, 终段交由完赛信号写入");
                return;
            }

            int boundaryIndex;
            // The boundary is the point just finished: advancing to segment 3 gives boundary 2. A
            // value of 0, or one beyond Peak, falls back to the map's current segment number, and
            // negative values or 6 there are rejected.
            int advanceTo = (int)__instance.advanceToSegment;
            if (advanceTo > 0 && advanceTo <= (int)Segment.Peak)
            {
                boundaryIndex = advanceTo - 1;
            }
            else
            {
                boundaryIndex = (int)MapHandler.CurrentSegmentNumber;
                if (boundaryIndex < 0 || boundaryIndex == 6)
                {
                    PcsrLog.LogInfo("[PeakCSR] 篝火位于虚空/非法段, 不计入赛段");
                    return;
                }
            }

            // The key comes from that progress point's title. An out-of-range index or a missing
            // handler gives an empty key, and nothing is recorded.
            string segmentKey = ResolveSegmentNameByIndex(boundaryIndex);
            if (string.IsNullOrEmpty(segmentKey))
            {
                return;
            }

            _pendingValid = true;
            _pendingKey = segmentKey;
            _pendingBoundary = boundaryIndex;
        }
        catch (Exception e)
        {
            // After an exception _pendingValid is still false from the reset above, so the Postfix
            // records nothing.
            PcsrLog.LogWarning("[PeakCSR] 篝火分段 Prefix 异常: " + e.Message);
        }
    }

    public static void Postfix(Campfire __instance)
    {
        try
        {
            if (!_pendingValid)
            {
                return;
            }
            string key = _pendingKey;
            int boundary = _pendingBoundary;
            bool miniRunEnd = _pendingIsMiniRunEnd;
            // Cleared before any further checks, so a pending split is consumed at most once even
            // if a later check returns early.
            _pendingValid = false;

            MatchCoordinator coordinator = MatchCoordinator.Instance;
            if (coordinator == null)
            {
                return;
            }
            MatchSession session = coordinator.CurrentSession;
            if (session == null)
            {
                return;
            }

            // 以段模型内唯一之起点/終點校驗/修正边界索引。
            if (!miniRunEnd &&
                TryNormalizeCampfireBoundary(session, boundary, key, out int normalizedIndex, out string normalizedKey))
            {
                // The segment model's boundary replaces the raw one. For example, raw point 1
                // inside a segment spanning points 0 to 2 becomes 2, with that segment's key.
                boundary = normalizedIndex;
                key = normalizedKey;
            }
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // 完赛标记由选手终点交卷处理。
            if (!miniRunEnd && IsFinalBoundary(session, boundary))
            {
                PcsrLog.LogInfo("[PeakCSR] 篝火落在终段, 交由完赛信号写入: key=" + key);
                return;
            }

            // The range check applies only when the point count is known. With a count of zero or
            // less, any boundary passes.
            int pointCount = SplitCapturePatch.ProgressPointCount(coordinator);
            if (pointCount > 0)
            {
                if (boundary < 0 || boundary >= pointCount)
                {
                    PcsrLog.LogWarning("[PeakCSR] 篝火赛段索引越界已丢弃: key=" + key + " boundary=" +
                                       boundary.ToString() + " 进度点数=" + pointCount.ToString());
                    return;
                }
            }

            RankedPeak.Timer.RaceTimer raceTimer = RankedPeak.Timer.RaceTimer.Instance;
            if (raceTimer == null)
            {
                return;
            }
            // Splits are taken only while the timer is running or finished. An elapsed time of
            // zero or less counts as no reading.
            RankedPeak.Timer.TimerState timerState = raceTimer.State;
            if (timerState != RankedPeak.Timer.TimerState.Running &&
                timerState != RankedPeak.Timer.TimerState.Finished)
            {
                return;
            }
            long elapsedMs = raceTimer.CurrentElapsedMs;
            if (elapsedMs <= 0)
            {
                return;
            }
            // Splits are stored under the local player's Steam ID, so an empty ID drops the split.
            string steamId = coordinator.Gateway.MySteamId;
            if (string.IsNullOrEmpty(steamId))
            {
                return;
            }

            if (miniRunEnd)
            {
                // At a mini-run end, the elapsed time goes through SanitizePeakMs and is recorded
                // as a completion. SelfPeakMs is set only while it is still zero or less, so the
                // first value recorded is kept.
                long staged = session.SanitizePeakMs(elapsedMs);
                session.Splits.ObserveCompletion(steamId, key, boundary, staged);
                PcsrLog.LogInfo("[PeakCSR] 篝火赛段记录: " + key + " @ " + staged.ToString() + "ms (本局终点)");
                if (session.SelfPeakMs <= 0)
                {
                    session.SelfPeakMs = staged;
                }
                return;
            }
            // An ordinary campfire records the raw elapsed milliseconds against the normalized
            // boundary.
            session.Splits.ObserveCampfire(steamId, key, boundary, elapsedMs);
            PcsrLog.LogInfo("[PeakCSR] 篝火赛段记录: " + key + " @ " + elapsedMs.ToString() + "ms");
        }
        catch (Exception e)
        {
            PcsrLog.LogWarning("[PeakCSR] 篝火分段 Postfix 异常: " + e.Message);
        }
    }

    /// <summary>
    /// Calls the game's non-public IsMiniRunEndingCampfire through reflection on every lighting. A
    /// missing method, an exception or a non-bool result all count as not ending.
    /// </summary>
    private static bool IsMiniRunEnding(Campfire campfire)
    {
        try
        {
            MethodInfo method = typeof(Campfire).GetMethod(
                "IsMiniRunEndingCampfire", BindingFlags.Instance | BindingFlags.NonPublic);
            if (method == null)
            {
                return false;
            }
            object result = method.Invoke(campfire, null);
            return result is bool b && b;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>把原版篝火正整数段号解析成本局段模型中的终点边界。</summary>
    private static bool TryNormalizeCampfireBoundary(
        MatchSession session, int segNo, string rawTitle, out int boundary, out string key)
    {
        // The outputs start as the raw inputs, so any path without a match leaves the caller's
        // boundary and key as they were. A true result means the outputs are usable; without a
        // match, that means only that the key is non-empty.
        boundary = segNo;
        key = rawTitle ?? "";
        if (segNo < 0)
        {
            return false;
        }
        if (session == null)
        {
            return !string.IsNullOrEmpty(key);
        }

        try
        {
            List<BiomeSegment> segments = session.BuildRouteSegments();
            if (segments == null || segments.Count == 0)
            {
                return !string.IsNullOrEmpty(key);
            }

            // The first segment whose point range contains segNo wins, and the boundary becomes
            // that segment's last point. Any campfire inside a segment therefore records the
            // segment's end. The segment's key replaces the raw one only when it is non-empty.
            for (int i = 0; i < segments.Count; i++)
            {
                if (segNo >= segments[i].FirstPointIdx && segNo <= segments[i].LastPointIdx)
                {
                    boundary = segments[i].LastPointIdx;
                    if (!string.IsNullOrEmpty(segments[i].Key))
                    {
                        key = segments[i].Key;
                    }
                    return true;
                }
            }

            // 段号未落入任何段时按标题唯一匹配, 规范成该段终点。
            string normalizedTitle = BiomeSegmenter.NormalizeTitle(rawTitle);
            if (!string.IsNullOrEmpty(normalizedTitle))
            {
                int index = -1;
                int matches = 0;
                for (int i = 0; i < segments.Count; i++)
                {
                    if (string.Equals(segments[i].Key, normalizedTitle, StringComparison.Ordinal))
                    {
                        index = i;
                        matches++;
                    }
                }
                // Two or more segments with the same key are ambiguous, so zero or several matches
                // fall through to the warning.
                if (matches == 1)
                {
                    boundary = segments[index].LastPointIdx;
                    key = segments[index].Key;
                    return true;
                }
            }

            PcsrLog.LogWarning("[PeakCSR] 篝火段号未能对齐段模型: segNo=" + segNo.ToString() +
                               " title=" + (rawTitle ?? "") + " 段数=" + segments.Count.ToString());
            return !string.IsNullOrEmpty(key);
        }
        catch (Exception e)
        {
            PcsrLog.LogWarning("[PeakCSR] 篝火段号归一异常: " + e.Message);
            return !string.IsNullOrEmpty(key);
        }
    }

    /// <summary>
    /// True only when a segment flagged IsFinal ends exactly at this boundary. A null session, a
    /// null segment list or any exception gives false, so the split is kept.
    /// </summary>
    private static bool IsFinalBoundary(MatchSession session, int boundary)
    {
        try
        {
            if (session == null)
            {
                return false;
            }
            List<BiomeSegment> segments = session.BuildRouteSegments();
            if (segments == null)
            {
                return false;
            }
            for (int i = 0; i < segments.Count; i++)
            {
                if (segments[i].IsFinal && segments[i].LastPointIdx == boundary)
                {
                    return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    private static string ResolveSegmentNameByIndex(int segmentIndex)
    {
        try
        {
            // A missing handler or progress-point array, or an index outside the array, gives an
            // empty key, which the Prefix treats as no split.
            MountainProgressHandler handler = Singleton<MountainProgressHandler>.Instance;
            if (handler == null || handler.progressPoints == null)
            {
                return "";
            }
            if (segmentIndex < 0 || segmentIndex >= handler.progressPoints.Length)
            {
                return "";
            }
            return SplitCapturePatch.ResolveCaptureKey(handler.progressPoints[segmentIndex].title);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>小局路线终点的进度点标题 key。</summary>
    private static string ResolveRouteEndKey()
    {
        try
        {
            MatchCoordinator coordinator = MatchCoordinator.Instance;
            MatchSession session = coordinator != null ? coordinator.CurrentSession : null;
            // Without a session the route defaults to 0. The key stays empty unless the gateway
            // resolves a span whose end is a valid progress-point index.
            int route = session != null ? session.Route : 0;
            MountainProgressHandler handler = Singleton<MountainProgressHandler>.Instance;
            if (handler == null || handler.progressPoints == null)
            {
                return "";
            }
            IRankedPeakGateway gateway = coordinator != null ? coordinator.Gateway : null;
            if (gateway != null && gateway.TryResolveRouteSpanFor(route, out _, out int end) &&
                end >= 0 && end < handler.progressPoints.Length)
            {
                return SplitCapturePatch.ResolveCaptureKey(handler.progressPoints[end].title);
            }
            return "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>小局路线终点的进度点索引。</summary>
    private static int ResolveRouteEndBoundary()
    {
        try
        {
            MatchCoordinator coordinator = MatchCoordinator.Instance;
            MatchSession session = coordinator != null ? coordinator.CurrentSession : null;
            int route = session != null ? session.Route : 0;
            IRankedPeakGateway gateway = coordinator != null ? coordinator.Gateway : null;
            // Uses the same route lookup as ResolveRouteEndKey, but returns the end index without
            // a range check and falls back to 0. The Postfix bounds check then applies whenever
            // the point count is known.
            if (gateway != null && gateway.TryResolveRouteSpanFor(route, out _, out int end))
            {
                return end;
            }
        }
        catch
        {
        }
        return 0;
    }
}

/// <summary>
/// 开赛闸门:
/// RaceService.StartRace 执行前校验当前竞速是否允许开赛 (PCSR 房 / 会话 / 对手人数与校验 / 闸门原因),
/// 不通过则拒绝开赛并回显原因。
/// 拒绝时调用原版的 onError 回调, 而不是默默什么都不做 —— 否则开赛按钮会卡死。
/// </summary>
[HarmonyPatch(typeof(RankedPeak.Services.RaceService), nameof(RankedPeak.Services.RaceService.StartRace))]
public static class StartRaceVersionGatePatch
{
    /// <summary>
    /// Returning false stops Harmony from running StartRace, so every rejection goes through Reject
    /// to reset the UI. __0 binds the first argument by position. The checks run in this order:
    /// internal plugin action, room type, session, runner count, opponent verification, then the
    /// session block reason. The first failure decides the message.
    /// </summary>
    public static bool Prefix(
        System.Action<string> __0 /* onError */)
    {
        try
        {
            // 插件内部流程自己完成校验与清理，必须放行。
            if (PcsrInternalAction.IsActive)
            {
                return true;
            }

            MatchCoordinator coordinator = MatchCoordinator.Instance;
            if (!PcsrLiveRaceGate.IsPcsrRoom())
            {
                // 非 PCSR 房只在匹配会话进行中才拦截；否则由原版处理。
                if (!PcsrMatchGuard.IsSessionActive)
                {
                    return true;
                }
                // A start during matchmaking from any other room also abandons that race, the
                // scene and the session before it is rejected.
                RankedPeak.Services.RaceInfo outsideRace = PcsrLiveRaceGate.CurrentRace;
                PcsrLog.LogWarning("[PeakCSR] 已拦截匹配期间从原版实时竞速发起的开赛 (房间=" +
                    (outsideRace != null ? outsideRace.InviteCode : "?") + ")。");
                PcsrLiveRaceIsolation.ReportBlocked("StartRace@non-pcsr-room", true);
                AbandonForeignRaceContext(outsideRace);
                Reject(__0, CsrLoc.T("status.start_blocked_outside_pcsr"));
                return false;
            }

            MatchSession session = coordinator?.CurrentSession;
            if (session == null)
            {
                RankedPeak.Services.RaceInfo orphaned = PcsrLiveRaceGate.CurrentRace;
                PcsrLog.LogWarning("[PeakCSR] 已拦截无会话的 PCSR 房开赛 (房间=" +
                    (orphaned != null ? orphaned.InviteCode : "?") + ")。");
                PcsrLiveRaceIsolation.ReportBlocked("StartRace@orphaned-pcsr-room", true);
                Reject(__0, CsrLoc.T("status.start_needs_session"));
                return false;
            }

            RankedPeak.Services.RaceInfo race = coordinator.Gateway.CurrentRace;
            // A missing race object does not block here; only a known runner count below two does.
            if (race != null && race.RunnerCount < 2)
            {
                PcsrLog.LogWarning("[PeakCSR] 已拦截单人开赛: 房间里只有 " + race.RunnerCount + " 名选手。");
                Reject(__0, CsrLoc.T("status.start_needs_opponent"));
                return false;
            }

            if (!session.OpponentVerified)
            {
                PcsrLog.LogWarning("[PeakCSR] 已拦截握手未完成时的开赛 (对手尚未通过校验)。");
                Reject(__0, CsrLoc.T("status.start_needs_opponent"));
                return false;
            }

            string blockReason = session.BlockReason;
            // An empty block reason means every gate passed, and the original StartRace runs.
            if (string.IsNullOrEmpty(blockReason))
            {
                return true;
            }

            PcsrLog.LogWarning("[PeakCSR] 已拦截原生开赛按钮: 闸门未通过。原因=" + blockReason);
            Reject(__0, blockReason);
            return false;
        }
        catch (Exception e)
        {
            PcsrLog.LogWarning("[PeakCSR] 开赛闸门补丁异常, 本次放行: " + e.Message);
            return true;
        }
    }

    /// <summary>
    /// 匹配期间在非 PCSR 房间发起开赛时：离开该竞速、清理场景回到主菜单流程，并拆除残留会话。
    /// </summary>
    private static void AbandonForeignRaceContext(RankedPeak.Services.RaceInfo outside)
    {
        // Each step has its own try, so a failed leave still lets the menu return and the session
        // teardown run. The steps run in order: leave the race, return to the main menu, then tear
        // down any remaining session.
        try
        {
            MatchCoordinator coordinator = MatchCoordinator.Instance;
            coordinator?.Gateway.LeaveRace();
        }
        catch (Exception e)
        {
            PcsrLog.LogWarning("[PeakCSR] 丢弃外部房间失败 (可忽略): " + e.Message);
        }

        try
        {
            MatchTeardownService.EnsureInitialized();
            MatchTeardownService.ReturnToMainMenu(false);
        }
        catch (Exception e)
        {
            PcsrLog.LogWarning("[PeakCSR] 清理外部房间场景失败 (可忽略): " + e.Message);
        }

        try
        {
            MatchCoordinator coordinator = MatchCoordinator.Instance;
            // Teardown and notification happen only if a session still exists after the return to
            // the menu.
            if (coordinator != null && coordinator.CurrentSession != null)
            {
                coordinator.TearDownSession("foreign_race_context");
                coordinator.NotifyStateChanged();
            }
        }
        catch
        {
            // 拆除兜底失败不影响主流程。
        }
    }

    /// <summary>记闸门原因, 并回显到系统聊天。让玩家知道接下来不会发生计时。</summary>
    private static void Reject(System.Action<string> onError, string reason)
    {
        try
        {
            // The reason is stored as the session status, pushed to chat and announced through
            // NotifyStateChanged. Failures in any of these are swallowed so that onError is still
            // reached.
            MatchCoordinator coordinator = MatchCoordinator.Instance;
            if (coordinator != null)
            {
                MatchSession session = coordinator.CurrentSession;
                if (session != null)
                {
                    session.StatusMessage = reason;
                }
                // 聊天通路属于可选项：吞掉它的异常以免打断后续的状态通知与 UI 复位。
                try
                {
                    coordinator.Gateway.PushSystemChat(reason);
                }
                catch
                {
                }
                coordinator.NotifyStateChanged();
            }
        }
        catch
        {
        }

        // StartRace 的 onError 用来复位开赛 UI；不调则开赛按钮会一直卡着。
        if (onError != null)
        {
            try
            {
                onError.Invoke(reason);
            }
            catch
            {
            }
        }
    }
}
