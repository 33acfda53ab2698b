/*
 * IRankedPeakGateway over the race add-on and the game. Room operations call RaceService inside a
 * PcsrInternalAction scope, so the live-race isolation patches let the add-on's own actions through;
 * room creation also runs inside RankedBanUploadShield and writes the room magic (format, ascent,
 * rated) into the room's auto-end value. Race snapshots and chat entries are re-raised from the race
 * add-on's static events. System chat lines go to the add-on's chat log, queued while it is not up.
 * Route geometry is read from the loaded level's progress points and campfires (campfire positions
 * are cached per scene until InvalidateAnchorCache). Authoritative run time, splits and integrity come
 * from the run the race add-on timed and stored for that seed and level.
 */
using System;
using System.Collections.Generic;
using RankedPeak.Live;
using RankedPeak.Models;
using RankedPeak.Services;
using RankedPeak.Timer;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace PeakCSR
{
    /// <summary>
    /// RANKED 网关实现: 房间操作包在 PcsrInternalAction 作用域里 (建房另加黑名单屏蔽),
    /// 路线几何取自当前地图的进度点与篝火, 权威成绩取自 RANKED 自己计时并存档的那一局。
    /// </summary>
    public sealed class RankedPeakGateway : IRankedPeakGateway
    {
        /// <summary>对手实时帧多久没更新就不算新鲜 (秒)。</summary>
        public const float HeartbeatStaleSeconds = 5f;
        /// <summary>聊天未就绪时最多排队的系统提示条数。</summary>
        private const int MaxPendingSystemLines = 50;

        /// <summary>
        /// Re-raised from RaceService.RaceUpdated through OnRaceUpdated; an exception thrown by a
        /// subscriber is caught and logged there.
        /// </summary>
        public event Action<RaceInfo> RaceUpdated;
        public event Action<ChatEntry> ChatEntryReceived;

        /// <summary>
        /// Read only by CreateRace; when unset, the room format falls back to StandardAllPeak.
        /// </summary>
        public Func<PcsrRuleFormat> CoordinatorFormat { get; set; }
        /// <summary>
        /// When unset, CreateRace treats the room as rated.
        /// </summary>
        public Func<bool> CoordinatorRated { get; set; }

        /// <summary>
        /// System lines waiting for ChatAvailable; capped at MaxPendingSystemLines by dropping the
        /// oldest line first.
        /// </summary>
        private readonly Queue<string> _pendingSystem = new Queue<string>();
        /// <summary>
        /// Used only by PickRandomAuthenticLevel.
        /// </summary>
        private readonly System.Random _rng = new System.Random();

        // 篝火位置缓存 (慢扫描): 按场景句柄失效。 / Campfire positions by boundary index, per scene.
        private readonly Dictionary<int, SegmentPoint> _campfires = new Dictionary<int, SegmentPoint>();
        /// <summary>
        /// Handle of the scene whose campfires fill _campfires; int.MinValue matches no scene
        /// handle, so the next lookup clears the cache and rebinds it to the active scene.
        /// </summary>
        private int _campfireScene = int.MinValue;

        /// <summary>
        /// Each constructed gateway adds its own handlers to the add-on's static events.
        /// </summary>
        public RankedPeakGateway()
        {
            // 原版层的静态事件转成网关实例事件。 / Re-raise the add-on's static events.
            RaceService.RaceUpdated += OnRaceUpdated;
            RaceLiveConnection.ChatEntryReceived += OnChatEntry;
        }

        /// <summary>
        /// Handlers are called only while someone is subscribed, and their exceptions are logged
        /// instead of escaping into the add-on's event raise.
        /// </summary>
        private void OnRaceUpdated(RaceInfo race)
        {
            // The delegate is copied to a local so the null check and the call see the same
            // subscriber list.
            Action<RaceInfo> h = RaceUpdated;
            if (h == null) return;
            try { h(race); }
            catch (Exception e) { PcsrLog.LogError("[PeakCSR] 房间快照处理异常: " + e); }
        }

        /// <summary>
        /// Same pattern as OnRaceUpdated, for chat entries from the live connection.
        /// </summary>
        private void OnChatEntry(ChatEntry entry)
        {
            // Copied to a local for the same reason as in OnRaceUpdated.
            Action<ChatEntry> h = ChatEntryReceived;
            if (h == null) return;
            try { h(entry); }
            catch (Exception e) { PcsrLog.LogError("[PeakCSR] 聊天条目处理异常: " + e); }
        }

        // ───────────── 状态 / state ─────────────

        private static RaceService Svc => RaceService.Instance;

        /// <summary>
        /// Needs the race service, a live connection instance and a non-empty Steam id; MySteamId
        /// turns a null id into "".
        /// </summary>
        public bool ServiceAvailable => Svc != null && RaceLiveConnection.Instance != null && !string.IsNullOrEmpty(MySteamId);

        /// <summary>
        /// True for a current race with any Status other than exactly "finished" (ordinal,
        /// case-sensitive comparison).
        /// </summary>
        public bool InRace
        {
            get
            {
                RaceInfo r = CurrentRace;
                return r != null && r.Status != "finished";
            }
        }

        /// <summary>
        /// True only when a current race exists and its Status is "finished"; with no race, InRace
        /// and RaceIsOver are both false.
        /// </summary>
        public bool RaceIsOver
        {
            get
            {
                RaceInfo r = CurrentRace;
                return r != null && r.Status == "finished";
            }
        }

        /// <summary>
        /// False while the race service is missing.
        /// </summary>
        public bool IsHost => Svc != null && Svc.IsHost;
        public bool LiveConnected => RaceLiveConnection.Instance != null && RaceLiveConnection.Instance.IsConnected;
        public bool LiveActive => RaceLiveConnection.Instance != null && RaceLiveConnection.Instance.IsActive;
        public RaceInfo CurrentRace => Svc != null ? Svc.CurrentRace : null;
        public RaceInfo LastFinishedRace => Svc != null ? Svc.LastFinishedRace : null;
        public RaceParticipant Self => Svc != null ? Svc.Self : null;
        public string MySteamId => SteamIdentity.GetSteamId64() ?? "";
        public string GameVersion => MapCatalog.GameVersion ?? "";
        public string MapSetHash => MapCatalog.CatalogHash;
        /// <summary>
        /// 0 when no RaceTimer exists, which callers cannot tell apart from a timer at zero.
        /// </summary>
        public long TimerElapsedMs => RaceTimer.Instance != null ? RaceTimer.Instance.CurrentElapsedMs : 0L;
        /// <summary>
        /// Reports Idle when no RaceTimer exists.
        /// </summary>
        public TimerState TimerState => RaceTimer.Instance != null ? RaceTimer.Instance.State : TimerState.Idle;
        public long? MsUntilStart => Svc != null ? Svc.MsUntilStart : null;

        /// <summary>
        /// Falls back to the last finished race when there is no current one, and gives 0 when
        /// neither exists.
        /// </summary>
        public int AutoEndSecondsApprox
        {
            get
            {
                // The current race takes priority over the last finished one.
                RaceInfo r = CurrentRace ?? LastFinishedRace;
                if (r == null) return 0;
                // 首位完赛后服务端给出剩余毫秒; 否则按房间设定的自动结束时长。
                long ms = r.MsUntilAutoEnd ?? r.AutoEndMs;
                // Rounds up to whole seconds and clamps negatives to 0, e.g. 90500 ms gives 91 and
                // -300 ms gives 0.
                return (int)Math.Ceiling(Math.Max(0L, ms) / 1000.0);
            }
        }

        // ───────────── 房间操作 / room operations ─────────────

        public void FetchLobbies(Action<List<RaceLobbyEntry>, int> onDone, Action<string> onError)
        {
            // Each room operation reads the service once into a local, so the null check and the
            // call use the same instance.
            RaceService svc = Svc;
            // Without a service, the error callback gets the fixed message and the add-on is never
            // called.
            if (svc == null) { Fail(onError, "race service unavailable"); return; }
            // A null lobby list becomes an empty one, and the count passed on is always that
            // list's length; onError goes to the add-on unchanged.
            svc.FetchLobbies(list =>
            {
                List<RaceLobbyEntry> l = list ?? new List<RaceLobbyEntry>();
                if (onDone != null) onDone(l, l.Count);
            }, onError);
        }

        public void JoinRace(string inviteCode, Action<RaceInfo> onJoined, Action<string> onError)
        {
            RaceService svc = Svc;
            if (svc == null) { Fail(onError, "race service unavailable"); return; }
            // End runs in finally, so the scope is closed even when JoinRace throws.
            PcsrInternalAction.Begin();
            try { svc.JoinRace(inviteCode, onJoined, onError); }
            finally { PcsrInternalAction.End(); }
        }

        public void CreateRace(int seed, int levelIndex, int ascent, int route, bool isPublic, Action<RaceInfo> onCreated, Action<string> onError)
        {
            RaceService svc = Svc;
            if (svc == null) { Fail(onError, "race service unavailable"); return; }
            // Format and rated flag are sampled once, when the room is created.
            PcsrRuleFormat format = CoordinatorFormat != null ? CoordinatorFormat() : PcsrRuleFormat.StandardAllPeak;
            bool rated = CoordinatorRated == null || CoordinatorRated();
            // 房间 Magic: 赛制 + 上升 + 计分写进自动结束毫秒。 / The room magic rides in the auto-end value.
            int magic = RoomMagicCodec.GetMagicAutoEndMs(format, ascent, rated);
            PcsrLog.LogInfo("[PeakCSR] 建房: seed=" + seed + " level=" + levelIndex + " ascent=" + ascent + " route=" + route
                + " 公开=" + isPublic + " magic=" + magic);
            // Both scopes open before the call and close in reverse order in finally, so a
            // throwing CreateRace leaves neither open.
            PcsrInternalAction.Begin();
            RankedBanUploadShield.Begin();
            try
            {
                // 1v1: 两席, 不复活, 盲种, 不开原版幽灵 (观战由补丁放开), 无语音, 无自定义规则。
                svc.CreateRace(seed, levelIndex, ascent, route, isPublic, false, 2, false, true, magic,
                    false, false, null, onCreated, onError);
            }
            finally
            {
                // Shield closes before the internal-action scope, mirroring the opening order.
                RankedBanUploadShield.End();
                PcsrInternalAction.End();
            }
        }

        public void LeaveRace()
        {
            RaceService svc = Svc;
            // Unlike the operations with callbacks, a missing service is ignored here without any
            // report.
            if (svc == null) return;
            PcsrInternalAction.Begin();
            try { svc.LeaveRace(); }
            finally { PcsrInternalAction.End(); }
        }

        public void StartRace(Action<string> onError)
        {
            RaceService svc = Svc;
            if (svc == null) { Fail(onError, "race service unavailable"); return; }
            PcsrInternalAction.Begin();
            try { svc.StartRace(onError); }
            finally { PcsrInternalAction.End(); }
        }

        public void Forfeit()
        {
            RaceService svc = Svc;
            // Like LeaveRace, a missing service is ignored silently.
            if (svc == null) return;
            PcsrInternalAction.Begin();
            try { svc.Forfeit(); }
            finally { PcsrInternalAction.End(); }
        }

        public void SetPublic(bool isPublic, Action<string> onDone)
        {
            RaceService svc = Svc;
            // onDone doubles as the error channel: it receives the message when the service is
            // missing.
            if (svc == null) { Fail(onDone, "race service unavailable"); return; }
            PcsrInternalAction.Begin();
            try { svc.SetPublic(isPublic, onDone); }
            finally { PcsrInternalAction.End(); }
        }

        public void RemoveParticipant(string steamId, string name, Action<string> onDone)
        {
            RaceService svc = Svc;
            if (svc == null) { Fail(onDone, "race service unavailable"); return; }
            PcsrInternalAction.Begin();
            // The false passed here is a fixed argument of the add-on call; steamId and name are
            // forwarded unchanged.
            try { svc.RemoveParticipant(steamId, name, false, onDone); }
            finally { PcsrInternalAction.End(); }
        }

        /// <summary>
        /// Any exception from the error callback is logged, so the gateway method that called Fail
        /// never throws because of it.
        /// </summary>
        private static void Fail(Action<string> cb, string message)
        {
            if (cb == null) return;
            try { cb(message); }
            catch (Exception e) { PcsrLog.LogWarning("[PeakCSR] 网关错误回调异常: " + e.Message); }
        }

        // ───────────── 聊天 / chat ─────────────

        public bool SendChat(string body)
        {
            // False when no live connection exists; otherwise the connection's own result is
            // returned.
            RaceLiveConnection conn = RaceLiveConnection.Instance;
            return conn != null && conn.SendChat(body);
        }

        public void PushSystemChat(string text)
        {
            // Null or empty text is dropped, neither queued nor shown.
            if (string.IsNullOrEmpty(text)) return;
            // While chat is down, the queue keeps the newest 50 lines: at the cap, the oldest is
            // dequeued before the new one is added.
            if (!ChatAvailable())
            {
                // 聊天未就绪: 先排队, 由 TickPendingSystemChat 补发。 / Queue until the chat is up.
                if (_pendingSystem.Count >= MaxPendingSystemLines) _pendingSystem.Dequeue();
                _pendingSystem.Enqueue(text);
                return;
            }
            // Queued lines go out first, so the chat shows lines in the order they were pushed.
            FlushPendingSystemChat();
            ChatLog.AddSystem(text);
        }

        /// <summary>
        /// Delivers queued lines once chat becomes available; it does nothing when the queue is
        /// empty or chat is still down.
        /// </summary>
        public void TickPendingSystemChat()
        {
            if (_pendingSystem.Count == 0 || !ChatAvailable()) return;
            FlushPendingSystemChat();
        }

        private void FlushPendingSystemChat()
        {
            while (_pendingSystem.Count > 0) ChatLog.AddSystem(_pendingSystem.Dequeue());
        }

        /// <summary>原版聊天层已就绪 (实时连接服务已创建)。</summary>
        private static bool ChatAvailable()
        {
            // Only the existence of the live connection instance is checked, not whether it is
            // connected.
            return RaceLiveConnection.Instance != null;
        }

        // ───────────── 地图与路线 / map and route ─────────────

        public int PickRandomAuthenticLevel(int exclude)
        {
            // Chooses a level uniformly, avoiding exclude when there are at least two levels; with
            // zero or one level it returns 0 regardless of exclude.
            int n = MapCatalog.LevelCount;
            if (n <= 0) return 0;
            if (n == 1) return 0;
            int pick = _rng.Next(n);
            // The reroll shifts by 1..n-1, so it never lands on exclude; with n=5 and exclude=2 it
            // gives 3, 4, 0 or 1, and every other level ends up with a 1/4 chance overall.
            if (pick == exclude) pick = (pick + 1 + _rng.Next(n - 1)) % n;
            return pick;
        }

        /// <summary>
        /// With MiniRunBiomeCount 3 this returns 4, so a roll with that exclusive upper bound
        /// covers routes 1, 2 and 3.
        /// </summary>
        public int SprintBiomeCount()
        {
            // 冲刺路线 1..MiniRunBiomeCount, 骰子上限为开区间。 / Routes 1..N, upper bound exclusive.
            return RunConfigService.MiniRunBiomeCount + 1;
        }

        public string GetBiomeLabel(int levelIndex)
        {
            return MapCatalog.GetBiomeLabel(levelIndex) ?? "";
        }

        public ProgressPointInfo[] GetProgressPoints()
        {
            MountainProgressHandler handler = Singleton<MountainProgressHandler>.Instance;
            // No handler or no point array gives an empty array, never null.
            if (handler == null || handler.progressPoints == null) return new ProgressPointInfo[0];
            MountainProgressHandler.ProgressPoint[] pts = handler.progressPoints;
            ProgressPointInfo[] result = new ProgressPointInfo[pts.Length];
            for (int i = 0; i < pts.Length; i++)
            {
                MountainProgressHandler.ProgressPoint p = pts[i];
                // A null point becomes an entry with an empty title and HasPosition false, so
                // indexes stay aligned with the handler's array.
                ProgressPointInfo info = new ProgressPointInfo { Title = p != null ? (p.title ?? "") : "" };
                // The NADIR check ignores surrounding spaces and letter case.
                info.IsNadir = string.Equals(info.Title.Trim(), "NADIR", StringComparison.OrdinalIgnoreCase);
                if (p != null && p.transform != null)
                {
                    Vector3 pos = p.transform.position;
                    info.HasPosition = true;
                    info.Y = pos.y;
                    info.Z = pos.z;
                }
                result[i] = info;
            }
            return result;
        }

        /// <summary>
        /// 路线 0 (及到顶的迷你跑) = 从山脚到 PEAK; 路线 r (1..MiniRunBiomeCount) = 前 r 个群系, 终点是第 r-1 号篝火。
        /// Route 0 spans every point up to PEAK; a mini run r spans the first r biomes.
        /// </summary>
        public bool TryResolveRouteSpanFor(int route, out int start, out int end)
        {
            // Both outputs are -1 whenever the method returns false.
            start = -1;
            end = -1;
            // Trailing NADIR points are stripped first, so they never become the end of a route.
            ProgressPointInfo[] pts = GetProgressPoints();
            int last = pts.Length - 1;
            while (last > 0 && pts[last].IsNadir) last--;
            // At least two points must remain after stripping, otherwise no span exists.
            if (last < 1) return false;
            start = 0;
            // With points 0..5 left after stripping: route 3, when IsMiniRun(3) holds, ends at
            // point 2; route 0, or a mini-run route above 5, ends at point 5.
            end = RunConfigService.IsMiniRun(route) && route <= last ? route - 1 : last;
            return true;
        }

        /// <summary>
        /// Builds the anchor chain for the span, then appends an exit point when the chain does not
        /// end at a PEAK point.
        /// </summary>
        public bool TryGetRouteAnchors(int route, out ProgressAnchor[] anchors)
        {
            anchors = null;
            int start, end;
            if (!TryResolveRouteSpanFor(route, out start, out end)) return false;
            MountainProgressHandler handler = Singleton<MountainProgressHandler>.Instance;
            if (handler == null || handler.progressPoints == null) return false;
            List<ProgressAnchor> list = new List<ProgressAnchor>();
            // The handler's array is read again here, so points without a transform are skipped
            // and the chain can be shorter than the span.
            for (int i = start; i <= end; i++)
            {
                MountainProgressHandler.ProgressPoint p = handler.progressPoints[i];
                if (p == null || p.transform == null) continue;
                Vector3 pos = p.transform.position;
                // Only a point titled PEAK (trimmed, any case) is marked as the summit.
                bool summit = string.Equals((p.title ?? "").Trim(), "PEAK", StringComparison.OrdinalIgnoreCase);
                list.Add(new ProgressAnchor { X = pos.x, Y = pos.y, Z = pos.z, IsSummit = summit });
            }
            // 迷你跑的终点是出口篝火 (或下一个进度点)。 / A mini run ends at its exit campfire.
            bool endsAtSummit = list.Count > 0 && list[list.Count - 1].IsSummit;
            // A chain that already ends at the summit gets no extra exit point.
            if (!endsAtSummit)
            {
                SegmentPoint fire;
                // The campfire leading into point end+1 is preferred; the next progress point
                // itself is the fallback.
                if (TryGetCampfirePoint(end + 1, out fire))
                {
                    // SegmentPoint carries only Y and Z, so a campfire anchor has X fixed at 0.
                    list.Add(new ProgressAnchor { X = 0f, Y = fire.Y, Z = fire.Z, IsSummit = false });
                }
                else if (end + 1 < handler.progressPoints.Length && handler.progressPoints[end + 1] != null
                         && handler.progressPoints[end + 1].transform != null)
                {
                    Vector3 pos = handler.progressPoints[end + 1].transform.position;
                    list.Add(new ProgressAnchor { X = pos.x, Y = pos.y, Z = pos.z, IsSummit = false });
                }
            }
            // Fewer than two anchors cannot form a segment, so anchors stays null and false is
            // returned.
            if (list.Count < 2) return false;
            anchors = list.ToArray();
            return true;
        }

        /// <summary>boundaryIdx = 该篝火推进到的段 (出口进度点下标)。 / The campfire leading into that point.</summary>
        public bool TryGetCampfirePoint(int boundaryIdx, out SegmentPoint point)
        {
            point = default(SegmentPoint);
            // The cache is keyed by the active scene's handle, so loading another scene discards
            // the campfires of the previous one.
            int scene = SceneManager.GetActiveScene().handle;
            if (scene != _campfireScene)
            {
                _campfires.Clear();
                _campfireScene = scene;
            }
            // The object scan runs whenever the cache is empty, so in a scene without campfires
            // every lookup scans again.
            if (_campfires.Count == 0)
            {
                Campfire[] fires = UnityEngine.Object.FindObjectsOfType<Campfire>();
                for (int i = 0; i < fires.Length; i++)
                {
                    Campfire c = fires[i];
                    if (c == null) continue;
                    Vector3 pos = c.transform.position;
                    // Campfires sharing an advanceToSegment value overwrite each other; the last
                    // one in the scan wins.
                    _campfires[(int)c.advanceToSegment] = new SegmentPoint { Y = pos.y, Z = pos.z };
                }
            }
            return _campfires.TryGetValue(boundaryIdx, out point);
        }

        /// <summary>
        /// Forces a fresh scan on the next lookup, even within the same scene.
        /// </summary>
        public void InvalidateAnchorCache()
        {
            _campfires.Clear();
            _campfireScene = int.MinValue;
        }

        public void ClearLiveSplits()
        {
            RaceTimer timer = RaceTimer.Instance;
            if (timer != null) timer.ClearSplits();
        }

        // ───────────── 存活与权威成绩 / liveness and authority ─────────────

        public bool IsOpponentHeartbeatFresh(string steamId)
        {
            RaceLiveConnection conn = RaceLiveConnection.Instance;
            if (conn == null || !conn.IsConnected || string.IsNullOrEmpty(steamId)) return false;
            // The first peer with a matching Steam id decides; it is fresh when its last frame
            // arrived within HeartbeatStaleSeconds of realtimeSinceStartup.
            foreach (KeyValuePair<byte, LiveState> kv in conn.Peers)
            {
                LiveState st = kv.Value;
                if (st == null || st.SteamId != steamId) continue;
                return Time.realtimeSinceStartup - st.ReceivedAt <= HeartbeatStaleSeconds;
            }
            return false;
        }

        /// <summary>
        /// Gives 0 when the add-on has no run for this seed and level.
        /// </summary>
        public long AuthoritativeRunMs(int seed, int levelIndex)
        {
            RunRecord r = FindRun(seed, levelIndex);
            return r != null ? r.TotalMs : 0L;
        }

        public List<RankedSplitRaw> AuthoritativeRunSplits(int seed, int levelIndex)
        {
            RunRecord r = FindRun(seed, levelIndex);
            if (r == null || r.Splits == null || r.Splits.Count == 0) return null;
            // Callers get their own list, so adding or removing entries does not change the stored
            // record.
            return new List<RankedSplitRaw>(r.Splits);
        }

        /// <summary>
        /// Null when no run was found or the run has no integrity data.
        /// </summary>
        public MatchIntegritySummary AuthoritativeRunIntegrity(int seed, int levelIndex)
        {
            RunRecord r = FindRun(seed, levelIndex);
            if (r == null || r.Integrity == null) return null;
            RunIntegrity g = r.Integrity;
            string[] foreign = ItemSpawnAudit.GetSamples();
            List<string> kinds = new List<string>(ExploitGuard.HardKinds);
            MatchIntegritySummary s = new MatchIntegritySummary
            {
                Present = true,
                Version = 1,
                GameElapsedMs = g.GameElapsedMs,
                RealElapsedMs = g.RealElapsedMs,
                ClockRatio = g.RealElapsedMs > 0 ? (double)g.GameElapsedMs / g.RealElapsedMs : 1.0,
                SampleCount = g.Ticks,
                TotalTicks = g.Ticks,
                TimeScaleTicks = g.TimeScaleFrames,
                FlaggedTicks = g.TimeScaleFrames,
                ForceWinEvents = g.ForceWinEvents,
                ReviveEvents = g.ReviveEvents,
                MinTimeScale = g.MinTimeScale,
                MaxTimeScale = g.MaxTimeScale,
                TimeScaleFrames = g.TimeScaleFrames,
                PausedFrames = g.PausedFrames,
                ExploitKinds = kinds.ToArray(),
                ForeignItemSamples = foreign,
            };
            // 结论: 强制胜利 / 外来道具为阻断; 变速为可疑。 / Forced wins and foreign items block; time scaling is suspicious.
            List<string> why = new List<string>();
            // Forced wins, foreign items and any hard exploit kind are blocking.
            if (g.ForceWinEvents > 0) why.Add("force_win");
            if (ItemSpawnAudit.ForeignInjected) why.Add("foreign_items");
            if (kinds.Count > 0) why.Add("exploit");
            // Blocking is fixed before the time-scale check, so time scaling alone marks the run
            // suspicious but not blocking.
            s.Blocking = why.Count > 0;
            // Example: MaxTimeScale 1.2 with no other finding gives Reason "time_scale", Blocking
            // false and Suspicious true; adding a forced win gives "force_win+time_scale" with
            // both true.
            if (g.MaxTimeScale > 1.05f) why.Add("time_scale");
            s.Suspicious = why.Count > 0;
            s.Reason = string.Join("+", why.ToArray());
            return s;
        }

        /// <summary>RANKED 记录的该 seed/关卡的最近一局 (优先内存中的刚完成一局)。</summary>
        private static RunRecord FindRun(int seed, int levelIndex)
        {
            // The timer's just-finished run wins when it matches seed and level; otherwise the
            // latest stored run is looked up.
            RaceTimer timer = RaceTimer.Instance;
            RunRecord last = timer != null ? timer.LastRun : null;
            if (last != null && last.Seed == seed && last.LevelIndex == levelIndex) return last;
            return RunStorageService.FindLatest(seed, levelIndex);
        }
    }
}
