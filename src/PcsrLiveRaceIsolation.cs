/*
 * Keeps ordinary live-race actions out of an active match session. Prefix patches on create, join,
 * config update and level load call ShouldBlock. When blocking, they report the attempt to
 * ExploitGuard, show a localized status message, answer the caller's callback, and skip the
 * original method. Work started by CSR itself is wrapped in PcsrInternalAction's depth counter and
 * passes through. The config patch also forbids changing a PCSR room's settings outside a session.
 * Each prefix falls back to running the original if it throws.
 */
using System;
using HarmonyLib;
using RankedPeak.Services;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// 匹配会话进行期间, 拦截原版实时竞速的建房 / 进房 / 改配置 / 进图动作;
    /// CSR 自己发起的动作(PcsrInternalAction)不受影响。
    /// </summary>
    public static class PcsrLiveRaceIsolation
    {
        /// <summary>
        /// Logs and returns true only when no internal CSR action is in scope and a match session
        /// is active.
        /// </summary>
        public static bool ShouldBlock(string action)
        {
            if (PcsrInternalAction.IsActive) return false;
            if (!PcsrMatchGuard.IsSessionActive) return false;
            PcsrLog.LogWarning("[PeakCSR] 匹配期间已拦截原版实时竞速动作: " + action + " (会话状态=" + SafeStateName() + ")");
            return true;
        }

        /// <summary>
        /// The blocked message is stored as the session status, pushed to system chat, and followed
        /// by a state-change notice. Failures are swallowed because this step only informs the
        /// player.
        /// </summary>
        public static void NotifyBlocked()
        {
            try
            {
                var coordinator = MatchCoordinator.Instance;
                if (coordinator == null) return;
                var message = CsrLoc.T("status.start_blocked_outside_pcsr");
                var session = coordinator.CurrentSession;
                if (session != null) session.StatusMessage = message;
                coordinator.Gateway.PushSystemChat(message);
                coordinator.NotifyStateChanged();
            }
            catch { }
        }

        public static void ReportBlocked(string action, bool hard)
        {
            try
            {
                // hard selects ReportHard over ReportSoft. The position is Vector3.zero because
                // these actions have no location.
                if (hard) ExploitGuard.ReportHard("live_race_bypass_while_matching", Vector3.zero, action);
                else ExploitGuard.ReportSoft("live_race_bypass_while_matching", Vector3.zero, action);
            }
            catch { }
        }

        /// <summary>
        /// Returns "-" when there is no session and "?" if reading throws, so the log line can
        /// always be built.
        /// </summary>
        static string SafeStateName()
        {
            try
            {
                var coordinator = MatchCoordinator.Instance;
                var session = coordinator != null ? coordinator.CurrentSession : null;
                return session != null ? session.State.ToString() : "-";
            }
            catch { return "?"; }
        }
    }

    /// <summary>匹配期间拦截原版建房。</summary>
    [HarmonyPatch(typeof(RaceService), "CreateRace")]
    public static class PcsrCreateRaceIsolationPatch
    {
        /// <summary>
        /// Parameters bind by position. When __14 is present it receives the blocked message.
        /// Otherwise __13 is called with null, so the caller still gets an answer. Returning false
        /// skips the original.
        /// </summary>
        public static bool Prefix(Action<RaceInfo> __13, Action<string> __14)
        {
            try
            {
                if (!PcsrLiveRaceIsolation.ShouldBlock("创建普通实时竞速房间")) return true;
                PcsrLiveRaceIsolation.ReportBlocked("CreateRace", false);
                PcsrLiveRaceIsolation.NotifyBlocked();
                if (__14 != null)
                {
                    try { __14(CsrLoc.T("status.start_blocked_outside_pcsr")); } catch { }
                }
                else if (__13 != null)
                {
                    try { __13(null); } catch { }
                }
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>匹配期间拦截原版进房。</summary>
    [HarmonyPatch(typeof(RaceService), "JoinRace")]
    public static class PcsrJoinRaceIsolationPatch
    {
        /// <summary>
        /// __0 appears only in the log, as "?" when null. Only the error callback __2 is answered.
        /// </summary>
        public static bool Prefix(string __0, Action<RaceInfo> __1, Action<string> __2)
        {
            try
            {
                if (!PcsrLiveRaceIsolation.ShouldBlock("加入普通实时竞速房间 [" + (__0 ?? "?") + "]")) return true;
                PcsrLiveRaceIsolation.ReportBlocked("JoinRace", false);
                PcsrLiveRaceIsolation.NotifyBlocked();
                if (__2 != null)
                {
                    try { __2(CsrLoc.T("status.start_blocked_outside_pcsr")); } catch { }
                }
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// 匹配期间拦截原版改房间配置; 不在匹配中时, 也不允许改写 PCSR 房的种子 / 关卡 / 难度 / 路线 / 自动开始 / 自动结束。
    /// </summary>
    [HarmonyPatch(typeof(RaceService), "UpdateRaceConfig")]
    public static class PcsrUpdateRaceConfigIsolationPatch
    {
        /// <summary>
        /// There are two checks in order. During a session every config change is blocked. Outside
        /// a session, a PCSR room's config may only be resent unchanged.
        /// </summary>
        public static bool Prefix(int __0, int __1, int __2, int __3, bool __5, int __9, Action<string> __13)
        {
            try
            {
                // This is checked here as well as inside ShouldBlock because the PCSR-room lock
                // below does not go through ShouldBlock.
                if (PcsrInternalAction.IsActive) return true;
                if (PcsrLiveRaceIsolation.ShouldBlock("修改房间配置"))
                {
                    PcsrLiveRaceIsolation.ReportBlocked("UpdateRaceConfig", false);
                    PcsrLiveRaceIsolation.NotifyBlocked();
                    if (__13 != null)
                    {
                        try { __13(CsrLoc.T("status.start_blocked_outside_pcsr")); } catch { }
                    }
                    return false;
                }

                var race = PcsrLiveRaceGate.CurrentRace;
                if (race == null || !RoomMagicCodec.IsCurrentCsrMagicMs(race.AutoEndMs)) return true;
                // Seed, level, ascent, route, auto-start and auto-end are compared by position
                // with the room's values. Resending seed 42 as 42 passes, while any changed field
                // is rejected.
                if (__0 == race.Seed && __1 == race.LevelIndex && __2 == race.Ascent && __3 == race.Route
                    && __5 == race.AutoStart && __9 == race.AutoEndMs) return true;

                var message = CsrLoc.T("status.room_config_locked");
                PcsrLog.LogWarning("[PeakCSR] 已拦截对 PCSR 房 [" + race.InviteCode + "] 的配置改写 (seed " + race.Seed + "->" + __0
                    + ", level " + race.LevelIndex + "->" + __1
                    + ", ascent " + race.Ascent + "->" + __2
                    + ", route " + race.Route + "->" + __3
                    + ", autoStart " + race.AutoStart + "->" + __5
                    + ", autoEnd " + race.AutoEndMs + "->" + __9 + ")。");
                // This is reported as soft and tagged so that it is distinguished from blocks made
                // during a session.
                PcsrLiveRaceIsolation.ReportBlocked("UpdateRaceConfig@pcsr-room", false);
                try
                {
                    var coordinator = MatchCoordinator.Instance;
                    if (coordinator != null)
                    {
                        var session = coordinator.CurrentSession;
                        if (session != null) session.StatusMessage = message;
                        coordinator.Gateway.PushSystemChat(message);
                        coordinator.NotifyStateChanged();
                    }
                }
                catch { }
                if (__13 != null)
                {
                    try { __13(message); } catch { }
                }
                // The original is skipped, and the error callback receives the room-locked message
                // rather than the blocked-start message.
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>匹配期间只允许进 PCSR 房的图。</summary>
    [HarmonyPatch(typeof(RaceService), "LoadRaceLevel")]
    public static class PcsrLoadRaceLevelIsolationPatch
    {
        public static bool Prefix(RaceInfo __0)
        {
            try
            {
                // The checks run in order: internal actions always pass, and outside a session
                // every load passes.
                if (PcsrInternalAction.IsActive) return true;
                if (!PcsrMatchGuard.IsSessionActive) return true;
                // Only a room whose AutoEndMs passes the CSR check may load during a session. A
                // null room is refused.
                if (__0 != null && RoomMagicCodec.IsCurrentCsrMagicMs(__0.AutoEndMs)) return true;
                PcsrLog.LogWarning("[PeakCSR] 匹配期间拒绝对非 PCSR 房间进图 (目标房=" + (__0 != null ? __0.InviteCode : "?")
                    + ", autoEnd=" + (__0 != null ? __0.AutoEndMs.ToString() : "?") + ")。");
                // This is the only block reported as hard.
                PcsrLiveRaceIsolation.ReportBlocked("LoadRaceLevel", true);
                PcsrLiveRaceIsolation.NotifyBlocked();
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>CSR 自己发起的原版动作的作用域计数, 作用域内不拦截。</summary>
    public static class PcsrInternalAction
    {
        /// <summary>
        /// Nesting depth. Each Begin needs a matching End. End never goes below zero, so an extra
        /// End is ignored.
        /// </summary>
        static int _depth;

        public static bool IsActive { get { return _depth > 0; } }

        public static void Begin() { _depth++; }

        public static void End()
        {
            if (_depth > 0) _depth--;
        }
    }

    /// <summary>匹配会话状态门: 练习局不算匹配会话。</summary>
    public static class PcsrMatchGuard
    {
        public static bool IsSessionActive
        {
            get
            {
                var session = CurrentSession;
                if (session == null) return false;
                // Every state except Idle and Finished counts as an active session. No session
                // counts as inactive.
                return session.State != CsMatchState.Idle && session.State != CsMatchState.Finished;
            }
        }

        public static bool IsPcsrRoom
        {
            get
            {
                try { return PcsrLiveRaceGate.IsPcsrRoom(); }
                catch { return false; }
            }
        }

        static MatchSession CurrentSession
        {
            get
            {
                try
                {
                    // During a practice run the session is treated as absent, so no isolation
                    // check applies.
                    if (Practice.PracticeRunFlag.IsActive) return null;
                    var coordinator = MatchCoordinator.Instance;
                    return coordinator != null ? coordinator.CurrentSession : null;
                }
                catch { return null; }
            }
        }
    }
}
