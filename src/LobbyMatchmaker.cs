/*
 * Matchmaking for ranked one-on-one rooms, driven by periodic ticks from the owning
 * MatchCoordinator. The queue poll fetches open lobbies and joins the first compatible match, or
 * creates a public room when none exists. The converge poll later moves a self-created room that
 * has no opponent into another matching room. Room operations share a generation counter on the
 * session, so callbacks that arrive after a watchdog timeout or a newer operation are discarded
 * and their room is left. The session's in-flight flags and timestamps gate every poll, and the
 * heartbeat fills QueueStats from the cloud snapshot or from the local session.
 */
using System;
using System.Collections.Generic;
using RankedPeak.Services;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// 大厅匹配与房间进入逻辑。
    /// </summary>
    public sealed class LobbyMatchmaker
    {
        /// <summary>
        /// Gateway for lobby fetches, room create, join and leave, and environment values such as
        /// GameVersion and MapSetHash.
        /// </summary>
        private readonly IRankedPeakGateway _gw;
        /// <summary>
        /// Coordinator that owns CurrentSession; it receives joined rooms through OnRaceJoined and
        /// teardowns through TearDownSession.
        /// </summary>
        private readonly MatchCoordinator _owner;

        /// <summary>
        /// Queue statistics rewritten in place by the heartbeat, so holders of this reference
        /// always see the latest values.
        /// </summary>
        public readonly CsrQueueStats QueueStats = new CsrQueueStats();

        public LobbyMatchmaker(IRankedPeakGateway gw, MatchCoordinator owner)
        {
            _gw = gw;
            _owner = owner;
        }

        // ----------------- 传输层看门狗 -----------------

        /// <summary>
        /// 客户端传输层自愈：请求若既不返回也不报错就会永久占着飞行槽位，
        /// 让匹配状态机卡死。
        /// 这里检查飞行时长，超时就强制解锁并重试。
        /// </summary>
        public void TickInFlightWatchdog()
        {
            // With no session there are no flags to unlock, so the watchdog does nothing.
            var session = _owner.CurrentSession;
            if (session == null) return;
            float now = Time.realtimeSinceStartup;

            // 大厅拉取飞行超时：解锁，让轮询继续。
            if (session.LobbyFetchInFlight && session.LobbyFetchStartedAt > 0f
                && now - session.LobbyFetchStartedAt > MatchSession.LobbyFetchTimeoutSeconds)
            {
                // Lobby fetches have no generation, so unlocking only frees the slot; a late
                // callback just clears the flags again and is filtered by IsStillCurrent and the
                // state check.
                session.LobbyFetchInFlight = false;
                session.LobbyFetchStartedAt = -1f;
                PcsrLog.LogWarning("[PeakCSR] 大厅请求超时未回调，强制解锁并重试。");
                // Setting the next poll time to now lets TickQueuePoll send a fresh fetch on its
                // next tick.
                session.NextLobbyPollTime = now;
            }

            // 建房 / 进房 飞行超时：解锁并作废本代请求；若仍处排队则尽快重试。
            if (session.RoomOpInFlight && session.RoomOpStartedAt > 0f
                && now - session.RoomOpStartedAt > MatchSession.RoomOpTimeoutSeconds)
            {
                session.RoomOpInFlight = false;
                session.RoomOpStartedAt = -1f;
                // A stuck transition is released along with the room operation, because both wait
                // on the same callback.
                session.TransitionInFlight = false;
                session.RoomOpGeneration++;  // 让迟到的旧回调作废
                PcsrLog.LogWarning("[PeakCSR] 房间操作超时未回调，强制解锁并作废该请求 (状态 " + session.State + ")。");
                // Only the search state polls again at once; in other states the released lock
                // lets the next converge or queue tick proceed.
                if (session.State == CsMatchState.SearchingLobby)
                    session.NextLobbyPollTime = now;
            }
        }

        // ----------------- 房间操作世代 -----------------

        private int BeginRoomOp(MatchSession session, string kind)
        {
            // Each new operation gets a fresh generation, so any callback still holding an older
            // value is treated as stale.
            session.RoomOpGeneration++;
            session.LastLobbyOpKind = kind;
            session.RoomOpInFlight = true;
            session.RoomOpStartedAt = Time.realtimeSinceStartup;
            // Callers capture the returned generation and compare it in their callbacks before
            // touching the session.
            return session.RoomOpGeneration;
        }

        /// <summary>
        /// Handles a create or join success that arrived after its generation was superseded: the
        /// room it entered is left so the client is not stuck in an unwanted race.
        /// </summary>
        private void DiscardLateRoomOp(MatchSession session, RaceInfo race, string kind)
        {
            PcsrLog.LogWarning("[PeakCSR] 收到已作废的房间操作结果 (" + kind + ")，丢弃并清理房间 [" + (race != null ? race.InviteCode : "?") + "]。");
            // The session may have been replaced while the request was in flight, so the
            // suppression flag is only raised on the current session.
            bool current = session == _owner.CurrentSession;
            if (current) session.SuppressRaceClosedTeardown = true; // 避免 LeaveRace 的关闭事件把本轮清空
            try
            {
                // Leaving is skipped when the gateway reports no race, and any gateway exception
                // is only logged, since this is cleanup only.
                if (_gw.InRace || _gw.RaceIsOver)
                    _gw.LeaveRace();
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 清理迟到房间失败 (可忽略): " + ex.Message);
            }
            finally
            {
                // The current session is checked again because LeaveRace can trigger teardown
                // events that swap it out.
                if (session == _owner.CurrentSession)
                {
                    session.SuppressRaceClosedTeardown = false;
                    session.RoomOpInFlight = false;
                    session.RoomOpStartedAt = -1f;
                    if (session.State == CsMatchState.SearchingLobby)
                        session.NextLobbyPollTime = Time.realtimeSinceStartup;  // 不必等着超时
                }
            }
        }

        // ----------------- 队列轮询 -----------------

        public void TickQueuePoll(MatchSession session)
        {
            if (session.LobbyFetchInFlight) return;
            if (session.RoomOpInFlight) return;
            if (Time.realtimeSinceStartup < session.NextLobbyPollTime) return;
            if (!_gw.ServiceAvailable) return;

            session.LobbyFetchInFlight = true;
            session.LobbyFetchStartedAt = Time.realtimeSinceStartup;
            // The next poll time is set before the request, so even a fast reply cannot cause
            // another fetch within 2.5 seconds.
            session.NextLobbyPollTime = Time.realtimeSinceStartup + MatchSession.LobbyPollIntervalSeconds;

            _gw.FetchLobbies(
                (entries, total) => {
                    // Both callbacks clear the in-flight flag before doing anything else, so the
                    // watchdog and later polls see the slot as free even if handling returns
                    // early.
                    session.LobbyFetchInFlight = false;
                    session.LobbyFetchStartedAt = -1f;
                    OnQueueLobbies(session, entries);
                },
                (err) => {
                    session.LobbyFetchInFlight = false;
                    session.LobbyFetchStartedAt = -1f;
                    OnQueueError(session, err);
                }
            );
        }

        /// <summary>
        /// Scans the fetched lobbies in order and joins the first compatible entry that
        /// LobbyFilter.MatchesQueue accepts. If none is found it either waits out an environment
        /// mismatch or creates its own public room.
        /// </summary>
        private void OnQueueLobbies(MatchSession session, List<RaceLobbyEntry> entries)
        {
            session.LobbyFetchInFlight = false;

            // Replies for a replaced session, or replies that arrive after the state has left
            // SearchingLobby, are ignored.
            if (!IsStillCurrent(session)) return;
            if (session.State != CsMatchState.SearchingLobby) return;

            bool magicFormattedButMapMismatch = false;
            if (entries != null)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    var e = entries[i];
                    if (e == null) continue;
                    PcsrLog.LogInfo("[PeakCSR] 大厅候选 [" + e.InviteCode + "] 状态=" + e.Status
                        + " 玩家=" + e.Players + "/" + e.MaxPlayers + " 天阶=" + e.Ascent
                        + " autoEnd=" + e.AutoEndMs + " 版本=" + e.GameVersion
                        + " 复活=" + e.ReviveDead + " 幽灵=" + e.GhostsVisible + " 盲种=" + e.SecretSeed
                        + " 兼容=" + e.Compatible);
                    // The mismatch flag is raised only for an incompatible lobby with the same
                    // encoded value as this session's Format, Ascent and rated flag, status
                    // "lobby" and a free slot.
                    if (!e.Compatible)
                    {
                        // 地图集环境不匹配但赛制值匹配：值得一次性提示
                        if (RoomMagicCodec.IsCurrentCsrMagicMs(e.AutoEndMs)
                            && e.AutoEndMs == RoomMagicCodec.GetMagicAutoEndMs(session.Format, session.Ascent, session.IsRatedMatch)
                            && e.Status == "lobby" && !e.IsFull)
                            magicFormattedButMapMismatch = true;
                        // Incompatible entries are never joined, whatever their format.
                        continue;
                    }
                    // The last owned room code is passed to the filter along with the pending
                    // format and ascent, so the filter can exclude that room.
                    if (LobbyFilter.MatchesQueue(e, session.PendingFormat, session.PendingAscent,
                                                 session.LastOwnedRaceCode, session.IsRatedMatch))
                    {
                        // 仍滞留在外部房间时先退出该房间
                        if (!EnsureNoForeignRaceContext(session, e.InviteCode))
                            return;

                        session.StatusMessage = CsrLoc.T("status.found_joining", e.InviteCode);
                        PcsrLog.LogInfo("[PeakCSR] 找到匹配的 PCSR 1v1 房间 [" + e.InviteCode + "]，正在加入...");
                        session.Notify();

                        // The generation is taken before the request, so a watchdog timeout
                        // between now and the reply turns the reply stale.
                        int gen = BeginRoomOp(session, "join");
                        _gw.JoinRace(e.InviteCode,
                            (race) => {
                                // A stale success still entered a room, so DiscardLateRoomOp
                                // leaves it; a stale error has nothing to clean up and is dropped.
                                if (gen != session.RoomOpGeneration) { DiscardLateRoomOp(session, race, "join"); return; }
                                session.RoomOpInFlight = false;
                                session.RoomOpStartedAt = -1f;
                                _owner.OnRaceJoined(session, race);
                            },
                            (err) => {
                                if (gen != session.RoomOpGeneration) return;    // 过期作废
                                session.RoomOpInFlight = false;
                                session.RoomOpStartedAt = -1f;
                                OnLobbyError(session, err, "join");
                            }
                        );
                        // Only one join is attempted per poll; the remaining entries are not
                        // considered.
                        return;
                    }
                }
            }

            // A mismatching room of the same format blocks room creation, so two clients with
            // different map sets do not each create a room.
            if (magicFormattedButMapMismatch)
            {
                // 有同赛制房但地图集不一致：不创建新房，提示环境不一致
                session.StatusMessage = CsrLoc.T("status.env_mismatch", _gw.GameVersion, _gw.MapSetHash);
                PcsrLog.LogWarning("[PeakCSR] 检测到同赛制 PCSR 房间但地图集不一致, 本机 mapSetHash="
                    + _gw.MapSetHash + ", gameVersion=" + _gw.GameVersion);
                session.Notify();
                // The search state is kept and the next poll is pushed back 2.5 seconds, so the
                // check repeats until a compatible room appears.
                session.NextLobbyPollTime = Time.realtimeSinceStartup + MatchSession.LobbyPollIntervalSeconds; // 稍后再试
                return;
            }

            // 创建自己的新房前先确保没有残留的外部房间。
            if (!EnsureNoForeignRaceContext(session, null))
                return;

            // 没有可用房间，自己创建一个
            PcsrLog.LogInfo("[PeakCSR] 当前没有符合赛制的大厅，创建新的 PCSR 1v1 房间。");
            session.State = CsMatchState.SearchingLobby;
            CreateNew1v1Lobby(session, isPublicLobby: true);
        }

        /// <summary>
        /// Lobby fetch errors for a replaced session are dropped; the rest go to OnLobbyError
        /// marked as a poll.
        /// </summary>
        private void OnQueueError(MatchSession session, string err)
        {
            if (!IsStillCurrent(session)) return;
            OnLobbyError(session, err, "lobby_poll");
        }

        /// <summary>
        /// 本机仍停留在别的房间时，先退出它。
        /// 返回 false 表示这里已退队回待机，匹配会话应终止。
        /// </summary>
        private bool EnsureNoForeignRaceContext(MatchSession session, string targetInviteCode)
        {
            // Reads the gateway state once; if the read throws, the client is treated as not in a
            // room and matchmaking continues.
            bool inRace;
            bool raceIsOver;
            RaceInfo currentRace = null;
            try
            {
                inRace = _gw.InRace;
                raceIsOver = _gw.RaceIsOver;
            }
            catch
            {
                return true;
            }

            if (!inRace && !raceIsOver)
                return true;
            try
            {
                // A failed read leaves currentRace null, which later counts as a foreign room.
                currentRace = _gw.CurrentRace;
            }
            catch
            {
            }
            // Already being in the target room is not a conflict, so the join can go ahead.
            if (!string.IsNullOrEmpty(targetInviteCode)
                && currentRace != null && string.Equals(currentRace.InviteCode, targetInviteCode, StringComparison.OrdinalIgnoreCase))
                return true;

            // 非 CSR 房间或不是目标房间即视为外部房间。
            bool foreignRace = currentRace == null
                || !RoomMagicCodec.IsCurrentCsrMagicMs(currentRace.AutoEndMs)
                || (!string.IsNullOrEmpty(targetInviteCode) && !string.Equals(currentRace.InviteCode, targetInviteCode, StringComparison.OrdinalIgnoreCase));
            if (foreignRace)
                PcsrLog.LogWarning("[PeakCSR] 匹配前检测到本机仍挂在外部房间 [" + (currentRace != null ? currentRace.InviteCode : "?")
                    + "]，autoEnd=" + (currentRace != null ? currentRace.AutoEndMs.ToString() : "?") + "，先退出该房间再继续。");
            else
                PcsrLog.LogWarning("[PeakCSR] 建房前检测到本机仍停留在房间 [" + session.InviteCode + "]，先退出该房间再新建。");

            // The old code is kept in LastOwnedRaceCode, which the queue filter receives, before
            // InviteCode is cleared.
            if (!string.IsNullOrEmpty(session.InviteCode))
                session.LastOwnedRaceCode = session.InviteCode;  // 记住旧码

            session.InviteCode = "";
            // A 5 second window is stored in SuppressRaceClosedUntil before LeaveRace, so it
            // already covers the leave that follows.
            session.SuppressRaceClosedUntil = Time.realtimeSinceStartup + MatchSession.SuppressRaceClosedWindowSeconds;
            try
            {
                // A failed leave is only logged; the code proceeds as if the room were left.
                _gw.LeaveRace();
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 退房失败: " + ex.Message);
            }

            // 外部房间：退队回待机并回到主菜单。
            if (foreignRace)
            {
                session.StatusMessage = CsrLoc.T("status.blocked_foreign_race");
                PcsrLog.LogWarning("[PeakCSR] 已发现本机停留在外部房间，本局不再继续加入，退回待机并清理场景。");
                // The session is torn down before the scene reset, so the main-menu return does
                // not run against a live session.
                _owner.TearDownSession("foreign_race_context");
                MatchTeardownService.EnsureInitialized();
                MatchTeardownService.ReturnToMainMenu(false);
                return false;
            }
            return true;
        }


        /// <summary>
        /// True only for a non-null session that is still the coordinator's current one; every
        /// async callback uses it to ignore replies for replaced sessions.
        /// </summary>
        private bool IsStillCurrent(MatchSession session)
        {
            return session != null && session == _owner.CurrentSession;
        }

        // ----------------- 后台收敛轮询 -----------------

        /// <summary>
        /// 后台收敛轮询：自建房未确认对手时，
        /// 每 3s 查一次大厅；发现同口径的目标房就放弃自建房迁移过去。
        /// </summary>
        public void TickConvergePoll(MatchSession session)
        {
            // Each guard keeps migration away from a room that is about to host a real match, or
            // from an operation that is still pending.
            if (session.ConvergeFetchInFlight) return;
            if (!_gw.ServiceAvailable) return;
            if (session.OpponentVerified || !string.IsNullOrEmpty(session.OpponentSteamId)) return; // 已锁定对手，不再动
            if (session.StartCountdownUntil > 0f) return;                                            // 倒计时中不迁
            // For example, a room entered at 100.0 s is not polled until 104.0 s, which gives the
            // room time to receive a joining opponent first.
            if (session.RoomEnteredAt > 0f && Time.realtimeSinceStartup - session.RoomEnteredAt < MatchSession.ConvergeMinRoomAgeSeconds) return; // 刚进房先稳定
            if (Time.realtimeSinceStartup < session.NextConvergePollTime) return;
            if (session.RoomOpInFlight) return; // 上个操作未结算

            session.ConvergeFetchInFlight = true;
            // Polls run at most every 3 seconds, whether the fetch succeeds or fails.
            session.NextConvergePollTime = Time.realtimeSinceStartup + MatchSession.ConvergePollIntervalSeconds;

            _gw.FetchLobbies(
                (entries, total) => {
                    session.ConvergeFetchInFlight = false;
                    // Exceptions from the handler are caught here so the poll loop keeps running
                    // on the next tick.
                    try { OnConvergeLobbies(session, entries); }
                    catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 收敛轮询处理异常: " + ex.Message); }
                },
                (err) => {
                    session.ConvergeFetchInFlight = false;
                    if (!IsStillCurrent(session)) return;
                    // 轮询失败静默，下一周期再查
                    session.SwitchingRerollRoom = false;
                }
            );
        }

        /// <summary>
        /// Rechecks the conditions after the async fetch, because an opponent or countdown may have
        /// appeared while it was pending.
        /// </summary>
        private void OnConvergeLobbies(MatchSession session, List<RaceLobbyEntry> entries)
        {
            session.ConvergeFetchInFlight = false;
            if (!IsStillCurrent(session)) return;
            if (session.State != CsMatchState.WaitingOpponent) return;
            if (session.OpponentVerified || !string.IsNullOrEmpty(session.OpponentSteamId)) return;
            if (session.StartCountdownUntil > 0f) return;

            // The current invite code is passed so LobbyFilter.FindConvergeTarget can leave this
            // room out of the candidates.
            RaceLobbyEntry target = LobbyFilter.FindConvergeTarget(
                entries, session.InviteCode, session.PendingFormat, session.PendingAscent, session.IsRatedMatch);
            if (target == null) return;

            PcsrLog.LogInfo("[PeakCSR] 收敛: 放弃自建房 [" + session.InviteCode + "]，迁移到 [" + target.InviteCode + "]。");
            _gw.PushSystemChat(CsrLoc.T("chat.converge", target.InviteCode));
            session.StatusMessage = CsrLoc.T("status.converging", target.InviteCode);
            // The switching flag stays set until the join settles in JoinConvergeTarget or
            // FallBackToSearch.
            session.SwitchingRerollRoom = true;

            // The new generation is not kept here; JoinConvergeTarget reads it from
            // session.RoomOpGeneration, which holds the same value.
            BeginRoomOp(session, "converge");
            JoinConvergeTarget(session, target.InviteCode, 0);
            session.Notify();
        }

        /// <summary>执行收敛迁移；失败则回退（代际校验由回调把关）。</summary>
        private void JoinConvergeTarget(MatchSession session, string target, int attempt)
        {
            // The own room is left before joining, and a failed leave does not stop the join.
            try { _gw.LeaveRace(); }
            catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 收敛退房异常 (继续尝试加入): " + ex.Message); }

            // The generation is taken from the session, so a retry from FallBackToSearch reuses
            // the generation of the original converge operation.
            int gen = session.RoomOpGeneration;
            _gw.JoinRace(target,
                (race) => {
                    if (gen != session.RoomOpGeneration) { DiscardLateRoomOp(session, race, "converge"); return; }
                    session.RoomOpInFlight = false;
                    session.RoomOpStartedAt = -1f;
                    session.SwitchingRerollRoom = false;
                    // StrictRulesetJoin is cleared on any settled success, even if the returned
                    // race is null.
                    session.StrictRulesetJoin = false;
                    if (race != null)
                    {
                        // Splits are cleared before OnRaceJoined, so the new room starts without
                        // split times from the old one.
                        session.Splits.Clear();
                        _owner.OnRaceJoined(session, race);
                    }
                    else
                    {
                        // A null race counts as a failed join and goes through the same retry path
                        // as an error.
                        FallBackToSearch(session, target, "收敛目标为空", attempt);
                    }
                },
                (err) => {
                    if (gen != session.RoomOpGeneration) return; // 过期作废
                    session.RoomOpInFlight = false;
                    session.RoomOpStartedAt = -1f;
                    session.SwitchingRerollRoom = false;
                    FallBackToSearch(session, target, err, attempt);
                }
            );
        }

        /// <summary>收敛迁移失败回退：先重试一次，仍失败则回到搜房。</summary>
        private void FallBackToSearch(MatchSession session, string target, string err, int attempt)
        {
            if (!IsStillCurrent(session)) return;
            PcsrLog.LogWarning("[PeakCSR] 收敛迁移失败 (第 " + (attempt + 1) + " 次): " + err);
            // An empty target cannot be retried, so it goes straight to the search.
            if (attempt < 1 && !string.IsNullOrEmpty(target))
            {
                // 重试一次
                session.RoomOpInFlight = true;
                session.RoomOpStartedAt = Time.realtimeSinceStartup;
                session.SwitchingRerollRoom = true;
                JoinConvergeTarget(session, target, attempt + 1);
                return;
            }
            if (!string.IsNullOrEmpty(session.InviteCode))
                session.LastOwnedRaceCode = session.InviteCode;
            // The room that was left is remembered and the invite code cleared, so the queue poll
            // does not treat it as the current room.
            session.InviteCode = "";
            session.State = CsMatchState.SearchingLobby;
            // A next poll time of 0 lets the next queue tick fetch at once, while converge polling
            // waits 2 seconds.
            session.NextLobbyPollTime = 0f;
            session.NextConvergePollTime = Time.realtimeSinceStartup + 2f;
            session.StatusMessage = CsrLoc.T("status.converge_failed_requeue", err);
            session.Notify();
        }

        // ----------------- 队列心跳 -----------------

        /// <summary>
        /// 队列统计：优先使用 CloudPresenceService 的全服快照；无新鲜数据时回退本地推导。
        /// </summary>
        public void TickQueueHeartbeat()
        {
            // 网络请求交给 CloudPresenceService，这里只读取它的快照。
            CloudPresenceService cloud = CloudPresenceService.Instance;
            // Without the presence service the existing stats are left as they are.
            if (cloud == null)
            {
                return;
            }

            PresenceSnapshot snapForUi = cloud.LastSnapshot;
            // A snapshot is used only while the service reports fresh data; otherwise the stats
            // are rebuilt from this client's session alone.
            if (snapForUi != null && cloud.HasFreshData)
            {
                ApplyCloudSnapshot(snapForUi);
                return;
            }
            ApplyLocalFallback();
        }

        /// <summary>把一次快照写进 QueueStats。</summary>
        public void ApplyCloudSnapshot(PresenceSnapshot snap)
        {
            CsrQueueStats qs = QueueStats;
            qs.OnlinePlayers = snap.Online;
            qs.WaitingPlayers = snap.Waiting;
            qs.ActivePlayers = snap.Active;
            // All per-format totals and cells are zeroed first, so formats missing from the
            // snapshot read as zero rather than keeping old values.
            qs.StdPlayers = qs.AscPlayers = qs.SprPlayers = 0;
            qs.StdWaiting = qs.AscWaiting = qs.SprWaiting = 0;
            qs.StdActive = qs.AscActive = qs.SprActive = 0;
            qs.ClearCells();
            for (int i = 0; i < snap.Formats.Count; i++)
            {
                PresenceFormatRow fr = snap.Formats[i];
                // Format codes 0, 1 and 2 fill the Std, Asc and Spr totals; other codes are
                // ignored, and a repeated code overwrites the earlier row.
                if (fr.Format == 0)
                {
                    qs.StdPlayers = fr.Players;
                    qs.StdWaiting = fr.Waiting;
                    qs.StdActive = fr.Active;
                }
                else if (fr.Format == 1)
                {
                    qs.AscPlayers = fr.Players;
                    qs.AscWaiting = fr.Waiting;
                    qs.AscActive = fr.Active;
                }
                else if (fr.Format == 2)
                {
                    qs.SprPlayers = fr.Players;
                    qs.SprWaiting = fr.Waiting;
                    qs.SprActive = fr.Active;
                }
            }
            for (int i = 0; i < snap.Cells.Count; i++)
            {
                PresenceCellRow cell = snap.Cells[i];
                // Cells with format values that AscentBounds does not know are skipped.
                if (AscentBounds.IsKnownFormat((PcsrRuleFormat)cell.Format))
                {
                    qs.SetCell((PcsrRuleFormat)cell.Format, cell.Ascent, cell.Waiting, cell.Active);
                }
            }
            qs.RefreshedAtUtcMs = snap.RefreshedAtMs;
            qs.HasData = true;
            qs.FromCloud = true;
            qs.UpdatedAt = Time.realtimeSinceStartup;
        }

        /// <summary>无快照数据时按本机会话推导。</summary>
        public void ApplyLocalFallback()
        {
            // Builds stats that count only this client: one player at most, counted as waiting or
            // active by session state.
            CsrQueueStats qs = QueueStats;
            MatchSession session = _owner.CurrentSession;
            if (session == null)
            {
                qs.ResetToSelf(0, 0, 0);
                qs.HasData = false;
                return;
            }

            // SearchingLobby and WaitingOpponent count as waiting; LoadingLevel, Countdown and
            // Running count as active; any other state reports no data.
            bool isWaiting = session.State == CsMatchState.SearchingLobby || session.State == CsMatchState.WaitingOpponent;
            bool isActive = session.State == CsMatchState.LoadingLevel || session.State == CsMatchState.Countdown || session.State == CsMatchState.Running;
            if (!isWaiting && !isActive)
            {
                qs.ResetToSelf(0, 0, 0);
                qs.HasData = false;
                return;
            }

            // For example, WaitingOpponent with StandardV4 at ascent 2 gives totals 1/1/0, Std
            // 1/1/0, and a cell of waiting 1, active 0 for that format and ascent.
            qs.ResetToSelf(1, isWaiting ? 1 : 0, isActive ? 1 : 0);
            PcsrRuleFormat f = session.Format;
            if (f == PcsrRuleFormat.StandardV4)
            {
                qs.StdPlayers = 1;
                qs.StdWaiting = isWaiting ? 1 : 0;
                qs.StdActive = isActive ? 1 : 0;
            }
            else if (f == PcsrRuleFormat.HardcoreAscent4)
            {
                qs.AscPlayers = 1;
                qs.AscWaiting = isWaiting ? 1 : 0;
                qs.AscActive = isActive ? 1 : 0;
            }
            else
            {
                qs.SprPlayers = 1;
                qs.SprWaiting = isWaiting ? 1 : 0;
                qs.SprActive = isActive ? 1 : 0;
            }
            qs.SetCell(f, session.Ascent, isWaiting ? 1 : 0, isActive ? 1 : 0);
            qs.HasData = true;
        }

        private void NotifyOwnerStateChanged()
        {
            _owner.NotifyStateChanged();
        }

        // ----------------- 房间创建 / 入队辅助 -----------------

        /// <summary>创建一个新的 PCSR 1v1 排位房间</summary>
        public void CreateNew1v1Lobby(MatchSession session, bool isPublicLobby)
        {
            // The generator is seeded from a new GUID's hash; it is also used for the sprint route
            // roll below.
            System.Random rng = new System.Random(Guid.NewGuid().GetHashCode());
            // Next excludes its upper bound, so the seed always has nine digits, from 100000000 up
            // to 999999998.
            session.Seed = rng.Next(100000000, 999999999);

            // 关卡从官方真实关卡池中随机选取。
            session.LevelIndex = _gw.PickRandomAuthenticLevel(-1);

            // Pending values of -1 and above replace the current ascent; anything below -1 keeps
            // the existing one.
            session.Ascent = session.PendingAscent >= 0 || session.PendingAscent == -1
                ? session.PendingAscent
                : session.Ascent; // 没有 pending 就沿用当前 Ascent
            // Only BiomeSprint gets a rolled route, with a biome count of at least 2; every other
            // format uses route 0.
            session.Route = session.Format == PcsrRuleFormat.BiomeSprint
                ? SprintRoutePool.Roll(session.Ascent, Mathf.Max(2, _gw.SprintBiomeCount()), rng)
                : 0;

            session.StatusMessage = CsrLoc.T(isPublicLobby ? "status.creating" : "status.creating_private");
            PcsrLog.LogInfo("[PeakCSR] 正在创建 PCSR 1v1 房间 (公开=" + isPublicLobby + ", 难度="
                + MatchNaming.GetAscentDisplayName(session.Ascent) + ")...");
            session.Notify();

            int gen = BeginRoomOp(session, "create");
            _gw.CreateRace(session.Seed, session.LevelIndex, session.Ascent, session.Route, isPublicLobby,
                (race) => {
                    // A stale success has already created a room, so it is left through
                    // DiscardLateRoomOp; a stale error is dropped.
                    if (gen != session.RoomOpGeneration) { DiscardLateRoomOp(session, race, "create"); return; }
                    session.RoomOpInFlight = false;
                    session.RoomOpStartedAt = -1f;
                    _owner.OnRaceJoined(session, race);
                },
                (err) => {
                    if (gen != session.RoomOpGeneration) return;    // 过期作废
                    session.RoomOpInFlight = false;
                    session.RoomOpStartedAt = -1f;
                    session.StatusMessage = CsrLoc.T("status.error", err);
                    PcsrLog.LogWarning("[PeakCSR] 创建房间失败: " + err);
                    // A failed create ends the session instead of retrying, since there is no room
                    // to wait in.
                    _owner.TearDownSession("create_failed");
                    session.Notify();
                }
            );
        }

        /// <summary>不立即删除旧房，只记住房间码。</summary>
        public void RetireCurrentLobby(MatchSession session)
        {
            if (session == null) return;
            if (string.IsNullOrEmpty(session.InviteCode)) return;

            session.LastOwnedRaceCode = session.InviteCode;
        }

        /// <summary>注册正在等待对手的自建房</summary>
        public void RegisterRoomEntry(MatchSession session, RaceInfo race)
        {
            // A null invite code becomes an empty string, and LastOwnedRaceCode is only
            // overwritten when the code is non-empty.
            session.InviteCode = race.InviteCode ?? "";
            session.Seed = race.Seed;
            session.LevelIndex = race.LevelIndex;
            session.Ascent = race.Ascent;
            session.Route = race.Route;
            // 新房间从空的分段记录开始。
            session.Splits.Clear();
            session.EnsureRouteSpanRegistered();
            if (!string.IsNullOrEmpty(race.InviteCode))
                session.LastOwnedRaceCode = race.InviteCode;

            // 进房后按房间编码确认赛制
            if (RoomMagicCodec.IsCurrentCsrMagicMs(race.AutoEndMs))
            {
                PcsrRuleFormat magicFormat;
                int magicAscent;
                bool magicRated;
                RoomMagicCodec.ParseMagicAutoEndMs(race.AutoEndMs, out magicFormat, out magicAscent, out magicRated);
                session.Format = magicFormat;
                session.Ascent = magicAscent;
                // Rated stays true only if both the session and the room say so; for example, a
                // rated session in an unrated room becomes unrated.
                session.IsRatedMatch = session.IsRatedMatch && magicRated;
            }
            else
            {
                PcsrRuleFormat parsedFormat;
                int parsedAscent;
                // Otherwise the ruleset is decoded from Ascent and Route; if that fails, the
                // session keeps race.Ascent and its previous Format.
                if (RoomMagicCodec.TryDecodeRuleset(race.Ascent, race.Route, out parsedFormat, out parsedAscent))
                {
                    session.Format = parsedFormat;
                    session.Ascent = parsedAscent;
                }
            }

            session.State = CsMatchState.WaitingOpponent;
            // A start request from an earlier room is cleared, so this room must request its own
            // start.
            session.HostStartRequested = false;

            session.StatusMessage = CsrLoc.T("status.waiting_opp", session.InviteCode, CsrFormat.FormatElapsed(session.QueueElapsedSeconds));
            PcsrLog.LogInfo("[PeakCSR] 已进入排位房间 [" + session.InviteCode + "]，等待对手加入...");
            // 记录进房时间
            session.RoomEnteredAt = Time.realtimeSinceStartup;
            session.SyncFromRaceInfo(race);
        }

        /// <summary>处理匹配相关的服务异常，必要时回到队列</summary>
        public void OnLobbyError(MatchSession session, string err, string kind = "")
        {
            // The switching flag survives only while a reroll migration is in progress.
            if (!session.RerollMigrating)
                session.SwitchingRerollRoom = false;
            // The in-flight flags are cleared before the session check, so even a stale callback
            // leaves its session unlocked.
            session.LobbyFetchInFlight = false;
            session.LobbyFetchStartedAt = -1f;
            session.RoomOpInFlight = false;
            session.RoomOpStartedAt = -1f;

            // 会话已被替换的过期回调：不触碰当前会话
            if (!IsStillCurrent(session)) return;

            // An empty kind falls back to the last recorded operation; if that is also empty, the
            // error counts as a poll failure.
            string opKind = string.IsNullOrEmpty(kind) ? session.LastLobbyOpKind : kind;
            bool pollOp = opKind == "lobby_poll" || string.IsNullOrEmpty(opKind);

            // An environment mismatch ends the session in any state, because retrying cannot
            // succeed with a different map set or version.
            if (IsEnvironmentMismatchError(err))
            {
                session.StatusMessage = CsrLoc.T(
                    "status.env_mismatch",
                    _gw.GameVersion,
                    _gw.MapSetHash
                );
                PcsrLog.LogWarning("[PeakCSR] 房间环境不一致 (地图集/版本), 本机 mapSetHash=" + _gw.MapSetHash + ", gameVersion=" + _gw.GameVersion
                    + " | " + err);
                _owner.TearDownSession("env_mismatch");
                session.Notify();
                return;
            }

            // In the search phase a failed poll only waits 2.5 seconds, but a failed create or
            // join tears the session down.
            if (session.State == CsMatchState.SearchingLobby)
            {
                // 搜房阶段：大厅轮询失败只记录错误，等下一次轮询重试；房间操作失败则拆会话
                session.StatusMessage = CsrLoc.T("status.error", err);
                if (pollOp)
                    PcsrLog.LogWarning("[PeakCSR] 大厅轮询失败, 稍后重试: " + err);
                else
                {
                    PcsrLog.LogWarning("[PeakCSR] 房间操作失败 (" + opKind + "): " + err);
                    _owner.TearDownSession("room_op_failed");
                }
                session.NextLobbyPollTime = Time.realtimeSinceStartup + MatchSession.LobbyPollIntervalSeconds;
                session.Notify();
                return;
            }

            // 瞬态网络异常：不立刻解队，撤销开赛意图，短时间回退后重试。
            // 重试超限才拆会话。
            if (IsTransientNetworkError(err))
            {
                // Transient errors get five retries with a linear backoff: 2, 4, 6, 8 and 10
                // seconds for tries one to five. The sixth error falls through to teardown.
                session.LobbyErrorRetries++;
                if (session.LobbyErrorRetries <= MatchSession.MaxTransientLobbyRetries)
                {
                    float backoff = Mathf.Min(2f * session.LobbyErrorRetries, 10f);
                    session.NextLobbyRetryAt = Time.realtimeSinceStartup + backoff;
                    // 撤销该次开赛意图，让下一轮重新决策
                    session.HostStartRequested = false;
                    session.StartCountdownUntil = -1f;
                    session.StartAttemptAt = -1f;
                    session.LastCountdownShown = -1f;
                    session.NextHandshakeSendTime = 0f;

                    session.StatusMessage = CsrLoc.T("status.network_retrying", Mathf.CeilToInt(backoff));
                    PcsrLog.LogWarning("[PeakCSR] 开赛请求遇到瞬态网络错误，" + Mathf.CeilToInt(backoff) + "s 后重试 ("
                        + session.LobbyErrorRetries + "/" + MatchSession.MaxTransientLobbyRetries + "): " + err);
                    session.Notify();
                    return;
                }

                PcsrLog.LogWarning("[PeakCSR] 瞬态网络错误连续 " + session.LobbyErrorRetries + " 次仍未成功，放弃当前房间: " + err);
            }

            // 其它失败 → 解除队列，回到待机
            session.StatusMessage = CsrLoc.T("status.error", err);
            PcsrLog.LogWarning("[PeakCSR] 匹配服务异常: " + err);
            _owner.TearDownSession("lobby_error");
            session.Notify();
        }

        /// <summary>判断错误是否是 MapSetHash/版本 不一致</summary>
        private static bool IsEnvironmentMismatchError(string err)
        {
            if (string.IsNullOrEmpty(err)) return false;
            return err.IndexOf("version mismatch", StringComparison.OrdinalIgnoreCase) >= 0
                || err.IndexOf("mapSetHash", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>判断错误是否是瞬态网络异常 (SSL/TLS 握手/连接失败/超时)</summary>
        private static bool IsTransientNetworkError(string err)
        {
            if (string.IsNullOrEmpty(err)) return false;
            string e = err.ToLowerInvariant();
            return e.Contains("ssl") || e.Contains("tls") || e.Contains("certificate")
                || e.Contains("cannot connect")
                || e.Contains("connection reset") || e.Contains("timeout") || e.Contains("timed out")
                || e.Contains("no connection")
                || e.Contains("failed to connect") || e.Contains("unreachable")
                || e.Contains("network");
        }
    }
}
