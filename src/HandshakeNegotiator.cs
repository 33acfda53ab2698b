/*
 * Runs the handshake that confirms the opponent runs the same mod. While an opponent id is known
 * in WaitingOpponent, LoadingLevel or Countdown, Tick sends SYN every 1.5 s, or ACK once the
 * opponent is verified. It keeps sending until the opponent is verified and the handshake is
 * acked. If the opponent is still unverified in WaitingOpponent, a guest leaves a silent host's
 * room after 30 s, and a host removes a silent opponent after a 30 s grace period.
 */
using UnityEngine;

namespace PeakCSR
{
    public sealed class HandshakeNegotiator
    {
        private readonly IRankedPeakGateway _gw;
        private readonly MatchCoordinator _owner;

        public HandshakeNegotiator(IRankedPeakGateway gw, MatchCoordinator owner)
        {
            _gw = gw;
            _owner = owner;
        }

        public void Tick(MatchSession session)
        {
            if (string.IsNullOrEmpty(session.OpponentSteamId)) { return; }
            if (session.State != CsMatchState.WaitingOpponent
                && session.State != CsMatchState.LoadingLevel
                && session.State != CsMatchState.Countdown) { return; }

            if (!session.OpponentVerified || !session.HandshakeAcked)
            {
                if (Time.realtimeSinceStartup >= session.NextHandshakeSendTime)
                {
                    session.NextHandshakeSendTime = Time.realtimeSinceStartup + 1.5f;
                    SendHandshakePacket(session, session.OpponentVerified ? "ACK" : "SYN");
                }
            }

            if (session.State != CsMatchState.WaitingOpponent) { return; }
            if (session.OpponentVerified) { return; }

            // The guest leaves only when the live channel is connected, 30 s have passed since
            // entering the room, no packet has arrived in the last 6 s, and EverReceivedPcsrPacket
            // is set. It then leaves the race and tears the session down.
            if (!_gw.IsHost)
            {
                if (!_gw.LiveConnected) { return; }
                float enteredAtGuest = session.RoomEnteredAt;
                if (enteredAtGuest <= 0f || Time.realtimeSinceStartup - enteredAtGuest < MatchSession.HandshakeGraceSeconds) { return; }
                if (IsOpponentChannelAlive(session)) { return; }
                if (!session.EverReceivedPcsrPacket) { return; }
                PcsrLog.LogWarning("[PeakCSR] 加入方握手宽限已满, 房主始终未发出任何 PCSR 包, 判定为原版房间, 主动退出 (房间=" + session.InviteCode + ")。");
                session.StatusMessage = CsrLoc.T("status.host_not_pcsr");
                _owner.Gateway.LeaveRace();
                _owner.TearDownSession("host_not_pcsr");
                return;
            }

            // An id for which IsRecentlyKicked returns true is skipped, so one kick is not
            // repeated.
            if (session.IsRecentlyKicked(session.OpponentSteamId)) { return; }
            bool liveUpNow = _gw.LiveConnected;
            bool joinedLongEnough = session.OpponentJoinedTime > 0f
                && Time.realtimeSinceStartup - session.OpponentJoinedTime > 3f;
            bool opponentStillJoined = IsOpponentStillJoined(_gw);

            // 握手计时起点取「实时连接建立」与「观察到对手加入」两者的较晚值。
            float handshakeAnchor = liveUpNow ? session.LiveConnectedSince : -1f;
            if (session.OpponentJoinedTime > handshakeAnchor) { handshakeAnchor = session.OpponentJoinedTime; }

            // Example: live connected at t=10 and opponent joined at t=18 gives an anchor of 18.
            // Removal cannot happen before t=48, and it needs no opponent packet after t=42.
            bool liveUpLongEnough = liveUpNow
                && handshakeAnchor > 0f
                && Time.realtimeSinceStartup - handshakeAnchor > MatchSession.HandshakeGraceSeconds;

            bool channelDown = !IsOpponentChannelAlive(session);
            if (!(liveUpNow && joinedLongEnough && opponentStillJoined && liveUpLongEnough && channelDown))
            {
                return;
            }

            // A channel that has never delivered any packet holds removal back. The diagnostic is
            // logged only once per session.
            if (!session.EverReceivedPcsrPacket)
            {
                if (!session.SilentChannelDiagLogged)
                {
                    session.SilentChannelDiagLogged = true;
                    PcsrLog.LogWarning("[PeakCSR] 握手宽限已满, 但本机实时通道从未收到过任何 PCSR 包, 无法排除是本机收包链路未就绪, 暂不移出对手 (对手="
                        + session.OpponentName + " 已重发SYN=" + session.HandshakeSendCount + "次 其中成功交给实时连接=" + session.HandshakeSendOkCount
                        + "次 房间=" + session.InviteCode
                        + ")。 若成功次数为 0, 说明实时 socket 未建立, 请检查代理是否接管了 WebSocket。");
                }
                return;
            }

            PcsrLog.LogWarning("[PeakCSR] 握手宽限 " + MatchSession.HandshakeGraceSeconds.ToString()
                + "s 内未收到对手任何 PCSR 包，移出房间。对手=" + PcsrDisplayName.ForLog(session.OpponentSteamId, session.OpponentName)
                + " 已重发SYN=" + session.HandshakeSendCount + "次 其中成功交给实时连接=" + session.HandshakeSendOkCount
                + "次 本机Live=" + (_gw.LiveConnected ? "已连" : "未连")
                + " 房间=" + session.InviteCode);
            session.StatusMessage = CsrLoc.T("status.kick_vanilla", session.OpponentName);
            // The id and name are captured before ResetOpponentInfo runs. The callback rolls the
            // kick back on error so that a later tick can retry.
            string kickedSteamId = session.OpponentSteamId;
            string kickedName = session.OpponentName;
            session.BeginOpponentKick(kickedSteamId);
            session.ResetOpponentInfo();
            _gw.RemoveParticipant(kickedSteamId, kickedName, delegate(string err)
            {
                if (string.IsNullOrEmpty(err))
                {
                    return;
                }
                PcsrLog.LogWarning("[PeakCSR] 移出对手失败 (" + err + ")，撤销本次冷却以便重试。");
                session.RollbackOpponentKick();
            });
        }

        private static bool IsOpponentChannelAlive(MatchSession session)
        {
            return session.OpponentLastPacketAt > 0f
                && Time.realtimeSinceStartup - session.OpponentLastPacketAt < MatchSession.OpponentPingStaleSeconds;
        }


        /// <summary>
        /// Builds SYN, or ACK when kind is "ACK". The packet carries the local Elo (1000 without a
        /// profile), the ladder's minimum supported version, local violations and a dirty flag from
        /// a rule downgrade or a custom-rule race. HandshakeSendCount counts every attempt, and
        /// HandshakeSendOkCount counts only the sends that SendChat accepted.
        /// </summary>
        public void SendHandshakePacket(MatchSession session, string kind)
        {
            int elo = 1000;
            MatchCoordinator owner = MatchCoordinator.Instance;
            if (owner != null && owner.Profile != null)
            {
                elo = owner.Profile.CurrentElo;
            }
            string minV = "";
            if (owner != null && owner.Ladder != null)
            {
                minV = owner.Ladder.MinSupported;
            }
            string violations = ModGateService.EncodeLocalViolations();

            bool dirty = session.RuleDowngraded || CustomRuleGuard.IsDirtyRace(_gw.CurrentRace);
            string packet = (kind == "ACK")
                ? PcsrProtocol.EncodeAck(elo, PluginInfo.PLUGIN_VERSION, session.Format, session.IsRatedMatch,
                    minV, violations, dirty)
                : PcsrProtocol.EncodeSyn(elo, PluginInfo.PLUGIN_VERSION, session.Format, session.IsRatedMatch,
                    minV, violations, dirty);
            session.HandshakeSendCount++;
            if (_gw.SendChat(packet))
            {
                session.HandshakeSendOkCount++;
            }
        }

        /// <summary>
        /// CurrentRace 里第一名未被移除、非观战的非本机参赛者是否仍算在房间里：
        /// 状态为空或不是 running / finished / dnf 时视为仍在。
        /// </summary>
        public static bool IsOpponentStillJoined(IRankedPeakGateway gw)
        {
            try
            {
                RankedPeak.Services.RaceInfo race = gw.CurrentRace;
                if (race == null || race.Participants == null) { return false; }
                string self = gw.MySteamId;
                // Only the first eligible participant decides the result. With no race, no
                // eligible participant or an exception, the result is false, which blocks host
                // removal.
                for (int i = 0; i < race.Participants.Count; i++)
                {
                    RankedPeak.Services.RaceParticipant p = race.Participants[i];
                    if (p == null || p.Removed || p.IsSpectator) { continue; }
                    if (p.SteamId == self) { continue; }

                    if (string.IsNullOrEmpty(p.State))
                        return true;

                    if (p.State == "running" || p.State == "finished" || p.State == "dnf")
                        return false;

                    return true;
                }
            }
            catch { }
            return false;
        }
    }
}
