/*
 * The add-on's one façade over the race add-on and the game. Everything the match flow needs from
 * the race layer goes through it: the race room (create, join, leave, start, forfeit, public flag,
 * removal, lobby list), its live state (current and last finished room, own participant, timer, live
 * link, countdown), the live chat (protocol packets out, chat entries in, local system lines), the
 * map and route geometry read from the loaded level (progress points, route spans, anchors, campfire
 * points), and the race add-on's own record of a finished run (time, splits, integrity counters).
 */
using System;
using System.Collections.Generic;
using RankedPeak.Live;
using RankedPeak.Services;
using RankedPeak.Timer;

namespace PeakCSR
{
    /// <summary>
    /// RANKED 网关: 本模组对原版竞速层 (RankedPeak) 与游戏本体的唯一入口。
    /// 房间操作、实时状态、聊天通道、地图/路线几何与权威成绩都经由这里。
    /// </summary>
    public interface IRankedPeakGateway
    {
        // ---- 事件与注入 / events and injection ----

        /// <summary>每次房间快照 (房间消失时为 null)。</summary>
        event Action<RaceInfo> RaceUpdated;
        /// <summary>房间聊天里到达的每一条 (含自己发出的回声, Mine=true)。</summary>
        event Action<ChatEntry> ChatEntryReceived;
        /// <summary>协调器当前赛制 (建房时编码进房间 Magic)。</summary>
        Func<PcsrRuleFormat> CoordinatorFormat { get; set; }
        /// <summary>协调器当前是否计分 (建房时编码进房间 Magic)。</summary>
        Func<bool> CoordinatorRated { get; set; }

        // ---- 状态 / state ----

        bool ServiceAvailable { get; }
        /// <summary>在房间里且本局尚未结束。</summary>
        bool InRace { get; }
        /// <summary>在房间里且房间已结束 (finished)。</summary>
        bool RaceIsOver { get; }
        bool IsHost { get; }
        bool LiveConnected { get; }
        bool LiveActive { get; }
        RaceInfo CurrentRace { get; }
        RaceInfo LastFinishedRace { get; }
        RaceParticipant Self { get; }
        string MySteamId { get; }
        string GameVersion { get; }
        string MapSetHash { get; }
        long TimerElapsedMs { get; }
        TimerState TimerState { get; }
        long? MsUntilStart { get; }
        /// <summary>房间在首位完赛后自动关闭前的大约秒数。</summary>
        int AutoEndSecondsApprox { get; }

        // ---- 房间操作 / room operations ----

        void FetchLobbies(Action<List<RaceLobbyEntry>, int> onDone, Action<string> onError);
        void JoinRace(string inviteCode, Action<RaceInfo> onJoined, Action<string> onError);
        void CreateRace(int seed, int levelIndex, int ascent, int route, bool isPublic, Action<RaceInfo> onCreated, Action<string> onError);
        void LeaveRace();
        void StartRace(Action<string> onError);
        void Forfeit();
        /// <summary>onDone 成功时收到 null, 失败时收到错误文本。</summary>
        void SetPublic(bool isPublic, Action<string> onDone);
        /// <summary>房主移出参赛者; onDone 成功时收到 null, 失败时收到错误文本。</summary>
        void RemoveParticipant(string steamId, string name, Action<string> onDone);

        // ---- 聊天 / chat ----

        /// <summary>经实时通道发出一行 (协议包); 通道不可用时返回 false。</summary>
        bool SendChat(string body);
        /// <summary>本机系统提示行 (聊天暂不可用时先排队)。</summary>
        void PushSystemChat(string text);
        void TickPendingSystemChat();

        // ---- 地图与路线 / map and route ----

        int PickRandomAuthenticLevel(int exclude);
        /// <summary>冲刺路线骰子的开区间上限 (路线 1..N-1)。</summary>
        int SprintBiomeCount();
        string GetBiomeLabel(int levelIndex);
        ProgressPointInfo[] GetProgressPoints();
        bool TryResolveRouteSpanFor(int route, out int start, out int end);
        bool TryGetRouteAnchors(int route, out ProgressAnchor[] anchors);
        bool TryGetCampfirePoint(int boundaryIdx, out SegmentPoint point);
        void InvalidateAnchorCache();
        void ClearLiveSplits();

        // ---- 存活与权威成绩 / liveness and authority ----

        bool IsOpponentHeartbeatFresh(string steamId);
        long AuthoritativeRunMs(int seed, int levelIndex);
        List<RankedSplitRaw> AuthoritativeRunSplits(int seed, int levelIndex);
        MatchIntegritySummary AuthoritativeRunIntegrity(int seed, int levelIndex);
    }
}
