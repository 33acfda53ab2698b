/*
 * Settles a one-on-one ranked race from the shared MatchSession and ends in exactly one result:
 * win, loss or void. EvaluateWinCondition reads each race snapshot and records finish times,
 * deaths and departures. It hands simultaneous or one-sided finishes to ArbitratePeak and decides
 * the remaining cases itself. Every decision goes through ConcludeMatch, which can defer a win or
 * turn it into a void, or through ConcludeVoid. Both reach ConcludeMatchInternal, which sets the
 * session to Finished once, records the rating, builds and archives the report, shows it and
 * submits it to the ladder. The session flags OutcomeDecided, VoidSubmitted and the Finished state
 * are one-shot guards, so repeated snapshot ticks never settle a match twice.
 */
using System;
using System.Collections.Generic;
using RankedPeak.Services;
using UnityEngine;

namespace PeakCSR
{
    public sealed class MatchSettlementService
    {
        /// <summary>
        /// The gateway is this class's only route to the network, timers, chat and the
        /// authoritative run record; the owner supplies Guardian, Ladder and Profile.
        /// </summary>
        private readonly IRankedPeakGateway _gw;
        private readonly MatchCoordinator _owner;

        /// <summary>
        /// Time, in real seconds, that a one-sided finish waits before it settles. For example, if
        /// our peak was broadcast at 100.0, the win is settled on the first tick where now is at
        /// least 101.5.
        /// </summary>
        public const float PeakAckWindowSeconds = 1.5f;
        /// <summary>
        /// Finish times within this many milliseconds, inclusive, void the match. For example,
        /// 62000 vs 62016 gives a diff of 16 and a void; 62000 vs 62017 gives a win to the 62000
        /// side.
        /// </summary>
        public const long PeakTieThresholdMs = 16;

        public MatchSettlementService(IRankedPeakGateway gw, MatchCoordinator owner)
        {
            _gw = gw;
            _owner = owner;
        }

        /// <summary>
        /// Returns true only when it has concluded the match; false means either keep waiting or
        /// nothing to arbitrate. It handles four cases: both finished, only us, only the opponent,
        /// neither.
        /// </summary>
        public bool ArbitratePeak(MatchSession session)
        {
            if (session == null) return false;
            if (session.OutcomeDecided) return false;
            if (session.State == CsMatchState.Finished) return false;
            if (session.MatchVoided || session.DisconnectConfirmed || session.VoidSubmitted) return false;
            // ObservingDisconnect 下禁止判胜：双方此刻都在盲判，宣告不可靠，任何一方的登顶都先停住结算。
            if (session.ObservingDisconnect) return false;
            // Neither side has a finish time yet, so there is nothing to compare.
            if (!session.SelfPeaked && session.OppPeakMs <= 0) return false;

            // Unity's real time keeps running independent of time scale, so the wait window is
            // measured in wall seconds.
            float now = Time.realtimeSinceStartup;
            if (session.SelfPeaked && session.OppPeakMs > 0)
            {
                // Absolute difference; the order of the two times does not matter for the tie
                // test.
                long diff = session.SelfPeakMs - session.OppPeakMs;
                if (diff < 0) diff = -diff;
                if (diff <= PeakTieThresholdMs)
                {
                    // The flag is set before concluding so that the early return at the top stops
                    // later ticks from arbitrating again, even if the conclusion is deferred.
                    session.OutcomeDecided = true;
                    PcsrLog.LogWarning("[PeakCSR] 双方几乎同时登顶 (差 " + diff + "ms)，本局作废不计分。");
                    ConcludeVoid(session, CsrLoc.T("status.void_peak_tie"));
                    return true;
                }
                session.OutcomeDecided = true;
                // The lower time wins. An exact tie never reaches here because a diff of 0 already
                // fell under the threshold.
                if (session.SelfPeakMs < session.OppPeakMs)
                    ConcludeMatch(session, true, CsrLoc.T("status.win.peak", CsrFormat.FormatClock(session.SelfPeakMs / 1000.0)));
                else
                    ConcludeMatch(session, false, CsrLoc.T("status.loss.peak", session.OpponentName, CsrFormat.FormatClock(session.OppPeakMs / 1000.0)));
                return true;
            }
            // Only we finished. We wait until a broadcast time exists and the window has passed,
            // unless the delivery retries are exhausted, in which case we settle at once.
            if (session.SelfPeaked && session.OppPeakMs <= 0)
            {
                // 发送未确认、对手尚未上报且登顶窗口未满：继续等对手宣告送达。
                // 重试池已耗尽 (PeakDeliveryExhausted) 时不再死等，按超时处理。
                if (!session.PeakDeliveryExhausted)
                {
                    // A negative broadcast time means our finish has not been broadcast yet, so no
                    // window has started.
                    if (session.SelfPeakBroadcastAt < 0f) return false;
                    if (now - session.SelfPeakBroadcastAt < PeakAckWindowSeconds) return false;
                }
                // ConcludeMatch applies its own delivery gate, so this win can still be deferred
                // into an observation window.
                session.OutcomeDecided = true;
                ConcludeMatch(session, true, CsrLoc.T("status.win.peak", CsrFormat.FormatClock(session.SelfPeakMs / 1000.0)));
                return true;
            }
            // Only the opponent finished. The window, measured from receipt, gives a local finish
            // that lands in it a chance to be compared in the both-finished branch instead.
            if (!session.SelfPeaked && session.OppPeakMs > 0)
            {
                if (session.OppPeakReceivedAt < 0f) return false;
                if (now - session.OppPeakReceivedAt < PeakAckWindowSeconds) return false;
                session.OutcomeDecided = true;
                ConcludeMatch(session, false, CsrLoc.T("status.loss.peak", session.OpponentName, CsrFormat.FormatClock(session.OppPeakMs / 1000.0)));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called with each race snapshot. Only self is null-checked; session and race are read
        /// directly. The order of checks matters: the opponent's death packet wins first, then the
        /// server-finished-and-absent case, then the connectivity gate, then recording finishes and
        /// arbitration, and finally our DNF, the opponent's DNF and the opponent's departure.
        /// </summary>
        public void EvaluateWinCondition(MatchSession session, RaceInfo race, RaceParticipant self, RaceParticipant opp)
        {
            if (self == null) return;
            if (session.DisconnectConfirmed) return;
            // A received death packet from the opponent settles a win before the connectivity
            // gate, because it is direct evidence from the opponent.
            if (session.OppDiedReceived)
            {
                if (!session.OppDnfAnnounced)
                    AnnounceOpponentDnfFromPacket(session);
                ConcludeMatch(session, true, CsrLoc.T("status.win.opp_died", session.OpponentName));
                return;
            }
            // The server reports the race finished, the opponent is missing from the snapshot and
            // nobody has a finish time. The comparison is case-insensitive here, unlike the
            // participant state checks below.
            if (opp == null && string.Equals(race.Status, "finished", StringComparison.OrdinalIgnoreCase) && session.OppPeakMs <= 0 && !session.SelfPeaked)
            {
                // 服务端 finished != 本机跑已结束；利用漏洞的一方可能已被服务端判负。
                // 本机仍在真实 tick -> 不采信服务端判决，局继续按无成绩跑完后上报。
                if (RaceAbortGuard.IsLocalRunStillTicking())
                {
                    NoteRaceRetiredByServer(session, "opponent absent + local run still ticking");
                    return;
                }
                // 防呆: 从快照里消失但从未连上实时通道 -> 链路没接通, 这个"离开"可能是本机收不到数据包造成的假象。
                // 不直接判胜, 进入观察窗口里复查。
                if (!session.LiveEverConnected)
                {
                    PcsrLog.LogWarning("[PeakCSR] 对手已离开且本局已收尾，但本局从未连上实时通道，无法排除是本机收包链路未就绪，进入观察窗而非直接判胜。");
                    _owner.Guardian.BeginDisconnectObservation(session, "opponent left without live evidence", true);
                    return;
                }
                PcsrLog.LogWarning("[PeakCSR] 对手已离开且本局已收尾(未登顶)，判定对手阵亡/退赛，判我方胜。");
                session.AnnounceOpponentDnf(null);
                ConcludeMatch(session, true, CsrLoc.T("status.win.opp_left", session.OpponentName));
                return;
            }
            // 未确认链路健康前绝不结算胜负 (见 ConnectivityGuardian.IsLocalConnectivityHealthy)。
            if (!_owner.Guardian.IsLocalConnectivityHealthy(session)) return;
            if (self.State == "finished")
            {
                // The snapshot's total time is recorded as our finish every tick it is present; it
                // is only used when the snapshot marks us finished.
                if (self.TotalMs != null) session.AnnounceSelfPeak(self.TotalMs.Value);
            }
            if (opp != null && opp.State == "finished")
            {
                if (opp.TotalMs != null) session.NoteOpponentPeak(opp.TotalMs.Value);
            }
            // If arbitration settled the match we stop here; otherwise fall through to the death
            // and departure checks.
            if (ArbitratePeak(session)) return;
            // Whether the live channel ever connected decides below whether the heartbeat counts
            // as evidence and whether a silent opponent is observed or declared disconnected.
            bool everLive = session.LiveEverConnected;
            // DNF 阵亡 - 本机快照是事实, 直接判负。
            if (self.State == "dnf" && !race.ReviveDead)
            {
                // 本机 dnf 但阵亡数为 0 且正在真实 tick: 很可能是服务端误判终态。
                // 不结算、不跳分, 局继续跑完后按实际成绩上报。
                if (self.Deaths <= 0 && RaceAbortGuard.IsLocalRunStillTicking())
                {
                    NoteRaceRetiredByServer(session, "self marked dnf while local run still ticking");
                    return;
                }
                // The flag passed on is true only when the snapshot shows zero deaths. For
                // example, Deaths 2 passes false and Deaths 0 passes true.
                bool hasDeaths = self.Deaths > 0;
                session.AnnounceSelfDnf(!hasDeaths);
                ConcludeMatch(session, false, CsrLoc.T("status.loss.dnf"));
                return;
            }
            // 对手报输必须附带证据才采信。
            if (opp != null && opp.State == "dnf" && !race.ReviveDead)
            {
                // 三重验证: 阵亡证据 / 服务端终局且对手有登顶记录 /
                // 活体链路心跳新鲜; 三者都缺 -> 不判胜。
                bool opponentFinished = string.Equals(race.Status, "finished", StringComparison.OrdinalIgnoreCase);
                // The heartbeat only counts if the live channel has connected at least once.
                bool heartbeatFresh = everLive && _gw.IsOpponentHeartbeatFresh(session.OpponentSteamId);
                // Any one of three proofs gives the win: a death count above 0, a server-finished
                // race with an opponent finish time, or a fresh heartbeat.
                if (opp.Deaths > 0 || (opponentFinished && session.OppPeakMs > 0) || heartbeatFresh)
                {
                    PcsrLog.LogWarning("[PeakCSR] 对手 DNF 判定为阵亡 (deaths=" + opp.Deaths + ", race=" + race.Status + ")，本局判胜。");
                    session.AnnounceOpponentDnf(null);
                    ConcludeMatch(session, true, CsrLoc.T("status.win.opp_dnf", session.OpponentName));
                    return;
                }
                if (!everLive)
                {
                    // 从未连上实时通道 -> 进入观察窗, 不把这次 dnf 当对手确认阵亡。
                    PcsrLog.LogWarning("[PeakCSR] 对手 DNF 但无阵亡证据也无实时通道，无法确认结果，暂不判胜。");
                    _owner.Guardian.BeginDisconnectObservation(session, "opponent dnf without live evidence", true);
                    return;
                }
                // 我方已登顶 -> 交由 ArbitratePeak 按登顶成绩结算, 不作废。
                if (session.SelfPeaked) return;
                // 曾连上实时通道, 对手报输但无阵亡证据且心跳已停止 -> 判定为对手掉线。
                PcsrLog.LogWarning("[PeakCSR] 对手 dnf 但无阵亡证据且心跳已停止，判定为对手掉线，本局作废。");
                // The match is voided rather than won, because neither side has a finish time to
                // rank.
                session.AnnounceOpponentDisconnect();
                // 双方都没登顶 -> 无法判定胜者 => 作废。绝不允许因"对手报输"直接判自己胜。
                ConcludeVoid(session, CsrLoc.T("status.void_opp_dc", session.OpponentName));
            }
            // 对手从快照中消失 (只处理首次观察)
            else if (opp == null && !string.IsNullOrEmpty(session.OpponentSteamId) && !session.OpponentDepartedObserved)
            {
                // 对手消失一旦观察到就必须记忆。
                session.OpponentDepartedObserved = true;
                bool raceInProgress = string.Equals(race.Status, "running", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(race.Status, "countdown", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(race.Status, "loading", StringComparison.OrdinalIgnoreCase);
                // 对手离开且本局已结束(未登顶) -> 对手被服务端判阵亡/退赛, 判我方胜。
                // race.Status 为空代表状态未确知, 不视为结束。
                bool raceEnded = !string.IsNullOrEmpty(race.Status)
                    && !raceInProgress;
                if (raceEnded && RaceAbortGuard.IsLocalRunStillTicking())
                {
                    NoteRaceRetiredByServer(session, "opponent departed + local run still ticking");
                    return;
                }
                // A departure after the race ended, or after a death packet, is read as the
                // opponent being out, so we win. A departure mid-race is a disconnect and voids
                // the match.
                if (raceEnded || session.OppDiedReceived)
                {
                    PcsrLog.LogWarning("[PeakCSR] 对手已离开但本局已结束 (race=" + race.Status + ", died=" + session.OppDiedReceived + ")，判我方胜。");
                    session.AnnounceOpponentDnf(null);
                    ConcludeMatch(session, true, CsrLoc.T("status.win.opp_left", session.OpponentName));
                }
                else if (session.OppPeakMs > 0)
                {
                    // 对手已有登顶成绩 -> 交由 ArbitratePeak 在窗口满后结算。
                    return;
                }
                else
                {
                    PcsrLog.LogWarning("[PeakCSR] 对手已从房间消失且本局仍在进行，判定为掉线，本局作废。");
                    session.AnnounceOpponentDisconnect();
                    // 双方都没登顶 -> 无法判定胜者 => 作废。绝不允许因"对手掉线"直接判自己胜。
                    ConcludeVoid(session, CsrLoc.T("status.void_opp_dc", session.OpponentName));
                }
            }
        }

        /// <summary>
        /// Marks the opponent as DNF when the verdict comes from a received death packet; a null
        /// session is ignored.
        /// </summary>
        private void AnnounceOpponentDnfFromPacket(MatchSession session)
        {
            if (session == null) return;
            session.AnnounceOpponentDnf(null);
        }

        /// <summary>
        /// 服务端提前收尾检测：本机仍在真实 tick (IsLocalRunStillTicking) 的前提下，
        /// race 快照按服务端记录判定本局已结束。
        /// 不采信服务端判决、不结算、不跳分；只记录一次并发一条系统聊天提示。
        /// </summary>
        private void NoteRaceRetiredByServer(MatchSession session, string reason)
        {
            // There are two separate one-shot flags, so the warning log and the chat notice each
            // happen at most once per session, even if one of the steps throws.
            if (session == null) return;
            if (!session.RaceRetiredByServer)
            {
                session.RaceRetiredByServer = true;
                session.RaceRetiredAt = Time.realtimeSinceStartup;
                PcsrLog.LogWarning("[PeakCSR] 检测到服务端已提前收尾本场 race (" + reason
                    + ")，本机仍在跑图: 保留本地成绩与实时通道, 继续按 PCSR 协议判定胜负。");
            }
            if (!session.RaceRetiredAnnounced)
            {
                session.RaceRetiredAnnounced = true;
                _gw.PushSystemChat(CsrLoc.T("chat.race_retired_by_server"));
            }
        }

        /// <summary>
        /// Final gate before settling. An undelivered own-finish win is deferred, a map mismatch or
        /// local exploit evidence turns any result into a void, and our finish time is backfilled
        /// from the authoritative record before settling.
        /// </summary>
        public void ConcludeMatch(MatchSession session, bool iWon, string reason)
        {
            if (session == null) return;
            // 尚未送达对手的登顶宣告是本机唯一依据的胜利，此刻双方都在盲判——判胜要门控。
            if (iWon && session.SelfPeaked && session.OppPeakMs <= 0 && !session.SelfPeakBroadcasted && !session.PeakDeliveryExhausted)
            {
                if (!session.ObservingDisconnect)
                {
                    PcsrLog.LogWarning("[PeakCSR] 我方已登顶但登顶宣告尚未送达对手，暂不判胜: 双方此刻都在盲判，先等送达或进入观察窗。");
                    _owner.Guardian.BeginDisconnectObservation(session, "peak not delivered", requireLiveEvidence: false);
                }
                return;
            }
            // 地图身份层安全网: 双方地图不一致时无视任何进度判定一律作废。
            if (!session.MatchVoided && !session.VoidSubmitted && session.IsMapIdentityBroken())
            {
                PcsrLog.LogWarning("[PeakCSR] 本局双方地图不一致 (" + session.MapIdentityMismatchReason + ")，直接作废，不参与任何计分。");
                ConcludeVoid(session, CsrLoc.T("status.void_map_mismatch"));
                return;
            }
            // 漏洞利用一律作废: 本局在本地触发过硬性作弊证据(ExploitGuard)时, 本局直接作废。
            // 只对当前 PeakCSR 比赛上下文生效。
            if (!session.MatchVoided && !session.VoidSubmitted && MatchCoordinator.IsCurrentPeakCsrMatch()
                && ExploitGuard.HardCount > 0)
            {
                // The hard exploit kinds are joined with "+" into the void reason, for example
                // "exploit:" followed by two kinds joined by "+".
                string kinds = string.Join("+", ToArray(ExploitGuard.HardKinds));
                PcsrLog.LogWarning("[PeakCSR] 本局因漏洞利用作废: " + kinds);
                ConcludeVoid(session, "exploit:" + kinds);
                return;
            }
            // The authoritative record is not queried when we are DNF, voided or disconnected; 0
            // then means no record.
            long authoritativeFinishMs = session.SelfDnfAnnounced || session.MatchVoided || session.DisconnectConfirmed
                || session.VoidSubmitted ? 0 : _gw.AuthoritativeRunMs(session.Seed, session.LevelIndex);
            // The backfill only applies when no local finish time exists, so it never overrides a
            // local peak.
            if (authoritativeFinishMs > 0 && session.SelfPeakMs <= 0)
            {
                session.AnnounceSelfPeak(authoritativeFinishMs);
                PcsrLog.LogInfo("[PeakCSR] 以 RANKED 权威记录补登我方完赛用时: " + authoritativeFinishMs + "ms");
            }
            // This is computed after the backfill, so an authoritative finish also counts as our
            // summit when we win.
            bool summitedOwnRecord = iWon && session.SelfPeaked;
            ConcludeMatchInternal(session, iWon, reason, false, summitedOwnRecord);
        }

        /// <summary>
        /// Copies the list for string.Join. A null or empty list gives an empty array, and the
        /// joined kinds are then an empty string.
        /// </summary>
        private static string[] ToArray(IReadOnlyList<string> kinds)
        {
            if (kinds == null || kinds.Count == 0) return new string[0];
            var arr = new string[kinds.Count];
            for (int i = 0; i < kinds.Count; i++) arr[i] = kinds[i];
            return arr;
        }

        /// <summary>
        /// 本机阵亡 = 确定性事实：门控过滤后立即判负。
        /// </summary>
        public bool ConcludeSelfDeath(MatchSession session)
        {
            // The loss is decided locally with no network evidence. The gate is checked here and
            // again inside ConcludeLocalLoss.
            if (!CanConcludeLocalLoss(session)) return false;
            PcsrLog.LogWarning("[PeakCSR] 本机阵亡为确定性事实，本地立即判负并上报。");
            return ConcludeLocalLoss(session, CsrLoc.T("status.loss.dnf"));
        }

        /// <summary>
        /// 本地自身的确定性负因判负 (阵亡 / DNF)：判负原因在本机发生，不依赖任何网络事实。
        /// 必须在 ConcludeMatch 之前置 OutcomeDecided / SelfDiedConcluded，否则重入会被静默吞掉。
        /// </summary>
        public bool ConcludeLocalLoss(MatchSession session, string reason)
        {
            // Both flags are set before ConcludeMatch, so a re-entrant call fails
            // CanConcludeLocalLoss or ArbitratePeak's early return instead of deciding a second
            // time.
            if (!CanConcludeLocalLoss(session)) return false;
            session.SelfDiedConcluded = true;
            session.OutcomeDecided = true;
            session.AnnounceSelfDnf(false);
            ConcludeMatch(session, false, reason);
            return true;
        }

        /// <summary>
        /// Refuses a local loss once the match is settled or voided, once a local loss was already
        /// taken, after the opponent's death was received, when we have a finish time, or outside
        /// the loading, countdown and running states.
        /// </summary>
        private static bool CanConcludeLocalLoss(MatchSession session)
        {
            if (session == null) return false;
            if (session.State == CsMatchState.Finished) return false;
            if (session.VoidSubmitted) return false;
            if (session.SelfDiedConcluded) return false;
            // 对手先确认阵亡 (胜出) 时不再抢作负结果。
            if (session.OppDiedReceived) return false;
            // 我方已有真实完赛成绩时, 禁止被旧判决覆盖。
            if (session.SelfPeakMs > 0) return false;
            // 只能在本局真实进行中的阶段判负。
            if (session.State != CsMatchState.Running
                && session.State != CsMatchState.Countdown
                && session.State != CsMatchState.LoadingLevel) return false;
            return true;
        }

        /// <summary>
        /// The steps run in a fixed order: mark voided, tell the opponent, settle and show the
        /// report locally, retire the lobby, then submit to the ladder. The network steps come last
        /// so a failure there cannot stop local settlement.
        /// </summary>
        public void ConcludeVoid(MatchSession session, string reason)
        {
            if (session.State == CsMatchState.Finished) return;   // 已结算的对局绝不作废
            if (session.VoidSubmitted) return;   // 同一局只允许自行结算一次, 绝不重复上报

            // Setting all three flags at once makes ArbitratePeak and EvaluateWinCondition return
            // early from now on.
            session.VoidSubmitted = true;
            session.DisconnectConfirmed = true;
            session.MatchVoided = true;
            session.VoidReason = reason ?? "";
            PcsrLog.LogWarning("[PeakCSR] 本局作废: " + PlayerFacingReason.Describe(reason));

            // 告知对手本局已由我方自行作废 (对端若已宕则无收件人，无害)，并在 15s 窗口内重发。
            try
            {
                // The send result is stored; a throw counts as not sent. The two timestamps that
                // follow set the resend window. For example, a void at t=200 resends until 215,
                // with the next attempt at 200.5.
                session.VoidBroadcasted = _gw.SendChat(PcsrProtocol.EncodeVoid());
            }
            catch
            {
                session.VoidBroadcasted = false;
            }
            session.VoidResendUntil = Time.realtimeSinceStartup + MatchSession.VoidResendSeconds;
            session.NextVoidResendAt = Time.realtimeSinceStartup + MatchSession.VoidResendIntervalSeconds;

            // 作废局的本地结算与战报展示先于任何网络动作。
            ConcludeMatchInternal(session, false, reason, true, false);

            // 作废局的房间收尾: 把公开房置私密 + 延迟退房, 以免留一个废房在大厅。
            RetireVoidLobby(session);

            // 作废局记 0 分但仍上报。
            if (session.SwitchingRerollRoom)
            {
                PcsrLog.LogWarning("[PeakCSR] 换房切换期间不提交云端作废 (房间号与地图数据不属于同一场)。");
                return;
            }
            LadderSyncService ladder = _owner.Ladder;
            // Only rated matches with both an invite code and an opponent id are reported; the
            // void is still reported with zero score.
            if (ladder != null && session.IsRatedMatch && !string.IsNullOrEmpty(session.InviteCode)
                && !string.IsNullOrEmpty(session.OpponentSteamId))
            {
                long wall = _gw.TimerElapsedMs;
                MatchIntegritySummary voidIntegrity = null;
                // A failure to read the integrity summary is swallowed and the report goes out
                // with null.
                try { voidIntegrity = _gw.AuthoritativeRunIntegrity(session.Seed, session.LevelIndex); } catch { }
                // A void report carries an empty winner, the wall timer as the time, the void flag
                // true and the reason, with no splits.
                ladder.SubmitSignedMatchReport(
                    session.InviteCode, session.OpponentSteamId, session.OpponentName, session.OpponentElo,
                    "", session.Seed, session.LevelIndex, session.Ascent, session.Format, session.Route,
                    wall, session.MyBestProgress, session.OppBestProgress, true, reason, null, voidIntegrity);
            }
        }
        /// <summary>
        /// Settles exactly once: the Finished check and assignment make every later call a no-op.
        /// Progress, the profile record, the status text, the report data, persistence, display,
        /// the PB toast and the ladder submission follow in that order.
        /// </summary>
        private void ConcludeMatchInternal(MatchSession session, bool iWon, string reason, bool isVoid, bool selfSummited)
        {
            if (session.State == CsMatchState.Finished) return;  // already settled, don't double-count
            session.State = CsMatchState.Finished;
            session.SettledAt = Time.realtimeSinceStartup;
            // Reroll votes are cleared so neither side's pending vote survives into the settled
            // state.
            session.MyRerollVoteActive = false;
            session.OppRerollVoteActive = false;
            // 终局音效。作废局不播放。
            if (!isVoid) PcsrSfx.Play(iWon ? PcsrSfxId.MatchWin : PcsrSfxId.MatchLose);

            // 非作废局用最新上报进度取一次 max；我方登顶时进度记为 1。
            if (!isVoid)
            {
                // The latest reported progress can only raise the best; a summit pins it to 1.
                float reportedProgress = ProgressMonotonicState.ReportedProgress;
                if (reportedProgress > session.MyBestProgress)
                    session.MyBestProgress = reportedProgress;
                if (selfSummited)
                    session.MyBestProgress = 1f;
            }
            // Both progress values are clamped to [0,1] for voids too, so -0.1 becomes 0 and 1.2
            // becomes 1.
            if (session.MyBestProgress < 0f) session.MyBestProgress = 0f;
            if (session.MyBestProgress > 1f) session.MyBestProgress = 1f;
            if (session.OppBestProgress < 0f) session.OppBestProgress = 0f;
            if (session.OppBestProgress > 1f) session.OppBestProgress = 1f;

            var p = _owner.Profile;
            // Read before the result is recorded, so it describes the match count before this
            // match.
            bool wasPlacement = p.Record.TotalGames < EloEngine.PlacementMatchesCount;
            SettlementDetail detail = isVoid
                ? p.RecordVoid(session.Format, session.Ascent, session.Route, reason)
                : p.RecordMatchResultDetailed(session.OpponentSteamId, session.OpponentElo, iWon ? 1.0 : 0.0,
                                              session.Format, session.Ascent, session.Route, session.IsRatedMatch,
                                              session.MyBestProgress, session.OppBestProgress);
            if (!isVoid && selfSummited)
            {
                // When we summited but have no stored finish, the elapsed timer stands in as the
                // finish time; a non-positive value is not announced.
                long peakMs = session.SelfPeakMs > 0 ? session.SelfPeakMs : _gw.TimerElapsedMs;
                if (peakMs > 0)
                    session.AnnounceSelfPeak(peakMs);
            }

            // Negative deltas already print their own minus sign, so only non-negative deltas get
            // "+". For example, 12 shows as (+12), 0 as (+0) and -8 as (-8).
            string sign = detail.TotalDelta >= 0 ? "+" : "";
            session.StatusMessage = reason + (isVoid ? " | " + CsrLoc.T("status.void_no_score")
                : " | ELO: " + detail.NewElo + " (" + sign + detail.TotalDelta + ")");
            if (!string.IsNullOrEmpty(detail.AntiBoostNote) && !isVoid)
                session.StatusMessage += " [" + detail.AntiBoostNote + "]";
            PcsrLog.LogInfo("[PeakCSR] 对局结算完成: " + session.StatusMessage);

            // The report is built and persisted before the window is shown, so a UI failure only
            // loses the display, not the record.
            CsrPostMatchData pmData = BuildPostMatchData(session, iWon, reason, detail, wasPlacement, isVoid, selfSummited);
            PersistPostMatch(pmData);
            bool windowShown = false;
            try
            {
                windowShown = PostMatchReportView.ShowPostMatchWindow();
                if (!windowShown)
                    PcsrLog.LogWarning("[PeakCSR] 战报窗口未能弹出 (UI 画布/宿主不可用)，结算与上报已正常完成。");
            }
            catch (Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] 战报窗口展示失败 (不影响结算): " + e.Message);
            }

            // 个人记录突破: 作废局不提示 PB。战报窗口已弹出时提示延后。
            if (!isVoid) TryShowPbToast(windowShown);

            // Non-void results are not submitted during a room switch; voids submitted their own
            // report in ConcludeVoid.
            if (session.SwitchingRerollRoom && !isVoid)
                PcsrLog.LogWarning("[PeakCSR] 换图切换期间不提交战报 (房间号与地图数据不属于同一场)。");
            else if (!isVoid && session.IsRatedMatch && _owner.Ladder != null
                && !string.IsNullOrEmpty(session.InviteCode) && !string.IsNullOrEmpty(session.OpponentSteamId))
            {
                string me = _gw.MySteamId, opp = session.OpponentSteamId;
                string winner = iWon ? me : opp;
                // The submitted time stays 0 unless we summited, and then falls back to the
                // elapsed timer when no finish time is stored.
                long myMs = 0;
                if (selfSummited)
                {
                    myMs = session.SelfPeakMs > 0 ? session.SelfPeakMs : _gw.TimerElapsedMs;
                }
                List<CloudSplitDto> splitsPayload = BuildSplitPayload(pmData);
                // 仅在我方登顶时附带权威完整性摘要。
                MatchIntegritySummary submitIntegrity = selfSummited
                    ? _gw.AuthoritativeRunIntegrity(session.Seed, session.LevelIndex) : null;
                _owner.Ladder.SubmitSignedMatchReport(session.InviteCode, session.OpponentSteamId,
                    session.OpponentName, session.OpponentElo, winner, session.Seed,
                    session.LevelIndex, session.Ascent, session.Format, session.Route, myMs,
                    session.MyBestProgress, session.OppBestProgress, false, "", splitsPayload, submitIntegrity);
            }
            // Notify runs last, after every settled field is written.
            session.Notify();
        }

        /// <summary>
        /// 把战报构建器算出的分段行转成上报 DTO。硬性过滤: 只上传"我方打过点"且 MyMs>0 的分段。
        /// 没有任何合格分段时返回 null。
        /// </summary>
        private static List<CloudSplitDto> BuildSplitPayload(CsrPostMatchData data)
        {
            if (data == null || data.Splits == null || data.Splits.Count == 0) return null;
            var list = new List<CloudSplitDto>();
            for (int i = 0; i < data.Splits.Count; i++)
            {
                CsrSplitRow r = data.Splits[i];
                if (r == null) continue;
                if (!r.MyReached || r.MyMs <= 0) continue;  // 硬性过滤: 非法值绝不入队
                list.Add(new CloudSplitDto
                {
                    Key = r.Key ?? "",
                    SegMs = r.MySegMs,
                    CumMs = r.MyMs,
                    Estimated = r.MyEstimated,
                    Reached = true,
                });
            }
            return list.Count > 0 ? list : null;
        }

        /// <summary>
        /// 把本局战报写成结构化快照供 PostMatchReportView 渲染。
        /// 分段/路线/权威时长分别交给 MatchSession.RebuildSplits /
        /// BuildRouteSegments / AuthoritativeRunSplits 处理后在此组装。
        /// </summary>
        private CsrPostMatchData BuildPostMatchData(MatchSession session, bool iWon, string reason,
            SettlementDetail detail, bool wasPlacement, bool isVoid, bool selfSummited)
        {
            var data = new CsrPostMatchData
            {
                IWon = iWon, IsVoid = isVoid, SelfSummited = selfSummited,
                IsRatedMatch = session.IsRatedMatch,
                Reason = reason,
                OpponentName = session.OpponentName, OpponentElo = session.OpponentElo, InviteCode = session.InviteCode,
                LevelIndex = session.LevelIndex, Seed = session.Seed, Ascent = session.Ascent,
                Route = session.Route, Format = session.Format,
                OldElo = detail.OldElo, NewElo = detail.NewElo, TotalDelta = detail.TotalDelta,
                BaseDelta = detail.BaseDelta, ProgressBonus = detail.ProgressBonus,
                HasBreakdown = true,
                FloorAdjust = detail.FloorAdjust, MinWinDelta = detail.MinWinDelta,
                MyProgress = session.MyBestProgress, OppProgress = session.OppBestProgress,
                ModeMultiplier = detail.ModeMultiplier,
                IsPlacement = wasPlacement, OldTier = detail.OldTierFull, NewTier = detail.NewTierFull,
                AntiBoostNote = detail.AntiBoostNote,
                CreatedAt = Time.realtimeSinceStartup,
                CreatedAtMs = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            data.BiomeLabel = _gw.GetBiomeLabel(session.LevelIndex) ?? "";

            var mySplits = new List<SplitEntry>();
            var oppSplits = new List<SplitEntry>();
            session.RebuildSplits(mySplits, oppSplits);

            // 只有我方真实登顶的非作废局，才拉取签名权威记录。
            bool fetchAuthoritative = selfSummited && !isVoid;
            // The signed record is fetched only for a summited non-void match and then passed
            // through SanitizePeakMs; otherwise it is 0.
            long myAuthMs = fetchAuthoritative
                ? _gw.AuthoritativeRunMs(session.Seed, session.LevelIndex) : 0L;
            if (myAuthMs > 0) myAuthMs = session.SanitizePeakMs(myAuthMs);

            // 权威总时长优先，其次登顶时长，最后取末个分段。
            if (myAuthMs > 0) data.MyTotalMs = myAuthMs;
            else if (session.SelfPeakMs > 0) data.MyTotalMs = session.SelfPeakMs;
            else if (mySplits.Count > 0) data.MyTotalMs = mySplits[mySplits.Count - 1].ElapsedMs;

            if (session.OppPeakMs > 0) data.OppTotalMs = session.OppPeakMs;
            else if (oppSplits.Count > 0) data.OppTotalMs = oppSplits[oppSplits.Count - 1].ElapsedMs;

            var segments = new List<BiomeSegment>();
            // If building route segments throws, the list stays empty and the row count falls back
            // to the larger split count.
            try { segments = session.BuildRouteSegments(); } catch { }

            // 权威分段: 仅作用于我方登顶的非作废局。
            var authoritativeSegMs = new Dictionary<string, long>();
            try
            {
                List<RankedSplitRaw> segList = fetchAuthoritative
                    ? _gw.AuthoritativeRunSplits(session.Seed, session.LevelIndex) : null;
                if (segList != null)
                    for (int s = 0; s < segList.Count; s++)
                    {
                        string segKey = BiomeSegmenter.NormalizeTitle(segList[s].SegmentName);
                        if (string.IsNullOrEmpty(segKey)) continue;
                        long segVal = segList[s].ElapsedMs;
                        if (segVal > 0) authoritativeSegMs[segKey] = segVal;
                    }
            }
            catch { }

            // Splits are indexed by absolute point index; if two splits share an index, the later
            // one wins.
            var mySplitByAbs = new Dictionary<int, SplitEntry>();
            for (int k = 0; k < mySplits.Count; k++) mySplitByAbs[mySplits[k].AbsoluteIndex] = mySplits[k];
            var oppSplitByAbs = new Dictionary<int, SplitEntry>();
            for (int k = 0; k < oppSplits.Count; k++) oppSplitByAbs[oppSplits[k].AbsoluteIndex] = oppSplits[k];

            SegmentProgressPlan plan = session.CurrentSegmentPlan;
            int rowCount = segments.Count;
            if (rowCount == 0) rowCount = Mathf.Max(mySplits.Count, oppSplits.Count);

            long prevMyCum = 0, prevOppCum = 0;
            for (int i = 0; i < rowCount; i++)
            {
                var row = new CsrSplitRow();
                // The lookup key defaults to the row position, and a route segment uses its last
                // point index instead. A row with no usable key gets a numbered "SEG" label.
                int absKey = i;
                if (i < segments.Count && !string.IsNullOrEmpty(segments[i].Key))
                {
                    row.Label = BiomeSegmenter.LocalizeKey(segments[i].Key);
                    row.Key = segments[i].Key;
                    row.IsFinal = segments[i].IsFinal;
                    absKey = segments[i].LastPointIdx;
                }
                else if (i < mySplits.Count && !string.IsNullOrEmpty(mySplits[i].Key))
                {
                    row.Label = BiomeSegmenter.LocalizeKey(mySplits[i].Key);
                    row.Key = mySplits[i].Key;
                    absKey = mySplits[i].AbsoluteIndex;
                }
                else if (i < oppSplits.Count && !string.IsNullOrEmpty(oppSplits[i].Key))
                {
                    row.Label = BiomeSegmenter.LocalizeKey(oppSplits[i].Key);
                    row.Key = oppSplits[i].Key;
                    absKey = oppSplits[i].AbsoluteIndex;
                }
                else row.Label = "SEG " + (i + 1);

                SplitEntry mSplit;
                if (mySplitByAbs.TryGetValue(absKey, out mSplit))
                {
                    row.MyMs = mSplit.ElapsedMs; row.MyEstimated = mSplit.Estimated; row.MyReached = true;
                }
                SplitEntry oSplit;
                if (oppSplitByAbs.TryGetValue(absKey, out oSplit))
                {
                    row.OppMs = oSplit.ElapsedMs; row.OppEstimated = oSplit.Estimated; row.OppReached = true;
                }
                // An authoritative segment time replaces the local split and clears the estimated
                // flag.
                long segVal;
                if (authoritativeSegMs.TryGetValue(row.Key ?? "", out segVal) && segVal > 0)
                { row.MyMs = segVal; row.MyReached = true; row.MyEstimated = false; }

                // The final row is pinned to the final totals: the authoritative time first, then
                // our finish time, and the opponent's finish time when one exists.
                if (row.IsFinal)
                {
                    long myFinalMs = myAuthMs > 0 ? myAuthMs : session.SelfPeakMs;
                    if (myFinalMs > 0) { row.MyMs = myFinalMs; row.MyReached = true; row.MyEstimated = false; }
                    if (session.OppPeakMs > 0) { row.OppMs = session.OppPeakMs; row.OppReached = true; row.OppEstimated = false; }
                }

                // Segment time is the cumulative time minus the previous reached row's cumulative
                // time, clamped at 0; unreached rows get 0 and do not move the baseline. For
                // example, rows at 30000, unreached and 75000 give 30000, 0 and 45000.
                if (row.MyReached) { long d = row.MyMs - prevMyCum; row.MySegMs = d > 0 ? d : 0; prevMyCum = row.MyMs; }
                else row.MySegMs = 0;
                if (row.OppReached) { long d = row.OppMs - prevOppCum; row.OppSegMs = d > 0 ? d : 0; prevOppCum = row.OppMs; }
                else row.OppSegMs = 0;

                // Partial fractions are filled only for unreached rows, and only when the plan is
                // valid and has one entry per route segment.
                if (i < segments.Count && plan.Valid && plan.Count == segments.Count)
                {
                    if (!row.MyReached) row.MyFraction = plan.FractionWithin(i, plan.ProgressToCost(data.MyProgress));
                    if (!row.OppReached) row.OppFraction = plan.FractionWithin(i, plan.ProgressToCost(data.OppProgress));
                }

                data.Splits.Add(row);
            }

            // Published for the report view before the caller persists and shows it.
            PostMatchReportView.LastPostMatch = data;

            return data;
        }

        /// <summary>
        /// 把本局的 PB 突破收成 toast 队列。放在 ShowPostMatchWindow 之后调用:
        /// 有战报窗口时延后 6s 显示，否则立即显示。配置明确关闭时不显示。
        /// </summary>
        private static void TryShowPbToast(bool afterReport)
        {
            List<PbBreakage> breakages = null;
            try
            {
                PersonalBestService pbs = PersonalBestService.Instance;
                if (pbs != null) breakages = pbs.DrainBreakages();
            }
            catch (Exception e) { PcsrLog.LogWarning("[PeakCSR] 读取 PB 突破记录失败: " + e.Message); return; }
            if (breakages == null || breakages.Count == 0) return;
            var cfg = Plugin.Instance;
            // A missing config or setting leaves toasts on; only an explicit false suppresses
            // them.
            if (cfg != null && cfg.EnablePbToast != null && !cfg.EnablePbToast.Value) return;
            // A 6 s delay when the report window opened keeps the toasts from covering it.
            PbBreakToast.EnqueueAll(breakages, afterReport ? 6f : 0f);
        }

        /// <summary>
        /// 结算事实落地: 先收 PB 统计，再追加本地战报档案。
        /// 任一侧失败只记日志，不影响结算。
        /// </summary>
        private static void PersistPostMatch(CsrPostMatchData data)
        {
            // Each store is wrapped separately, so a PB failure does not stop archiving and
            // neither failure reaches settlement.
            if (data == null) return;
            try
            {
                PersonalBestService pbs = PersonalBestService.Instance;
                if (pbs != null) pbs.ObservePostMatch(data);
            }
            catch (Exception e) { PcsrLog.LogWarning("[PeakCSR] PB 采集失败 (不影响结算): " + e.Message); }
            try
            {
                LocalReportArchive archive = LocalReportArchive.Instance;
                if (archive != null) archive.Append(data);
            }
            catch (Exception e) { PcsrLog.LogWarning("[PeakCSR] 战报归档失败 (不影响结算): " + e.Message); }
        }

        /// <summary>
        /// Only schedules the exit by writing RetireLobbyAt: 3 s later when the lobby should be
        /// left or the retirement retried, and -1 when the race already finished and no exit is
        /// needed.
        /// </summary>
        private void RetireVoidLobby(MatchSession session)
        {
            try
            {
                if (!_gw.ServiceAvailable)
                {
                    PcsrLog.LogWarning("[PeakCSR] 作废局收尾暂不可用 (服务未就绪)，稍后重试。");
                    session.RetireLobbyAt = Time.realtimeSinceStartup + MatchSession.VoidRetryIntervalSeconds;
                    return;
                }
                RaceInfo race = _gw.CurrentRace;
                if (race == null)
                {
                    PcsrLog.LogWarning("[PeakCSR] 作废局收尾时拿不到房间快照，稍后重试。");
                    session.RetireLobbyAt = Time.realtimeSinceStartup + MatchSession.VoidRetryIntervalSeconds;
                    return;
                }
                // This is an exact, case-sensitive match, unlike the status checks in
                // EvaluateWinCondition.
                if (race.Status == "finished")
                {
                    session.RetireLobbyAt = -1f;  // RANKED 已自行收尾
                    return;
                }
                // 房主把公开房回置私密, 杜绝再有人扫到废房误入。
                if (_gw.IsHost)
                {
                    try
                    {
                        _gw.SetPublic(false, (string err) =>
                        {
                            PcsrLog.LogInfo("[PeakCSR] 作废局公开房已置为私密: " + err);
                        });
                    }
                    catch (Exception e) { PcsrLog.LogWarning("[PeakCSR] 作废局置私密失败: " + e.Message); }
                }
                session.RetireLobbyAt = Time.realtimeSinceStartup + 3f;
                PcsrLog.LogInfo("[PeakCSR] 作废局将在 " + 3f + "s 后退出房间。");
            }
            catch (Exception e) { PcsrLog.LogWarning("[PeakCSR] 作废局房间收尾异常: " + e.Message); }
        }
    }
}
