/*
 * Voids a ranked match when the local Photon room no longer looks like the match's own room.
 * Evaluate is a side-effect-free check that turns the room's player count and MaxPlayers into a
 * Verdict. It is called from two places with different rules. Tick, called repeatedly, sweeps at
 * most once a second in strict mode. The LoadRaceLevel prefix checks in non-strict mode before the
 * level loads. On an IntruderPresent or HijackedMultiplayerRoom verdict, HandleViolation logs,
 * reports, leaves the room, voids the session and notifies listeners. A separate patch blocks the
 * play-dead emote while the local ranked character is climbing.
 */
using System;
using HarmonyLib;
using Peak.Network;
using Photon.Pun;
using Photon.Realtime;
using RankedPeak;
using RankedPeak.Services;
using UnityEngine;

namespace PeakCSR
{
    // Photon 房间归属闸门。
    //
    // 对局阶段 (载入/倒计时/进行中) 检查本机所在 PUN 房间的人数与人数上限:
    // 出现多余玩家或本机身处别人的多人房间时, 退出房间并就地作废本局。
    /// <summary>
    /// 对局阶段校验 PUN 房间归属; 练习、离线和观战时不适用。
    /// </summary>
    public static class PhotonRoomOwnershipGate
    {
        /// <summary>
        /// Only IntruderPresent and HijackedMultiplayerRoom lead to HandleViolation. NotApplicable
        /// means the check could not or should not run, and callers treat it like Clean.
        /// </summary>
        public enum Verdict { NotApplicable = 0, Clean = 1, IntruderPresent = 2, HijackedMultiplayerRoom = 3 }

        private const int OwnRoomCapacity = 1; // CSR 房间 MaxPlayers
        private const int OwnRoomPlayers = 1;  // 本机独占

        /// <summary>
        /// A session counts as in match phase only while loading, counting down or running. It must
        /// also carry a non-empty invite code.
        /// </summary>
        private static bool IsMatchPhaseSession(MatchSession s)
        {
            if (s == null) return false;
            if (s.State != CsMatchState.LoadingLevel && s.State != CsMatchState.Countdown && s.State != CsMatchState.Running) return false;
            return !string.IsNullOrEmpty(s.InviteCode);
        }

        private static bool IsSpectatingNow()
        {
            // An exception reads as not spectating, so the room check still runs.
            try { return PcsrLiveRaceGate.IsWatchingOthers(); } catch { return false; }
        }

        private static bool IsRatingRoomPatchActive()
        {
            // An exception reads as false, which selects the looser two-player rules in Evaluate.
            try { return RankedPeak.Services.RankedRunGate.MayInterfere; }
            catch { return false; }
        }

        private static bool TryReadRoom(out int players, out int capacity)
        {
            players = 0; capacity = 0;
            try
            {
                if (!PhotonNetwork.InRoom) return false;
                var room = PhotonNetwork.CurrentRoom;
                if (room == null) return false;
                // A null player list counts as zero players, which Evaluate then treats as not
                // applicable.
                players = (PhotonNetwork.PlayerList != null) ? PhotonNetwork.PlayerList.Length : 0;
                capacity = room.MaxPlayers;
                return true;
            }
            catch { return false; }
        }

        // 纯判定 (不副作用)。strict = 定时检查; !strict = 进图检查。
        public static Verdict Evaluate(MatchSession session, bool strict)
        {
            try
            {
                // Each early exit returns NotApplicable. Offline play, practice, non-match states,
                // spectating and an unreadable room therefore never produce a violation.
                if (PhotonNetwork.OfflineMode) return Verdict.NotApplicable;
                if (PeakCSR.Practice.PracticeRunFlag.IsActive) return Verdict.NotApplicable;
                if (!IsMatchPhaseSession(session)) return Verdict.NotApplicable;
                if (IsSpectatingNow()) return Verdict.NotApplicable;

                int n, cap;
                if (!TryReadRoom(out n, out cap)) return Verdict.NotApplicable;
                if (n <= 0) return Verdict.NotApplicable; // 连接层噪音，不下判

                // Strict rules apply only in the timed sweep and only while MayInterfere is true.
                // The room must then hold just this player and have a cap of 1. Example: n=1,
                // cap=4 gives HijackedMultiplayerRoom, and n=2 gives IntruderPresent.
                if (strict && IsRatingRoomPatchActive())
                {
                    if (n > OwnRoomPlayers) return Verdict.IntruderPresent;
                    if (cap > OwnRoomCapacity) return Verdict.HijackedMultiplayerRoom;
                    return Verdict.Clean;
                }

                // 本机 + 对手 2 人为正常; 多于 2 人即有第三人。
                if (n > 2) return Verdict.IntruderPresent;
                // Non-strict examples: n=2, cap=2 is Clean; n=2, cap=4 is Hijacked; n=1, cap=4 is
                // Clean because nobody else is present yet.
                if (cap > 2 && n >= 2) return Verdict.HijackedMultiplayerRoom;
                return Verdict.Clean;
            }
            catch { return Verdict.NotApplicable; }
        }

        // 判定为 Intruder/Hijack 时统一收场: 退出房间 + 就地作废 + 通知。
        public static bool HandleViolation(MatchSession session, Verdict verdict, string source)
        {
            // Room details are logged before LeaveRoom, while they can still be read.
            PcsrLog.LogWarning($"[PeakCSR] 对局房间异常 ({source}): {Describe(verdict)} | 房间号={SafeRoomName()} | 屋内人数={SafePlayerCount()} | 人数上限={SafeCapacity()} | 我是房主={SafeIsMaster()} | 排位房号={(session != null ? session.InviteCode : "?")}");
            // The report and the status message need a session. Leaving the room happens even
            // without one.
            if (session != null)
            {
                 try { ExploitGuard.ReportHard("photon_room_hijack", Vector3.zero, Describe(verdict)); } catch {}
                 session.StatusMessage = CsrLoc.T("status.room_hijacked_void");
            }
            // In PUN 2 the argument is becomeInactive.
            try { if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom(true); }
            catch (Exception e) { PcsrLog.LogWarning($"[PeakCSR] 退出异常房间失败: {e.Message}"); }
            try
            {
                var coord = MatchCoordinator.Instance;
                // Voids only when the passed session is still the coordinator's current one, so a
                // stale reference can't void a newer match.
                if (coord != null && session != null && coord.CurrentSession == session)
                    coord.Settlement.ConcludeVoid(session, $"photon_room_hijack:{verdict}");
            }
            catch (Exception e) { PcsrLog.LogWarning($"[PeakCSR] 房间异常作废失败: {e.Message}"); }
            // Notifies even when the void failed or was skipped, so listeners read the new state
            // either way.
            try { var coord = MatchCoordinator.Instance; if (coord != null) coord.NotifyStateChanged(); } catch { }
            // Always returns true.
            return true;
        }

        public static string Describe(Verdict v)
        {
            switch (v)
            {
                case Verdict.IntruderPresent: return "对局房间里挤进了第三个人";
                case Verdict.HijackedMultiplayerRoom: return "本机被拉进了别人开的多人房间";
                case Verdict.Clean: return "正常";
                default: return "不适用";
            }
        }

        /// <summary>
        /// These helpers only feed the log line. On any exception they fall back to "-", 0 or "?"
        /// so logging never throws.
        /// </summary>
        private static string SafeRoomName() { try { return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : "-"; } catch { return "-"; } }
        private static int SafePlayerCount() { try { return PhotonNetwork.PlayerList != null ? PhotonNetwork.PlayerList.Length : 0; } catch { return 0; } }
        private static int SafeCapacity() { try { return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.MaxPlayers : 0; } catch { return 0; } }
        private static string SafeIsMaster() { try { return PhotonNetwork.IsMasterClient ? "是" : "否"; } catch { return "?"; } }

        // 定时检查 (每秒最多一次)。
        public static void Tick()
        {
            try
            {
                // Throttled by unscaled realtime. _nextSweep starts at -1, so the first call
                // sweeps, and each sweep sets the next one SweepSeconds ahead. A call that returns
                // early below still uses up that second.
                float now = Time.realtimeSinceStartup;
                if (now < _nextSweep) return;
                _nextSweep = now + SweepSeconds;

                var coord = MatchCoordinator.Instance;
                if (coord == null) return;
                var session = coord.CurrentSession;
                if (!IsMatchPhaseSession(session)) return;
                if (session.SwitchingRerollRoom) return; // 翻图迁移房间进行中, 不误判作废
                if (session.RerollMigrating) return;
                // After a void has been submitted, the sweep stops so HandleViolation is not
                // repeated for this session.
                if (session.VoidSubmitted) return;

                var v = Evaluate(session, true);
                if (v == Verdict.Clean || v == Verdict.NotApplicable) return;
                HandleViolation(session, v, "定时检查");
            }
            catch { }
        }

        private const float SweepSeconds = 1.0f;
        private static float _nextSweep = -1f;
    }

    // 进图闸门: RaceService.LoadRaceLevel 之前检查房间归属, 异常则作废本局并拒绝载入。
    [HarmonyLib.HarmonyPatch(typeof(RankedPeak.Services.RaceService), "LoadRaceLevel")]
    public static class PhotonRoomOwnershipLoadGatePatch
    {
        /// <summary>
        /// Returning false skips LoadRaceLevel, so a level is never loaded into a room that failed
        /// the check. A missing coordinator or session, or any exception, lets the load go ahead.
        /// </summary>
        public static bool Prefix(RankedPeak.Services.RaceInfo __0)
        {
            try
            {
                var coord = MatchCoordinator.Instance;
                if (coord == null) return true;
                var session = coord.CurrentSession;
                if (session == null) return true;

                var v = PhotonRoomOwnershipGate.Evaluate(session, false); // 非 strict
                if (v == PhotonRoomOwnershipGate.Verdict.Clean || v == PhotonRoomOwnershipGate.Verdict.NotApplicable)
                    return true;

                PhotonRoomOwnershipGate.HandleViolation(session, v, "进图检查");
                return false;
            }
            catch { return true; }
        }
    }

    // 爬绳/攀爬状态下禁止使用装死 (PlayDead) 布娃娃。
    //
    // 挂 CharacterAnimations.RPCA_PlayRemove: CSR 排位中角色处于攀爬状态时拦下装死动作并上报。
    [HarmonyLib.HarmonyPatch(typeof(CharacterAnimations), "RPCA_PlayRemove")]
    public static class PlayDeadClimbExploitPatch
    {
        /// <summary>
        /// Only this emote name is examined; every other emote passes straight through.
        /// </summary>
        private const string PlayDeadAnim = "A_Scout_Emote_PlayDead";
        // CharacterAnimations 的 character 是 private 字段, 用 Harmony 的字段访问器读取。
        // 取不到就整个补丁失效 (放行装死), 绝不误杀。
        private static HarmonyLib.AccessTools.FieldRef<CharacterAnimations, Character> _character;
        /// <summary>
        /// Set after the first failed lookup, so the accessor is not built again and the patch
        /// stays off for the rest of the process.
        /// </summary>
        private static bool _fieldFailed = false;

        /// <summary>
        /// Returning false skips RPCA_PlayRemove for this call, so the play-dead animation does not
        /// start. The block is reported at the character's centre.
        /// </summary>
        public static bool Prefix(CharacterAnimations __instance, string emoteName)
        {
            try
            {
                if (emoteName != PlayDeadAnim) return true;
                if (!MatchCoordinator.IsCurrentCsrRun()) return true; // 作用域: 仅 CSR 排位
                var ch = ResolveCharacter(__instance);
                if (ch == null || ch.data == null) return true;
                if (!ch.IsLocal) return true; // 仅处理本机角色
                if (!ch.data.isClimbingAnything) return true; // 非攀爬时装死 → 原样放行
                ExploitGuard.ReportHard("playdead_while_climbing", ch.Center, "已剥夺布娃娃");
                return false;
            }
            catch { return true; } // 任何异常一律放行装死
        }

        private static Character ResolveCharacter(CharacterAnimations instance)
        {
            if (_fieldFailed) return null;
            try
            {
                // The accessor is built on first use and reused after that.
                if (_character == null)
                    _character = HarmonyLib.AccessTools.FieldRefAccess<CharacterAnimations, Character>("character");
                return _character?.Invoke(instance);
            }
            catch (Exception e)
            {
                _fieldFailed = true;
                PcsrLog.LogWarning($"[PeakCSR] 装死补丁取不到角色字段, 已停用: {e.Message}");
                return null;
            }
        }
    }
}
