/*
 * Runs one-on-one ranked matches around a single current MatchSession, and keeps the player's
 * preferred format, ascent and rated choice for the next session. UI entry points (queue, private
 * room, join by code, practice handoff, forfeit, leave) pass a chain of gates before
 * StartNewSession replaces the session; the sub-services built in the constructor all get this
 * coordinator and the same gateway. Gateway race updates and chat packets come in through
 * OnRaceUpdated and OnLiveChatReceived, which feed opponent identity, votes and results into the
 * session and into MatchSettlementService. Each frame, TickGlobalServices and TickActiveSession
 * drive the phase machine, peak and death detection, the start countdown, the watchdogs and the
 * guardian, reroll and handshake ticks. TearDownSession is the one place the session is dropped,
 * and it settles an unsettled in-map match first.
 */
#nullable disable
using System;
using System.Collections.Generic;
using PeakCSR.Practice;
using RankedPeak.Services;
using RankedPeak.Timer;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PeakCSR
{
    /// <summary>
    /// CSR 1v1 排位的中枢服务。
    /// 负责接管状态机，串联匹配管理、特征码握手、速通投票、防断连守护及单人锁定结算。
    /// </summary>
    public sealed class MatchCoordinator : IDisposable
    {
        /// <summary>
        /// The constructor sets this and Dispose clears it only while it still points at the
        /// disposing object. The static gates below read it, so they answer false (or "not ready")
        /// when no coordinator exists.
        /// </summary>
        private static MatchCoordinator _instance;

        /// <summary>
        /// The same gateway instance is handed to every sub-service built in the constructor, so
        /// they all see one race, one chat stream and one host flag.
        /// </summary>
        public readonly IRankedPeakGateway Gateway;
        public readonly LobbyMatchmaker Matchmaker;
        public readonly HandshakeNegotiator Handshake;
        public readonly RerollVoteManager Reroll;
        public readonly ConnectivityGuardian Guardian;
        public readonly MatchSettlementService Settlement;
        public readonly PlayerProfileBridge Profile;

        // 本机插件版本与协议版本 (握手版本闸门用)。
        private const string LocalPluginVersion = PluginInfo.PLUGIN_VERSION;
        /// <summary>
        /// Passed with LocalPluginVersion into PcsrVersionGate.Evaluate. A different number
        /// reported by the opponent's handshake can produce a ProtocolMismatch verdict that blocks
        /// the start.
        /// </summary>
        private const int LocalProtocolVersion = 2;

        // 预备匹配赛制与积分设置 (允许主菜单 UI 跨类绑定交互)。
        private PcsrRuleFormat _preferredFormat;
        /// <summary>
        /// Always stored already normalized for _preferredFormat by ApplyFormat or ApplyAscent, and
        /// mirrored into that format's slot in _ascentPerFormat.
        /// </summary>
        private int _preferredAscent = 0;

        // 当前匹配会话
        private MatchSession _currentSession;

        // 状态机与房间事件监听标识
        private readonly SessionPhaseMachine _phaseMachine;
        /// <summary>
        /// Makes HookRaceEvents subscribe only once, and lets Dispose unsubscribe only what was
        /// actually subscribed.
        /// </summary>
        private bool _raceEventsHooked;

        // 内部 rematch 拆场标识: 由 RerollVoteManager 在换图流程里置 true,
        // 据此放行 LeaveMatch / Queue1v1 的换图流程锁。
        private bool _internalRematchTeardown;

        // 换图投票冷却/锁定: 记录下次允许弹"投票进行中"系统提示的时间。
        // 冷却防止用户连续按键冲掉其他 SYS 公告。
        private float _nextRerollLockHintAt = -1f;

        // 换图重开 (Immediate 模式): 旋转房间前记下的赛制快照, 重新排队时只在配置一致时接受原对手。
        private PcsrRuleFormat _rematchExpectFormat;
        /// <summary>
        /// Together with _rematchExpectFormat and _rematchExpectRated, this forms the snapshot that
        /// TryTakeRematchExpectation compares against the new session's normalized settings; any
        /// difference drops the expected opponent.
        /// </summary>
        private int _rematchExpectAscent;
        /// <summary>
        /// Written only by ArmRematchExpectation; meaningful only while _rematchExpectSteamId is
        /// non-empty.
        /// </summary>
        private bool _rematchExpectRated;

        // 上次看到的云端最低支持版本; 变化时重新评估版本闸门。
        private string _lastKnownCloudMin;

        /// <summary>系统启动阶段持有的全局唯一实例。</summary>
        public static MatchCoordinator Instance => _instance;

        /// <summary>
        /// May stay null. In that case BlockedByOutdatedVersion lets everything through,
        /// TickVersionReevaluate does nothing, the cloud minimum counts as empty, and no cloud Elo
        /// lookup happens for the opponent.
        /// </summary>
        public LadderSyncService Ladder { get; set; }

        // 预备匹配赛制与积分设置 (默认计分)。
        private bool _preferredIsRated = true;
        /// <summary>
        /// 每个赛制各自记住的"最近选择"难度档位, 切换赛制时按该赛制取回。
        /// 默认取各赛制的 AscentBounds.GetDefault。
        /// 顺序与 AscentBounds.FormatIndex 对齐: 0=StandardAllPeak, 1=HardcoreAscent4, 2=BiomeSprint。
        /// </summary>
        private readonly int[] _ascentPerFormat =
        {
            AscentBounds.GetDefault(PcsrRuleFormat.StandardAllPeak),
            AscentBounds.GetDefault(PcsrRuleFormat.HardcoreAscent4),
            AscentBounds.GetDefault(PcsrRuleFormat.BiomeSprint),
        };

        /// <summary>
        /// 换图流程锁的结束时间 (realtimeSinceStartup)。
        /// 期间禁止一切配置切换, 超时后自然失效。
        /// </summary>
        private float _rerollLockUntil = -1f;

        /// <summary>
        /// 换图重开 (Immediate 模式): 期望的下一个对手 SteamId。
        /// 由 ArmRematchExpectation 设置, 在下一次 StartNewSession 时被消费。
        /// 120 秒超时, 超时后必须丢弃, 否则可能误伤自然匹配。
        /// </summary>
        private string _rematchExpectSteamId = "";
        /// <summary>
        /// A value of -1 means no deadline. HasRematchExpectation and TryTakeRematchExpectation
        /// treat it as expired only when it is positive and already passed.
        /// </summary>
        private float _rematchExpectUntil = -1f;

        // 未建房/未排队时的系统状态; _currentSession 被清掉后仍保留退房原因供大厅 UI 显示 (如"已退出排位")。
        private string _idleStatusMessage = "";

        // 开始排队/加入的意图窗口 (realtimeSinceStartup), StartNewSession 时开启 30 秒。
        private float _queueIntentUntil = -1f;

        /// <summary>
        /// Claims the static instance before building the sub-services, so anything they read
        /// through Instance during construction already sees this coordinator. A previous instance
        /// is replaced without being disposed.
        /// </summary>
        public MatchCoordinator(IRankedPeakGateway gateway, PlayerProfileBridge profile)
        {
            _instance = this;
            Gateway = gateway;
            Profile = profile;
            Matchmaker = new LobbyMatchmaker(gateway, this);
            Handshake = new HandshakeNegotiator(gateway, this);
            Reroll = new RerollVoteManager(gateway, this);
            Guardian = new ConnectivityGuardian(gateway, this);
            Settlement = new MatchSettlementService(gateway, this);

            // 状态机装配: 将各阶段子类挂载到阶段机
            _phaseMachine = new SessionPhaseMachine(new IdlePhase());
            // Only the searching, waiting and loading states get phase objects here; the IdlePhase
            // passed to the machine's constructor covers the rest, and the machine is ticked from
            // TickActiveSession.
            _phaseMachine.Register(CsMatchState.SearchingLobby, new SearchingPhase(this));
            _phaseMachine.Register(CsMatchState.WaitingOpponent, new WaitingPhase(this));
            _phaseMachine.Register(CsMatchState.LoadingLevel, new LoadingPhase(this));
            
            // Subscriptions are made once here. Nothing else calls HookRaceEvents, so after
            // Dispose this object stays unsubscribed.
            HookRaceEvents();

            // 绑定服务给游戏主线程判定特征码魔数
            gateway.CoordinatorFormat = () => _currentSession != null ? _currentSession.Format : _preferredFormat;
            gateway.CoordinatorRated = () => _currentSession != null ? _currentSession.IsRatedMatch : _preferredIsRated;
        }

        private void HookRaceEvents()
        {
            // A repeated call returns here, so a second subscription can never double every race
            // update and chat packet.
            if (_raceEventsHooked) return;
            _raceEventsHooked = true;
            // 注册房间服务器状态变更与聊天室广播事件
            Gateway.RaceUpdated += OnRaceUpdated;
            Gateway.ChatEntryReceived += OnLiveChatReceived;
        }

        public void Dispose()
        {
            if (_raceEventsHooked)
            {
                _raceEventsHooked = false;
                Gateway.RaceUpdated -= OnRaceUpdated;
                Gateway.ChatEntryReceived -= OnLiveChatReceived;
            }
            // The reference check keeps a coordinator created later from having its instance wiped
            // by an older one being disposed.
            if (ReferenceEquals(_instance, this)) _instance = null;
        }

        /// <summary>
        /// 判定当前游戏房间是否确定属于 CSR 1v1 对局且必须运行底层加速。
        /// </summary>
        public static bool IsCurrentPeakCsrMatch()
        {
            // The static field is read once into a local, so the checks below all work on the same
            // object even if the instance changes meanwhile.
            var instance = _instance;
            if (instance == null) return false;
            // Practice runs are never counted as a ranked match here; IsCurrentCsrRun is the
            // variant that counts them.
            if (PracticeRunFlag.IsActive) return false;

            // With no session, or one still searching or waiting, the answer is false, because
            // those phases are shown by the lobby.
            var session = instance._currentSession;
            if (session == null) return false;
            // 排队/等对手阶段面板已交给大厅接管
            if (session.State == CsMatchState.SearchingLobby || session.State == CsMatchState.WaitingOpponent)
                return false;
            // Any exception from the gateway or the magic-number check is swallowed, and control
            // falls through to the invite-code test.
            try
            {
                // When the current race is null and the session is not Finished, the last finished
                // race is checked instead, so a match whose room just closed still counts.
                var race = instance.Gateway.CurrentRace;
                // 当前房间为空且会话未结束时, 回退到最近一次结束的房间。
                if (race == null && session.State != CsMatchState.Finished)
                    race = instance.Gateway.LastFinishedRace;
                // AutoEndMs carrying the current version's magic value is the main proof that the
                // room is a ranked room of this version.
                if (race != null && RoomMagicCodec.IsCurrentCsrMagicMs(race.AutoEndMs)) return true;
            }
            catch { }
            // Final fallback: any session that holds an invite code counts as a match, even when
            // no race snapshot could be read.
            return !string.IsNullOrEmpty(session.InviteCode);
        }

        /// <summary>
        /// "CSR 运行中"闸门: 练习模式也算, 其余同 IsCurrentPeakCsrMatch。
        /// </summary>
        public static bool IsCurrentCsrRun()
        {
            // Practice short-circuits to true before the ranked checks; otherwise the result is
            // the same as IsCurrentPeakCsrMatch.
            if (PracticeRunFlag.IsActive) return true;
            return IsCurrentPeakCsrMatch();
        }

        public void BeginInternalRematchTeardown()
        {
            // While this flag is true, LeaveMatch skips the reroll lock and Queue1v1 skips it too.
            // The flag stays set until EndInternalRematchTeardown is called, so the two calls must
            // be paired.
            _internalRematchTeardown = true;
        }

        public void EndInternalRematchTeardown()
        {
            _internalRematchTeardown = false;
        }

        /// <summary>
        /// 换图流程是否处于"硬锁"状态。
        /// 任何一方的投票请求 Active 时, 或已进入换图重开流程时, 或换图锁尚未到期时, 修改 UI 即被拒。
        /// </summary>
        public bool RerollFlowLocked
        {
            get
            {
                // The lock has three sources, checked in order: an active vote from either side,
                // an armed rematch on the session, and the timed lock from LockRerollFlow. The
                // timed lock still applies after the session is gone.
                var s = _currentSession;
                if (s != null)
                {
                    if (s.MyRerollVoteActive || s.OppRerollVoteActive)
                    {
                        return true;
                    }
                    // 收到对端 VOTE_YES 后进入换图重开流程, 期间硬锁配置入口, 防止双方配置再次变得不一致。
                    if (s.RerollRematchArmed)
                    {
                        return true;
                    }
                }
                // realtimeSinceStartup keeps running when game time is paused or scaled, so the
                // lock ends on wall-clock time; -1 means no timed lock.
                if (_rerollLockUntil > 0f && UnityEngine.Time.realtimeSinceStartup < _rerollLockUntil)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// 换图重开 (Immediate 模式) 是否仍在等指定对手回来: 期望的对手 SteamId 仍在保留期 (120s) 内。
        /// </summary>
        public bool HasRematchExpectation
        {
            get
            {
                // Only reads the fields. An expired expectation is cleared later, when
                // TryTakeRematchExpectation sees it.
                if (string.IsNullOrEmpty(_rematchExpectSteamId)) return false;
                if (_rematchExpectUntil > 0f && UnityEngine.Time.realtimeSinceStartup > _rematchExpectUntil)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// 锁定切图流程 N 秒, 期间每次修改配置都被拒绝并提示。
        /// 重复调用只延长、绝不缩短。
        /// </summary>
        public void LockRerollFlow(float seconds)
        {
            // A zero or negative duration does nothing. Example: at t=100, a 30 s lock sets the
            // end to 130; a 10 s call at t=110 computes 120 and is ignored, because it would
            // shorten the lock.
            if (seconds <= 0) return;
            float until = UnityEngine.Time.realtimeSinceStartup + seconds;
            if (until > _rerollLockUntil)
            {
                _rerollLockUntil = until;
            }
        }

        /// <summary>
        /// 释放配置锁 (换图重开匹配到原对手或放弃约束时)。
        /// </summary>
        private void ClearRerollFlowLock()
        {
            // Sets the timed lock back to -1. Vote flags and the armed-rematch flag on the session
            // can still keep RerollFlowLocked true.
            _rerollLockUntil = -1f;
        }

        /// <summary>
        /// 换图流程进行中时拒绝配置修改; 提示节流到 3 秒一次, 避免按钮连打刷屏。
        /// </summary>
        private bool BlockedByRerollFlow(string what)
        {
            // Every rejection is logged, but the hint is throttled. Example: a rejection at t=50
            // shows the hint and sets the next hint time to 53; presses at 51 and 52 only log, and
            // the first press at 53 or later shows it again.
            if (!RerollFlowLocked) return false;
            if (UnityEngine.Time.realtimeSinceStartup >= _nextRerollLockHintAt)
            {
                _nextRerollLockHintAt = UnityEngine.Time.realtimeSinceStartup + 3f;
                // The same text goes to the idle status and to system chat, so the lobby UI and
                // the chat both show why the change was refused.
                string reason = CsrLoc.T("status.reroll_locked_flow");
                PublishIdleStatus(reason);
                    try
                {
                    Gateway.PushSystemChat(reason);
                }
                    catch { /* 聊天失败不阻断 UI 切换 */ }
            }
            PcsrLog.LogWarning("[PeakCSR] 换图流程进行中，已拒绝 " + what + "。");
            return true;
        }

        // ===== 私有: 每个赛制各自记住最近一次的难度档位 =====

        /// <summary>
        /// 切到目标赛制时调用: 先把旧赛制的当前难度存回其登记,
        /// 再从新赛制取登记值当 _preferredAscent (取不到就回落到该赛制的默认值)。
        /// </summary>
        private void ApplyFormat(PcsrRuleFormat format)
        {
            // Choosing the format that is already selected only clamps the current ascent again;
            // the per-format slots stay as they are.
            if (_preferredFormat == format)
            {
                // 同赛制: 至少把当前 ascent 校正一遍
                _preferredAscent = NormalizeAscent(format, _preferredAscent);
                return;
            }
            // 1) 旧赛制的当前选择写回其登记
            int oldIdx = AscentBounds.FormatIndex(_preferredFormat);
            // FormatIndex gives a negative index for formats outside the table, and such a
            // format's ascent is simply not remembered.
            if (oldIdx >= 0) _ascentPerFormat[oldIdx] = _preferredAscent;

            _preferredFormat = format;

            // 2) 目标赛制取回上次记住的难度 (没记过就取该赛制默认值)
            int newIdx = AscentBounds.FormatIndex(format);
            // A format that has no slot starts from its default. One that has a slot resumes from
            // it; for example, if the HardcoreAscent4 slot holds 4 and 4 is within its bounds,
            // switching back from StandardAllPeak restores 4.
            int stored = newIdx >= 0 ? _ascentPerFormat[newIdx] : AscentBounds.GetDefault(format);
            _preferredAscent = NormalizeAscent(format, stored);
            // The slot is written back after clamping, so it never holds a value outside the
            // format's bounds.
            if (newIdx >= 0) _ascentPerFormat[newIdx] = _preferredAscent;
        }

        /// <summary>
        /// 难度档位切换: 写当前赛制登记, 下次切回原赛制时取该值。
        /// </summary>
        private void ApplyAscent(int ascent)
        {
            // The ascent is clamped to the current format first; only the clamped value is stored,
            // both in the preference and in the format's slot.
            _preferredAscent = NormalizeAscent(_preferredFormat, ascent);
            int idx = AscentBounds.FormatIndex(_preferredFormat);
            if (idx >= 0) _ascentPerFormat[idx] = _preferredAscent;
        }

        /// <summary>
        /// 把输入 ascent 夹到目标赛制的允许范围; 未知赛制一律回退到该赛制的默认值。
        /// </summary>
        private static int NormalizeAscent(PcsrRuleFormat format, int ascent)
        {
            // For an unknown format the given ascent is ignored and the format's default is
            // returned, instead of being clamped.
            if (!AscentBounds.IsKnownFormat(format))
            {
                return AscentBounds.GetDefault(format);
            }
            return AscentBounds.Clamp(format, ascent);
        }

        /// <summary>
        /// 排队/等对手阶段禁止切赛制、难度、计分: 直接返回 true 由调用方拒绝。
        /// </summary>
        private bool BlockedByActiveQueue(string what)
        {
            // Only the searching and waiting phases block. Other states pass, and those changes
            // are judged by the reroll lock alone.
            MatchSession s = _currentSession;
            if (s == null) return false;
            // Outside of matchmaking the change is allowed here, including while in a match.
            if (s.State != CsMatchState.SearchingLobby && s.State != CsMatchState.WaitingOpponent) return false;
            PcsrLog.LogInfo("[PeakCSR] 匹配进行中，已忽略 " + what + " 的切换请求。");
            return true;
        }

        // ===== 赛制 / 难度 / 计分: 内置"同值短路 + 锁定拒绝"双闸 =====

        /// <summary>
        /// 赛制切换入口: 同值短路; 换图投票 Active / 换图锁还在生效时, 直接拒绝; 排队中也禁止。
        /// </summary>
        public PcsrRuleFormat PreferredFormat
        {
            get => _preferredFormat;
            set
            {
                // Writing the value that is already set skips both guards and still runs
                // ApplyFormat, which only clamps the ascent again; so it is harmless even while
                // locked.
                if (value != _preferredFormat)
                {
                    // The reroll check runs first, so when both the reroll lock and the queue
                    // apply, the player sees the reroll hint.
                    if (BlockedByRerollFlow("切换赛制")) return;
                    if (BlockedByActiveQueue("切换赛制")) return;
                }
                ApplyFormat(value);
            }
        }

        /// <summary>
        /// 难度档位切换入口: 同值短路 + 锁定拒绝。
        /// </summary>
        public int PreferredAscent
        {
            get => _preferredAscent;
            set
            {
                // A repeated value skips the guards and runs ApplyAscent, which clamps it again
                // and stores it in the current format's slot.
                if (value != _preferredAscent)
                {
                    if (BlockedByRerollFlow("切换难度")) return;
                    if (BlockedByActiveQueue("切换难度")) return;
                }
                ApplyAscent(value);
            }
        }

        /// <summary>
        /// 计分开关: 同值短路 + 锁定拒绝。
        /// </summary>
        public bool PreferredIsRated
        {
            get => _preferredIsRated;
            set
            {
                // Unlike format and ascent, a repeated value here just writes the same boolean
                // again.
                if (value != _preferredIsRated)
                {
                    if (BlockedByRerollFlow("切换计分模式")) return;
                    if (BlockedByActiveQueue("切换计分模式")) return;
                }
                _preferredIsRated = value;
            }
        }

        // ===== 主菜单 UI 兼容别名 =====
        // 与 Preferred* 等价: 同一套锁定拒绝守卫, 指向同一份字段。
        public PcsrRuleFormat SelectedFormat
        {
            // The getters read the fields directly; the setters go through the Preferred*
            // properties, so the same lock and queue guards apply.
            get => _preferredFormat;
            set => PreferredFormat = value;
        }

        public int SelectedAscent
        {
            get => _preferredAscent;
            set => PreferredAscent = value;
        }

        public bool IsRatedMatch
        {
            get => _preferredIsRated;
            set => PreferredIsRated = value;
        }

        /// <summary>当前活跃的匹配会话 (公开给大厅/对局场景读取状态与比分)。</summary>
        public MatchSession CurrentSession => _currentSession;

        /// <summary>当前匹配状态快照 (供 UI 显示)。</summary>
        public CsMatchState State => _currentSession?.State ?? CsMatchState.Idle;

        /// <summary>
        /// 当前匹配提示文案 (本地化)。
        /// 会话存在时读会话文本; 会话已 TearDown 时回退到 _idleStatusMessage。
        /// </summary>
        public string StatusMessage
        {
            get
            {
                // The session is read once into a local, so the null check and the read use the
                // same object.
                MatchSession s = _currentSession;
                if (s == null)
                {
                    // After TearDownSession, the text saved in _idleStatusMessage (for example a
                    // ghost-room or left-match message) stays visible until a new session clears
                    // it.
                    return string.IsNullOrEmpty(_idleStatusMessage) ? CsrLoc.T("status.ready") : _idleStatusMessage;
                }
                // An empty session text falls back to the localized ready text, so the UI never
                // shows a blank status.
                return string.IsNullOrEmpty(s.StatusMessage) ? CsrLoc.T("status.ready") : s.StatusMessage;
            }
        }

        /// <summary>大厅排队统计 (CSR 私有)。</summary>
        public CsrQueueStats QueueStats => Matchmaker.QueueStats;

        // 私有云端在线心跳, 由外部注入。
        public CloudPresenceService Presence { get; set; }

        /// <summary>
        /// 当前选择的赛制在 UI 上展示的名字 (含难度档位)。
        /// </summary>
        public string GetCurrentFormatDisplayName()
        {
            // Goes through the Preferred* getters, so it names the menu selection, which may
            // differ from the running session's format.
            return MatchNaming.GetFormatDisplayName(PreferredFormat, PreferredAscent);
        }

        /// <summary>当前匹配队列已进行的秒数。用于状态文案, 不做硬超时。</summary>
        public float QueueElapsedSeconds => _currentSession?.QueueElapsedSeconds ?? 0f;

        /// <summary>投票剩余票期; 没有投票时返回 0。</summary>
        public float RerollVoteRemainingSeconds
        {
            get
            {
                var s = _currentSession;
                // Without a session this reads 0, so UI timers hide themselves once the session is
                // gone.
                return s != null ? s.RerollVoteRemainingSeconds : 0;
            }
        }

        /// <summary>当前主动换图入口是否可用。</summary>
        public bool CanInitiateReroll => _currentSession?.CanInitiateReroll == true;

        /// <summary>主动换图还需要的冷却秒数; 0 = 立即允许或已在对局外。</summary>
        public int RerollUnlockRemainingSeconds
        {
            get
            {
                var s = _currentSession;
                // Without a session there is no cooldown left to show.
                if (s == null) return 0;
                return s.RerollUnlockRemainingSeconds;
            }
        }

        public bool IsInGamePhase
        {
            get
            {
                // LoadingLevel counts as in-game, so the map-loading phase already behaves as part
                // of the match for callers of this property.
                var s = _currentSession;
                return s != null &&
                    (s.State == CsMatchState.LoadingLevel ||
                     s.State == CsMatchState.Countdown ||
                     s.State == CsMatchState.Running);
            }
        }

        // ====== 核心 API 方法: 按钮点击回调 ======

        /// <summary>
        /// 点击 [开始匹配]：直接进入排位匹配队列并自动组装。
        /// </summary>
        public void Queue1v1()
        {
            // Gate order: service, reroll lock, in-match or spectating, outdated version, mods
            // (rated only), then scene. The first gate that fails publishes its reason and stops
            // the queue.
            if (!Gateway.ServiceAvailable)
            {
                PublishIdleStatus(CsrLoc.T("status.not_ready"));
                return;
            }
            // 换图重开 (Immediate 模式) 排队时换图锁可能还在, 此时放行。
            if (_internalRematchTeardown || HasRematchExpectation) { /* immediate 重开配置已对齐, 放行 */ }
            else if (BlockedByRerollFlow("发起匹配")) return;
            // Checked before any session is replaced, so a match in progress can't be dropped by
            // pressing queue again.
            if (BlockedBySpectatingOrInMatch()) return;
            if (BlockedByOutdatedVersion()) return;
            // 计分前先过模组门禁; 读 _preferredIsRated 的局部快照。
            bool rated = _preferredIsRated;
            if (BlockedByUnallowedMods(rated)) return;
            // 场景门禁: 玩家仍停留在对局地图场景时不允许重新排队。
            if (BlockedByForeignScene()) return;
            // strictRuleset true makes OnRaceJoined compare the host's decoded format and ascent
            // with this session's and leave on any difference.
            StartNewSession(_preferredFormat, _preferredAscent, _preferredIsRated, strictRuleset: true);
            var session = _currentSession;
            // StartNewSession always assigns a new session, so the local copy is non-null; it is
            // then put straight into the searching phase.
            session!.State = CsMatchState.SearchingLobby;
            session.PendingFormat = _preferredFormat;
            session.PendingAscent = _preferredAscent;
            // Elapsed time starts at zero; RefreshQueueStatusText rewrites this text on each tick
            // with the real queue time.
            session.StatusMessage = CsrLoc.T("status.searching", MatchNaming.GetFormatDisplayName(_preferredFormat, _preferredAscent), CsrFormat.FormatElapsed(0f));
            PcsrLog.LogInfo("[PeakCSR] 开始搜索 PCSR 1v1 排位队列，当前赛制: " + GetCurrentFormatDisplayName());
            NotifyStateChanged();
            // 发起一次立即的房间拉取
            Matchmaker.TickQueuePoll(session);
        }

        /// <summary>
        /// 创建私人 1v1 自定义房间，不进入公开匹配，仅允许通过生成的邀请码手动加入。
        /// </summary>
        public void CreatePrivate1v1Room()
        {
            // Private rooms skip the mod gate and the in-match or spectating gate; they are always
            // created unrated.
            if (!Gateway.ServiceAvailable)
            {
                PublishIdleStatus(CsrLoc.T("status.not_ready"));
                return;
            }
            if (BlockedByRerollFlow("创建私房")) return;
            if (BlockedByOutdatedVersion()) return;
            // 场景门禁 (私房同理): 建房要求当前不在对局地图场景。
            if (BlockedByForeignScene()) return;
            // No strict ruleset check, because this client hosts the room and sets its ruleset
            // itself.
            StartNewSession(_preferredFormat, _preferredAscent, rated: false, strictRuleset: false);
            Matchmaker.CreateNew1v1Lobby(_currentSession!, false);
        }

        /// <summary>
        /// 输入朋友分享的 PCSR 邀请码/房间号，直接加入该专属排位赛房间。
        /// </summary>
        public void JoinByInviteCode(string code)
        {
            // Gate order matches Queue1v1 except for the in-match or spectating gate. The mod gate
            // uses the current rated preference.
            if (!Gateway.ServiceAvailable)
            {
                PublishIdleStatus(CsrLoc.T("status.not_ready"));
                return;
            }
            if (BlockedByRerollFlow("邀请码加入")) return;
            if (BlockedByOutdatedVersion()) return;
            if (BlockedByUnallowedMods(_preferredIsRated)) return;
            // 场景门禁同 Queue1v1。
            if (BlockedByForeignScene()) return;
            // A code that sanitizes to empty is refused before any session is created, so the
            // current session is left untouched.
            string normalized = PcsrProtocol.SanitizeRoomCode(code);
            if (string.IsNullOrEmpty(normalized))
            {
                PublishIdleStatus(CsrLoc.T("status.code_empty"));
                return;
            }
            // strictRuleset false: the host's ruleset is not compared on joining by code, and
            // whatever room the code points to is accepted (ghost-room and version checks still
            // apply).
            StartNewSession(_preferredFormat, _preferredAscent, _preferredIsRated, strictRuleset: false);
            // The session is captured for the callbacks. If a newer session replaces it before the
            // join completes, OnRaceJoined ignores the late result.
            var session = _currentSession!;
            session.StatusMessage = CsrLoc.T("status.joining_code", normalized);
            PcsrLog.LogInfo("[PeakCSR] 正在通过邀请码加入 1v1 房间: " + normalized);
            NotifyStateChanged();
            Gateway.JoinRace(normalized,
                race => OnRaceJoined(session, race),
                err => Matchmaker.OnLobbyError(session, err, "join"));
        }

        /// <summary>
        /// 练习模式交棒: 以"当前赛制/难度/计分"加入指定排位房 → 通过回调返回交棒结果。
        /// 不受 BlockedByRerollFlow 限制: 这是练习模式自身发起的启动。
        /// </summary>
        public bool BeginMatchFromPractice(string inviteCode, Action<bool, string> onResult)
        {
            // Every exit reports through this wrapper, so the caller gets exactly one result even
            // if both the success and the error paths were to fire.
            Action<bool, string> report = OnceResult(onResult);
            // The code is checked before service availability, so an empty code reports the
            // empty-code message even when the service is down.
            string normalized = PcsrProtocol.SanitizeRoomCode(inviteCode);
            if (string.IsNullOrEmpty(normalized))
            {
                PublishIdleStatus(CsrLoc.T("status.code_empty"));
                report(false, CsrLoc.T("status.code_empty"));
                return false;
            }
            if (!Gateway.ServiceAvailable)
            {
                PublishIdleStatus(CsrLoc.T("status.not_ready"));
                report(false, CsrLoc.T("status.not_ready"));
                return false;
            }
            // 模组门禁: 交棒同样要过本机模组合规, 阻断时宁可留在练习房。
            if (ModGateService.HasConfirmedViolations(out List<ModViolation> practiceViolations))
            {
                // Unlike Queue1v1, this mod check applies whatever the rated preference is,
                // because the handoff session below is always rated.
                string practiceReason = ModSetGuard.Describe(practiceViolations, 3);
                string practiceBlock = CsrLoc.T("status.mod_block", practiceReason);
                PublishIdleStatus(practiceBlock);
                PcsrLog.LogWarning("[PeakCSR] 模组门禁拦截练习交棒: " + practiceReason);
                report(false, practiceBlock);
                return false;
            }
            // 已有会话时先清掉残留。
            if (_currentSession != null)
            {
                // Tearing down an old session may settle it first (loss or void) if it had entered
                // a map and was not finished.
                TearDownSession("practice_handoff");
            }
            PcsrLog.LogInfo("[PeakCSR] 练习模式交棒: 接续加入房间 [" + normalized + "]。");
            // rated: true is forced whatever the preference, and the rematch-expectation check in
            // StartNewSession also compares against true.
            StartNewSession(_preferredFormat, _preferredAscent, rated: true, strictRuleset: false);
            var session = _currentSession!;
            session.PendingFormat = _preferredFormat;
            session.PendingAscent = _preferredAscent;
            session.StatusMessage = CsrLoc.T("status.joining_code", normalized);
            // Marking a room operation in flight makes IsTransitionBusy true for up to 15 s, so a
            // close callback from the old room is ignored during the join.
            session.RoomOpInFlight = true;
            session.RoomOpStartedAt = Time.realtimeSinceStartup;
            NotifyStateChanged();
            Gateway.JoinRace(normalized, race =>
            {
                // Both callbacks clear the in-flight marker and end the practice switch before
                // anything else, so the busy window never outlives the join.
                session.RoomOpInFlight = false;
                session.RoomOpStartedAt = -1f;
                PracticeHandoffGuard.EndSwitch();
                OnRaceJoined(session, race);
                // Success is reported only if OnRaceJoined kept this session current and non-Idle.
                // Its ghost-room, ruleset and version rejections tear the session down, which
                // sends control to the failure branch.
                if (ReferenceEquals(_currentSession, session) && session.State != CsMatchState.Idle)
                    report(true, "");
                else
                {
                    PcsrLog.LogWarning("[PeakCSR] 练习交棒后被幽灵房/赛制校验拒绝。");
                    // The teardown path saves its reason as idle status, and that reason is
                    // forwarded; the ghost-room text is used only when nothing was saved.
                    report(false, string.IsNullOrEmpty(_idleStatusMessage) ? CsrLoc.T("status.ghost_room_skipped") : _idleStatusMessage);
                }
            }, err =>
            {
                // A failed join tears the session down, so the lobby returns to idle with the
                // handoff failure message instead of a searching state.
                session.RoomOpInFlight = false;
                session.RoomOpStartedAt = -1f;
                PracticeHandoffGuard.EndSwitch();
                PcsrLog.LogWarning("[PeakCSR] 练习交棒加入失败: " + err);
                TearDownSession("practice_join_failed");
                PublishIdleStatus(CsrLoc.T("practice.status.handoff_join_failed", err ?? ""));
                report(false, err ?? "");
            });
            // True only means the join request was sent; the real outcome arrives later through
            // onResult.
            return true;
        }

        /// <summary>
        /// The fired flag lives in the closure, so it is shared by every call of the returned
        /// delegate. A null onResult still uses up the single shot, and an exception thrown by the
        /// callback is logged instead of reaching the gateway callback.
        /// </summary>
        private static Action<bool, string> OnceResult(Action<bool, string> onResult)
        {
            bool fired = false;
            return (ok, err) =>
            {
                if (fired) return;
                fired = true;
                if (onResult == null) return;
                try { onResult(ok, err); }
                catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 交棒结果回调异常: " + ex.Message); }
            };
        }

        /// <summary>
        /// 玩家点击 [发起换图投票]：对局中且冷却结束后才可发起。
        /// </summary>
        public void InitiateRerollVote()
        {
            // Silently does nothing without a session, or when a rematch is already armed.
            var session = _currentSession;
            if (session == null) return;
            if (session.RerollRematchArmed) return;
            if (!session.CanInitiateReroll)
            {
                // A positive cooldown means the match is running but too early; zero with
                // CanInitiateReroll false is reported as "not running".
                int remaining = session.RerollUnlockRemainingSeconds;
                Gateway.PushSystemChat(remaining > 0
                    ? CsrLoc.T("chat.reroll.too_early", remaining)
                    : CsrLoc.T("chat.reroll.not_running"));
                return;
            }
            Reroll.InitiateVote(session);
        }

        /// <summary>
        /// 回应对手发来的换图请求。
        /// </summary>
        public void RespondRerollVote(bool accept)
        {
            // Whether the answer is valid (a pending opponent vote, the deadline) is left to
            // RerollVoteManager; only a missing session is filtered here.
            var session = _currentSession;
            if (session == null) return;
            Reroll.RespondVote(session, accept);
        }

        /// <summary>
        /// ESC 退出 / 大厅「退出排位」在离房前调用: 对局生命周期内 (LoadingLevel / Countdown / Running)
        /// 广播 LEAVE 公告让对手立即判胜, 并按判负结算本机。
        /// 无会话时按当前房间的魔数与状态判定是否需要补发 LEAVE。
        /// </summary>
        public void AnnounceVoluntaryLeave()
        {
            // Without a session, the current room alone decides whether a LEAVE still has to be
            // sent.
            var session = _currentSession;
            if (session == null)
            {
                AnnounceLeaveWithoutSession();
                return;
            }
            // No LEAVE is sent after a result, a void or a finished state, so a player leaving
            // from the results screen is not turned into a loss.
            if (session.State == CsMatchState.Finished) return;
            // 作废态或结果已决时不再发 LEAVE 包。
            if (session.MatchVoided || session.VoidSubmitted || session.OutcomeDecided) return;
            // A recorded self-peak time means this player already finished the climb, so leaving
            // now must not turn a possible win into a loss.
            if (session.SelfPeakMs > 0) return;
            // 仅在对局生命周期内才视为中途退出
            if (session.State != CsMatchState.Running &&
                session.State != CsMatchState.Countdown &&
                session.State != CsMatchState.LoadingLevel) return;
            // The LEAVE is sent before the local loss is settled; a failed send is only logged,
            // and the loss is settled either way.
            bool ok = false;
            try { ok = Gateway.SendChat(PcsrProtocol.EncodeLeave()); } catch { }
            PcsrLog.LogInfo("[PeakCSR] 本机主动退出对局 (ESC 返回主菜单)，已向对手广播 LEAVE 宣告: " + (ok ? "成功" : "未送达"));
            // ConcludeLocalLoss returns false when it did not settle; only a true result is
            // logged.
            if (Settlement.ConcludeLocalLoss(session, CsrLoc.T("status.loss.quit")))
            {
                PcsrLog.LogInfo("[PeakCSR] 主动退出已按判负结算。");
            }
        }

        private void AnnounceLeaveWithoutSession()
        {
            try
            {
                var race = Gateway.CurrentRace;
                // Only rooms carrying the current version's magic value get a LEAVE; leaving any
                // other room sends nothing.
                if (race == null || !RoomMagicCodec.IsCurrentCsrMagicMs(race.AutoEndMs)) return;
                // 仅对局进行中的房间才补发 LEAVE
                string status = race.Status ?? "";
                // The race status strings "running", "countdown" and "loading" match the session
                // states that AnnounceVoluntaryLeave treats as mid-match.
                if (status != "running" && status != "countdown" && status != "loading") return;
                bool ok = Gateway.SendChat(PcsrProtocol.EncodeLeave());
                PcsrLog.LogInfo("[PeakCSR] 无会话但在 PCSR 房内退出, 已广播 LEAVE: " + (ok ? "成功" : "未送达"));
            }
            catch { }
        }

        /// <summary>
        /// ESC 菜单“投降”按钮主入口：由游戏暂停/结束界面调用，直接结算。
        /// </summary>
        public void ForfeitMatch()
        {
            // Forfeit needs a session and is refused during the reroll flow, so it can't race a
            // room switch.
            var session = _currentSession;
            if (session == null) return;
            if (BlockedByRerollFlow("投降")) return;
            // Before a room exists, or after the result, there is nothing to forfeit.
            if (session.State == CsMatchState.Idle || session.State == CsMatchState.SearchingLobby || session.State == CsMatchState.Finished) return;
            // While waiting for an opponent, a forfeit behaves like cancelling the queue: no loss
            // is settled and LeaveMatch's own guards apply.
            if (session.State == CsMatchState.WaitingOpponent)
            {
                // 连上服务器但还没开赛: 沿用取消匹配流程。
                LeaveMatch();
                return;
            }
            // The FORFEIT packet goes out while still in the room, before Forfeit or LeaveRace, so
            // the opponent can receive it; a failed send is ignored.
            try { Gateway.SendChat(PcsrProtocol.EncodeForfeit()); } catch { }
            if (Gateway.InRace)
            {
                var race = Gateway.CurrentRace;
                // Only a running race uses the gateway's forfeit path. In any other status, a
                // running local timer is aborted first and then the room is left.
                if (race != null && race.Status == "running")
                {
                    // 使用投降通道，保持房间以发送双方结算
                    Gateway.Forfeit();
                }
                else
                {
                    if (Gateway.TimerState == TimerState.Running)
                    {
                        try { RaceTimer.Instance.AbortRun(); } catch { }
                    }
                    Gateway.LeaveRace();
                }
            }
            // The loss is always settled locally with the forfeit reason, whichever gateway path
            // was taken.
            Gateway.PushSystemChat(CsrLoc.T("chat.forfeit.self"));
            Settlement.ConcludeMatch(session, iWon: false, reason: CsrLoc.T("status.loss.forfeit"));
        }

        // 离开房间并释放资源，回到空闲 Idle 状态 (供大厅 UI 调用)
        public void LeaveMatch()
        {
            // The session is read once; the reroll lock is skipped only while an internal rematch
            // teardown is marked.
            var session = _currentSession;
            // 内部 rematch 拆场放行: 由 RerollVoteManager 在换图流程里用
            // BeginInternalRematchTeardown 临时挂上。
            if (!_internalRematchTeardown && BlockedByRerollFlow("取消匹配/离开房间")) return;
            // 过渡期内来自 UI 的离开请求只能被记下, 由 TickActiveSession 在过渡结束后执行。
            if (session != null && session.TransitionInFlight
                && UnityEngine.Time.realtimeSinceStartup < session.TransitionDeadline)
            {
                // Inside a transition the leave is only recorded. TickActiveSession, or
                // FlushPendingLeaveBeforeNewSession before a new session, carries it out once the
                // deadline passes or the transition ends.
                session.PendingLeaveRequest = true;
                session.StatusMessage = CsrLoc.T("status.leaving");
                session.Notify();
                return;
            }

            // 等对手阶段的房主取消匹配: 先把公开房置为私密。
            if (session != null && session.State == CsMatchState.WaitingOpponent && Gateway.IsHost)
            {
                // Only the host of a room still waiting for an opponent makes it private before
                // leaving; an exception here is logged and the leave goes on.
                try
                {
                    Gateway.SetPublic(false, err =>
                    {
                        PcsrLog.LogInfo("[PeakCSR] 取消匹配: 公开房已置为私密 " + err);
                    });
                }
                catch (System.Exception ex)
                {
                    PcsrLog.LogWarning("[PeakCSR] 取消匹配时置私密失败: " + ex.Message);
                }
            }

            // 离开房间
            if (Gateway.InRace || Gateway.RaceIsOver)
            {
                // The room is left when the race is either live or over, so a finished room is
                // also left instead of lingering.
                Gateway.LeaveRace();
            }
            // TearDownSession may settle a match that entered the map, and it copies the session's
            // status into the idle status, which the next line then overwrites.
            TearDownSession("leave");
            PublishIdleStatus(CsrLoc.T("status.ready")); // LeaveRace 是异步的, 防止 UI 读到空白
            PcsrLog.LogInfo("[PeakCSR] 已离开排位房间并返回待机状态。");
            NotifyStateChanged();
        }

        // ====== 原子工具方法 (供各子服务调用) ======

        /// <summary>
        /// 创建新的会话对象并充入预设赛制积分。
        /// </summary>
        private void StartNewSession(PcsrRuleFormat format, int ascent, bool rated, bool strictRuleset)
        {
            // 开新局前先补做上一局被延后的离开请求。
            FlushPendingLeaveBeforeNewSession();
            // The saved idle reason is wiped, so the new session's text is what StatusMessage
            // shows.
            ClearIdleStatus();
            // 排队/加入意向窗口随会话启动
            MarkQueueIntent();
            // 兜底保证 format+ascent 永远有效。
            int normalized = AscentBounds.IsKnownFormat(format)
                ? AscentBounds.Clamp(format, ascent)
                : AscentBounds.GetDefault(format);
            // NotifyStateChanged is handed to the session as its change callback, so
            // session.Notify and coordinator notifications reach the same listeners.
            _currentSession = new MatchSession(
                Gateway, format, normalized, rated, Time.realtimeSinceStartup, NotifyStateChanged)
            { StrictRulesetJoin = strictRuleset, PendingFormat = format, PendingAscent = normalized };
            _currentSession.AttachSettlement(Settlement);
            MatchTeardownService.EnsureInitialized();

            // 换图重开 (Immediate 模式): 把期望的对手 SteamId 写进新会话。
            if (TryTakeRematchExpectation(format, normalized, rated, _currentSession))
            {
                PcsrLog.LogInfo("[PeakCSR] 换图重开: 本次匹配期望对手 "
                    + PcsrDisplayName.ForLog(_currentSession.ExpectedOpponentSteamId, "") + "。");
            }

            // 重置区段计时器、分段捕获、可疑观察与道具审计。
            ProgressMonotonicState.Reset();
            SplitCapturePatch.ResetTracking();
            ExploitGuard.Reset();
            ItemSpawnAudit.Reset();
            ConsumedItemLedger.Reset();
            // 清掉上一局残留的实时分段
            Gateway.ClearLiveSplits();
        }

        /// <summary>
        /// 主动换图 Immediate 重开前调用: 记录对手 SteamId 与赛制快照, 保留 120 秒。
        /// 若 SteamId 为空则清除期望, 按普通排队处理。
        /// </summary>
        public void ArmRematchExpectation(
            string opponentSteamId, PcsrRuleFormat format, int ascent, bool rated)
        {
            // An empty SteamId clears any older expectation instead of keeping it, so the next
            // queue is a normal one.
            if (string.IsNullOrEmpty(opponentSteamId))
            {
                PcsrLog.LogInfo("[PeakCSR] 换图重开: 对手 SteamId 未知，本次按普通匹配处理。");
                _rematchExpectSteamId = "";
                _rematchExpectUntil = -1f;
                return;
            }
            // Format, ascent and rated are stored as given; TryTakeRematchExpectation compares
            // them against the new session's normalized values.
            _rematchExpectSteamId = opponentSteamId;
            _rematchExpectFormat = format;
            _rematchExpectAscent = ascent;
            _rematchExpectRated = rated;
            _rematchExpectUntil = Time.realtimeSinceStartup + MatchSession.RematchExpectWindowSeconds; // 2 分钟保留期, 覆盖换图全链路。
        }

        /// <summary>
        /// 发现对方与换图前的对手不是同一人时调用: 退出当前房间并回到排队态,
        /// 立即重新拉取房间。由 RejectMismatchedOpponent 在返回 true 时触发。
        /// </summary>
        private void DropMismatchedRematchRoom(MatchSession session)
        {
            // Ignores null or stale sessions, so a mismatch found for a session that was already
            // replaced does not touch the current one.
            if (session == null) return;
            if (!ReferenceEquals(session, _currentSession)) return;
            // 专属错配文案 + 聊天提示, 避免 UI 停在错误的"等对手"状态误导玩家。
            session.StatusMessage = CsrLoc.T("status.reroll_mismatch_requeue");
            Gateway.PushSystemChat(CsrLoc.T("chat.reroll.mismatch_requeue"));
            // Leaving is best effort: an exception is logged, and the session is still reset to
            // searching.
            try { if (Gateway.InRace || Gateway.RaceIsOver) Gateway.LeaveRace(); }
            catch (Exception ex) {
                PcsrLog.LogWarning("[PeakCSR] 换图重开退房失败 (可忽略): " + ex.Message); }
            // 清空对手状态, 回到排队。
            session.OpponentSteamId = "";
            session.OpponentName = "";
            session.OpponentVerified = false;
            session.HandshakeAcked = false;
            session.InviteCode = "";
            session.StartCountdownUntil = -1f;
            session.HostStartRequested = false;
            // Back to searching without calling StartNewSession, so the rematch lock, the expected
            // opponent and the queue timer are all kept.
            session.State = CsMatchState.SearchingLobby;
            session.NextLobbyPollTime = 0f; // 立刻再拉一次房间
            session.Notify();
        }

        /// <summary>
        /// 下一次 StartNewSession 消费换图重开的对手 SteamId 期望。
        /// 若赛制/难度/计分与换图前一致且未超时, 返回 true 并把 SteamId 记入新会话;
        /// 否则丢弃期望, 视为普通匹配。
        /// </summary>
        private bool TryTakeRematchExpectation(
            PcsrRuleFormat format, int ascent, bool rated, MatchSession session)
        {
            // Returns false and leaves the fields alone when there is no expectation; the next two
            // checks clear the fields when they reject.
            if (session == null) return false;
            if (string.IsNullOrEmpty(_rematchExpectSteamId)) return false;
            // Example: armed at t=300 with a deadline of 420; a session started at t=430 finds it
            // expired and becomes a normal match.
            if (_rematchExpectUntil > 0f
                && Time.realtimeSinceStartup > _rematchExpectUntil)
            {
                PcsrLog.LogInfo("[PeakCSR] 换图重开的期望对手已过期，按普通匹配处理。");
                _rematchExpectSteamId = "";
                _rematchExpectUntil = -1f;
                return false;
            }
            // Any change of format, ascent or rated drops the expectation, so the player is never
            // held waiting for an opponent who queued with other settings.
            if (format != _rematchExpectFormat
                || ascent != _rematchExpectAscent
                || rated != _rematchExpectRated)
            {
                PcsrLog.LogInfo("[PeakCSR] 赛制已变更，换图重开的期望对手不再生效。");
                _rematchExpectSteamId = "";
                _rematchExpectUntil = -1f;
                return false;
            }
            // Moves the SteamId onto the session and clears the coordinator copy, so only one
            // session can ever consume a given expectation.
            session.ExpectedOpponentSteamId = _rematchExpectSteamId;
            _rematchExpectSteamId = ""; // 一次性消费, 防止后续匹配复用旧期望。
            _rematchExpectUntil = -1f;
            return true;
        }

        /// <summary>
        /// 收到握手时调用: 发现对方 SteamId 与换图前期望不符时返回 true (由调用方退房重排),
        /// 最多 3 次; 超过后清空期望返回 false, 由调用方继续走普通匹配。
        /// </summary>
        public bool RejectMismatchedOpponent(
            MatchSession session, string opponentSteamId)
        {
            // Returns false (accept) when there is no expectation or the sender's SteamId is
            // unknown.
            if (session == null) return false;
            if (string.IsNullOrEmpty(session.ExpectedOpponentSteamId)) return false;
            if (string.IsNullOrEmpty(opponentSteamId)) return false;
            // Meeting the expected opponent consumes the expectation and removes the timed reroll
            // lock, so configuration changes are allowed again.
            if (string.Equals(opponentSteamId, session.ExpectedOpponentSteamId, StringComparison.Ordinal))
            {
                PcsrLog.LogInfo("[PeakCSR] 换图重开成功: 已重新匹配到原对手。");
                session.ExpectedOpponentSteamId = "";
                ClearRerollFlowLock();
                return false;
            }
            // The counter is increased before the check. Example: the first three wrong opponents
            // return true and the room is dropped each time; the fourth raises the count to 4,
            // which exceeds 3, so the constraint is lifted and that opponent is accepted.
            session.RematchMismatchDrops++;
            if (session.RematchMismatchDrops > MatchSession.MaxRematchMismatchDrops)
            {
                PcsrLog.LogWarning("[PeakCSR] 换图重开已放弃 " + MatchSession.MaxRematchMismatchDrops
                    + " 次不符的对手，解除约束按普通匹配继续。");
                // Giving up clears both the session expectation and any coordinator copy, and
                // removes the timed lock.
                session.ExpectedOpponentSteamId = "";
                _rematchExpectSteamId = "";
                _rematchExpectUntil = -1f;
                ClearRerollFlowLock();
                return false;
            }
            PcsrLog.LogWarning("[PeakCSR] 换图重开: 本次撞到的不是原对手"
                + " (期望 " + PcsrDisplayName.ForLog(session.ExpectedOpponentSteamId, "")
                + ", 实际 " + PcsrDisplayName.ForLog(opponentSteamId, "")
                + ")，退房重排 (第 " + session.RematchMismatchDrops + "/" + MatchSession.MaxRematchMismatchDrops + " 次)。");
            return true;
        }

        /// <summary>在开启新匹配前补做被延后的 LeaveRace 收尾。</summary>
        private void FlushPendingLeaveBeforeNewSession()
        {
            // Does nothing unless the outgoing session holds a deferred leave.
            var session = _currentSession;
            if (session == null) return;
            // 把延后的离开请求真正发出去, 否则后续 JoinRace 可能失败。
            if (!session.PendingLeaveRequest) return;

            // 过渡期内不收尾。
            if (session.TransitionInFlight
                && UnityEngine.Time.realtimeSinceStartup < session.TransitionDeadline)
            {
                // While the transition deadline has not passed, the deferred leave is kept for
                // TickActiveSession instead.
                return;
            }

            // Both flags are cleared before the leave call, so an exception from LeaveRace can't
            // leave the old session marked.
            session.PendingLeaveRequest = false;
            // 兜底清除残留的过渡标记, 防止下局被误判
            session.TransitionInFlight = false;
            try
            {
                // LeaveRace is attempted when the race is live or over; exceptions are swallowed
                // so the new session can still start.
                if (Gateway.InRace || Gateway.RaceIsOver) Gateway.LeaveRace();
            }
            catch { }
            PcsrLog.LogInfo("[PeakCSR] 开新匹配前补做被延后的离开请求。");
        }

        /// <summary>
        /// 销毁当前会话。若对局已进入地图且尚未结算 (也不在换图切房中), 先补做结算:
        /// 已阵亡按判负, 否则按作废。
        /// </summary>
        public void TearDownSession(string reason)
        {
            // The current session is read once; all settlement below acts on it before the field
            // is cleared.
            var session = _currentSession;
            if (session != null)
            {
                try
                {
                    // Settlement is needed only if the map was entered, nothing is finished or
                    // voided yet, and no reroll room switch is under way (which tears down on
                    // purpose).
                    if (session.EnteredMatchSceneOnce && session.State != CsMatchState.Finished && !session.VoidSubmitted
                        && !session.SwitchingRerollRoom && !session.RerollMigrating)
                    {
                        PcsrLog.LogWarning("[PeakCSR] 销毁会话前检测到未结算对局 (" + reason + ")，先补做结算。");
                        // Priority: an already recorded own death gives a DNF loss, then a live
                        // death check settles a death, and anything else voids the match.
                        if (session.SelfDiedConcluded)
                        {
                            Settlement.ConcludeLocalLoss(session, CsrLoc.T("status.loss.dnf"));
                        }
                        else if (IsLocalPlayerDeadInGame())
                        {
                            Settlement.ConcludeSelfDeath(session);
                        }
                        else
                        {
                            Settlement.ConcludeVoid(session, CsrLoc.T("status.void_left_map"));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure in settlement is logged and teardown goes on, so the session is
                    // always cleared.
                    PcsrLog.LogWarning("[PeakCSR] 拆会话前补结算失败: " + ex.Message);
                }
                // 缓存提示文案后再清会话, 否则 UI 会读到空串。
                _idleStatusMessage = session.StatusMessage;
                // The split tracker is cleared here as well as in StartNewSession, so progress
                // from this session can't reach the next one.
                session.Splits.Clear(); // 断开视为本局结束, 防止下局开头仍认为有进度。
            }
            // The field is cleared on every path; with no session, nothing is settled and the idle
            // text is kept.
            _currentSession = null;
            // 让私有在线心跳立刻掉线。
            if (Presence != null) Presence.ReportOffline();
        }

        // ====== 排队前门禁 ======

        /// <summary>本机版本低于云端要求时阻止联机。</summary>
        private bool BlockedByOutdatedVersion()
        {
            // A null Ladder, or an empty block reason, lets the queue through.
            LadderSyncService ladder = Ladder;
            if (ladder == null) return false;
            string reason = ladder.BlockReasonForQueue();
            if (string.IsNullOrEmpty(reason)) return false;
            PublishIdleStatus(reason);
            PcsrLog.LogWarning("[PeakCSR] 版本过低，已阻止联机: " + reason);
            return true;
        }

        /// <summary>本机已有进行中的对局或正在观战时拒绝排队; 判定异常时放行。</summary>
        private bool BlockedBySpectatingOrInMatch()
        {
            // In-match states block first; spectating blocks only when the session is not
            // Finished, so a finished player who is watching may queue again.
            try
            {
                MatchSession session = _currentSession;
                if (session != null &&
                    (session.State == CsMatchState.LoadingLevel ||
                     session.State == CsMatchState.Countdown ||
                     session.State == CsMatchState.Running))
                {
                    string inMatch = CsrLoc.T("status.blocked_in_match");
                    PublishIdleStatus(inMatch);
                    PcsrLog.LogWarning("[PeakCSR] 排队前检测到本机已有进行中的对局 (状态 " + session.State
                        + "，房间=" + session.InviteCode + ")，已拒绝本次排队。");
                    return true;
                }
                if (PcsrLiveRaceGate.IsWatchingOthers() &&
                    (session == null || session.State != CsMatchState.Finished))
                {
                    string spectating = CsrLoc.T("status.blocked_spectating");
                    PublishIdleStatus(spectating);
                    PcsrLog.LogWarning("[PeakCSR] 排队前检测到本机正在观战，已拒绝本次排队 (观战态不能同时参赛)。");
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any exception in these checks lets the queue through instead of blocking it.
                PcsrLog.LogWarning("[PeakCSR] 观战/在局闸门判定异常 (放行): " + ex.Message);
                return false;
            }
        }

        /// <summary>本机仍停留在非 PCSR 房的对局地图场景时拒绝排队; 判定异常时放行。</summary>
        private bool BlockedByForeignScene()
        {
            try
            {
                // Only a match scene blocks, and a scene that belongs to a ranked room is allowed.
                if (!MatchTeardownService.IsInMatchScene()) return false;
                if (PcsrLiveRaceGate.IsPcsrRoom()) return false;
                string sceneName = "";
                // The scene name is read only for the log line; an exception in reading it leaves
                // it empty.
                try { sceneName = SceneManager.GetActiveScene().name ?? ""; } catch { }
                string message = CsrLoc.T("status.blocked_foreign_scene");
                PublishIdleStatus(message);
                try { Gateway.PushSystemChat(message); } catch { }
                PcsrLog.LogWarning("[PeakCSR] 排队前检测到本机仍停留在对局地图场景 [" + sceneName
                    + "]，已拒绝本次排队。玩家需要自己返回主菜单后再匹配 (否则本局无法重载到新地图)。");
                return true;
            }
            catch (Exception ex)
            {
                // As with the other gates, an exception lets the queue through.
                PcsrLog.LogWarning("[PeakCSR] 场景门禁判定异常 (放行): " + ex.Message);
                return false;
            }
        }

        /// <summary>计分赛要求本机无未授权模组。</summary>
        private bool BlockedByUnallowedMods(bool rated)
        {
            // Unrated play never checks mods. For rated play, up to three violations are named in
            // the message.
            if (!rated) return false;
            if (!ModGateService.HasConfirmedViolations(out List<ModViolation> violations)) return false;
            string described = ModSetGuard.Describe(violations, 3);
            string message = CsrLoc.T("status.mod_block", described);
            PublishIdleStatus(message);
            PcsrLog.LogWarning("[PeakCSR] 模组门禁拦截排队: " + described + " (已加载 " + ModGateService.LoadedModCount
                + " 个插件, 违规 " + violations.Count + " 个)");
            return true;
        }

        // ====== 排队意图与状态通知 ======

        /// <summary>是否处于排队/等对手阶段, 或仍在开始排队的意图窗口内。</summary>
        public bool HasPendingMatchIntent()
        {
            // Searching or waiting counts first; otherwise only the 30 s window opened by
            // StartNewSession counts. IsWithinQueueIntentWindow checks the same two conditions in
            // the other order.
            MatchSession session = _currentSession;
            if (session != null &&
                (session.State == CsMatchState.SearchingLobby || session.State == CsMatchState.WaitingOpponent))
            {
                return true;
            }
            return _queueIntentUntil > 0f && Time.realtimeSinceStartup < _queueIntentUntil;
        }

        public bool IsWithinQueueIntentWindow
        {
            get
            {
                if (_queueIntentUntil > 0f && Time.realtimeSinceStartup < _queueIntentUntil) return true;
                MatchSession session = _currentSession;
                if (session == null) return false;
                return session.State == CsMatchState.SearchingLobby || session.State == CsMatchState.WaitingOpponent;
            }
        }

        private void MarkQueueIntent()
        {
            // The window is measured from session start, so 30 s after queueing it ends even if
            // the session still exists.
            _queueIntentUntil = Time.realtimeSinceStartup + MatchSession.QueueIntentHideSeconds;
        }

        private void PublishIdleStatus(string msg)
        {
            // Storing and notifying in one step makes the UI re-read StatusMessage at once; the
            // stored text shows only while no session exists.
            _idleStatusMessage = msg;
            NotifyStateChanged();
        }

        private void ClearIdleStatus()
        {
            // Does not notify; StartNewSession notifies later through the new session.
            _idleStatusMessage = "";
        }

        public void NotifyStateChanged()
        {
            // Presence is synced before the event bus is notified, so listeners on the bus already
            // see the updated presence.
            if (Presence != null) Presence.SyncWithState();
            EventBus.PublishMatchStateChanged();
        }

        // ====== 房间事件 ======

        /// <summary>
        /// 加入房间成功后的校验: 拒绝已开赛的幽灵房、赛制不一致的房间与非本版本 PCSR 房,
        /// 其余登记房间并应用自定义规则闸门。
        /// </summary>
        public void OnRaceJoined(MatchSession session, RankedPeak.Services.RaceInfo race)
        {
            // A null race is ignored. Results for a session that is no longer current are dropped,
            // so a slow join can't change a newer session.
            if (race == null) return;
            if (session != null && !ReferenceEquals(session, _currentSession)) return;
            // A room whose status is neither null nor "lobby" is treated as a ghost room, unless
            // it is this session's own active race, which may be rejoined mid-match.
            if (!session.IsJoiningOwnActiveRace(race) && race.Status != null && race.Status != "lobby")
            {
                PcsrLog.LogWarning("[PeakCSR] 拒绝加入已开赛的房间 [" + race.InviteCode + "] status=" + race.Status
                    + "，这是掉线残留的幽灵房，立即退出。");
                try { Gateway.LeaveRace(); } catch { }
                TearDownSession("ghost_room");
                PublishIdleStatus(CsrLoc.T("status.ghost_room_skipped"));
                NotifyStateChanged();
                return;
            }
            // Only when the session asked for a strict ruleset and the room's ascent and route
            // decode into a ruleset; a room that can't be decoded skips this check.
            if (session.StrictRulesetJoin &&
                RoomMagicCodec.TryDecodeRuleset(race.Ascent, race.Route, out PcsrRuleFormat hostFormat, out int hostAscent))
            {
                if (hostFormat != session.PendingFormat || hostAscent != session.PendingAscent)
                {
                    // The strict flag is cleared before leaving, so nothing later compares the
                    // ruleset again for this session.
                    session.StrictRulesetJoin = false;
                    string hostName = MatchNaming.GetFormatDisplayName(hostFormat, hostAscent);
                    string localName = MatchNaming.GetFormatDisplayName(session.PendingFormat, session.PendingAscent);
                    PcsrLog.LogWarning("[PeakCSR] 赛制不一致，退出房间 [" + race.InviteCode + "]: 房主=" + hostName + ", 本地=" + localName);
                    Gateway.LeaveRace();
                    TearDownSession("ruleset_mismatch");
                    PublishIdleStatus(CsrLoc.T("status.ruleset_mismatch", hostName, localName));
                    NotifyStateChanged();
                    return;
                }
            }
            // After the checks pass, the strict flag is dropped, so later joins in the same
            // session (a reroll room, for example) are not compared against the queued ruleset.
            session.StrictRulesetJoin = false;
            // Rooms without the current magic value are left whether they carry an older magic
            // value or none.
            if (!RoomMagicCodec.IsCurrentCsrMagicMs(race.AutoEndMs))
            {
                bool legacy = RoomMagicCodec.IsLegacyCsrMagicMs(race.AutoEndMs);
                PcsrLog.LogWarning("[PeakCSR] 拒绝加入非本版本 PCSR 房 [" + race.InviteCode + "] autoEnd=" + race.AutoEndMs
                    + (legacy ? " (旧版魔数)" : " (非 PCSR 房)") + "，立即退出。");
                // The text is set on the session rather than published; TearDownSession copies it
                // into the idle status, which keeps it visible after the session is gone.
                session.StatusMessage = legacy ? CsrLoc.T("status.legacy_room_skipped") : CsrLoc.T("status.non_pcsr_room_skipped");
                try { Gateway.LeaveRace(); } catch { }
                TearDownSession("non_pcsr_room");
                NotifyStateChanged();
                return;
            }
            // The custom-rule downgrade runs before RegisterRoomEntry, so the matchmaker registers
            // the room with the session's final rated state.
            ApplyCustomRuleGate(session, race);
            Matchmaker.RegisterRoomEntry(session, race);
            NotifyStateChanged();
        }

        /// <summary>房间规则非原版时把本局降级为不计分; 发生降级时返回 true。</summary>
        public bool ApplyCustomRuleGate(MatchSession session, RankedPeak.Services.RaceInfo race)
        {
            // Returns false with no effect when the rules are vanilla.
            if (session == null || race == null) return false;
            if (!CustomRuleGuard.IsDirtyRace(race)) return false;
            string description = CustomRuleGuard.Describe(race);
            // Only a true result from DowngradeToUnrated leads to the log, the chat notice and the
            // status change; otherwise the method returns false without them.
            if (!session.DowngradeToUnrated(description)) return false;
            PcsrLog.LogWarning("[PeakCSR] 房间 [" + race.InviteCode + "] 规则非原版 (" + description
                + ")，本局强制改为不计分。状态=" + session.State);
            Gateway.PushSystemChat(CsrLoc.T("chat.custom_rules.unrated", description));
            session.StatusMessage = CsrLoc.T("status.custom_rules_unrated");
            NotifyStateChanged();
            return true;
        }

        /// <summary>对局中离开地图场景: 已阵亡按判负, 否则本局作废。</summary>
        public void OnLeftMatchScene(string sceneName)
        {
            // Order of exits: no session, finished, reroll room switch, already voided, then
            // disconnect observation. During observation, settlement waits for the observer's
            // verdict.
            MatchSession session = _currentSession;
            if (session == null) return;
            if (session.State == CsMatchState.Finished) return;
            if (session.SwitchingRerollRoom) return;
            if (session.VoidSubmitted) return;
            if (session.ObservingDisconnect)
            {
                PcsrLog.LogWarning("[PeakCSR] 离开地图场景 (" + sceneName + ") 时观察窗仍在进行，等待观察窗到期再统一结算。");
                return;
            }
            // Only the in-game states settle here, and only after the map was entered at least
            // once, so leaving the menu scene before loading never counts.
            if (session.State != CsMatchState.LoadingLevel &&
                session.State != CsMatchState.Countdown &&
                session.State != CsMatchState.Running) return;
            if (!session.EnteredMatchSceneOnce) return;
            // Same priority as TearDownSession: a recorded death gives a DNF loss, a live death
            // check settles a death, and anything else voids.
            if (session.SelfDiedConcluded)
            {
                if (Settlement.ConcludeLocalLoss(session, CsrLoc.T("status.loss.dnf")))
                {
                    PcsrLog.LogInfo("[PeakCSR] 本机阵亡后离开地图场景 (" + sceneName + ")，按判负结算。");
                }
                return;
            }
            if (IsLocalPlayerDeadInGame())
            {
                if (Settlement.ConcludeSelfDeath(session))
                {
                    PcsrLog.LogInfo("[PeakCSR] 本机阵亡后离开地图场景 (" + sceneName + ")，按判负结算。");
                }
                return;
            }
            PcsrLog.LogWarning("[PeakCSR] 对局中离开地图场景 (" + sceneName + ")，本局无法续接，立即作废。");
            Settlement.ConcludeVoid(session, CsrLoc.T("status.void_left_map"));
        }

        /// <summary>会话是否处于切房过渡期, 或房间操作发出未满 15 秒。</summary>
        public bool IsTransitionBusy(MatchSession s)
        {
            // Example: a room operation started at t=100 keeps this true at t=110 and false at
            // t=116; a transition counts only until its deadline.
            if (s == null) return false;
            if (s.TransitionInFlight && Time.realtimeSinceStartup < s.TransitionDeadline) return true;
            if (s.RoomOpInFlight && s.RoomOpStartedAt > 0f && Time.realtimeSinceStartup - s.RoomOpStartedAt < MatchSession.RoomOpTimeoutSeconds) return true;
            return false;
        }

        /// <summary>结算完成后自动返回主菜单; 仍在房间内时等 30 秒再强制返回。</summary>
        private void TickAutoReturnToMainMenu(MatchSession s)
        {
            // Runs only for finished sessions that are not in a reroll switch, and only while no
            // return has been requested yet.
            if (s == null) return;
            if (s.State != CsMatchState.Finished) return;
            if (s.SwitchingRerollRoom) return;
            if (s.RerollMigrating) return;
            if (MatchTeardownService.AutoReturnRequested) return;
            // Still in the room: wait until 30 s after settlement. A session without a settlement
            // time (SettledAt below 0) never triggers this branch.
            if (Gateway.InRace || Gateway.RaceIsOver)
            {
                if (s.SettledAt < 0f) return;
                float sinceSettled = Time.realtimeSinceStartup - s.SettledAt;
                if (sinceSettled < MatchSession.AutoReturnAfterSettleSeconds) return;
                // A player watching others with no pending queue intent is left in the room to
                // keep watching.
                if (PcsrLiveRaceGate.IsWatchingOthers() && !HasPendingMatchIntent()) return;
                PcsrLog.LogWarning("[PeakCSR] 结算完成已 " + (int)sinceSettled
                    + "s 仍未退房 (服务端 AutoEndMs 尚未到期)，强制执行返回主菜单。");
                MatchTeardownService.ReturnToMainMenu(false);
                return;
            }
            // Out of the room but still in the results scene, the return happens at once on the
            // next tick.
            PcsrLog.LogInfo("[PeakCSR] 房间已收尾且玩家仍停留在结算场景，自动返回主菜单。");
            MatchTeardownService.ReturnToMainMenu(false);
        }

        private void OnRaceUpdated(RankedPeak.Services.RaceInfo race)
        {
            // Updates that arrive without a session are dropped.
            MatchSession session = _currentSession;
            if (session == null) return;
            // A null race means the room went away. Each suppression below is checked in turn
            // before the room loss is treated as real.
            if (race == null)
            {
                // 房间消失: 换图切房/预期内的退房忽略, 对局中进入断连观察, 其余直接收场。
                if (session.SwitchingRerollRoom || session.RerollMigrating) return;
                if (session.SuppressRaceClosedTeardown)
                {
                    PcsrLog.LogInfo("[PeakCSR] 清理迟到房间产生的空回调，忽略。");
                    return;
                }
                if (IsTransitionBusy(session))
                {
                    PcsrLog.LogInfo("[PeakCSR] 过渡期收到旧房关闭回调，忽略。");
                    return;
                }
                if (session.SuppressRaceClosedUntil > 0f && Time.realtimeSinceStartup < session.SuppressRaceClosedUntil)
                {
                    PcsrLog.LogInfo("[PeakCSR] 预期内的退房回调 (建房/换房前清理)，忽略。");
                    return;
                }
                if (session.State == CsMatchState.LoadingLevel ||
                    session.State == CsMatchState.Countdown ||
                    session.State == CsMatchState.Running)
                {
                    // In-game, a lost room starts disconnect observation instead of ending the
                    // match; the session's own disconnect reason is used when one is set.
                    Guardian.BeginDisconnectObservation(session,
                        session.DisconnectReason.Length > 0 ? session.DisconnectReason : "race disappeared", false);
                    return;
                }
                // Before the game starts, a lost room tears the session down, unless it is Idle,
                // Finished or being observed.
                if (session.State != CsMatchState.Idle && session.State != CsMatchState.Finished && !session.ObservingDisconnect)
                {
                    TearDownSession("race_closed");
                    PublishIdleStatus(CsrLoc.T("status.closed"));
                    NotifyStateChanged();
                }
                return;
            }
            // A snapshot during observation either ends the observation, or is ignored completely
            // so it can't change the session mid-observation.
            if (Guardian.TryRecoverFromObservation(session, race))
            {
                PcsrLog.LogInfo("[PeakCSR] 观察窗内房间已恢复，继续对局。");
            }
            else if (session.ObservingDisconnect)
            {
                return;
            }
            // A real snapshot ends any expected-close window, so a later room loss is treated as
            // real.
            session.SuppressRaceClosedUntil = -1f;
            // Kick tracking reads the fresh participant list before the session is synced from it.
            TrackOpponentKickOutcome(session, race);
            session.SyncFromRaceInfo(race);
        }

        /// <summary>
        /// 房主移出对手后确认结果: 对手已从快照消失则确认, 超过 15 秒仍在则撤销冷却。
        /// </summary>
        private static void TrackOpponentKickOutcome(MatchSession s, RankedPeak.Services.RaceInfo race)
        {
            // Nothing to track unless a kick is pending.
            if (s == null) return;
            if (string.IsNullOrEmpty(s.PendingKickSteamId)) return;
            bool stillPresent = false;
            if (race != null && race.Participants != null)
            {
                for (int i = 0; i < race.Participants.Count; i++)
                {
                    RankedPeak.Services.RaceParticipant participant = race.Participants[i];
                    // Removed entries and spectators don't count as present; only a live runner
                    // with exactly the same SteamId does.
                    if (participant != null && !participant.Removed && !participant.IsSpectator &&
                        string.Equals(participant.SteamId, s.PendingKickSteamId, StringComparison.Ordinal))
                    {
                        stillPresent = true;
                        break;
                    }
                }
            }
            // A snapshot without a participant list also confirms the kick.
            if (!stillPresent)
            {
                s.ConfirmOpponentKick();
                return;
            }
            // Example: a kick sent at t=200 with the opponent still listed at t=216 is rolled
            // back, so the host can try again.
            if (s.PendingKickAt > 0f && Time.realtimeSinceStartup - s.PendingKickAt > 15f)
            {
                PcsrLog.LogWarning("[PeakCSR] 移出对手后 " + 15f.ToString() + "s 仍未在服务端快照中消失，撤销本次冷却以便重新尝试。");
                s.RollbackOpponentKick();
            }
        }

        /// <summary>处理对手发来的 PCSR 协议包 (握手、投票、登顶、阵亡、离开、投降、作废)。</summary>
        private void OnLiveChatReceived(RankedPeak.Live.ChatEntry entry)
        {
            // Only packets with the protocol prefix are handled; the local player's own echoes are
            // dropped.
            MatchSession s = _currentSession;
            if (s == null) return;
            if (entry == null || string.IsNullOrEmpty(entry.Body)) return;
            if (!entry.Body.StartsWith("__PCSR1V1|", StringComparison.Ordinal)) return;
            if (entry.Mine) return;

            // 任何 PCSR 包都算对手存活证据
            s.OpponentLastPacketAt = Time.realtimeSinceStartup;
            s.EverReceivedPcsrPacket = true;
            if (!PcsrProtocol.TryDecode(entry.Body, out PcsrPacket packet))
            {
                PcsrLog.LogWarning("[PeakCSR] 收到无法解析的 PCSR 包 (仍按存活证据处理): " + entry.Body);
                return;
            }
            // A ping carries nothing beyond liveness, which was already recorded.
            if (packet.Kind == PcsrPacketKind.Ping) return;

            // Unknown packets are grouped with handshakes, so they go through the identity path
            // below and not the opponent-only game packets.
            bool isHandshakeKind = packet.Kind == PcsrPacketKind.Handshake
                || packet.Kind == PcsrPacketKind.Ack
                || packet.Kind == PcsrPacketKind.Unknown;

            // 非握手包必须来自已确立的对手
            if (!isHandshakeKind
                && !string.IsNullOrEmpty(entry.SteamId)
                && !string.IsNullOrEmpty(s.OpponentSteamId)
                && !s.SwitchingRerollRoom
                && !s.RerollMigrating
                && !string.Equals(entry.SteamId, s.OpponentSteamId, StringComparison.Ordinal))
            {
                // Game packets from a SteamId other than the known opponent are dropped. The check
                // is skipped when either id is unknown, or while a reroll room switch or migration
                // is under way.
                PcsrLog.LogWarning("[PeakCSR] 丢弃来源不符的协议包: 类型=" + packet.Kind + " 期望=" + s.OpponentSteamId
                    + " 实际=" + entry.SteamId + " (房间 " + s.InviteCode + ")");
                return;
            }

            if (packet.Kind == PcsrPacketKind.VoteReq)
            {
                // A vote request is ignored once a rematch is armed, so it can't restart a vote
                // already agreed.
                if (s.RerollRematchArmed) return;
                s.ProposedSeed = packet.Seed;
                s.ProposedLevelIndex = packet.LevelIndex;
                s.ProposedRoute = packet.Route;
                s.OppRerollVoteActive = true;
                // The opponent's vote runs 30 s, and the config lock is extended to at least the
                // same moment.
                s.RerollVoteDeadline = Time.realtimeSinceStartup + MatchSession.RerollVoteTimeoutSeconds;
                LockRerollFlow(MatchSession.RerollVoteTimeoutSeconds);
                PcsrLog.LogInfo("[PeakCSR] 收到对手的换图投票请求。");
                Gateway.PushSystemChat(CsrLoc.T("chat.reroll.req_recv", s.OpponentName));
                PcsrSfx.Play(PcsrSfxId.VoteStart, 1f, 1f);
                NotifyStateChanged();
                return;
            }
            if (packet.Kind == PcsrPacketKind.VoteNo)
            {
                // A rejection clears both vote flags; the timed lock from LockRerollFlow stays
                // until it expires.
                s.MyRerollVoteActive = false;
                s.OppRerollVoteActive = false;
                s.StatusMessage = CsrLoc.T("status.reroll_declined");
                PcsrLog.LogInfo("[PeakCSR] 对手拒绝了换图投票。");
                Gateway.PushSystemChat(CsrLoc.T("chat.reroll.declined"));
                PcsrSfx.Play(PcsrSfxId.VoteReject, 1f, 1f);
                NotifyStateChanged();
                return;
            }
            if (packet.Kind == PcsrPacketKind.VoteYes)
            {
                // The agreed values come from the YES packet itself, so the reroll uses exactly
                // what the opponent confirmed.
                s.ProposedSeed = packet.Seed;
                s.ProposedLevelIndex = packet.LevelIndex;
                s.ProposedRoute = packet.Route;
                Reroll.ExecuteAgreedReroll(s);
                return;
            }
            if (packet.Kind == PcsrPacketKind.RerollReady || packet.Kind == PcsrPacketKind.RerollRoom)
            {
                // Legacy reroll packets are logged only on first sight and otherwise ignored.
                if (DiagOnce.First("reroll.legacy_packet"))
                {
                    PcsrLog.LogInfo("[PeakCSR] 收到旧版换图握手包 (" + packet.Kind + ")，新流程已不再使用，忽略。");
                }
                return;
            }
            if (packet.Kind == PcsrPacketKind.Peak)
            {
                // The opponent's peak is recorded in any unsettled state, but judged at once only
                // while Running; otherwise the ArbitratePeak call in TickActiveSession judges it
                // later.
                if (s.State != CsMatchState.Finished && !s.OutcomeDecided && packet.HasPeakMs)
                {
                    PcsrLog.LogInfo("[PeakCSR] 收到对手登顶宣告: " + s.OpponentName + " 用时 " + packet.PeakMs
                        + "ms (当前状态 " + s.State + ")。");
                    s.NoteOpponentPeak(packet.PeakMs);
                    if (s.State == CsMatchState.Running)
                    {
                        Settlement.ArbitratePeak(s);
                        return;
                    }
                    PcsrLog.LogInfo("[PeakCSR] 本地比赛尚未进入 Running，PEAK 仅记录不裁定，稍后统一仲裁。");
                }
                return;
            }
            if (packet.Kind == PcsrPacketKind.Void)
            {
                // A VOID from the opponent voids the match in any non-Idle state that is not
                // voided yet.
                if (s.State != CsMatchState.Idle && !s.MatchVoided)
                {
                    PcsrLog.LogWarning("[PeakCSR] 收到对手的作废协议，本局同步作废。");
                    Settlement.ConcludeVoid(s, CsrLoc.T("status.void_opp_dc", s.OpponentName));
                }
                return;
            }
            if (packet.Kind == PcsrPacketKind.Died)
            {
                // The opponent's death count is recorded even when the match is already settled;
                // the win is settled only for a live, non-voided match.
                s.NoteOpponentDied(packet.Deaths);
                if (s.State != CsMatchState.Finished && s.State != CsMatchState.Idle && !s.MatchVoided)
                {
                    PcsrLog.LogInfo("[PeakCSR] 对手阵亡，本局判胜。");
                    Settlement.ConcludeMatch(s, true, CsrLoc.T("status.win.opp_died", s.OpponentName));
                }
                return;
            }
            if (packet.Kind == PcsrPacketKind.Leave)
            {
                // LEAVE wins for the local player while the match is unsettled, non-Idle and not
                // voided.
                if (s.State != CsMatchState.Finished && s.State != CsMatchState.Idle && !s.MatchVoided)
                {
                    PcsrLog.LogInfo("[PeakCSR] 对手主动退出对局 (LEAVE)，判定我方胜利。");
                    Gateway.PushSystemChat(CsrLoc.T("chat.leave.opp", s.OpponentName));
                    Settlement.ConcludeMatch(s, true, CsrLoc.T("status.win.opp_left", s.OpponentName));
                }
                return;
            }
            if (packet.Kind == PcsrPacketKind.Forfeit)
            {
                // FORFEIT wins for the local player in any state other than Finished or Idle.
                if (s.State != CsMatchState.Finished && s.State != CsMatchState.Idle)
                {
                    PcsrLog.LogInfo("[PeakCSR] 收到对手投降协议，本局判胜。");
                    Gateway.PushSystemChat(CsrLoc.T("chat.forfeit.opp", s.OpponentName));
                    Settlement.ConcludeMatch(s, true, CsrLoc.T("status.win.opp_dnf", s.OpponentName));
                }
                return;
            }
            if (!isHandshakeKind) return;

            // ===== 握手 / ACK =====
            bool fromOtherPlayer = !string.IsNullOrEmpty(entry.SteamId)
                && !string.IsNullOrEmpty(s.OpponentSteamId)
                && !string.Equals(entry.SteamId, s.OpponentSteamId, StringComparison.Ordinal);
            // Once the opponent is locked, a third player's handshake is dropped; the log line
            // appears once per SteamId, but the chat notice is pushed each time.
            if (fromOtherPlayer && IsOpponentIdentityLocked(s))
            {
                if (DiagOnce.First("match.intruder." + entry.SteamId))
                {
                    PcsrLog.LogWarning("[PeakCSR] 丢弃第三方握手包: 本局对手已确立为 "
                        + PcsrDisplayName.ForLog(s.OpponentSteamId, s.OpponentName) + "，但收到来自 "
                        + PcsrDisplayName.ForLog(entry.SteamId, entry.Name) + " 的 " + packet.Kind
                        + " 包 (房间 " + s.InviteCode + ")，该玩家可能是观战者误点了匹配，已忽略。");
                }
                Gateway.PushSystemChat(CsrLoc.T("chat.intruder_ignored"));
                return;
            }
            if (packet.HasElo && packet.OpponentElo > 0)
            {
                // Self-reported Elo is clamped to 100..5000; for example, 7000 becomes 5000. A
                // missing or zero value keeps the previous value.
                s.OpponentElo = Mathf.Clamp(packet.OpponentElo, 100, 5000);
            }
            // A rated-flag disagreement makes the local side unrated; each side handles its own
            // flag.
            if (packet.HasRatedFlag && s.IsRatedMatch != packet.RatedFlag)
            {
                PcsrLog.LogWarning("[PeakCSR] 计分设置不一致 (本机=" + s.IsRatedMatch + ", 对手=" + packet.RatedFlag + "), 本局按不计分处理。");
                s.IsRatedMatch = false;
                Gateway.PushSystemChat(CsrLoc.T("chat.rated.mismatch"));
                NotifyStateChanged();
            }
            // Only a reported dirty-rules flag together with a successful downgrade leads to the
            // notice.
            if (packet.HasDirtyRulesFlag && packet.DirtyRulesFlag && s.DowngradeToUnrated(CsrLoc.T("custom_rules.opp_reported")))
            {
                PcsrLog.LogWarning("[PeakCSR] 对手报告本局房间带自定义规则，本局强制改为不计分。");
                Gateway.PushSystemChat(CsrLoc.T("chat.custom_rules.opp_dirty"));
                NotifyStateChanged();
            }
            // The rematch check runs before the sender is adopted as opponent, so a wrong player
            // is dropped before its id is recorded.
            if (!string.IsNullOrEmpty(entry.SteamId) && RejectMismatchedOpponent(s, entry.SteamId))
            {
                DropMismatchedRematchRoom(s);
                return;
            }
            // The sender's id is adopted only while the identity is not locked; after that the id
            // stays fixed.
            if (!IsOpponentIdentityLocked(s) && !string.IsNullOrEmpty(entry.SteamId))
            {
                s.OpponentSteamId = entry.SteamId;
            }
            // The displayed name changes only for the adopted opponent's own packets.
            if (!string.IsNullOrEmpty(entry.Name) && string.Equals(entry.SteamId, s.OpponentSteamId, StringComparison.Ordinal))
            {
                s.OpponentName = entry.Name;
            }
            // 对手算分基数以云端档案为准
            if (!string.IsNullOrEmpty(s.OpponentSteamId) && Ladder != null)
            {
                // A fresh cached cloud profile overrides the self-reported Elo at once, clamped
                // the same way.
                CloudProfile cached = Ladder.IsOpponentProfileFresh(s.OpponentSteamId) ? Ladder.CachedProfile(s.OpponentSteamId) : null;
                if (cached != null && cached.Elo > 0)
                {
                    int cloudElo = Mathf.Clamp(cached.Elo, 100, 5000);
                    if (cloudElo != s.OpponentElo)
                    {
                        PcsrLog.LogInfo("[PeakCSR] 对手算分基数以云端档案为准: 自报 " + s.OpponentElo + " -> 云端 " + cloudElo);
                        s.OpponentElo = cloudElo;
                    }
                }
                else if (!s.OpponentCloudEloRequested)
                {
                    // The flag makes a fetch happen once per session, even when several handshakes
                    // arrive before the profile comes back.
                    s.OpponentCloudEloRequested = true;
                    string requestSteamId = s.OpponentSteamId;
                    Ladder.RequestProfile(requestSteamId, profile =>
                    {
                        // The late profile is applied only if the same session and the same
                        // opponent are still current, and the opponent is not yet verified or the
                        // session is still waiting; once in-game, the Elo is no longer changed.
                        if (profile == null || profile.Elo <= 0) return;
                        MatchSession current = _currentSession;
                        if (!ReferenceEquals(current, s)) return;
                        if (!string.Equals(current.OpponentSteamId, requestSteamId, StringComparison.Ordinal)) return;
                        if (current.OpponentVerified && current.State != CsMatchState.WaitingOpponent) return;
                        int fetchedElo = Mathf.Clamp(profile.Elo, 100, 5000);
                        current.OpponentElo = fetchedElo;
                        PcsrLog.LogInfo("[PeakCSR] 对手云端档案已刷新, 算分基数取云端值 " + fetchedElo + "。");
                        NotifyStateChanged();
                    });
                }
            }
            // Captured before being set, so the success log and the status change below happen
            // only on the first verification.
            bool wasVerified = s.OpponentVerified;
            s.OpponentVerified = true;
            // A handshake is answered with an ACK; both a handshake and an ACK mark the handshake
            // complete.
            if (packet.Kind == PcsrPacketKind.Handshake)
            {
                Handshake.SendHandshakePacket(s, "ACK");
                s.HandshakeAcked = true;
            }
            else if (packet.Kind == PcsrPacketKind.Ack)
            {
                s.HandshakeAcked = true;
            }
            if (packet.HasPingCap)
            {
                s.OpponentPingCapable = true;
            }
            // The protocol version is always taken from the packet; the plugin version only when
            // the packet carries one.
            s.OpponentProtocolVersionKnown = true;
            s.OpponentProtocolVersion = packet.ProtocolVersion;
            if (!string.IsNullOrEmpty(packet.PluginVersion))
            {
                s.OpponentPluginVersionKnown = true;
                s.OpponentPluginVersion = PcsrVersionGate.Sanitize(packet.PluginVersion);
            }
            // The version gate runs before the mod gate. Both end in RecomputeBlockReason, which
            // decides what is shown.
            s.OpponentMinSupported = PcsrVersionGate.Sanitize(packet.MinSupported);
            EvaluateVersionGate(s);
            if (packet.HasModViolations)
            {
                s.OpponentModViolationsKnown = true;
                s.OpponentModViolations = packet.ModViolations ?? "";
            }
            EvaluateModSetGate(s);
            if (!wasVerified)
            {
                PcsrLog.LogInfo("[PeakCSR] 对手握手校验成功: " + s.OpponentName + " (ELO: " + s.OpponentElo + ")");
                if (s.State == CsMatchState.WaitingOpponent)
                {
                    // The matched text replaces the waiting text only in the waiting phase, so
                    // in-game status is never overwritten.
                    s.StatusMessage = CsrLoc.T("status.matched_starting", s.OpponentName, s.OpponentElo);
                }
                NotifyStateChanged();
            }
        }

        /// <summary>对手身份是否已确立 (已验证, 或已进入对局阶段)。</summary>
        private static bool IsOpponentIdentityLocked(MatchSession s)
        {
            // An unknown opponent id never locks. Verification locks it, and so does any in-game
            // or finished state, even without verification.
            if (s == null) return false;
            if (string.IsNullOrEmpty(s.OpponentSteamId)) return false;
            if (s.OpponentVerified) return true;
            return s.State == CsMatchState.LoadingLevel
                || s.State == CsMatchState.Countdown
                || s.State == CsMatchState.Running
                || s.State == CsMatchState.Finished;
        }

        /// <summary>每 2 秒向对手发送一次心跳包。</summary>
        public void TickPing(MatchSession s, bool force = false)
        {
            // Pings go only to a known opponent, in waiting or in-game states, and never after a
            // void.
            if (s == null) return;
            if (string.IsNullOrEmpty(s.OpponentSteamId)) return;
            if (s.State == CsMatchState.Finished) return;
            if (s.State != CsMatchState.WaitingOpponent &&
                s.State != CsMatchState.Countdown &&
                s.State != CsMatchState.LoadingLevel &&
                s.State != CsMatchState.Running) return;
            if (s.MatchVoided) return;
            float now = Time.realtimeSinceStartup;
            // force bypasses the 2 s spacing; the next regular ping is still scheduled 2 s after
            // this one.
            if (!force && now < s.NextPingSendAt) return;
            s.NextPingSendAt = now + MatchSession.PingIntervalSeconds;
            try { Gateway.SendChat(PcsrProtocol.EncodePing()); } catch { }
        }

        // ====== 版本与模组闸门 ======

        /// <summary>比较双方插件/协议版本与最低支持版本, 不满足时拦截开赛。</summary>
        private void EvaluateVersionGate(MatchSession s)
        {
            // Nothing is judged until the opponent has sent some version information.
            if (s == null) return;
            try
            {
                if (!(s.OpponentPluginVersionKnown || s.OpponentProtocolVersionKnown || !string.IsNullOrEmpty(s.OpponentPluginVersion))) return;
                string cloudMin = Ladder != null ? Ladder.MinSupported : "";
                // The effective minimum is derived from the cloud minimum, the opponent's plugin
                // version and the minimum the opponent forwarded, and is stored on the session for
                // display.
                string effectiveMin = PcsrVersionGate.ResolveEffectiveMin(cloudMin, s.OpponentPluginVersion, s.OpponentMinSupported);
                s.EffectiveMinSupported = effectiveMin;
                PcsrVersionVerdict verdict = PcsrVersionGate.Evaluate(LocalPluginVersion, s.OpponentPluginVersion,
                    s.OpponentPluginVersionKnown, LocalProtocolVersion, s.OpponentProtocolVersion, false, effectiveMin);
                s.VersionVerdict = verdict;
                s.ProtocolMismatch = verdict == PcsrVersionVerdict.ProtocolMismatch;
                // If the verdict allows a start and a version block was active before, the whole
                // start flow is reset, so the countdown begins again from scratch.
                if (PcsrVersionGate.AllowsStart(verdict))
                {
                    if (!string.IsNullOrEmpty(s.VersionBlockReason))
                    {
                        // 之前被版本拦截, 现在恢复一致: 重置开赛流程
                        string previousReason = s.VersionBlockReason;
                        s.VersionBlockReason = "";
                        s.HostStartRequested = false;
                        s.StartCountdownUntil = -1f;
                        s.LastCountdownShown = -1f;
                        s.StartAttempts = 0;
                        s.StartAttemptAt = -1f;
                        RecomputeBlockReason(s);
                        // The status is cleared only if it still shows the old version text and
                        // nothing else now blocks, so a newer message is not wiped.
                        if (string.IsNullOrEmpty(s.BlockReason) && string.Equals(s.StatusMessage, previousReason, StringComparison.Ordinal))
                        {
                            s.StatusMessage = "";
                            RefreshQueueStatusText(s);
                        }
                        PcsrLog.LogInfo("[PeakCSR] 版本已恢复一致，重新进入开赛流程。");
                        NotifyStateChanged();
                    }
                    else
                    {
                        s.VersionBlockReason = "";
                        RecomputeBlockReason(s);
                    }
                    // A bypassed verdict with differing plugin versions makes a rated match
                    // unrated instead of blocking it.
                    if (verdict == PcsrVersionVerdict.Bypassed && s.IsRatedMatch &&
                        !string.Equals(PcsrVersionGate.Sanitize(LocalPluginVersion), PcsrVersionGate.Sanitize(s.OpponentPluginVersion), StringComparison.Ordinal))
                    {
                        s.IsRatedMatch = false;
                        PcsrLog.LogWarning("[PeakCSR] 版本不一致但已放行 (开关关闭), 本局降级为不计分。 本机=" + LocalPluginVersion
                            + " 对手=" + s.OpponentPluginVersion);
                        Gateway.PushSystemChat(CsrLoc.T("chat.rated.mismatch"));
                        NotifyStateChanged();
                    }
                    return;
                }
                string blockText = verdict.ToStatusText(LocalPluginVersion, s.OpponentPluginVersion, effectiveMin,
                    LocalProtocolVersion, s.OpponentProtocolVersion);
                // The same block text as before returns early, so repeated handshakes don't repeat
                // the chat notice.
                if (s.VersionBlockReason == blockText) return;
                s.VersionBlockReason = blockText;
                RecomputeBlockReason(s);
                s.StatusMessage = blockText;
                PcsrLog.LogWarning("[PeakCSR] 版本闸门拦截开赛: " + blockText
                    + " 本机=" + LocalPluginVersion
                    + " 对手=" + s.OpponentPluginVersion
                    + " 下限=" + (string.IsNullOrEmpty(effectiveMin) ? "-" : effectiveMin)
                    + " (本机云端=" + (string.IsNullOrEmpty(cloudMin) ? "-" : cloudMin)
                    + " 对手转发=" + (string.IsNullOrEmpty(s.OpponentMinSupported) ? "-" : s.OpponentMinSupported)
                    + ") 协议 本机=" + LocalProtocolVersion
                    + " 对手=" + s.OpponentProtocolVersion);
                Gateway.PushSystemChat(blockText);
                NotifyStateChanged();
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; an earlier verdict and block reason stay in place.
                PcsrLog.LogWarning("[PeakCSR] 版本闸门判定异常: " + ex.Message);
            }
        }

        /// <summary>云端最低支持版本变化时重新评估版本闸门 (对局中/已结束不评估)。</summary>
        private void TickVersionReevaluate(MatchSession s)
        {
            // Re-evaluation happens only when the cloud minimum changed since the last tick.
            if (s == null) return;
            if (Ladder == null) return;
            string cloudMin = Ladder.MinSupported;
            if (string.Equals(cloudMin, _lastKnownCloudMin, StringComparison.Ordinal)) return;
            // The stored value is updated before the state check, so a change seen during a
            // running or finished match is not judged later.
            _lastKnownCloudMin = cloudMin;
            if (s.State == CsMatchState.Finished || s.State == CsMatchState.Running) return;
            EvaluateVersionGate(s);
        }

        /// <summary>本机与对手的模组合规判定, 不合规时拦截开赛。</summary>
        private void EvaluateModSetGate(MatchSession s)
        {
            // Self mod block: set once for a rated session and never cleared here.
            if (s == null) return;
            try
            {
                if (s.IsRatedMatch && !s.SelfModBlocked && ModGateService.HasConfirmedViolations(out List<ModViolation> selfViolations))
                {
                    string selfDescribed = ModSetGuard.Describe(selfViolations, 3);
                    s.SelfModBlocked = true;
                    s.SelfModBlockReason = CsrLoc.T("status.mod_block", selfDescribed);
                    PcsrLog.LogWarning("[PeakCSR] 本机模组门禁: " + selfDescribed);
                }
                // The opponent's report is judged only once one was received. An empty list clears
                // the opponent block; a non-empty list is checked only after the allowlist was
                // loaded at least once, otherwise the old state stays.
                if (s.OpponentModViolationsKnown)
                {
                    List<string> reported = ModSetGuard.DecodeViolations(s.OpponentModViolations);
                    if (reported.Count == 0)
                    {
                        ClearOpponentModBlock(s);
                    }
                    else if (ModGateService.AllowlistEverLoaded)
                    {
                        // 按本机白名单复核对手上报的模组
                        var unallowed = new List<string>();
                        for (int i = 0; i < reported.Count; i++)
                        {
                            string guid = reported[i];
                            if (string.IsNullOrEmpty(guid)) continue;
                            // The two GUIDs named here are always counted as allowed, as are empty
                            // entries.
                            if (string.Equals(guid, "com.rankedpeak.mod", StringComparison.Ordinal)) continue;
                            if (string.Equals(guid, "com.peakcsr.ranked1v1", StringComparison.Ordinal)) continue;
                            bool allowed;
                            // An exception in the allowlist lookup counts the mod as allowed.
                            try { allowed = ModAllowlistService.IsAllowed(guid); }
                            catch { allowed = true; }
                            if (!allowed) unallowed.Add(guid);
                        }
                        if (unallowed.Count == 0)
                        {
                            ClearOpponentModBlock(s);
                        }
                        else
                        {
                            // At most two unallowed GUIDs are named; an unchanged reason skips the
                            // log and the notification.
                            string described = ModSetGuard.Describe(unallowed.ConvertAll(g => new ModViolation { Guid = g }), 2);
                            string reason = CsrLoc.T("status.mod_opponent_block", described);
                            if (s.ModSetBlockReason != reason)
                            {
                                s.ModSetMismatch = true;
                                s.ModSetBlockReason = reason;
                                PcsrLog.LogWarning("[PeakCSR] 模组闸门拦截开赛: 对手端存在 " + unallowed.Count + " 个未授权模组 ("
                                    + described + ") 对手=" + s.OpponentName);
                                NotifyStateChanged();
                            }
                        }
                    }
                }
                // Always recomputed at the end, so a change of self block or opponent block
                // reaches the combined reason.
                RecomputeBlockReason(s);
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 模组闸门判定异常: " + ex.Message);
            }
        }

        private void ClearOpponentModBlock(MatchSession s)
        {
            // Does nothing unless an opponent block is set, so repeated clean reports have no
            // effect.
            if (!s.ModSetMismatch) return;
            s.ModSetMismatch = false;
            s.ModSetBlockReason = "";
            PcsrLog.LogInfo("[PeakCSR] 对手端模组已恢复合规，解除对手侧拦截。");
            // 与版本闸门解除时相同: 重置开赛流程, 让倒计时重新开始。
            s.HostStartRequested = false;
            s.StartCountdownUntil = -1f;
            s.LastCountdownShown = -1f;
            s.StartAttempts = 0;
            s.StartAttemptAt = -1f;
            RecomputeBlockReason(s);
        }

        /// <summary>
        /// 合并拦截原因: 本机模组 > 对手模组 > 版本。原因变化且非空时取消开赛倒计时并提示。
        /// </summary>
        private void RecomputeBlockReason(MatchSession s)
        {
            // Example: with an opponent mod block and a version block both set, the mod reason is
            // shown; clearing the mod block brings the version reason up, which is posted to chat
            // again.
            if (s == null) return;
            string reason;
            if (s.SelfModBlocked)
                reason = s.SelfModBlockReason;
            else if (s.ModSetMismatch)
                reason = s.ModSetBlockReason;
            else
                reason = s.VersionBlockReason ?? "";
            // An unchanged reason returns early, which keeps chat from repeating on every
            // evaluation.
            if (s.BlockReason == reason) return;
            s.BlockReason = reason;
            // A cleared reason changes only BlockReason; the countdown is not re-armed here, that
            // is done in TickActiveSession.
            if (string.IsNullOrEmpty(reason)) return;
            s.StatusMessage = reason;
            s.HostStartRequested = false;
            s.StartCountdownUntil = -1f;
            s.LastCountdownShown = -1f;
            Gateway.PushSystemChat(reason);
            NotifyStateChanged();
        }

        // ====== 开赛倒计时与看门狗 ======

        private void BeginStartCountdown(MatchSession s)
        {
            // No new countdown while one is running, while something blocks, or while a lobby
            // retry time is pending.
            if (s.StartCountdownUntil > 0f) return;
            if (!string.IsNullOrEmpty(s.BlockReason)) return;
            if (s.NextLobbyRetryAt > 0f && Time.realtimeSinceStartup < s.NextLobbyRetryAt) return;
            // The countdown end is set 5 s ahead; TickStartCountdown reads it every frame.
            s.StartCountdownUntil = Time.realtimeSinceStartup + MatchSession.StartCountdownSeconds;
            PcsrLog.LogInfo("[PeakCSR] 双方就绪，开始 " + MatchSession.StartCountdownSeconds.ToString() + " 秒开赛倒计时。");
            Gateway.PushSystemChat(CsrLoc.T("chat.start_countdown", Mathf.RoundToInt(MatchSession.StartCountdownSeconds)));
            PcsrSfx.Play(PcsrSfxId.MatchReady, 1f, 1f);
            NotifyStateChanged();
        }

        private void TickStartCountdown(MatchSession s)
        {
            // -1 means no countdown.
            if (s.StartCountdownUntil < 0f) return;
            // 对手已失效: 取消倒计时
            if (!s.OpponentVerified || string.IsNullOrEmpty(s.OpponentSteamId))
            {
                s.StartCountdownUntil = -1f;
                s.HostStartRequested = false;
                s.LastCountdownShown = -1f;
                return;
            }
            float remaining = s.StartCountdownUntil - Time.realtimeSinceStartup;
            if (remaining > 0f)
            {
                // CeilToInt rounds up: 4.2 s left shows 5. A notification goes out only when that
                // whole number changes, about once per second.
                int seconds = Mathf.CeilToInt(remaining);
                s.StatusMessage = CsrLoc.T("status.start_countdown", seconds, s.OpponentName);
                if (Mathf.Abs(s.LastCountdownShown - seconds) > 0.01f)
                {
                    s.LastCountdownShown = seconds;
                    NotifyStateChanged();
                }
                return;
            }
            s.StartCountdownUntil = -1f;
            // A block that appeared during the countdown stops the start when the countdown ends.
            if (!string.IsNullOrEmpty(s.BlockReason))
            {
                s.StatusMessage = s.BlockReason;
                NotifyStateChanged();
                return;
            }
            // The attempt time starts the 12 s start watchdog.
            s.StartAttemptAt = Time.realtimeSinceStartup;
            // Only a host with at least two runners starts the race; a non-host just waits for the
            // host. A host with fewer runners only notifies, and the watchdog handles it later.
            if (Gateway.IsHost && Gateway.CurrentRace != null && Gateway.CurrentRace.RunnerCount >= 2)
            {
                s.StatusMessage = CsrLoc.T("status.verified_starting", s.OpponentElo);
                PcsrLog.LogInfo("[PeakCSR] 倒计时结束，房主发起同步开赛。");
                Gateway.StartRace(err => Matchmaker.OnLobbyError(s, err, ""));
            }
            else if (Gateway.ServiceAvailable && !Gateway.IsHost)
            {
                s.StatusMessage = string.IsNullOrEmpty(s.BlockReason) ? CsrLoc.T("status.waiting_host_start") : s.BlockReason;
                PcsrLog.LogInfo("[PeakCSR] 倒计时结束，等待房主开赛。");
            }
            NotifyStateChanged();
        }

        /// <summary>
        /// 开赛请求 12 秒未生效时重新握手重试; 连续 3 次失败则离开房间。离开时返回 true。
        /// </summary>
        public bool TickStartWatchdog(MatchSession s)
        {
            // The watchdog counts only a start that was requested, with no countdown running,
            // nothing blocking, and a verified opponent.
            if (s == null) return false;
            if (s.State != CsMatchState.WaitingOpponent) return false;
            if (!string.IsNullOrEmpty(s.BlockReason)) return false;
            if (!s.HostStartRequested) return false;
            if (s.StartCountdownUntil > 0f) return false;
            if (s.StartAttemptAt < 0f) return false;
            // Example: an attempt at t=50 times out at 62 or later.
            if (Time.realtimeSinceStartup - s.StartAttemptAt < MatchSession.StartRetryGraceSeconds) return false;
            if (!s.OpponentVerified || string.IsNullOrEmpty(s.OpponentSteamId)) return false;
            s.StartAttempts++;
            s.StartAttemptAt = -1f;
            // Attempts 1 and 2 retry; the third leaves the room. The true return makes
            // TickActiveSession stop the current tick.
            if (s.StartAttempts >= MatchSession.MaxStartAttempts)
            {
                PcsrLog.LogWarning("[PeakCSR] 开赛连续 " + s.StartAttempts + " 次未生效，放弃本房间并返回匹配队列。");
                s.StatusMessage = CsrLoc.T("status.start_failed");
                NotifyStateChanged();
                LeaveMatch();
                return true;
            }
            PcsrLog.LogWarning("[PeakCSR] 开赛请求未生效 (" + s.StartAttempts + "/" + MatchSession.MaxStartAttempts + ")，重新握手并重试开赛。");
            s.StatusMessage = CsrLoc.T("status.start_retrying", s.StartAttempts, MatchSession.MaxStartAttempts);
            // Clearing the start request lets TickActiveSession arm a new countdown on a later
            // tick.
            s.HostStartRequested = false;
            s.StartCountdownUntil = -1f;
            s.LastCountdownShown = -1f;
            // A zero time makes the handshake resend at once.
            s.NextHandshakeSendTime = 0f;
            // A pending lobby retry is cleared so that BeginStartCountdown is not held back by it.
            if (s.NextLobbyRetryAt > 0f && s.NextLobbyRetryAt > Time.realtimeSinceStartup)
            {
                s.NextLobbyRetryAt = 0f;
            }
            s.Notify();
            return false;
        }

        /// <summary>加载超过 45 秒仍未进入对局场景时作废本局。</summary>
        public void TickLoadingWatchdog(MatchSession s)
        {
            // The loading timer starts on the first tick spent loading and is reset once the map
            // is entered.
            if (s.State != CsMatchState.LoadingLevel) return;
            if (s.LoadingSince < 0f)
            {
                s.LoadingSince = Time.realtimeSinceStartup;
            }
            if (s.EnteredMatchSceneOnce)
            {
                s.LoadingSince = -1f;
                return;
            }
            // After more than 45 s of loading without entering the map, the match is voided with
            // the left-map reason.
            if (Time.realtimeSinceStartup - s.LoadingSince > MatchSession.LoadingWatchdogSeconds)
            {
                s.LoadingSince = -1f;
                s.StatusMessage = CsrLoc.T("status.loading_stuck", Mathf.RoundToInt(MatchSession.LoadingWatchdogSeconds));
                PcsrLog.LogWarning("[PeakCSR] 加载超时 " + MatchSession.LoadingWatchdogSeconds.ToString() + "s 仍未进入对局场景，本局无法续接。");
                NotifyStateChanged();
                Settlement.ConcludeVoid(s, CsrLoc.T("status.void_left_map"));
            }
        }

        private void RefreshQueueStatusText(MatchSession s)
        {
            // A block reason always wins over the queue progress text.
            if (!string.IsNullOrEmpty(s.BlockReason))
            {
                s.StatusMessage = s.BlockReason;
                return;
            }
            if (s.State == CsMatchState.SearchingLobby)
            {
                s.StatusMessage = CsrLoc.T("status.searching",
                    MatchNaming.GetFormatDisplayName(s.PendingFormat, s.PendingAscent),
                    CsrFormat.FormatElapsed(s.QueueElapsedSeconds));
                return;
            }
            if (s.State == CsMatchState.WaitingOpponent)
            {
                // Only searching and waiting get progress text; other states keep their current
                // message.
                s.StatusMessage = CsrLoc.T("status.waiting_opp", s.InviteCode, CsrFormat.FormatElapsed(s.QueueElapsedSeconds));
            }
        }

        // ====== 游戏本体状态 ======

        private static bool IsLocalPlayerWonInGame()
        {
            // A missing character, refs or stats, or any exception, counts as not won.
            try
            {
                Character character = Character.localCharacter;
                if (character == null || character.refs == null || character.refs.stats == null) return false;
                return character.refs.stats.won;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsLocalPlayerDeadInGame()
        {
            try
            {
                // A missing character or data, or any exception, counts as alive.
                Character character = Character.localCharacter;
                if (character == null || character.data == null) return false;
                return character.data.dead;
            }
            catch
            {
                return false;
            }
        }

        public bool IsLocalDead()
        {
            return IsLocalPlayerDeadInGame();
        }

        // ====== 每帧驱动 ======

        public void TickGlobalServices()
        {
            // These run every frame even without a session; the per-session guardian work and the
            // auto return run only with one.
            MatchSession session = _currentSession;
            Gateway.TickPendingSystemChat();
            Matchmaker.TickQueueHeartbeat();
            Matchmaker.TickInFlightWatchdog();
            if (session != null)
            {
                Guardian.TickRetireLobby(session);
                Guardian.TickVoidResend(session);
                Guardian.TickHostOpponentRemoval(session);
                TickAutoReturnToMainMenu(session);
            }
        }

        /// <summary>退出游戏前补做结算; 做了结算时返回 true。</summary>
        public bool TrySettlePendingBeforeExit()
        {
            // Unlike TearDownSession, this does not skip sessions that are switching or migrating
            // a reroll room.
            MatchSession session = _currentSession;
            if (session == null) return false;
            if (session.State == CsMatchState.Finished) return false;
            if (session.VoidSubmitted) return false;
            if (!session.EnteredMatchSceneOnce) return false;
            // A true result means settlement happened; the void branch always reports true.
            if (session.SelfDiedConcluded)
            {
                return Settlement.ConcludeLocalLoss(session, CsrLoc.T("status.loss.dnf"));
            }
            if (IsLocalPlayerDeadInGame())
            {
                return Settlement.ConcludeSelfDeath(session);
            }
            PcsrLog.LogWarning("[PeakCSR] 离开前本局仍未结算，按作废收场。");
            Settlement.ConcludeVoid(session, CsrLoc.T("status.void_left_map"));
            return true;
        }

        public void TickActiveSession()
        {
            MatchSession session = _currentSession;
            if (session == null) return;
            // The first moment the live connection was up is recorded once per session.
            if (session.LiveConnectedSince < 0f && Gateway.LiveConnected)
            {
                session.LiveConnectedSince = Time.realtimeSinceStartup;
            }
            // 过渡期结束后执行之前记下的离开请求
            if (session.PendingLeaveRequest &&
                (!session.TransitionInFlight || Time.realtimeSinceStartup >= session.TransitionDeadline))
            {
                session.PendingLeaveRequest = false;
                session.TransitionInFlight = false;
                PcsrLog.LogInfo("[PeakCSR] 执行过渡期间记下的离开请求。");
                LeaveMatch();
                return;
            }
            // Phase logic runs before the peak, death and countdown checks, so they see the state
            // the phase machine left.
            _phaseMachine.Tick(session);

            // 游戏本体登顶: 记录终段并广播 PEAK
            if (session.State == CsMatchState.Running && !session.MatchVoided && !session.DisconnectConfirmed &&
                !session.VoidSubmitted && !session.SelfPeaked && IsLocalPlayerWonInGame())
            {
                long elapsedMs = Gateway.TimerElapsedMs;
                // When the gateway timer reports nothing, the time is derived from the match
                // start. Example: a start at 200.0 s and now at 812.5 s give 612500 ms.
                if (elapsedMs <= 0L && session.MatchStartTime > 0f)
                {
                    elapsedMs = (long)((Time.realtimeSinceStartup - session.MatchStartTime) * 1000f);
                }
                PcsrLog.LogInfo("[PeakCSR] 检测到游戏本体登顶信号 (stats.won), 用时 " + elapsedMs + "ms, 广播 PEAK 等待仲裁。");
                try
                {
                    // Split recording is best effort; a failure is logged and the peak is
                    // announced anyway.
                    session.EnsureRouteSpanRegistered();
                    session.Splits.ObserveCompletion(Gateway.MySteamId, session.Splits.FinalSegmentKey, session.Splits.FinalBoundaryIndex, elapsedMs);
                }
                catch (Exception ex)
                {
                    PcsrLog.LogWarning("[PeakCSR] 我方终段记录失败: " + ex.Message);
                }
                session.AnnounceSelfPeak(elapsedMs);
            }
            // 登顶广播未送达时重发
            if (session.SelfPeaked && !session.SelfPeakBroadcasted && !session.OutcomeDecided)
            {
                session.SelfPeakBroadcastAt = -1f;
                session.AnnounceSelfPeak(session.SelfPeakMs);
            }
            if (session.State == CsMatchState.Running)
            {
                session.TickSegmentPlan();
            }
            RaceAbortGuard.PumpLiveWhileRetired();

            // 本机阵亡: 广播 DIED 并按判负结算
            if (session.State == CsMatchState.Running && !session.MatchVoided && !session.VoidSubmitted && IsLocalPlayerDeadInGame())
            {
                if (!session.SelfDiedBroadcasted)
                {
                    // The death count starts at 1 and is taken from the gateway's participant
                    // entry when that entry reports more.
                    int deaths = 1;
                    try
                    {
                        RankedPeak.Services.RaceParticipant self = Gateway.Self;
                        if (self != null && self.Deaths > 0)
                        {
                            deaths = self.Deaths;
                        }
                    }
                    catch { }
                    session.SelfDeaths = deaths;
                    PcsrLog.LogInfo("[PeakCSR] 检测到本机阵亡 (deaths=" + deaths + ")，广播 DIED 宣告。");
                    session.SendDied();
                }
                Settlement.ConcludeSelfDeath(session);
            }
            // A settled peak ends the tick, so countdown and watchdog logic does not run on a
            // settled match.
            if (Settlement.ArbitratePeak(session)) return;
            TickVersionReevaluate(session);

            // 双方就绪后开始开赛倒计时
            if (session.State == CsMatchState.WaitingOpponent && session.OpponentVerified && !session.HostStartRequested)
            {
                RankedPeak.Services.RaceInfo race = Gateway.CurrentRace;
                if (race != null && race.RunnerCount >= 2)
                {
                    session.HostStartRequested = true;
                    BeginStartCountdown(session);
                }
            }
            TickStartCountdown(session);
            // A watchdog that left the room ends the tick, because the session was torn down.
            if (TickStartWatchdog(session)) return;
            // While counting down, the countdown text is kept; otherwise the queue text is
            // refreshed.
            if (session.StartCountdownUntil < 0f &&
                (session.State == CsMatchState.SearchingLobby || session.State == CsMatchState.WaitingOpponent))
            {
                RefreshQueueStatusText(session);
            }
            // Guardian, reroll, handshake and ping ticks run last, on the state the steps above
            // have already updated.
            Guardian.TickConnectivityWatch(session);
            Guardian.TickGhostStartGuard(session);
            Guardian.TickOpponentHeartbeat(session);
            Guardian.TickDisconnectObserver(session);
            Reroll.Tick(session);
            Handshake.Tick(session);
            TickPing(session, false);
        }

        /// <summary>
        /// Static access for UI that has no reference to the coordinator; without an instance it
        /// shows the not-ready text.
        /// </summary>
        public static string CurrentStatusText
        {
            get
            {
                MatchCoordinator instance = _instance;
                if (instance == null)
                {
                    return CsrLoc.T("status.not_ready");
                }
                return instance.StatusMessage;
            }
        }
    }
}
