/*
 * Watches a running match for lost connectivity on either side and decides whether to wait,
 * resume, award the win or void the match. Every timer is a Time.realtimeSinceStartup stamp stored
 * on the MatchSession, and -1 means the timer is not running. A local link loss or a stale
 * opponent heartbeat sets DisconnectConfirmed and opens a 30 s observation window.
 * TickDisconnectObserver then either resumes once both sides show they are alive, or settles the
 * match through the owner's Settlement when the window expires. An opponent who shows no live sign
 * before the start voids the match directly. ClearDisconnectFreeze resets the shared flags so
 * detection can start again.
 */
using System;
using UnityEngine;

namespace PeakCSR
{
    public sealed class ConnectivityGuardian
    {
        private readonly IRankedPeakGateway _gw;
        private readonly MatchCoordinator _owner;

        public ConnectivityGuardian(IRankedPeakGateway gw, MatchCoordinator owner)
        {
            _gw = gw;
            _owner = owner;
        }

        /// <summary>
        /// Acts only after RetireLobbyAt has passed. While the service is unavailable or no race
        /// exists, the stamp stays set and the check repeats every tick. If the gateway throws, the
        /// stamp moves 3 s ahead so the leave is retried.
        /// </summary>
        public void TickRetireLobby(MatchSession session)
        {
            if (session == null) { return; }
            if (session.RetireLobbyAt < 0f) { return; }
            if (Time.realtimeSinceStartup < session.RetireLobbyAt) { return; }
            try
            {
                if (!_gw.ServiceAvailable) return;
                RankedPeak.Services.RaceInfo race = _gw.CurrentRace;
                if (race == null) return;
                // The stamp is cleared before the status check, so a finished race also ends the
                // retries without calling LeaveRace.
                session.RetireLobbyAt = -1f;
                if (race.Status == "finished") return;
                _gw.LeaveRace();
                PcsrLog.LogInfo("[PeakCSR] 作废局已退出房间，等待服务端回收。");
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 作废局退出房间失败（多半已断网，可忽略）: " + ex.Message);
                session.RetireLobbyAt = Time.realtimeSinceStartup + MatchSession.VoidRetryIntervalSeconds;
            }
        }

        /// <summary>
        /// Each phase change restarts a grace period before anything is judged. Once the grace
        /// period is over, leaving the match scene settles the match at once. An unhealthy link is
        /// sampled once per second and must stay unhealthy for 8 s before the disconnect is
        /// confirmed.
        /// </summary>
        public void TickConnectivityWatch(MatchSession session)
        {
            if (!IsConnectivityRelevant(session))
            {
                session.ConnectivityDownSince = -1f;
                session.WatchedPhase = CsMatchState.Idle;
                return;
            }

            // The first tick in a new state only records the entry time, so PhaseEnteredAt is the
            // moment this method first saw that state.
            if (session.State != session.WatchedPhase)
            {
                session.WatchedPhase = session.State;
                session.PhaseEnteredAt = Time.realtimeSinceStartup;
                session.ConnectivityDownSince = -1f;
                return;
            }

            // Example: entering Running at t=100 allows no judgement before t=104. LoadingLevel
            // entered at t=100 waits until t=125.
            float graceSeconds = session.State == CsMatchState.LoadingLevel ? MatchSession.ConnectivitySettleLoadingSeconds : MatchSession.ConnectivitySettleRunningSeconds;
            if (Time.realtimeSinceStartup - session.PhaseEnteredAt < graceSeconds)
                return;

            // A player who was in the match scene and is now outside it cannot resume, so this
            // path skips the 8 s wait. DisconnectConfirmed makes it run only once.
            if (session.EnteredMatchSceneOnce && !MatchTeardownService.IsInMatchScene())
            {
                if (session.DisconnectConfirmed) return;
                session.DisconnectConfirmed = true;
                // This is settled as a loss when a death is already recorded, or when the player
                // is dead and ConcludeSelfDeath returns true. Every other case voids the match.
                if (session.SelfDiedConcluded)
                {
                    PcsrLog.LogInfo("[PeakCSR] 玩家阵亡后离开对局地图，按判负结算。");
                    _owner.Settlement.ConcludeLocalLoss(session, CsrLoc.T("status.loss.dnf"));
                    return;
                }
                if (_owner.IsLocalDead() && _owner.Settlement.ConcludeSelfDeath(session))
                {
                    PcsrLog.LogInfo("[PeakCSR] 玩家阵亡后离开对局地图，按判负结算。");
                    return;
                }
                PcsrLog.LogWarning("[PeakCSR] 玩家已离开对局地图，无法再续局，立即作废本局。");
                _owner.Settlement.ConcludeVoid(session, CsrLoc.T("status.void_left_map"));
                return;
            }

            // ClearDisconnectFreeze zeroes NextConnectivityCheck, so the first tick after a reset
            // probes at once.
            if (Time.realtimeSinceStartup < session.NextConnectivityCheck)
                return;
            session.NextConnectivityCheck = Time.realtimeSinceStartup + MatchSession.ConnectivityCheckIntervalSeconds;

            if (IsLocalConnectivityHealthy(session))
            {
                if (session.ConnectivityDownSince >= 0f)
                    PcsrLog.LogInfo("[PeakCSR] 本机连接已恢复，撤销连接异常计时。");
                session.ConnectivityDownSince = -1f;
                NoteServerRetiredRace(session);
                return;
            }

            // Example: the first unhealthy sample at t=50 starts the timer. The disconnect is
            // confirmed on the first unhealthy sample at or after t=58. Any healthy sample in
            // between resets the timer to -1.
            if (session.ConnectivityDownSince < 0f)
            {
                session.ConnectivityDownSince = Time.realtimeSinceStartup;
                PcsrLog.LogWarning("[PeakCSR] 检测到本机对局连接异常，先观察 " + MatchSession.ConnectivityDownGraceSeconds.ToString() + " 秒。");
                return;
            }
            if (Time.realtimeSinceStartup - session.ConnectivityDownSince < MatchSession.ConnectivityDownGraceSeconds)
                return;

            if (session.DisconnectConfirmed) return;
            session.DisconnectConfirmed = true;
            PcsrLog.LogWarning("[PeakCSR] 本机连接中断超过 " + MatchSession.ConnectivityDownGraceSeconds.ToString() + "s，冻结胜负判定并进入观察窗。");
            _gw.PushSystemChat(CsrLoc.T("chat.void.announced"));
            BeginDisconnectObservation(session, "local connection lost");
        }

        /// <summary>
        /// Watching applies only to LoadingLevel, Countdown and Running, and only with an invite
        /// code and no reroll room switch or migration. Otherwise TickConnectivityWatch clears its
        /// timer and sets WatchedPhase to Idle.
        /// </summary>
        private static bool IsConnectivityRelevant(MatchSession session)
        {
            if (session.State != CsMatchState.LoadingLevel
                && session.State != CsMatchState.Countdown
                && session.State != CsMatchState.Running)
                return false;
            if (string.IsNullOrEmpty(session.InviteCode)) return false;
            if (session.SwitchingRerollRoom) return false;
            if (session.RerollMigrating) return false;
            return true;
        }

        /// <summary>
        /// Also records LiveEverConnected as a side effect. A live socket that has never connected
        /// is not held against the player. After it has connected once, a drop while LiveActive
        /// counts as unhealthy even if Photon itself is healthy.
        /// </summary>
        public bool IsLocalConnectivityHealthy(MatchSession session)
        {
            bool photonOk = PhotonConnectivityProbe.IsPhotonHealthy();

            bool wsOk = true;
            if (_gw.LiveConnected)
                session.LiveEverConnected = true;
            else if (_gw.LiveActive && session.LiveEverConnected)
                wsOk = false;

            return photonOk && wsOk;
        }

        /// <summary>
        /// After a void is submitted, this resends the void packet every 0.5 s until SendChat
        /// succeeds or VoidResendUntil passes. Exceptions are swallowed, so the next 0.5 s slot
        /// retries.
        /// </summary>
        public void TickVoidResend(MatchSession session)
        {
            if (session == null) { return; }
            if (!session.VoidSubmitted) { return; }
            if (session.VoidBroadcasted) { return; }
            float now = Time.realtimeSinceStartup;
            if (now > session.VoidResendUntil) { return; }
            if (now < session.NextVoidResendAt) { return; }
            session.NextVoidResendAt = now + MatchSession.VoidResendIntervalSeconds;
            try
            {
                if (_gw.SendChat(PcsrProtocol.EncodeVoid()))
                {
                    session.VoidBroadcasted = true;
                    PcsrLog.LogInfo("[PeakCSR] 作废协议已送达对手。");
                }
            }
            catch { }
        }

        private static readonly bool EnableHostKickFallback;

        public void TickHostOpponentRemoval(MatchSession session)
        {
            if (EnableHostKickFallback)
                KickStaleOpponent(session);
        }

        /// <summary>
        /// Removes the opponent at most once per freeze. It needs this client to be host, a
        /// confirmed disconnect whose observation window has ended without a void, a Running match
        /// with a recorded local peak, and a healthy local link.
        /// </summary>
        private void KickStaleOpponent(MatchSession session)
        {
            if (session == null) { return; }
            if (session.OpponentRemovalAttempted) { return; }
            if (!session.DisconnectConfirmed) { return; }
            if (string.IsNullOrEmpty(session.OpponentSteamId)) { return; }
            if (!_gw.IsHost) { return; }
            // 观察窗内不踢。
            if (session.ObservingDisconnect) { return; }
            if (Time.realtimeSinceStartup < session.DisconnectObserveUntil) { return; }
            if (session.MatchVoided || session.VoidSubmitted) { return; }
            // 只踢「对局已真正开赛」的场景：Running 且本端已登顶。
            if (session.State != CsMatchState.Running) { return; }
            if (session.SelfPeakMs <= 0L) { return; }
            if (!IsLocalConnectivityHealthy(session)) { return; }

            // This is set before the call, so a throw does not lead to repeated removals.
            // ClearDisconnectFreeze resets it.
            session.OpponentRemovalAttempted = true;

            try
            {
                _gw.RemoveParticipant(session.OpponentSteamId, session.OpponentName,
                    delegate (string err)
                    {
                        PcsrLog.LogInfo("[PeakCSR] 作废局移除掉线对手: " + (string.IsNullOrEmpty(err) ? "已提交" : err));
                    });
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 移除掉线对手失败 (可忽略): " + ex.Message);
            }
        }

        /// <summary>
        /// Every reason not to judge resets the stale timer. The local live channel must be
        /// connected, active and known to have connected before, and 4 s must have passed in the
        /// phase. The opponent counts as alive if the slot is Unknown, or Present with a fresh
        /// heartbeat, or if a ping-capable opponent sent a packet within 6 s. Otherwise a verdict
        /// needs 15 s of staleness followed by three probes 2 s apart.
        /// </summary>
        public void TickOpponentHeartbeat(MatchSession session)
        {
            if (session == null) { return; }
            if (!IsOpponentHeartbeatRelevant(session))
            {
                session.OpponentHeartbeatStaleSince = -1f;
                return;
            }
            if (session.RerollMigrating)
            {
                session.OpponentHeartbeatStaleSince = -1f;
                session.OpponentHeartbeatStaleProbeCount = 0;
                return;
            }
            if (!PhotonConnectivityProbe.IsLiveConnected() || !PhotonConnectivityProbe.IsLiveActive())
            {
                session.OpponentHeartbeatStaleSince = -1f;
                return;
            }
            if (!session.LiveEverConnected)
            {
                session.OpponentHeartbeatStaleSince = -1f;
                return;
            }
            if (Time.realtimeSinceStartup - session.PhaseEnteredAt < MatchSession.ConnectivitySettleRunningSeconds)
            {
                session.OpponentHeartbeatStaleSince = -1f;
                return;
            }

            // A Present slot refreshes OpponentSlotSeenAt, which later delays the verdict for an
            // opponent who has only just left the room.
            PhotonConnectivityProbe.OpponentSlotState slotState = PhotonConnectivityProbe.ProbeOpponentSlot(session.OpponentSteamId);
            if (slotState == PhotonConnectivityProbe.OpponentSlotState.Present)
                session.OpponentSlotSeenAt = Time.realtimeSinceStartup;

            if (IsHeartbeatFreshWithSlot(session, slotState))
            {
                if (session.OpponentHeartbeatStaleSince >= 0f)
                    PcsrLog.LogInfo("[PeakCSR] 对手实时心跳已恢复，撤销掉线观察计时。");
                session.OpponentHeartbeatStaleSince = -1f;
                session.OpponentHeartbeatStaleProbeCount = 0;
                session.NextHeartbeatStaleCheck = Time.realtimeSinceStartup;
                return;
            }

            if (session.OpponentPingCapable && session.OpponentLastPacketAt > 0f
                && Time.realtimeSinceStartup - session.OpponentLastPacketAt < MatchSession.OpponentPingStaleSeconds)
            {
                session.OpponentHeartbeatStaleSince = -1f;
                session.OpponentHeartbeatStaleProbeCount = 0;
                return;
            }

            // Timeline: staleness is first seen at t=10. Probes then fire at or after t=25, 27 and
            // 29, because NextHeartbeatStaleCheck starts at 10. The third probe can confirm the
            // disconnect.
            if (session.OpponentHeartbeatStaleSince < 0f)
            {
                session.OpponentHeartbeatStaleSince = Time.realtimeSinceStartup;
                session.OpponentHeartbeatStaleProbeCount = 0;
                session.NextHeartbeatStaleCheck = Time.realtimeSinceStartup;
                return;
            }

            if (Time.realtimeSinceStartup - session.OpponentHeartbeatStaleSince
                < MatchSession.OpponentHeartbeatStaleSeconds)
            {
                return;
            }

            if (Time.realtimeSinceStartup < session.NextHeartbeatStaleCheck) { return; }
            session.NextHeartbeatStaleCheck = Time.realtimeSinceStartup + MatchSession.OpponentHeartbeatStaleProbeIntervalSeconds;

            // 需要连续三次探测（每 2s 一次）都看到心跳过期，避免单次抖动被误判成掉线。
            session.OpponentHeartbeatStaleProbeCount++;
            if (session.OpponentHeartbeatStaleProbeCount < MatchSession.OpponentHeartbeatStaleProbes) { return; }

            if (session.OpponentPingCapable && session.OpponentLastPacketAt > 0f
                && Time.realtimeSinceStartup - session.OpponentLastPacketAt < MatchSession.OpponentPingStaleSeconds)
            {
                session.OpponentHeartbeatStaleSince = -1f;
                session.OpponentHeartbeatStaleProbeCount = 0;
                return;
            }

            // 对手刚从房间里消失不满 15s 时先不宣告。
            if (slotState == PhotonConnectivityProbe.OpponentSlotState.Absent
                && session.OpponentSlotSeenAt > 0f
                && Time.realtimeSinceStartup - session.OpponentSlotSeenAt < 15f)
            {
                return;
            }

            // DisconnectConfirmed makes IsOpponentHeartbeatRelevant false, so this path stops
            // after one verdict.
            session.DisconnectConfirmed = true;
            PcsrLog.LogWarning("[PeakCSR] 对手实时心跳与 PING 通道同时停滞超过"
                + MatchSession.OpponentHeartbeatStaleSeconds.ToString() + "s 且服务端仍显示 running，判定为对手掉线，冻结胜负判定并进入观察窗。");
            BeginDisconnectObservation(session, "opponent heartbeat stale");
        }

        /// <summary>
        /// Voids the match when the opponent is unverified and the session has stayed in
        /// LoadingLevel or Countdown for 30 s with no live sign from them. Leaving those states
        /// restarts the timer. A recent packet or a fresh heartbeat only postpones the void; it
        /// does not restart the timer.
        /// </summary>
        public void TickGhostStartGuard(MatchSession session)
        {
            if (session == null) { return; }
            if (session.OpponentVerified) { return; }
            if (session.MatchVoided || session.VoidSubmitted) { return; }
            // 掉线观测 / 确认后走的是已有的「掉线观察窗 + 作废」路线，这里不重合，免双判。
            if (session.DisconnectConfirmed) { return; }
            if (string.IsNullOrEmpty(session.InviteCode)) { return; }
            if (session.State != CsMatchState.LoadingLevel
                && session.State != CsMatchState.Countdown)
            {
                session.GhostGuardSince = -1f;
                return;
            }

            float now = Time.realtimeSinceStartup;

            if (session.GhostGuardSince < 0f)
            {
                session.GhostGuardSince = now;
                return;
            }
            if (now - session.GhostGuardSince < 30f)
                return;

            if (session.OpponentLastPacketAt > 0f
                && now - session.OpponentLastPacketAt < MatchSession.OpponentPingStaleSeconds)
                return;
            if (!string.IsNullOrEmpty(session.OpponentSteamId)
                && _gw.IsOpponentHeartbeatFresh(session.OpponentSteamId))
                return;

            PcsrLog.LogWarning("[PeakCSR] 已进入 " + session.State.ToString()
                + " 但对手超过 " + 30f.ToString()
                + "s 仍无任何实时证据 (房间 " + session.InviteCode + ")，判定为幽灵开赛，本局作废并退回匹配。");
            _gw.PushSystemChat(CsrLoc.T("chat.void.ghost_start"));
            _owner.Settlement.ConcludeVoid(session, CsrLoc.T("status.void_ghost_start"));
        }

        /// <summary>
        /// Heartbeat judging stops once a peak or an opponent death is known, once a disconnect or
        /// void is under way, and when the opponent id or invite code is missing.
        /// </summary>
        private static bool IsOpponentHeartbeatRelevant(MatchSession session)
        {
            if (session.State != CsMatchState.Running)
                return false;
            if (session.DisconnectConfirmed || session.MatchVoided || session.VoidSubmitted)
                return false;
            if (session.ObservingDisconnect) return false;
            if (session.SelfPeaked) return false;
            if (session.OppPeakMs > 0L || session.OppDiedReceived) return false;
            if (string.IsNullOrEmpty(session.OpponentSteamId)) return false;
            if (string.IsNullOrEmpty(session.InviteCode)) return false;
            if (session.SwitchingRerollRoom) return false;
            if (session.RerollMigrating) return false;
            return true;
        }

        /// <summary>
        /// A call while the window is already open changes nothing, so the first reason and
        /// deadline stand. With requireLiveEvidence set, recovery also needs the proof checked by
        /// IsRecoveryEvidenced.
        /// </summary>
        public void BeginDisconnectObservation(MatchSession session, string reason, bool requireLiveEvidence = false)
        {
            if (session.ObservingDisconnect) { return; }
            session.ObservingDisconnect = true;
            session.ObservationNeedsLiveEvidence = requireLiveEvidence;
            session.DisconnectObserveUntil = Time.realtimeSinceStartup + MatchSession.DisconnectObserveSeconds;
            session.DisconnectReason = reason ?? "";
            session.StatusMessage = CsrLoc.T("status.reconnecting", Mathf.CeilToInt(MatchSession.DisconnectObserveSeconds));
            PcsrLog.LogWarning("[PeakCSR] 对局连接疑似中断 ("
                + PlayerFacingReason.Describe(session.DisconnectReason) + ")，进入 "
                + MatchSession.DisconnectObserveSeconds.ToString()
                + " 秒观察窗，暂不结算。");
            session.Notify();
        }

        /// <summary>
        /// Covers the case where the server marks the race finished while neither side has peaked
        /// but the local run is still ticking. The session is then flagged with RaceRetiredByServer
        /// and a timestamp instead of being settled. The chat notice is sent at most once.
        /// </summary>
        private void NoteServerRetiredRace(MatchSession session)
        {
            if (session == null) { return; }
            if (session.RaceRetiredByServer) { return; }
            if (session.State != CsMatchState.Running) { return; }
            if (!session.EnteredMatchSceneOnce) { return; }
            if (session.MatchVoided || session.VoidSubmitted) { return; }

            RankedPeak.Services.RaceInfo race = null;
            try { race = _gw.CurrentRace; } catch { }
            if (race == null) { return; }
            if (!string.Equals(race.Status, "finished", StringComparison.OrdinalIgnoreCase)) { return; }

            if (session.SelfPeaked || session.OppPeakMs > 0L) { return; }

            if (RaceAbortGuard.IsLocalRunStillTicking())
            {
                session.RaceRetiredByServer = true;
                session.RaceRetiredAt = Time.realtimeSinceStartup;
                PcsrLog.LogWarning("[PeakCSR] 本机连接虽已恢复，但服务端已在抖动期间收尾本场 race (双方可能都被标成未完成)。本机仍在跑图: 保留成绩与实时通道，继续按 PCSR 协议判定胜负。");
                if (!session.RaceRetiredAnnounced)
                {
                    session.RaceRetiredAnnounced = true;
                    _gw.PushSystemChat(CsrLoc.T("chat.race_retired_by_server"));
                }
            }
        }

        /// <summary>
        /// Returns true only when all of these hold. The race is not finished, unless it is a
        /// server-retired race with no peaks and the run still ticking. The player is in the match
        /// scene, any required live evidence exists, and the local link is healthy. The opponent
        /// shows liveness, and fewer than 3 recoveries have happened. On success it clears the
        /// freeze and counts the recovery.
        /// </summary>
        public bool TryRecoverFromObservation(MatchSession session, RankedPeak.Services.RaceInfo race)
        {
            if (session == null || !session.ObservingDisconnect) { return false; }
            if (race == null) { return false; }
            if (string.Equals(race.Status, "finished", StringComparison.OrdinalIgnoreCase)
                && RaceAbortGuard.IsLocalRunStillTicking()
                && session.SelfPeakMs <= 0L && session.OppPeakMs <= 0L)
            {
                NoteServerRetiredRace(session);
            }
            else if (string.Equals(race.Status, "finished", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (session.EnteredMatchSceneOnce && !MatchTeardownService.IsInMatchScene())
            {
                return false;
            }
            if (!IsRecoveryEvidenced(session))
            {
                return false;
            }
            if (!IsLocalConnectivityHealthy(session))
            {
                return false;
            }
            if (!HasOpponentLivenessEvidence(session))
            {
                return false;
            }
            // Once the count reaches 3, any later window can only end by expiry in
            // TickDisconnectObserver.
            if (session.DisconnectRecoverCount >= MatchSession.MaxDisconnectRecovers)
            {
                PcsrLog.LogWarning("[PeakCSR] 观察窗已撤销 " + session.DisconnectRecoverCount
                    + " 次仍反复中断，不再撤销，交由观察窗到期收场。");
                return false;
            }
            session.ObservingDisconnect = false;
            session.ObservationNeedsLiveEvidence = false;
            session.DisconnectReason = "";
            session.DisconnectRecoverCount++;
            ClearDisconnectFreeze(session);
            PcsrLog.LogInfo("[PeakCSR] 观察窗内连接已恢复，继续对局，不做任何结算。");
            _gw.PushSystemChat(CsrLoc.T("chat.void.recovered"));
            return true;
        }

        /// <summary>
        /// An Unknown slot is treated as alive, so it never starts the stale timer. Absent is
        /// always stale, and Present defers to the gateway heartbeat.
        /// </summary>
        private bool IsHeartbeatFreshWithSlot(MatchSession session, PhotonConnectivityProbe.OpponentSlotState slot)
        {
            if (slot == PhotonConnectivityProbe.OpponentSlotState.Unknown) { return true; }
            if (slot == PhotonConnectivityProbe.OpponentSlotState.Absent) { return false; }
            return _gw.IsOpponentHeartbeatFresh(session.OpponentSteamId);
        }

        private bool HasOpponentLivenessEvidence(MatchSession session)
        {
            if (string.IsNullOrEmpty(session.OpponentSteamId)) { return false; }
            PhotonConnectivityProbe.OpponentSlotState slot = PhotonConnectivityProbe.ProbeOpponentSlot(session.OpponentSteamId);
            if (IsHeartbeatFreshWithSlot(session, slot)) { return true; }
            if (session.OpponentLastPacketAt > 0f
                && Time.realtimeSinceStartup - session.OpponentLastPacketAt
                < MatchSession.OpponentPingStaleSeconds)
                return true;
            return false;
        }

        /// <summary>
        /// Tries early recovery on each tick and re-syncs from the race unless the session is
        /// already Finished. Otherwise it updates the countdown text until the deadline. At expiry
        /// the local player wins only if they peaked, the opponent has not, no void happened, and
        /// the peak was broadcast or its delivery was exhausted. Every other case is voided.
        /// </summary>
        public void TickDisconnectObserver(MatchSession session)
        {
            if (session == null) { return; }
            if (!session.ObservingDisconnect) { return; }

            try
            {
                RankedPeak.Services.RaceInfo race = _gw.CurrentRace;
                if (TryRecoverFromObservation(session, race))
                {
                    if (session.State != CsMatchState.Finished)
                        session.SyncFromRaceInfo(race);
                    return;
                }
            }
            catch { }

            // A throw during recovery is ignored and falls through to this deadline check, so a
            // failing gateway cannot keep the window open.
            if (Time.realtimeSinceStartup < session.DisconnectObserveUntil)
            {
                session.StatusMessage = CsrLoc.T("status.reconnecting", Mathf.CeilToInt(session.DisconnectObserveUntil - Time.realtimeSinceStartup));
                return;
            }

            session.ObservingDisconnect = false;
            session.ObservationNeedsLiveEvidence = false;
            if (session.SelfPeakMs > 0L && session.OppPeakMs <= 0L && !session.MatchVoided)
            {
                if (session.SelfPeakBroadcasted || session.PeakDeliveryExhausted)
                {
                    PcsrLog.LogWarning("[PeakCSR] 观察窗到期，我方已登顶完毕且对手未宣告，判我方胜。");
                    _owner.Settlement.ConcludeMatch(session, true, CsrLoc.T("status.win.peak", CsrFormat.FormatClock(session.SelfPeakMs / 1000.0)));
                    return;
                }
            }

            PcsrLog.LogWarning("[PeakCSR] 观察窗到期仍未恢复，本局作废（双方不计分、不计胜负）。");
            _gw.PushSystemChat(CsrLoc.T("chat.void.announced"));
            PcsrSfx.Play(PcsrSfxId.Disconnect, 1f, 1f);
            _owner.Settlement.ConcludeVoid(session, CsrLoc.T("status.void_disconnect", PlayerFacingReason.Describe(session.DisconnectReason)));
        }

        /// <summary>
        /// Only windows opened with requireLiveEvidence need this check. It accepts a live channel
        /// that has ever connected or is connected now, or an opponent packet within the last 6 s.
        /// </summary>
        private bool IsRecoveryEvidenced(MatchSession session)
        {
            if (!session.ObservationNeedsLiveEvidence) { return true; }
            if (session.LiveEverConnected || _gw.LiveConnected) { return true; }
            return session.OpponentLastPacketAt > 0f
                && Time.realtimeSinceStartup - session.OpponentLastPacketAt < MatchSession.OpponentPingStaleSeconds;
        }

        /// <summary>
        /// Returns every detector to idle. Next-check times become 0, so they fire on the next
        /// tick. ObservingDisconnect is left for the callers to close.
        /// </summary>
        public void ClearDisconnectFreeze(MatchSession session)
        {
            session.DisconnectConfirmed = false;
            session.ConnectivityDownSince = -1f;
            session.NextConnectivityCheck = 0f;
            session.OpponentHeartbeatStaleSince = -1f;
            session.OpponentHeartbeatStaleProbeCount = 0;
            session.NextHeartbeatStaleCheck = 0f;
            session.OpponentRemovalAttempted = false;
        }
    }
}
