/*
 * Runs the in-match map reroll vote and the rematch that follows an agreed vote. InitiateVote
 * proposes a new map (a fresh nine-digit seed, another authentic level, a sprint route for Biome
 * Sprint) in a VOTE_REQ packet and waits 30 s for the answer; RespondVote answers the opponent's
 * request with VOTE_YES (echoing the proposal) or VOTE_NO. When both agree - the initiator on the
 * VOTE_YES packet, the acceptor right after sending it - ExecuteAgreedReroll voids the match (no
 * rating change), arms the rematch: the coordinator remembers the opponent and the ruleset for 120 s
 * and locks ruleset changes meanwhile. Three seconds later Tick leaves the room through the
 * coordinator's internal rematch teardown and returns to the main menu, which queues again; the
 * queue then prefers the same opponent. Tick also ends a vote nobody answered in time. Chat lines,
 * status texts and sounds follow each step.
 */
using System;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// 换图投票与换图重开 (Immediate 模式): 投票 -> 双方同意 -> 本局作废 -> 3 秒后回主菜单沿用当前赛制重新匹配。
    /// </summary>
    public sealed class RerollVoteManager
    {
        /// <summary>
        /// A VOTE_YES that arrives this long after the local vote timed out is still honoured: the
        /// opponent's 30 s window started when the request reached it, so a late but valid accept
        /// must not leave the two sides in different matches.
        /// </summary>
        private const float LateYesGraceSeconds = 5f;

        private readonly IRankedPeakGateway _gw;
        private readonly MatchCoordinator _owner;

        /// <summary>
        /// The session this client last proposed a reroll in, and when; used only to accept a late
        /// VOTE_YES.
        /// </summary>
        private MatchSession _lastProposalSession;
        private float _lastProposalAt = -1f;

        public RerollVoteManager(IRankedPeakGateway gateway, MatchCoordinator coordinator)
        {
            _gw = gateway;
            _owner = coordinator;
        }

        /// <summary>
        /// 发起换图投票: 生成新地图提议, 发送 VOTE_REQ, 开始 30 秒计时。
        /// 调用方已检查开局满 15 秒且处于对局中。
        /// </summary>
        public void InitiateVote(MatchSession session)
        {
            if (session == null) return;
            if (session.RerollRematchArmed) return;
            if (session.MyRerollVoteActive || session.OppRerollVoteActive)
            {
                PcsrLog.LogInfo("[PeakCSR] 已有换图投票进行中, 忽略重复发起。");
                return;
            }
            if (!session.CanInitiateReroll) return;

            // 新地图提议: 9 位种子 + 另一张官方关卡 (排除当前关卡) + 冲刺赛制的路线骰子。
            System.Random rng = new System.Random(Guid.NewGuid().GetHashCode());
            int seed = rng.Next(100000000, 999999999);
            int level = _gw.PickRandomAuthenticLevel(session.LevelIndex);
            int route = session.Format == PcsrRuleFormat.BiomeSprint
                ? SprintRoutePool.Roll(session.Ascent, Mathf.Max(2, _gw.SprintBiomeCount()), rng)
                : 0;

            bool sent = false;
            try { sent = _gw.SendChat(PcsrProtocol.EncodeVoteReq(seed, level, route)); }
            catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 发送换图投票请求异常: " + ex.Message); }
            if (!sent)
            {
                // Nothing is armed when the request did not go out, so the button stays usable.
                PcsrLog.LogWarning("[PeakCSR] 换图投票请求未能送达对手 (实时通道不可用), 本次未发起。");
                return;
            }

            float now = Time.realtimeSinceStartup;
            session.ProposedSeed = seed;
            session.ProposedLevelIndex = level;
            session.ProposedRoute = route;
            session.MyRerollVoteActive = true;
            session.RerollVoteDeadline = now + MatchSession.RerollVoteTimeoutSeconds;
            _lastProposalSession = session;
            _lastProposalAt = now;
            // 投票期间锁定赛制等配置入口 (与收到对手请求时相同)。
            _owner.LockRerollFlow(MatchSession.RerollVoteTimeoutSeconds);

            session.StatusMessage = CsrLoc.T("status.reroll_sent");
            PcsrLog.LogInfo("[PeakCSR] 已发起换图投票 (提议 level=" + level + " route=" + route + "), 等待对手 "
                + MatchSession.RerollVoteTimeoutSeconds + " 秒内回应。");
            _gw.PushSystemChat(CsrLoc.T("chat.reroll.req_sent"));
            PcsrSfx.Play(PcsrSfxId.VoteStart, 1f, 1f);
            _owner.NotifyStateChanged();
        }

        /// <summary>
        /// 回应对手的换图请求: 同意则回送 VOTE_YES 并立即执行换图重开; 拒绝则回送 VOTE_NO, 比赛继续。
        /// </summary>
        public void RespondVote(MatchSession session, bool accept)
        {
            if (session == null) return;
            if (!session.OppRerollVoteActive)
            {
                PcsrLog.LogInfo("[PeakCSR] 没有待回应的换图投票, 忽略本次回应。");
                return;
            }
            if (Time.realtimeSinceStartup > session.RerollVoteDeadline)
            {
                // The deadline passed before Tick closed the vote; the answer comes too late.
                PcsrLog.LogInfo("[PeakCSR] 换图投票已过期, 忽略本次回应。");
                ExpireVote(session);
                return;
            }

            if (!accept)
            {
                try { _gw.SendChat(PcsrProtocol.EncodeVoteNo()); }
                catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 发送拒绝换图失败: " + ex.Message); }
                session.OppRerollVoteActive = false;
                session.MyRerollVoteActive = false;
                if (session.State == CsMatchState.Running)
                    session.StatusMessage = CsrLoc.T("status.running", session.OpponentName, session.OpponentElo);
                PcsrLog.LogInfo("[PeakCSR] 已拒绝对手的换图投票。");
                _gw.PushSystemChat(CsrLoc.T("chat.reroll.declined"));
                PcsrSfx.Play(PcsrSfxId.VoteReject, 1f, 1f);
                _owner.NotifyStateChanged();
                return;
            }

            if (session.State == CsMatchState.Finished)
            {
                PcsrLog.LogInfo("[PeakCSR] 本局已结算, 不再执行换图。");
                return;
            }
            bool sent = false;
            try
            {
                sent = _gw.SendChat(PcsrProtocol.EncodeVoteYes(
                    session.ProposedSeed, session.ProposedLevelIndex, session.ProposedRoute));
            }
            catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 发送同意换图异常: " + ex.Message); }
            if (!sent)
            {
                // The vote stays open, so the player can press accept again before the deadline.
                PcsrLog.LogWarning("[PeakCSR] 同意换图未能送达对手, 投票保持进行中, 可再次点击同意。");
                return;
            }
            PcsrLog.LogInfo("[PeakCSR] 已同意对手的换图投票。");
            ExecuteAgreedReroll(session);
        }

        /// <summary>
        /// 双方已同意换图: 本局作废不计分, 记下原对手与赛制快照 (120 秒), 3 秒后回主菜单重新匹配。
        /// </summary>
        public void ExecuteAgreedReroll(MatchSession session)
        {
            if (session == null) return;
            if (session.RerollRematchArmed) return;
            float now = Time.realtimeSinceStartup;

            // Initiator side: the YES must answer a vote of ours that is open or only just expired.
            bool answeredOwnVote = session.MyRerollVoteActive
                || (ReferenceEquals(_lastProposalSession, session) && _lastProposalAt > 0f
                    && now - _lastProposalAt <= MatchSession.RerollVoteTimeoutSeconds + LateYesGraceSeconds);
            if (!session.OppRerollVoteActive && !answeredOwnVote)
            {
                PcsrLog.LogWarning("[PeakCSR] 收到未对应任何换图投票的同意包, 已忽略。");
                return;
            }
            if (session.State == CsMatchState.Finished)
            {
                PcsrLog.LogInfo("[PeakCSR] 换图已获同意但本局已结算, 不再换图重开。");
                session.MyRerollVoteActive = false;
                session.OppRerollVoteActive = false;
                return;
            }

            session.MyRerollVoteActive = false;
            session.OppRerollVoteActive = false;
            _lastProposalSession = null;
            _lastProposalAt = -1f;

            // 换图重开期望: 原对手 + 本局赛制快照 (难度按开新会话时的口径归一), 保留 120 秒。
            int ascent = AscentBounds.IsKnownFormat(session.Format)
                ? AscentBounds.Clamp(session.Format, session.Ascent)
                : AscentBounds.GetDefault(session.Format);
            _owner.ArmRematchExpectation(session.OpponentSteamId, session.Format, ascent, session.IsRatedMatch);
            _owner.LockRerollFlow(MatchSession.RematchExpectWindowSeconds);

            // Armed before the void, so the room closing and the settled state are read as part
            // of the rematch and not as a departure.
            session.RerollRematchArmed = true;
            session.RerollRematchLeaveAt = now + MatchSession.RematchLeaveDelaySeconds;

            PcsrLog.LogInfo("[PeakCSR] 双方同意换图 (level=" + session.ProposedLevelIndex + " route=" + session.ProposedRoute
                + "), 本局作废, " + MatchSession.RematchLeaveDelaySeconds + " 秒后回主菜单重新匹配。");
            PcsrSfx.Play(PcsrSfxId.VotePass, 1f, 1f);
            _gw.PushSystemChat(CsrLoc.T("chat.reroll.accepted"));
            _owner.Settlement.ConcludeVoid(session, CsrLoc.T("status.void_reroll_rematch"));
            session.StatusMessage = CsrLoc.T("status.reroll_passed");
            _owner.NotifyStateChanged();
        }

        /// <summary>
        /// 每帧: 投票超时收尾; 换图重开到点后离房回主菜单并重新匹配。
        /// </summary>
        public void Tick(MatchSession session)
        {
            if (session == null) return;
            float now = Time.realtimeSinceStartup;

            if ((session.MyRerollVoteActive || session.OppRerollVoteActive) && now > session.RerollVoteDeadline)
            {
                ExpireVote(session);
            }

            if (session.RerollRematchArmed && session.RerollRematchLeaveAt > 0f && now >= session.RerollRematchLeaveAt)
            {
                session.RerollRematchLeaveAt = -1f;
                RunRematch(session);
            }
        }

        /// <summary>
        /// Closes an unanswered vote on this side: flags cleared, timeout chat line and sound.
        /// </summary>
        private void ExpireVote(MatchSession session)
        {
            session.MyRerollVoteActive = false;
            session.OppRerollVoteActive = false;
            if (session.State == CsMatchState.Running)
                session.StatusMessage = CsrLoc.T("status.reroll_timeout");
            PcsrLog.LogInfo("[PeakCSR] 换图投票超时 (" + MatchSession.RerollVoteTimeoutSeconds + " 秒), 比赛继续。");
            _gw.PushSystemChat(CsrLoc.T("chat.reroll.timeout"));
            PcsrSfx.Play(PcsrSfxId.VoteTimeout, 1f, 1f);
            _owner.NotifyStateChanged();
        }

        /// <summary>
        /// Leaves the voided match's room under the coordinator's internal rematch teardown (so
        /// the reroll lock lets it through), then returns to the main menu with a rematch queue.
        /// </summary>
        private void RunRematch(MatchSession session)
        {
            PcsrLog.LogInfo("[PeakCSR] 换图重开: 离开本局房间, 回主菜单后沿用当前赛制重新匹配 (优先原对手)。");
            _owner.BeginInternalRematchTeardown();
            try
            {
                _owner.LeaveMatch();
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 换图重开离房失败 (继续回主菜单): " + ex.Message);
            }
            finally
            {
                _owner.EndInternalRematchTeardown();
            }
            MatchTeardownService.EnsureInitialized();
            MatchTeardownService.ReturnToMainMenu(true);
        }
    }
}
