/*
 * Holds the client-side state of one ranked one-on-one race and turns each server race snapshot
 * into local phase, progress marks, split data and chat lines. SyncFromRaceInfo is the main entry
 * point. It picks out self and opponent, keeps best-progress marks, resets handshake and version
 * checks when the opponent id changes, and downgrades the match to unrated when custom rules are
 * found. It then records opponent split frames, moves State through loading, countdown and
 * running, and finally hands the snapshot to the attached settlement service. Finish, death, DNF
 * and disconnect methods each fire their chat line or protocol message only once, guarded by flags
 * that ResetForNewRace clears. The route span, final boundary and segment plan are built lazily
 * from the gateway's progress points and cached per seed and level.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using RankedPeak.Services;

namespace PeakCSR
{
    /// <summary>
    /// Every timestamp here is seconds of Time.realtimeSinceStartup read through Now(), and -1
    /// marks an unset time. Fields are public and mutable, so any holder of the session can change
    /// phase and flags directly.
    /// </summary>
    public sealed class MatchSession
    {
        /// <summary>
        /// Durations in seconds on the Now() clock; names ending in Ms are milliseconds, and names
        /// ending in Probes, Attempts or Retries are counts.
        /// </summary>
        public const float LobbyPollIntervalSeconds = 2.5f;
        public const float StartCountdownSeconds = 5f;
        public const float ConvergePollIntervalSeconds = 3f;
        public const float ConvergeMinRoomAgeSeconds = 4f;
        public const float HandshakeGraceSeconds = 30f;
        public const float LoadingWatchdogSeconds = 45f;
        public const float DisconnectObserveSeconds = 30f;
        public const float ConnectivityDownGraceSeconds = 8f;
        public const float ConnectivityCheckIntervalSeconds = 1f;
        public const float PingIntervalSeconds = 2f;
        public const float OpponentPingStaleSeconds = 6f;
        public const float LobbyFetchTimeoutSeconds = 12f;
        public const float RoomOpTimeoutSeconds = 15f;
        public const float ConnectivitySettleRunningSeconds = 4f;
        public const float ConnectivitySettleLoadingSeconds = 25f;
        public const float OpponentHeartbeatStaleSeconds = 15f;
        public const int OpponentHeartbeatStaleProbes = 3;
        public const float OpponentHeartbeatStaleProbeIntervalSeconds = 2f;
        public const float VoidBroadcastGraceSeconds = 3f;
        public const float AutoReturnAfterSettleSeconds = 30f;
        public const float VoidRetryIntervalSeconds = 3f;
        public const float VoidResendSeconds = 15f;
        public const float VoidResendIntervalSeconds = 0.5f;
        public const float PeakDeliveryGiveUpSeconds = 10f;
        /// <summary>
        /// CaptureLiveSplits zeroes any opponent elapsed time below this, so a 999 ms reading
        /// records no split frame while 1000 ms does.
        /// </summary>
        public const long MinPlausibleSplitMs = 1000L;
        public const float RerollVoteTimeoutSeconds = 30f;
        public const float StartRetryGraceSeconds = 12f;
        public const int MaxStartAttempts = 3;
        public const int MaxTransientLobbyRetries = 5;

        /// <summary>
        /// Ruleset and ascent chosen at queue time; SyncFromRaceInfo later overwrites Ascent,
        /// Route, Seed and LevelIndex with the server's values.
        /// </summary>
        public PcsrRuleFormat Format;
        public int Ascent;
        public string InviteCode = "";
        public bool IsRatedMatch = true;
        /// <summary>
        /// Compared case-insensitively by IsJoiningOwnActiveRace to recognise a race this client
        /// already owns.
        /// </summary>
        public string LastOwnedRaceCode = "";
        public int Route;
        public int Seed;
        public int LevelIndex;
        public bool StrictRulesetJoin;
        public PcsrRuleFormat PendingFormat;
        public int PendingAscent;

        /// <summary>
        /// Opponent identity and handshake state. ResetOpponentInfo clears the whole block, and
        /// SyncFromRaceInfo clears the handshake and version part whenever a different opponent id
        /// appears. OpponentElo falls back to 1000.
        /// </summary>
        public string OpponentSteamId = "";
        public string OpponentName = "";
        public int OpponentElo = 1000;
        public bool OpponentVerified = false;
        public bool OpponentCloudEloRequested = false;
        public bool HandshakeAcked = false;
        public float OpponentJoinedTime = 0f;
        public float NextHandshakeSendTime = 0f;
        public float OpponentProgress = 0f;
        public float OpponentStamina = 1f;
        public float OpponentHealth = 1f;
        public bool OpponentDown = false;
        public bool EverReceivedPcsrPacket;
        public string LastLobbyOpKind = "";
        public int HandshakeSendCount = 0;
        public int HandshakeSendOkCount = 0;
        public bool SilentChannelDiagLogged = false;
        /// <summary>
        /// A kick in progress: BeginOpponentKick sets these, ConfirmOpponentKick clears them and
        /// keeps the cooldown, and RollbackOpponentKick clears them and undoes one counted kick.
        /// </summary>
        public string PendingKickSteamId = "";
        public float PendingKickAt = -1f;
        public string RecentlyKickedSteamId = "";
        public float RecentlyKickedUntil = -1f;
        public const float KickedOpponentCooldownSeconds = 60f;
        /// <summary>
        /// Number of kicks against RecentlyKickedSteamId; at 2 the cooldown end becomes positive
        /// infinity.
        /// </summary>
        public int RecentlyKickedTimes;

        /// <summary>
        /// Phase of the match. SyncFromRaceInfo never changes it once it is Finished, and
        /// CanConclude is false in that phase.
        /// </summary>
        public CsMatchState State = CsMatchState.SearchingLobby;
        public float QueueStartTime = -1f;
        public float MatchStartTime = -1f;
        public float StartCountdownUntil = -1f;
        public float StartAttemptAt = -1f;

        /// <summary>
        /// SelfProgress and OpponentProgress hold the latest raw server values; the Best fields are
        /// high-water marks that follow the rule traced in SyncFromRaceInfo.
        /// </summary>
        public float SelfProgress = 0f;
        public float MyBestProgress = 0f;
        public float OppBestProgress = 0f;
        public float RoomEnteredAt = 0f;
        public float LobbyFetchStartedAt = -1f;
        public bool LobbyFetchInFlight;
        public bool RoomOpInFlight;
        public float RoomOpStartedAt = -1f;
        public float NextLobbyPollTime = 0f;
        public bool ConvergeFetchInFlight;
        public float NextConvergePollTime = 0f;
        public bool HostStartRequested;
        public int StartAttempts;
        public int LobbyErrorRetries;
        public float NextLobbyRetryAt = 0f;
        /// <summary>
        /// Finish time in ms; 0 means not finished, which SelfPeaked tests. The first positive
        /// sanitized value is kept for the whole race.
        /// </summary>
        public long SelfPeakMs;
        public bool SelfPeakBroadcasted;
        public float SelfPeakBroadcastAt = -1f;
        public float SelfPeakSendFailedSince = -1f;
        public bool PeakDeliveryExhausted;
        public long OppPeakMs;
        public float OppPeakReceivedAt = -1f;
        public bool OutcomeDecided;
        /// <summary>
        /// Death counts and one-shot flags for the DIED exchange; the local count is sent as it
        /// stands when SendDied first succeeds.
        /// </summary>
        public int SelfDeaths = 0;
        public bool SelfDiedBroadcasted = false;
        public bool SelfDiedConcluded = false;
        public bool OppDiedReceived = false;
        public int OppDeaths = 0;
        public float OpponentLastPacketAt = -1f;
        public float NextPingSendAt = 0f;
        public bool OpponentPingCapable = false;
        public int OpponentProtocolVersion = -1;
        public bool OpponentProtocolVersionKnown = false;
        public bool ProtocolMismatch = false;
        public string OpponentModViolations = "";
        public bool OpponentModViolationsKnown = false;
        public bool ModSetMismatch = false;
        public string ModSetBlockReason = "";
        public bool SelfModBlocked = false;
        public string SelfModBlockReason = "";
        public string OpponentPluginVersion = "";
        public bool OpponentPluginVersionKnown = false;
        public string OpponentMinSupported = "";
        public string EffectiveMinSupported = "";
        public PcsrVersionVerdict VersionVerdict = PcsrVersionVerdict.Unknown;
        public string VersionBlockReason = "";
        public string BlockReason = "";
        public bool ConvergeLeaveAcked = false;
        public bool EnteredMatchSceneOnce = false;
        public float EnteredMatchSceneAt = -1f;
        public string EnteredMatchSceneName = "";
        /// <summary>
        /// One-way latch set by FlagMapIdentityMismatch; the first reason recorded is kept.
        /// </summary>
        public bool MapIdentityMismatch = false;
        public string MapIdentityMismatchReason = "";
        public bool MatchVoided = false;
        public bool VoidSubmitted = false;
        public bool VoidBroadcasted = false;
        public string VoidReason = "";
        public float NextVoidResendAt = 0f;
        public float VoidResendUntil = 0f;
        public bool OpponentRemovalAttempted = false;
        public bool DisconnectConfirmed = false;
        public bool ObservingDisconnect = false;
        public int DisconnectRecoverCount = 0;
        public const int MaxDisconnectRecovers = 3;
        public float LastCountdownShown = -1f;
        public string DisconnectReason = "";
        public float DisconnectObserveUntil;
        public bool ObservationNeedsLiveEvidence;
        public bool OpponentDepartedObserved;
        public bool RaceJustLostOpponent;
        public float OpponentHeartbeatStaleSince = -1f;
        public int OpponentHeartbeatStaleProbeCount;
        public float NextHeartbeatStaleCheck;
        public float OpponentSlotSeenAt = -1f;
        public float ConnectivityDownSince = -1f;
        public float LoadingSince = -1f;
        public float LiveConnectedSince = -1f;
        public bool LiveEverConnected = false;
        public float GhostGuardSince = -1f;
        public float NextConnectivityCheck = 0f;
        public CsMatchState WatchedPhase;
        public float PhaseEnteredAt = 0f;
        public bool PendingLeaveRequest = false;
        public bool TransitionInFlight = false;
        public bool SwitchingRerollRoom = false;
        public float TransitionDeadline = 0f;
        public int RoomOpGeneration = 0;
        public bool SuppressRaceClosedTeardown = false;
        public float SuppressRaceClosedUntil = -1f;
        public bool RaceRetiredByServer = false;
        public float RaceRetiredAt = -1f;
        public bool RaceRetiredAnnounced = false;
        public const float SuppressRaceClosedWindowSeconds = 5f;
        public const float QueueIntentHideSeconds = 30f;
        public float RetireLobbyAt = -1f;
        public float SettledAt = -1f;
        /// <summary>
        /// One-shot guards for chat announcements, all cleared by ResetForNewRace so each line can
        /// appear once per race.
        /// </summary>
        public bool StartAnnounced = false;
        public bool SelfPeakAnnounced = false;
        public bool OppPeakAnnounced = false;
        public bool SelfDnfAnnounced = false;
        public bool OppDnfAnnounced = false;
        public bool OppDcAnnounced = false;
        public bool RoomClosingAnnounced = false;

        /// <summary>
        /// Reroll vote state; RerollVoteRemainingSeconds counts down to RerollVoteDeadline while
        /// either side's vote is active.
        /// </summary>
        public bool MyRerollVoteActive = false;
        public bool OppRerollVoteActive = false;
        public float RerollVoteDeadline;
        public int ProposedSeed;
        public int ProposedLevelIndex;
        public int ProposedRoute;
        public const float RerollVoteMinElapsedSeconds = 15f;

        public bool RerollRematchArmed = false;
        public int RematchMismatchDrops = 0;
        public const int MaxRematchMismatchDrops = 3;
        public float RerollRematchLeaveAt = -1f;
        public string ExpectedOpponentSteamId = "";
        public const float RematchLeaveDelaySeconds = 3f;
        public const float RematchExpectWindowSeconds = 120f;
        /// <summary>
        /// Stamped by SyncFromRaceInfo when the seed or level changes. EnsureRouteSpanRegistered
        /// then waits MapReloadSettleSeconds; for example, a change at t=50 blocks span
        /// registration until t=70.
        /// </summary>
        public float MapIdentityChangedAt = -1f;
        public const float MapReloadSettleSeconds = 20f;

        /// <summary>
        /// Same flag as RerollRematchArmed under a second name; route-span and mismatch checks skip
        /// while it is set.
        /// </summary>
        public bool RerollMigrating
        {
            get { return RerollRematchArmed; }
        }
        public bool RuleDowngraded = false;
        public string RuleDowngradeReason = "";

        /// <summary>
        /// Marks the match unrated and returns true only on the call that turns a rated match
        /// unrated, so callers announce the change once. A second call returns false and keeps the
        /// first reason. A match that was never rated gets its reason recorded on the first call,
        /// but the call still returns false.
        /// </summary>
        public bool DowngradeToUnrated(string desc)
        {
            bool wasRated = IsRatedMatch;
            IsRatedMatch = false;
            // Already downgraded and already unrated: keep the earlier reason and report no
            // change.
            if (RuleDowngraded && !wasRated) return false;
            RuleDowngraded = true;
            RuleDowngradeReason = desc ?? "";
            return wasRated;
        }

        /// <summary>
        /// Cached segment plan; null means it has not been built yet or the last build failed. The
        /// retry counter and time below limit TickSegmentPlan to six scheduled retries, five
        /// seconds apart.
        /// </summary>
        private SegmentProgressPlan _segmentPlan;
        private int _segmentPlanRetries = 0;
        private float _segmentPlanRetryAt = -1f;
        private const int MaxSegmentPlanRetries = 6;
        private const float SegmentPlanRetrySeconds = 5f;

        public SegmentProgressPlan CurrentSegmentPlan
        {
            get { return _segmentPlan ?? SegmentProgressPlan.Invalid; }
        }

        /// <summary>
        /// Polled retry for the segment plan: it does nothing once a plan exists, after
        /// MaxSegmentPlanRetries scheduled failures, or before the retry time. Early exits in
        /// RebuildSegmentPlan that do not call ScheduleSegmentPlanRetry (no segments, no gateway,
        /// fewer than two anchors) leave the counter and timer unchanged, so those cases run again
        /// on the next tick.
        /// </summary>
        public void TickSegmentPlan()
        {
            if (_segmentPlan != null) return;
            if (_segmentPlanRetries >= MaxSegmentPlanRetries) return;
            // A retry time of -1 means no wait is pending.
            if (_segmentPlanRetryAt > 0f && Now() < _segmentPlanRetryAt) return;
            RebuildSegmentPlan();
        }

        /// <summary>
        /// Builds the plan from the route's biome segments and the gateway's progress anchors, and
        /// stores it only if SegmentProgressPlan reports it valid.
        /// </summary>
        private void RebuildSegmentPlan()
        {
            _segmentPlan = null;
            try
            {
                // Registering a span re-enters this method through EnsureRouteSpanRegistered. The
                // inner call finds the span registered and builds a plan, then this outer call
                // builds and stores its own.
                if (Splits.RouteStartIndex < 0 || _routeSpanSeed != Seed || _routeSpanLevel != LevelIndex)
                    EnsureRouteSpanRegistered();
                if (Splits.RouteStartIndex < 0)
                {
                    ScheduleSegmentPlanRetry("赛段区间尚未登记");
                    return;
                }
                var segments = BuildRouteSegments();
                if (segments == null || segments.Count == 0) return;
                IRankedPeakGateway gw = _gw;
                if (gw == null) return;
                ProgressAnchor[] anchors;
                // The route number is passed only once a route end index is known; otherwise the
                // anchors for route 0 are requested.
                if (!gw.TryGetRouteAnchors(Splits.RouteEndIndex >= 0 ? Route : 0, out anchors)) return;
                if (anchors == null || anchors.Length < 2) return;

                var plan = SegmentProgressPlan.Build(segments, anchors);
                if (!plan.Valid)
                {
                    ScheduleSegmentPlanRetry("锚点进度不足");
                    return;
                }
                _segmentPlan = plan;
                _segmentPlanRetryAt = -1f;
            }
            catch (Exception ex)
            {
                // An exception counts as one scheduled retry, with its message used as the logged
                // reason.
                ScheduleSegmentPlanRetry(ex.Message);
            }
        }

        /// <summary>
        /// Uses up one retry and pushes the next attempt five seconds ahead. It warns only on the
        /// first and the last failure, so with six allowed it logs at attempts 1 and 6; the last
        /// warning says no further retries follow.
        /// </summary>
        private void ScheduleSegmentPlanRetry(string why)
        {
            _segmentPlanRetries++;
            _segmentPlanRetryAt = Now() + SegmentPlanRetrySeconds;
            if (_segmentPlanRetries == 1 || _segmentPlanRetries >= MaxSegmentPlanRetries)
                PcsrLog.LogWarning("[PeakCSR] 段边界快照构建失败 (" + why + ")，第 " + _segmentPlanRetries + "/" + MaxSegmentPlanRetries + " 次; " + (_segmentPlanRetries >= MaxSegmentPlanRetries ? "本局战报不再显示止步比例。" : "稍后重试。"));
        }
        /// <summary>
        /// Per-player split tracker. A RouteStartIndex of -1 means no span is registered yet.
        /// </summary>
        public readonly SplitTracker Splits = new SplitTracker();
        /// <summary>
        /// Seed and level the registered span belongs to. A mismatch with Seed or LevelIndex makes
        /// the span resolve again.
        /// </summary>
        private int _routeSpanSeed = -1;
        private int _routeSpanLevel = -999;

        public string StatusMessage = "";

        /// <summary>
        /// Gateway to game, chat and network; _notify is an optional change callback; _settlement
        /// is attached later and may stay null.
        /// </summary>
        private readonly IRankedPeakGateway _gw;
        private readonly Action _notify;
        private MatchSettlementService _settlement;

        /// <summary>
        /// Records only the first mismatch reason and logs it with the room code, seed and level.
        /// </summary>
        public void FlagMapIdentityMismatch(string reason)
        {
            if (MapIdentityMismatch) return;
            MapIdentityMismatch = true;
            MapIdentityMismatchReason = reason ?? "";
            PcsrLog.LogWarning("[PeakCSR] 本局地图身份不一致: " + MapIdentityMismatchReason + " (房间=" + InviteCode + " seed=" + Seed + " level=" + LevelIndex + ")");
        }

        /// <summary>
        /// Ascent is clamped here through RoomMagicCodec, whereas SyncFromRaceInfo later copies
        /// race.Ascent as the server sends it.
        /// </summary>
        public MatchSession(IRankedPeakGateway gw, PcsrRuleFormat format, int ascent, bool rated, float queueStartTime, Action notify)
        {
            _gw = gw;
            Format = format;
            Ascent = RoomMagicCodec.ClampAscent(ascent);
            IsRatedMatch = rated;
            QueueStartTime = queueStartTime;
            _notify = notify;
        }

        /// <summary>
        /// Without an attached settlement, SyncFromRaceInfo never evaluates the win condition.
        /// </summary>
        public void AttachSettlement(MatchSettlementService settlement) { _settlement = settlement; }
        public void Notify()          { if (_notify != null) _notify(); }
        /// <summary>
        /// A result can still be recorded while the match is not Finished and no void has been
        /// submitted.
        /// </summary>
        public bool CanConclude()     { return State != CsMatchState.Finished && !VoidSubmitted; }

        /// <summary>
        /// Queue time counts only while searching for a lobby or waiting for an opponent, and reads
        /// 0 in every other phase or when no queue start is set.
        /// </summary>
        public float QueueElapsedSeconds
        {
            get
            {
                if (QueueStartTime < 0f) return 0f;
                if (State != CsMatchState.SearchingLobby && State != CsMatchState.WaitingOpponent) return 0f;
                return Math.Max(0f, Now() - QueueStartTime);
            }
        }

        /// <summary>
        /// A reroll needs a running match with a known opponent and at least 15 s elapsed; with a
        /// start at t=100 it is false at 114.9 and true at 115.
        /// </summary>
        public bool CanInitiateReroll
        {
            get
            {
                if (State != CsMatchState.Running) return false;
                if (MatchStartTime < 0f) return false;
                if (string.IsNullOrEmpty(OpponentSteamId)) return false;
                return (Now() - MatchStartTime) >= RerollVoteMinElapsedSeconds;
            }
        }

        /// <summary>
        /// Seconds left until a reroll unlocks, rounded up: 3.2 s elapsed leaves 11.8, shown as 12.
        /// </summary>
        public int RerollUnlockRemainingSeconds
        {
            get
            {
                if (State != CsMatchState.Running || MatchStartTime < 0f) return 0;
                float left = RerollVoteMinElapsedSeconds - (Now() - MatchStartTime);
                if (left <= 0f) return 0;
                return Mathf.CeilToInt(left);
            }
        }

        /// <summary>
        /// Rounds up and floors at 0, so a deadline already passed reads 0 rather than a negative
        /// value.
        /// </summary>
        public int RerollVoteRemainingSeconds
        {
            get
            {
                if (!MyRerollVoteActive && !OppRerollVoteActive) return 0;
                return Math.Max(0, Mathf.CeilToInt(RerollVoteDeadline - Now()));
            }
        }

        /// <summary>
        /// realtimeSinceStartup keeps counting when Time.timeScale changes, so these deadlines do
        /// not stretch with game speed.
        /// </summary>
        private static float Now() { return Time.realtimeSinceStartup; }

        /// <summary>
        /// Forgets the current opponent and everything negotiated with it. The kick cooldown and
        /// the local mod block are kept, because they outlive any single opponent.
        /// </summary>
        public void ResetOpponentInfo()
        {
            OpponentSteamId = "";
            OpponentName = "";
            OpponentElo = 1000;
            OpponentVerified = false;
            HandshakeAcked = false;
            OpponentProgress = 0f;
            OpponentBestCleanup();
            OpponentStamina = 1f;
            OpponentHealth = 1f;
            OpponentDown = false;
            OpponentJoinedTime = 0f;
            NextHandshakeSendTime = 0f;
            StartCountdownUntil = -1f;
            HostStartRequested = false;
            StartAttemptAt = -1f;
            StartAttempts = 0;
            OpponentHeartbeatStaleSince = -1f;
            OpponentHeartbeatStaleProbeCount = 0;
            NextHeartbeatStaleCheck = 0f;
            OpponentSlotSeenAt = -1f;
            OpponentLastPacketAt = -1f;
            OpponentPingCapable = false;
            NextPingSendAt = 0f;
            HandshakeSendCount = 0;
            HandshakeSendOkCount = 0;
            SilentChannelDiagLogged = false;
            OpponentProtocolVersion = -1;
            OpponentProtocolVersionKnown = false;
            ProtocolMismatch = false;
            OpponentModViolations = "";
            OpponentModViolationsKnown = false;
            ModSetMismatch = false;
            ModSetBlockReason = "";
            OpponentPluginVersion = "";
            OpponentPluginVersionKnown = false;
            OpponentMinSupported = "";
            EffectiveMinSupported = "";
            VersionVerdict = PcsrVersionVerdict.Unknown;
            VersionBlockReason = "";
            // ModSetMismatch and VersionBlockReason were just cleared, so this leaves
            // SelfModBlockReason when the local mod set is blocked and an empty string otherwise.
            BlockReason = SelfModBlocked ? SelfModBlockReason
                        : (ModSetMismatch ? ModSetBlockReason : VersionBlockReason);
        }

        /// <summary>
        /// Ordinal match against the one remembered id. After a second kick the end time is
        /// infinity, so the block never expires.
        /// </summary>
        public bool IsRecentlyKicked(string steamId)
        {
            if (string.IsNullOrEmpty(steamId)) return false;
            if (string.IsNullOrEmpty(RecentlyKickedSteamId)) return false;
            if (!string.Equals(steamId, RecentlyKickedSteamId, StringComparison.Ordinal)) return false;
            return Now() < RecentlyKickedUntil;
        }

        /// <summary>
        /// Counts repeated kicks of the same id. Example: a first kick at t=10 blocks that id until
        /// t=70; kicking it again makes the block permanent; kicking a different id replaces the
        /// remembered id and restarts the count at 1.
        /// </summary>
        public void BeginOpponentKick(string steamId)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            PendingKickSteamId = steamId;
            PendingKickAt = Now();
            if (string.Equals(steamId, RecentlyKickedSteamId, StringComparison.Ordinal))
                RecentlyKickedTimes = RecentlyKickedTimes + 1;
            else
            {
                RecentlyKickedSteamId = steamId;
                RecentlyKickedTimes = 1;
            }
            RecentlyKickedUntil = RecentlyKickedTimes >= 2
                ? float.PositiveInfinity
                : Now() + KickedOpponentCooldownSeconds;
        }

        /// <summary>
        /// The kick went through: only the pending marker is cleared, and the cooldown stays in
        /// force.
        /// </summary>
        public void ConfirmOpponentKick()
        {
            PendingKickSteamId = "";
            PendingKickAt = -1f;
        }

        /// <summary>
        /// Undoes one counted kick when the pending kick did not happen; when the count reaches
        /// zero, the remembered id and the cooldown are dropped as well.
        /// </summary>
        public void RollbackOpponentKick()
        {
            if (string.IsNullOrEmpty(PendingKickSteamId)) return;
            PendingKickSteamId = "";
            PendingKickAt = -1f;
            if (RecentlyKickedTimes > 0) RecentlyKickedTimes = RecentlyKickedTimes - 1;
            if (RecentlyKickedTimes <= 0)
            {
                RecentlyKickedSteamId = "";
                RecentlyKickedUntil = -1f;
                RecentlyKickedTimes = 0;
            }
        }

        private void OpponentBestCleanup()
        {
            OppBestProgress = 0f;
        }

        /// <summary>
        /// Clears per-race progress, finish, death, announcement, reroll-vote and start-attempt
        /// state. It keeps opponent identity, handshake, void, disconnect and kick state, and
        /// relies on the seed and level check to refresh the route span.
        /// </summary>
        public void ResetForNewRace()
        {
            _segmentPlan = null;
            _segmentPlanRetries = 0;
            _segmentPlanRetryAt = -1f;
            MyBestProgress = 0f;
            OppBestProgress = 0f;
            SelfProgress = 0f;
            OpponentProgress = 0f;
            MyRerollVoteActive = false;
            OppRerollVoteActive = false;
            StartAnnounced = false;
            LastCountdownShown = -1f;
            SelfPeakMs = 0L;
            OppPeakMs = 0L;
            SelfPeakBroadcasted = false;
            SelfPeakBroadcastAt = -1f;
            SelfPeakSendFailedSince = -1f;
            PeakDeliveryExhausted = false;
            OppPeakReceivedAt = -1f;
            OutcomeDecided = false;
            SelfPeakAnnounced = false;
            OppPeakAnnounced = false;
            SelfDnfAnnounced = false;
            OppDnfAnnounced = false;
            OppDcAnnounced = false;
            SelfDeaths = 0;
            SelfDiedBroadcasted = false;
            SelfDiedConcluded = false;
            OppDiedReceived = false;
            OppDeaths = 0;
            OpponentLastPacketAt = -1f;
            RoomClosingAnnounced = false;
            SettledAt = -1f;
            OpponentHeartbeatStaleSince = -1f;
            OpponentHeartbeatStaleProbeCount = 0;
            NextHeartbeatStaleCheck = 0f;
            OpponentSlotSeenAt = -1f;
            MatchStartTime = -1f;
            StartCountdownUntil = -1f;
            HostStartRequested = false;
            StartAttemptAt = -1f;
            StartAttempts = 0;
            // ProgressMonotonicState is static, so this reset affects every reader of that state
            // in the process, not just this session.
            SweepProgressState();
        }

        private static void SweepProgressState()
        {
            ProgressMonotonicState.Reset();
        }

        /// <summary>
        /// True only when the race code equals the last owned code case-insensitively and either it
        /// is the current room or a reroll room switch or transition is in flight.
        /// </summary>
        public bool IsJoiningOwnActiveRace(RaceInfo race)
        {
            if (race == null || string.IsNullOrEmpty(race.InviteCode)) return false;
            if (!string.Equals(race.InviteCode, LastOwnedRaceCode, StringComparison.OrdinalIgnoreCase))
                return false;
            return string.Equals(race.InviteCode, InviteCode, StringComparison.OrdinalIgnoreCase)
                   || SwitchingRerollRoom || TransitionInFlight;
        }

        /// <summary>
        /// Applies one server snapshot. The order matters: map identity fields, participants and
        /// best progress, opponent change handling, retry resets, rule downgrade, split capture,
        /// then phase transition and announcements. Settlement and Notify come last.
        /// </summary>
        public void SyncFromRaceInfo(RaceInfo race)
        {
            if (race == null) return;
            // Stamped before Seed and LevelIndex are overwritten, so the comparison still sees the
            // old values.
            if (race.LevelIndex != LevelIndex || race.Seed != Seed)
                MapIdentityChangedAt = Now();
            if (race.InviteCode != null)
                InviteCode = race.InviteCode;
            Seed = race.Seed;
            LevelIndex = race.LevelIndex;
            Ascent = race.Ascent;
            Route = race.Route;

            string mySteamId = _gw.MySteamId;
            RaceParticipant self = null;
            RaceParticipant opp = null;
            if (race.Participants != null)
            {
                // Spectators and removed entries are skipped; any other participant who is not
                // this Steam id becomes the opponent, and if several qualify the last one wins.
                for (int i = 0; i < race.Participants.Count; i++)
                {
                    RaceParticipant p = race.Participants[i];
                    if (p == null || p.IsSpectator || p.Removed) continue;
                    if (p.SteamId == mySteamId) self = p;
                    else opp = p;
                }
            }
            if (self != null)
            {
                bool sfin = self.State == "finished";
                SelfProgress = self.Progress;
                ProgressMonotonicState.Correct(self.Progress, sfin);
                // A report of 0.999 or more counts toward the best mark only once the player is
                // finished. Example: best 0.8 and an unfinished 0.9995 leaves 0.8, while a
                // finished 1.0 sets 1.0. With best 1.0, an unfinished report of 0.4 drops the best
                // to 0.4, while 0.97 leaves it at 1.0.
                if (sfin || self.Progress < 0.999f || MyBestProgress >= 0.999f)
                {
                    if (!sfin && self.Progress < 0.95f && MyBestProgress >= 0.999f) MyBestProgress = self.Progress;
                    else if (self.Progress > MyBestProgress) MyBestProgress = self.Progress;
                }
            }
            if (opp != null)
            {
                // A different opponent id restarts the handshake and the version and mod checks,
                // and cancels any pending start countdown.
                if (OpponentSteamId != opp.SteamId)
                {
                    OppBestProgress = 0f;
                    StartCountdownUntil = -1f;
                    HostStartRequested = false;
                    OpponentSteamId = opp.SteamId;
                    OpponentJoinedTime = Now();
                    OpponentVerified = false;
                    HandshakeAcked = false;
                    NextHandshakeSendTime = 0f;
                    HandshakeSendCount = 0;
                    HandshakeSendOkCount = 0;
                    OpponentProtocolVersion = -1;
                    OpponentProtocolVersionKnown = false;
                    ProtocolMismatch = false;
                    OpponentPluginVersion = "";
                    OpponentPluginVersionKnown = false;
                    OpponentMinSupported = "";
                    OpponentModViolations = "";
                    OpponentModViolationsKnown = false;
                    ModSetMismatch = false;
                    ModSetBlockReason = "";
                    VersionVerdict = PcsrVersionVerdict.Unknown;
                    VersionBlockReason = "";
                    BlockReason = SelfModBlocked ? SelfModBlockReason
                                : (ModSetMismatch ? ModSetBlockReason : VersionBlockReason);
                }
                OpponentName = PcsrDisplayName.Resolve(opp.SteamId, opp.PlayerName ?? "");
                // Seeing the opponent in the snapshot clears both departure flags.
                OpponentDepartedObserved = false;
                RaceJustLostOpponent = false;
                bool ofin = opp.State == "finished";
                OpponentProgress = opp.Progress;
                // Missing stamina or health is treated as full (1).
                OpponentStamina = opp.Stamina ?? 1f;
                OpponentHealth = opp.Health ?? 1f;
                OpponentDown = opp.Down;
                if (ofin || opp.Progress < 0.999f || OppBestProgress >= 0.999f)
                {
                    if (!ofin && opp.Progress < 0.95f && OppBestProgress >= 0.999f) OppBestProgress = opp.Progress;
                    else if (opp.Progress > OppBestProgress) OppBestProgress = opp.Progress;
                }
            }
            else if (State == CsMatchState.WaitingOpponent)
            {
                ResetOpponentInfo();
            }
            else if (!string.IsNullOrEmpty(OpponentSteamId)
                     && (State == CsMatchState.Countdown || State == CsMatchState.LoadingLevel))
            {
                if (!RaceJustLostOpponent)
                {
                    RaceJustLostOpponent = true;
                    PcsrLog.LogWarning("[PeakCSR] 对手在 " + State + " 阶段离开了房间（比赛尚未开始），本局取消。");
                }
            }

            // Once the race is loading, counting down or running, lobby error retries and start
            // attempts no longer apply, so they restart from zero.
            if (race.Status == "loading" || race.Status == "countdown" || race.Status == "running")
            {
                LobbyErrorRetries = 0;
                NextLobbyRetryAt = 0f;
                StartAttempts = 0;
                StartAttemptAt = -1f;
            }

            // Custom rules downgrade the match. The chat line and notify happen only on the
            // rated-to-unrated transition, and a failing chat push is swallowed so the sync
            // carries on.
            if (CustomRuleGuard.IsDirtyRace(race))
            {
                string why = CustomRuleGuard.Describe(race);
                if (DowngradeToUnrated(why))
                {
                    PcsrLog.LogWarning("[PeakCSR] 房间 [" + InviteCode + "] 运行中检出非原版规则 (" + why + ")，本局改为不计分。状态=" + State);
                    try { _gw.PushSystemChat(CsrLoc.T("chat.custom_rules.unrated", why)); } catch { }
                    Notify();
                }
            }

            // Runs before the phase branches below, so TryDetectMapMismatchByPoints sees the State
            // from before this snapshot.
            CaptureLiveSplits(self, opp, race);

            if (race.Status == "loading" && State != CsMatchState.Finished)
            {
                // Entering loading from another phase resets LoadingSince to -1, so any loading
                // timer starts fresh.
                if (State != CsMatchState.LoadingLevel) LoadingSince = -1f;
                State = CsMatchState.LoadingLevel;
                StatusMessage = CsrLoc.T("status.loading_island");
            }
            else if (race.Status == "countdown" && State != CsMatchState.Finished)
            {
                State = CsMatchState.Countdown;
                // A missing server countdown counts as 0 and jumps straight to Running. For 3450
                // ms left, the status shows 3.5 s.
                long left = _gw.MsUntilStart ?? 0;
                if (left > 0)
                {
                    StatusMessage = CsrLoc.T("status.countdown", ((left / 1000f).ToString("F1")));
                }
                else
                {
                    // The local countdown has run out before the server reports running, so the
                    // match is started locally and announced once.
                    State = CsMatchState.Running;
                    if (MatchStartTime < 0f) MatchStartTime = Now();
                    StatusMessage = CsrLoc.T("status.running", OpponentName, OpponentElo);
                    if (!StartAnnounced)
                    {
                        StartAnnounced = true;
                        _gw.PushSystemChat(CsrLoc.T("chat.match.start"));
                    }
                }
            }
            else if (race.Status == "running" && State != CsMatchState.Finished)
            {
                State = CsMatchState.Running;
                if (MatchStartTime < 0f) MatchStartTime = Now();
                // The server says running but this client never entered the match scene. That is
                // flagged as a map mismatch unless a reroll room switch explains it.
                if (!EnteredMatchSceneOnce && !SwitchingRerollRoom && !RerollMigrating)
                    FlagMapIdentityMismatch("服务端已开赛但本机从未加载本局地图 (可能是在原版模式地图里发起的匹配)");
                if (!StartAnnounced)
                {
                    StartAnnounced = true;
                    _gw.PushSystemChat(CsrLoc.T("chat.match.start"));
                }
                // Status text is left alone while a reroll vote is shown. An opponent finish is
                // announced once from TotalMs (a missing value shows as 0). OppDcAnnounced is also
                // set, so no disconnect or DNF line follows the finish.
                if (!MyRerollVoteActive && !OppRerollVoteActive)
                {
                    if (opp != null && opp.State == "finished")
                    {
                        StatusMessage = CsrLoc.T("status.opp_finished_wait");
                        if (!OppPeakAnnounced)
                        {
                            OppPeakAnnounced = true;
                            OppDcAnnounced = true;
                            double oppSec = (opp.TotalMs ?? 0L) / 1000.0;
                            _gw.PushSystemChat(CsrLoc.T("chat.match.opp_peak", OpponentName, CsrFormat.FormatClock(oppSec)));
                        }
                        AnnounceRoomClosing();
                    }
                    else StatusMessage = CsrLoc.T("status.running", OpponentName, OpponentElo);
                }
            }

            // Settlement runs only outside reroll migration, before Finished, with a settlement
            // attached. A server status of finished lets it run from any other phase too.
            if (!SwitchingRerollRoom && !RerollMigrating)
            {
                if ((State == CsMatchState.Running || State == CsMatchState.Countdown || State == CsMatchState.LoadingLevel || race.Status == "finished")
                    && State != CsMatchState.Finished
                    && _settlement != null)
                {
                    _settlement.EvaluateWinCondition(this, race, self, opp);
                }
            }
            // Listeners are notified after every snapshot, whether or not anything changed.
            Notify();
        }

        /// <summary>
        /// Wall-clock time since the local match start, floored at 0. With a start at 100 s and now
        /// at 163.25 s, the result is 63250 ms.
        /// </summary>
        public long WallClockElapsedMs()
        {
            if (MatchStartTime < 0f) return 0L;
            long c = (long)((Time.realtimeSinceStartup - MatchStartTime) * 1000f);
            return c > 0L ? c : 0L;
        }

        /// <summary>
        /// How far a reported finish time may fall short of the wall clock before the wall clock
        /// replaces it.
        /// </summary>
        private const long TimerTamperToleranceMs = 10000L;

        /// <summary>
        /// With a wall clock of 65000 ms, a report of 50000 gives 60000 &lt; 65000, so it logs and
        /// returns 65000, while 56000 gives 66000 and is kept. Non-positive times and a missing
        /// start time pass through unchanged.
        /// </summary>
        public long SanitizePeakMs(long elapsedMs)
        {
            if (elapsedMs <= 0L) return elapsedMs;
            long clock = WallClockElapsedMs();
            if (clock <= 0L) return elapsedMs;
            if (elapsedMs + TimerTamperToleranceMs >= clock) return elapsedMs;
            PcsrLog.LogWarning("[PeakCSR] 完赛用时 " + elapsedMs + "ms 明显短于墙钟经过的 " + clock + "ms，判定计时器被篡改，改用墙钟值。");
            return clock;
        }

        /// <summary>
        /// Records the local finish, announces it in chat once, and tries the PEAK broadcast on
        /// every call until a send succeeds. Failures are timed from the first one; 10 s later
        /// (first failure at t=200, call at t=210) PeakDeliveryExhausted is set, but later calls
        /// still try the send.
        /// </summary>
        public void AnnounceSelfPeak(long elapsedMs)
        {
            if (elapsedMs <= 0L)
            {
                PcsrLog.LogWarning("[PeakCSR] 忽略非正的我方完赛用时 (" + elapsedMs + "ms)，不广播 PEAK。");
                return;
            }
            elapsedMs = SanitizePeakMs(elapsedMs);
            if (SelfPeakMs <= 0L) SelfPeakMs = elapsedMs;
            if (!SelfPeakAnnounced)
            {
                SelfPeakAnnounced = true;
                string t = CsrFormat.FormatClock(SelfPeakMs / 1000.0);
                _gw.PushSystemChat(CsrLoc.T("chat.match.self_peak", t));
            }
            if (!SelfPeakBroadcasted)
            {
                if (_gw.SendChat(PcsrProtocol.EncodePeak(SelfPeakMs)))
                {
                    SelfPeakBroadcasted = true;
                    SelfPeakBroadcastAt = Now();
                    SelfPeakSendFailedSince = -1f;
                }
                else if (!PeakDeliveryExhausted)
                {
                    float now = Now();
                    if (SelfPeakSendFailedSince < 0f) SelfPeakSendFailedSince = now;
                    else if (now - SelfPeakSendFailedSince >= PeakDeliveryGiveUpSeconds)
                    {
                        PeakDeliveryExhausted = true;
                        PcsrLog.LogWarning("[PeakCSR] 登顶宣告在 " + PeakDeliveryGiveUpSeconds + "s 内始终未能送达对手 (实时 socket 不可用)，本局胜负只能按单方事实判定。");
                    }
                }
            }
            AnnounceRoomClosing();
        }

        /// <summary>
        /// Only the first positive opponent time is kept and announced. It is also recorded as the
        /// opponent's completion of the final route segment, and an error there is logged without
        /// undoing the recorded time.
        /// </summary>
        public void NoteOpponentPeak(long elapsedMs)
        {
            if (OppPeakMs > 0L) return;
            if (elapsedMs <= 0L)
            {
                PcsrLog.LogWarning("[PeakCSR] 忽略对手的非正完赛用时 (" + elapsedMs + "ms)，继续等待有效 PEAK。");
                return;
            }
            OppPeakMs = elapsedMs;
            OppPeakReceivedAt = Now();
            if (!OppPeakAnnounced)
            {
                OppPeakAnnounced = true;
                double opSec = OppPeakMs / 1000.0;
                _gw.PushSystemChat(CsrLoc.T("chat.match.opp_peak", OpponentName, CsrFormat.FormatClock(opSec)));
            }
            try
            {
                if (!string.IsNullOrEmpty(OpponentSteamId))
                {
                    EnsureRouteSpanRegistered();
                    Splits.ObserveCompletion(OpponentSteamId, Splits.FinalSegmentKey, Splits.FinalBoundaryIndex, elapsedMs);
                }
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 对手终段记录失败: " + ex.Message);
            }
        }
        public bool SelfPeaked { get { return SelfPeakMs > 0L; } }

        /// <summary>
        /// A timeout only posts the timeout line. A real DNF posts its own line and also broadcasts
        /// DIED.
        /// </summary>
        public void AnnounceSelfDnf(bool isTimeout)
        {
            if (SelfDnfAnnounced) return;
            SelfDnfAnnounced = true;
            _gw.PushSystemChat(CsrLoc.T(isTimeout ? "chat.match.self_timeout" : "chat.match.self_dnf"));
            if (!isTimeout) SendDied();
        }

        /// <summary>
        /// The flag is set only after a successful send, so a failed or throwing send is attempted
        /// again on the next call with the current death count.
        /// </summary>
        public void SendDied()
        {
            if (SelfDiedBroadcasted) return;
            try
            {
                if (_gw.SendChat(PcsrProtocol.EncodeDied(SelfDeaths)))
                    SelfDiedBroadcasted = true;
            }
            catch { }
        }

        /// <summary>
        /// Keeps the first DIED message only; later death counts from the opponent are ignored.
        /// </summary>
        public void NoteOpponentDied(int deaths)
        {
            if (OppDiedReceived) return;
            OppDiedReceived = true;
            OppDeaths = deaths;
            PcsrLog.LogWarning("[PeakCSR] 收到对手阵亡宣告 (累计死亡 " + deaths + " 次)。");
        }

        /// <summary>
        /// With a participant given, it announces only when that participant's state is dnf. It
        /// stays silent once a disconnect or an opponent finish has set OppDcAnnounced.
        /// </summary>
        public void AnnounceOpponentDnf(RankedPeak.Services.RaceParticipant opp = null)
        {
            if (OppDnfAnnounced) return;
            if (opp != null && opp.State != "dnf") return;
            if (OppDcAnnounced) return;
            OppDnfAnnounced = true;
            _gw.PushSystemChat(CsrLoc.T("chat.match.opp_dnf", OpponentName));
        }

        /// <summary>
        /// Posts the disconnect line once and plays the disconnect sound at full volume and normal
        /// pitch.
        /// </summary>
        public void AnnounceOpponentDisconnect()
        {
            if (OppDcAnnounced) return;
            OppDcAnnounced = true;
            _gw.PushSystemChat(CsrLoc.T("chat.match.opp_dc", OpponentName));
            PcsrSfx.Play(PcsrSfxId.Disconnect, 1.0f, 1.0f);
        }

        /// <summary>
        /// Announced once per race, using the gateway's approximate auto-end seconds.
        /// </summary>
        public void AnnounceRoomClosing()
        {
            if (RoomClosingAnnounced) return;
            RoomClosingAnnounced = true;
            int secs = _gw.AutoEndSecondsApprox;
            _gw.PushSystemChat(CsrLoc.T("chat.match.room_closing", secs));
        }

        /// <summary>
        /// Feeds the opponent's current frame into the split tracker. The segment key is the upper
        /// bits of Flags (Flags 0x35 gives 3), and the elapsed time is LiveTimeMs, or TotalMs once
        /// finished. Point indices outside the registered span are rejected as implausible. Any
        /// error is logged and the sync continues.
        /// </summary>
        private void CaptureLiveSplits(RankedPeak.Services.RaceParticipant self, RankedPeak.Services.RaceParticipant opp, RankedPeak.Services.RaceInfo race)
        {
            try
            {
                EnsureRouteSpanRegistered();
                TryDetectMapMismatchByPoints();
                if (opp != null && !string.IsNullOrEmpty(opp.SteamId))
                {
                    int key = opp.Flags >> 4;
                    long ems = opp.LiveTimeMs ?? 0L;
                    if (opp.State == "finished" && opp.TotalMs != null && opp.TotalMs.Value > 0L)
                        ems = opp.TotalMs.Value;
                    if (ems < MinPlausibleSplitMs) ems = 0L;
                    if (ems > 0L)
                    {
                        ProgressPointInfo[] pts = _gw.GetProgressPoints();
                        int spanStart = Splits.RouteStartIndex;
                        int spanEnd = Splits.RouteEndIndex;
                        // Maps a progress-point index to its normalized biome title, or an empty
                        // string when the index falls outside the point table read for this call.
                        Func<int, string> keyOf = idx => (pts != null && idx >= 0 && idx < pts.Length)
                            ? BiomeSegmenter.NormalizeTitle(pts[idx].Title) : "";
                        Func<int, bool> plausible = idx =>
                        {
                            if (spanStart >= 0 && idx < spanStart) return false;
                            if (spanEnd >= 0 && idx > spanEnd) return false;
                            return true;
                        };
                        Splits.ObservePeerFrame(opp.SteamId, key, opp.Progress, ems, keyOf, plausible);
                    }
                }
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 采集赛段数据失败: " + ex.Message);
            }
        }

        /// <summary>
        /// The point-table probe runs once per session. The flag is set before the lookup, so
        /// whatever that single lookup finds is final.
        /// </summary>
        private bool _mapPointProbeDone;
        private void TryDetectMapMismatchByPoints()
        {
            if (MapIdentityMismatch) return;
            if (_mapPointProbeDone) return;
            if (State != CsMatchState.Running && State != CsMatchState.Countdown) return;
            if (!EnteredMatchSceneOnce) return;
            IRankedPeakGateway gw = _gw;
            if (gw == null) return;
            _mapPointProbeDone = true;
            try
            {
                ProgressPointInfo[] pts = gw.GetProgressPoints();
                if (pts == null || pts.Length < 2) return;
                int dummyStart, dummyEnd;
                // A route the gateway can resolve passes the check, and a route of 0 or below is
                // never flagged.
                if (gw.TryResolveRouteSpanFor(Route, out dummyStart, out dummyEnd)) return;
                if (Route <= 0) return;
                FlagMapIdentityMismatch("进度点表不含路线 " + Route + " 的群系 (进度点数=" + pts.Length + ")");
            }
            catch { }
        }

        /// <summary>
        /// Answers from the latch when already set; otherwise it runs the one-time probe first.
        /// </summary>
        public bool IsMapIdentityBroken()
        {
            if (MapIdentityMismatch) return true;
            TryDetectMapMismatchByPoints();
            return MapIdentityMismatch;
        }

        /// <summary>
        /// Resolves the progress-point span for Route and then derives the dependent data. Nothing
        /// happens while a span for the current seed and level is cached, during a reroll room
        /// switch, or within 20 s of a map change.
        /// </summary>
        public void EnsureRouteSpanRegistered()
        {
            if (Splits.RouteStartIndex >= 0 && _routeSpanSeed == Seed && _routeSpanLevel == LevelIndex) return;
            if (SwitchingRerollRoom || RerollMigrating) return;
            if (MapIdentityChangedAt > 0f && (Now() - MapIdentityChangedAt) < MapReloadSettleSeconds) return;
            IRankedPeakGateway gw = _gw;
            if (gw == null) return;
            int spanStart, spanEnd;
            if (!gw.TryResolveRouteSpanFor(Route, out spanStart, out spanEnd)) return;
            Splits.SetRoute(spanStart, spanEnd);
            // Seed and level are recorded before RegisterFinalBoundary because that call re-enters
            // here through BuildRouteSegments and must hit the early return.
            _routeSpanSeed = Seed;
            _routeSpanLevel = LevelIndex;
            PcsrLog.LogInfo("[PeakCSR] 本局赛段区间: 进度点 " + spanStart + ".." + spanEnd);
            RegisterFinalBoundary();
            LogRouteSpanDiagnostics(gw, spanStart, spanEnd);
            RebuildSegmentPlan();
            if (CurrentSegmentPlan.Valid)
            {
                var sp = CurrentSegmentPlan;
                // Bound[Count] is read as the end boundary of the last segment, which needs Count
                // + 1 entries in Bound.
                PcsrLog.LogInfo("[PeakCSR] 段边界快照已固化: " + sp.Count + " 段, 末段边界=" + sp.Bound[sp.Count].ToString("F3"));
            }
        }

        /// <summary>
        /// Registers the last segment's final point index and the one before it; with a single
        /// segment the previous index is -1.
        /// </summary>
        private void RegisterFinalBoundary()
        {
            try
            {
                List<BiomeSegment> segs = BuildRouteSegments();
                if (segs == null || segs.Count == 0) return;
                BiomeSegment last = segs[segs.Count - 1];
                int finalIdx = last.LastPointIdx;
                int prevIdx = segs.Count >= 2 ? segs[segs.Count - 2].LastPointIdx : -1;
                Splits.SetFinalBoundary(finalIdx, prevIdx, last.Key);
                PcsrLog.LogInfo("[PeakCSR] 终段边界: idx=" + finalIdx + " 前段边界=" + prevIdx);
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 终段边界登记失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs point count, current segment number and segment count for the new span. Values that
        /// fail to read are shown as -1.
        /// </summary>
        private void LogRouteSpanDiagnostics(IRankedPeakGateway gw, int spanStart, int spanEnd)
        {
            try
            {
                ProgressPointInfo[] pts = gw.GetProgressPoints();
                if (pts == null || pts.Length == 0)
                {
                    PcsrLog.LogWarning("[PeakCSR] 分段自检: 进度点为空 (地图可能尚未加载)");
                    return;
                }
                int segNum = -1;
                try { segNum = (int)MapHandler.CurrentSegmentNumber; } catch { }
                int segCount = -1;
                try { segCount = BuildRouteSegments().Count; } catch { }
                PcsrLog.LogInfo("[PeakCSR] 分段自检: 点数=" + pts.Length + " 段号=" + segNum + " 段数=" + segCount + " span=[" + spanStart + ".." + spanEnd + "]");
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 分段自检失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Forces the next EnsureRouteSpanRegistered to resolve the span again and drops the cached
        /// segment plan.
        /// </summary>
        public void InvalidateRouteSpan()
        {
            _routeSpanSeed = -1;
            _routeSpanLevel = -999;
            _segmentPlan = null;
            Splits.SetRoute(-1, -1);
        }

        /// <summary>
        /// Registers the span first when needed, so the segments match the current seed and level.
        /// </summary>
        public List<BiomeSegment> BuildRouteSegments()
        {
            EnsureRouteSpanRegistered();
            return BuildRouteSegmentsCore();
        }

        /// <summary>
        /// Copies each progress point into segmenter input and splits the span into biome segments,
        /// each boundary positioned at a campfire point. Fewer than two points or no gateway gives
        /// an empty list.
        /// </summary>
        private List<BiomeSegment> BuildRouteSegmentsCore()
        {
            IRankedPeakGateway gw = _gw;
            if (gw == null) return new List<BiomeSegment>();
            ProgressPointInfo[] pts = gw.GetProgressPoints();
            if (pts == null || pts.Length < 2) return new List<BiomeSegment>();
            BiomeSegmenter.PointInput[] ins = new BiomeSegmenter.PointInput[pts.Length];
            for (int i = 0; i < pts.Length; i++)
            {
                ins[i].Title = pts[i].Title;
                ins[i].HasPosition = pts[i].HasPosition;
                ins[i].Y = pts[i].Y;
                ins[i].Z = pts[i].Z;
                ins[i].IsNadir = pts[i].IsNadir;
            }

            Func<int, SegmentPoint?> fireAt = boundaryIdx =>
            {
                SegmentPoint fp;
                return gw.TryGetCampfirePoint(boundaryIdx, out fp) ? (SegmentPoint?)fp : null;
            };

            ProgressAnchor[] anchors;
            // With at least two route anchors, boundaries past the span end resolve to the last
            // anchor's Y and Z instead of a campfire lookup.
            if (gw.TryGetRouteAnchors(Splits.RouteEndIndex >= 0 ? Route : 0, out anchors)
                && anchors != null && anchors.Length >= 2)
            {
                ProgressAnchor end = anchors[anchors.Length - 1];
                return BiomeSegmenter.Build(ins, Splits.RouteStartIndex, Splits.RouteEndIndex, boundaryIdx =>
                {
                    if (boundaryIdx > Splits.RouteEndIndex)
                        return new SegmentPoint { Y = end.Y, Z = end.Z };
                    return fireAt(boundaryIdx);
                });
            }
            return BiomeSegmenter.Build(ins, Splits.RouteStartIndex, Splits.RouteEndIndex, fireAt);
        }

        /// <summary>
        /// Falls back to a one-based label when the index has no segment: index 4 with three
        /// segments gives "SEG 5". Segments are rebuilt on every call.
        /// </summary>
        public string BuildSplitLabel(int index)
        {
            List<BiomeSegment> segs = BuildRouteSegments();
            if (index >= 0 && index < segs.Count) return segs[index].Key;
            return "SEG " + (index + 1);
        }

        /// <summary>
        /// Fills the two caller-owned lists with the tracker's current splits for this player and
        /// the opponent, clearing both lists first.
        /// </summary>
        public void RebuildSplits(List<SplitEntry> mySplits, List<SplitEntry> oppSplits)
        {
            mySplits.Clear();
            oppSplits.Clear();
            EnsureRouteSpanRegistered();
            string mySteam = _gw.MySteamId;
            List<SplitEntry> myCur = Splits.Export(mySteam);
            List<SplitEntry> oppCur = Splits.Export(OpponentSteamId);
            for (int i = 0; i < myCur.Count; i++) mySplits.Add(myCur[i]);
            for (int i = 0; i < oppCur.Count; i++) oppSplits.Add(oppCur[i]);
        }
    }
}
