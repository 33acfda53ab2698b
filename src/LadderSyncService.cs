/*
 * Keeps a Unity component in step with a cloud ladder. It fetches the leaderboard, match history,
 * player profiles and personal bests as coroutines, submits match reports, keeps unsettled reports
 * in a disk-backed retry queue, and reports a version block to the match queue. Update drives all
 * time-based work each frame through small Tick methods that read Time.realtimeSinceStartup, while
 * report ages use wall-clock Unix seconds so they survive restarts. Loading flags, in-flight sets
 * and last-fetch stamps keep one request of each kind running and throttle repeats, and a 45 s
 * watchdog clears stuck flags. Only an authoritative rating from the cloud finalizes a report and
 * overwrites the local profile, and Initialize is expected to run before Start.
 */
using System.Collections;
using System.Collections.Generic;
using RankedPeak.Services;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace PeakCSR
{
    /// <summary>
    /// A single MonoBehaviour owns all ladder state. Other code reaches it through Instance and
    /// reads the cached results through the read-only properties, while the coroutines started here
    /// are the only writers of those lists and flags.
    /// </summary>
    public sealed class LadderSyncService : MonoBehaviour
    {
        /// <summary>
        /// Steam ids with a personal-best pull running. FetchPbsRoutine adds its id and removes it
        /// in a finally block, so PullPbs never starts a second pull for the same id.
        /// </summary>
        private readonly HashSet<string> _pbsPullInFlight = new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Steam ids with another player's profile fetch running, kept by FetchProfileRoutine so
        /// RequestProfile does not start duplicates.
        /// </summary>
        private readonly HashSet<string> _profilePullInFlight = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Steam ids with an extended own-profile fetch running, used by RequestMyProfile to answer
        /// from cache instead of fetching twice.
        /// </summary>
        private readonly HashSet<string> _myProfileExInFlight = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Match keys with a report-detail fetch running. A second request for the same key is
        /// answered from history data meanwhile.
        /// </summary>
        private readonly HashSet<string> _reportDetailInFlight = new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Delays between verification polls for a report the cloud accepted but has not rated.
        /// They add up to 600 s, the same as PendingConvergeAgeSeconds. After all five are used,
        /// the report falls back to PendingRetryDelay.
        /// </summary>
        private static readonly float[] VerifyPollSeconds = new float[] { 20f, 40f, 80f, 160f, 300f };

        /// <summary>
        /// Both stamps start at -999, so the first non-forced refresh never counts as fresh.
        /// </summary>
        private float _lastHistoryFetchAt = -999f;
        private float _lastLeaderboardFetchAt = -999f;

        /// <summary>
        /// Upper bound on Attempts within a session. Attempts restarts at 0 when reports are
        /// reloaded from disk.
        /// </summary>
        private const int MaxPendingAttempts = 200;
        /// <summary>
        /// Reports not yet settled with an authoritative rating, identified by the pair
        /// (InviteCode, Seed). Every change to this list is followed by SavePendingReports.
        /// </summary>
        private readonly List<PendingReport> _pendingReports = new List<PendingReport>();

        /// <summary>
        /// True while DrainPendingReportsRoutine runs. It keeps Update and DrainPendingReports from
        /// starting a second drain.
        /// </summary>
        private bool _pendingDrainRunning;
        private int _droppedReportCount;
        /// <summary>
        /// Counts hard report failures in a row. Reaching CloudUnreachableWarnThreshold announces
        /// the outage once, and _cloudUnreachableAnnounced holds that until a success clears both
        /// fields.
        /// </summary>
        private int _consecutiveReportFailures;
        private bool _cloudUnreachableAnnounced;

        private CloudLadderClient _client;
        private PlayerProfileBridge _profile;

        private readonly List<CloudRankEntry> _entries = new List<CloudRankEntry>();
        private bool _isLoading;
        /// <summary>
        /// The single status shown to the UI. Every writer replaces the whole struct, so whichever
        /// routine writes last decides what is displayed.
        /// </summary>
        private CloudStatusView _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.None };
        /// <summary>
        /// A value of -1 means not loading. TickLoadingWatchdog only checks values above zero.
        /// </summary>
        private float _leaderboardLoadingSince = -1f;
        private long _lastRefreshedAtMs;

        /// <summary>
        /// Any loading flag held longer than this is cleared by TickLoadingWatchdog, even if its
        /// request is still running.
        /// </summary>
        private const float LoadingWatchdogSeconds = 45f;
        /// <summary>
        /// Minimum wall-clock age of the oldest pending report before ApplyMyCloudProfile accepts
        /// the cloud Elo while reports are still queued.
        /// </summary>
        private const float PendingConvergeAgeSeconds = 600f;

        private float _historyLoadingSince = -1f;
        private float _myProfileLoadingSince = -1f;

        /// <summary>
        /// Bounds for PendingRetryDelay. The base is used for the first two attempts, and the delay
        /// then doubles up to the cap.
        /// </summary>
        private const float PendingRetryBaseSeconds = 45f;
        private const float PendingRetryMaxSeconds = 900f;

        private const int CloudUnreachableWarnThreshold = 3;
        private readonly List<CsrHistoryEntry> _history = new List<CsrHistoryEntry>();
        private bool _historyLoading;
        /// <summary>
        /// Non-forced refreshes of history and leaderboard are skipped within 60 s of the last
        /// fetch start. Other players' cached profiles count as fresh for 120 s.
        /// </summary>
        private const float HistoryStaleSeconds = 60f;
        private const float LeaderboardStaleSeconds = 60f;
        private const float ProfileCacheTtlSeconds = 120f;

        /// <summary>
        /// Keyed by Steam id and paired with _profileCacheAt. CacheProfile and
        /// InvalidateProfileCache always update both dictionaries together.
        /// </summary>
        private readonly Dictionary<string, CloudProfile> _profileCache = new Dictionary<string, CloudProfile>();
        private readonly Dictionary<string, float> _profileCacheAt = new Dictionary<string, float>(System.StringComparer.Ordinal);

        /// <summary>
        /// The player's own cloud profile. It starts as an empty CloudProfile so MyProfile is never
        /// null, and it is replaced by ApplyMyCloudProfile and ApplySettledAuthoritative.
        /// </summary>
        private CloudProfile _myProfile = new CloudProfile();
        private bool _myProfileLoading;

        /// <summary>
        /// Waits before the second and third personal-best fetch attempts. The first attempt has no
        /// wait.
        /// </summary>
        private static readonly float[] PbsFetchRetrySeconds = new float[] { 1.5f, 4f };

        /// <summary>
        /// Set while the personal-best upload waits for a Steam id. TickPendingPbSync checks once a
        /// second, for up to 180 s counted from _pbSteamWaitStartedAt.
        /// </summary>
        private bool _pbAwaitSteam;
        private float _pbNextSteamCheckAt = -1f;
        private const float PbSteamCheckIntervalSeconds = 1f;
        private const float PbSteamWaitMaxSeconds = 180f;
        private float _pbSteamWaitStartedAt = -1f;

        /// <summary>
        /// The startup sync waits for Steam in TickStartupSync. The done flag is set once the sync
        /// fires or the wait times out.
        /// </summary>
        private bool _startupSyncDone;
        private float _startupSyncWaitStartedAt = -1f;
        private float _startupSyncCheckAt = -1f;
        private const float StartupSyncCheckIntervalSeconds = 1f;
        private const float StartupSyncWaitMaxSeconds = 180f;

        /// <summary>
        /// Backoff for EnsureLeaderboardLoaded and EnsureHistoryLoaded. The waits between attempts
        /// are 5, 10, 20 and 40 s, and there are at most five attempts until a success or a forced
        /// refresh resets the count.
        /// </summary>
        private const float EnsureFetchBaseSeconds = 5f;
        private const int EnsureFetchMaxAttempts = 5;

        private int _ensureLeaderboardAttempts;
        private int _ensureHistoryAttempts;
        private float _lastEnsureLeaderboardAt = -999f;
        private float _lastEnsureHistoryAt = -999f;

        /// <summary>
        /// Set when a successful fetch returned no rows, so the Ensure methods stop retrying a list
        /// that is really empty.
        /// </summary>
        private bool _leaderboardResolvedEmpty;
        private bool _historyResolvedEmpty;
        private bool _historyForcePending;

        /// <summary>
        /// The last version notice that EvaluateVersionInfo handled without throwing.
        /// </summary>
        private VersionCheckInfo _versionInfo;
        private bool _versionCheckInFlight;
        private float _lastVersionCheckAt = -999f;
        private const float VersionCheckRetrySeconds = 120f;

        /// <summary>
        /// Memo for MinSupported: the info object last sanitized, and its sanitized text.
        /// </summary>
        private VersionCheckInfo _cachedMinSupportedFrom;
        private string _cachedMinSupported = "";

        private float _lastPendingPbPushAt = -999f;
        private const float PendingPbRetrySeconds = 300f;

        /// <summary>
        /// Forced refreshes of the same kind closer together than ForceRefreshMinSeconds are
        /// dropped by AllowForceRefresh.
        /// </summary>
        private float _lastForceLeaderboardAt = -999f;
        private float _lastForceHistoryAt = -999f;
        private const float ForceRefreshMinSeconds = 3f;

        /// <summary>
        /// A profile re-fetch queued after a snapshot went stale during a settlement. At most three
        /// run per budget, and ResetMyProfileResyncBudget restores the budget after each
        /// authoritative settlement.
        /// </summary>
        private bool _myProfileResyncPending;
        private float _myProfileResyncAt = -1f;
        private const float MyProfileResyncDelaySeconds = 0.5f;
        private const int MyProfileResyncMaxPerSession = 3;
        private int _myProfileResyncCount;

        /// <summary>
        /// Set in Awake, so the most recently awakened component wins.
        /// </summary>
        public static LadderSyncService Instance { get; private set; }

        /// <summary>
        /// Wall-clock seconds, used for report ages because realtimeSinceStartup starts again at
        /// zero each session.
        /// </summary>
        private static long NowUnixSec()
        {
            return System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Ignores empty ids and null profiles. The time is stamped with realtimeSinceStartup for
        /// IsProfileCacheFresh.
        /// </summary>
        private void CacheProfile(string steamId, CloudProfile p)
        {
            if (string.IsNullOrEmpty(steamId) || p == null) return;
            _profileCache[steamId] = p;
            _profileCacheAt[steamId] = Time.realtimeSinceStartup;
        }

        private void InvalidateProfileCache(string steamId)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            _profileCache.Remove(steamId);
            _profileCacheAt.Remove(steamId);
        }

        /// <summary>
        /// An id that was never cached has no timestamp and counts as stale.
        /// </summary>
        private bool IsProfileCacheFresh(string steamId)
        {
            if (!_profileCacheAt.TryGetValue(steamId, out float at)) return false;
            return (Time.realtimeSinceStartup - at) < ProfileCacheTtlSeconds;
        }

        /// <summary>
        /// The wait doubles with each attempt from a 5 s base. Example: attempts 3 gives 5 × 2² =
        /// 20 s after lastAt, and attempts 0 or 1 both give 5 s. Because lastAt starts at -999, the
        /// first attempt is always allowed.
        /// </summary>
        private float EnsureNextAllowedAt(float lastAt, int attempts)
        {
            float wait = EnsureFetchBaseSeconds * Mathf.Pow(2f, Mathf.Max(0, attempts - 1));
            if (wait > 60f) wait = 60f;
            return lastAt + wait;
        }

        /// <summary>
        /// Clears the Ensure budget for one kind. It is called after a successful fetch and on a
        /// forced refresh, so a later empty state is retried starting from a short wait.
        /// </summary>
        private void ResetEnsureQuota(bool leaderboard)
        {
            if (leaderboard)
            {
                _ensureLeaderboardAttempts = 0;
                _lastEnsureLeaderboardAt = -999f;
                return;
            }

            _ensureHistoryAttempts = 0;
            _lastEnsureHistoryAt = -999f;
        }

        public IReadOnlyList<CloudRankEntry> Entries => _entries;
        public bool IsLoading => _isLoading;
        public CloudStatusView Status => _cloudStatus;
        public long LastRefreshedAtMs => _lastRefreshedAtMs;
        public IReadOnlyList<CsrHistoryEntry> History => _history;
        public bool HistoryLoading => _historyLoading;
        public CloudProfile MyProfile => _myProfile;
        public VersionCheckInfo VersionInfo => _versionInfo;

        public string CloudStatus
        {
            get
            {
                return RenderStatus(_cloudStatus);
            }
        }

        /// <summary>
        /// Maps a status to localized text. Updated shows Count, Settled shows Elo and the
        /// described Detail, Voided shows Elo, Error shows the described Detail, and None or any
        /// unknown kind yields an empty string.
        /// </summary>
        public static string RenderStatus(CloudStatusView s)
        {
            switch (s.Kind)
            {
                case CloudStatusKind.Unconfigured: return CsrLoc.T("cloud.unconfigured");
                case CloudStatusKind.Loading: return CsrLoc.T("cloud.loading");
                case CloudStatusKind.Updated: return CsrLoc.T("cloud.updated", s.Count);
                case CloudStatusKind.Pending: return CsrLoc.T("cloud.pending");
                case CloudStatusKind.Settled: return CsrLoc.T("cloud.settled", s.Elo, PlayerFacingReason.Describe(s.Detail));
                case CloudStatusKind.Voided: return CsrLoc.T("cloud.voided", s.Elo);
                case CloudStatusKind.Error: return CsrLoc.T("cloud.error", PlayerFacingReason.Describe(s.Detail));
                default: return "";
            }
        }

        /// <summary>
        /// Supplies the cloud client and the local profile bridge. Until this runs, _client is null
        /// and IsCloudConfigured reports false.
        /// </summary>
        internal void Initialize(CloudLadderClient client, PlayerProfileBridge profile)
        {
            _client = client;
            _profile = profile;
        }

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Posts the settlement to system chat when a MatchCoordinator exists, and an empty method
        /// is described as cloud. Any exception is swallowed, so a chat failure never interrupts
        /// the settlement that called it.
        /// </summary>
        private static void AnnounceCloudSettled(int elo, string verifyMethod)
        {
            try
            {
                MatchCoordinator mc = MatchCoordinator.Instance;
                if (mc == null) return;
                string methodLabel = PlayerFacingReason.Describe(string.IsNullOrEmpty(verifyMethod) ? "cloud" : verifyMethod);
                mc.Gateway.PushSystemChat(CsrLoc.T("chat.match.settled", elo, methodLabel));
            }
            catch { }
        }

        /// <summary>
        /// Saves the queue and flushes personal bests so neither is lost when the game closes.
        /// </summary>
        private void OnApplicationQuit()
        {
            SavePendingReports();

            PersonalBestService pbService = PersonalBestService.Instance;
            if (pbService != null)
            {
                pbService.FlushOnQuit();
            }
        }

        /// <summary>
        /// Loads the disk queue first so the drain below has reports to send. The non-forced
        /// leaderboard refresh still runs because the last-fetch stamp starts at -999.
        /// </summary>
        private void Start()
        {
            LoadPendingReports();
            RefreshLeaderboard(false);
            SyncMyCloudProfile();
            DrainPendingReports();
            SyncPendingPbs();
            RefreshVersionCheck(false);
        }

        /// <summary>
        /// Skips when the cloud is unconfigured or a check is in flight. Without force, it waits
        /// 120 s after the last check started.
        /// </summary>
        public void RefreshVersionCheck(bool force = false)
        {
            if (_client == null || !_client.IsCloudConfigured()) return;
            if (_versionCheckInFlight) return;

            float now = Time.realtimeSinceStartup;
            if (!force && (now - _lastVersionCheckAt) < VersionCheckRetrySeconds)
            {
                return;
            }

            StartCoroutine(FetchVersionCheckRoutine());
        }

        /// <summary>
        /// _lastVersionCheckAt is stamped at the start, so a check that fails or never calls back
        /// still waits the full interval. _versionInfo is replaced only after EvaluateVersionInfo
        /// succeeds, so the previous notice stays if evaluation throws. The finally clears the
        /// in-flight flag whether or not the callback ran.
        /// </summary>
        private IEnumerator FetchVersionCheckRoutine()
        {
            _versionCheckInFlight = true;
            _lastVersionCheckAt = Time.realtimeSinceStartup;

            try
            {
                yield return _client.FetchVersionCheck(info =>
                {
                    if (info != null)
                    {
                        try
                        {
                            EvaluateVersionInfo(info);
                            _versionInfo = info;
                        }
                        catch (System.Exception e)
                        {
                            PcsrLog.LogWarning("[PeakCSR] 评估版本公告失败: " + e.Message);
                        }
                    }
                });
            }
            finally
            {
                _versionCheckInFlight = false;
            }
        }

        /// <summary>
        /// Sets info.State by checking in this order. A positive protocol version other than 2 is
        /// blocked. No MinSupported leaves the state unknown without looking at Latest. A local
        /// version lower than MinSupported is blocked, and one lower than Latest is outdated.
        /// Otherwise the state is ok. The local version compared is the literal on the next line.
        /// </summary>
        private static void EvaluateVersionInfo(VersionCheckInfo info)
        {
            string local = PluginInfo.PLUGIN_VERSION;
            info.State = "unknown";

            // 契约字段：与本机协议版本不一致 → 阻断。缺失（旧云端）时保持旧行为不阻断。
            if (info.ProtocolVersion > 0 && info.ProtocolVersion != 2)
            {
                info.State = "blocked";
                PcsrLog.LogWarning("[PeakCSR] 云端协议版本 " + info.ProtocolVersion + " 与本机 " + 2 + " 不一致，需更新模组。");
                return;
            }

            if (string.IsNullOrEmpty(info.MinSupported))
            {
                return;
            }

            if (PcsrSemVer.IsLower(local, info.MinSupported))
            {
                info.State = "blocked";
                PcsrLog.LogWarning("[PeakCSR] 本机版本 " + local + " 低于云端要求 " + info.MinSupported + "，已阻止联机。");
                return;
            }

            if (!string.IsNullOrEmpty(info.Latest) && PcsrSemVer.IsLower(local, info.Latest))
            {
                info.State = "outdated";
                PcsrLog.LogInfo("[PeakCSR] 有新版本可用: 本机 " + local + " -> 最新 " + info.Latest);
                return;
            }

            info.State = "ok";
        }

        /// <summary>
        /// Returns null, not an empty string, when nothing blocks, so callers can test for null.
        /// The message passes info.MinSupported as given, not the MinSupported property.
        /// </summary>
        public string BlockReasonForQueue()
        {
            VersionCheckInfo info = _versionInfo;
            if (info == null || !info.IsBlocked)
            {
                return null;
            }

            return CsrLoc.T("status.version_outdated_block", info.MinSupported);
        }

        /// <summary>
        /// Returns an empty string until a version notice has been accepted.
        /// </summary>
        public string MinSupported
        {
            get
            {
                VersionCheckInfo info = _versionInfo;
                if (info == null)
                    return "";

                // 用引用相等缓存结果: 同一 info 只清洗一次, 其余调用复用。
                if (!ReferenceEquals(info, _cachedMinSupportedFrom))
                {
                    _cachedMinSupportedFrom = info;
                    _cachedMinSupported = PcsrVersionGate.Sanitize(info.MinSupported);
                }

                return _cachedMinSupported;
            }
        }

        /// <summary>
        /// Restores reports written by SavePendingReports, skipping any (InviteCode, Seed) already
        /// queued. Restored reports start with Attempts 0 and no verify polls, and NextAttemptAt -1
        /// makes them due on the first Update. A saved FirstSeenUnixSec of zero or less is replaced
        /// with now, which restarts that report's age.
        /// </summary>
        private void LoadPendingReports()
        {
            List<PendingReportStore.Record> records = PendingReportStore.Load();
            if (records.Count == 0)
            {
                return;
            }

            int restored = 0;
            for (int i = 0; i < records.Count; i++)
            {
                PendingReportStore.Record rec = records[i];

                // 幂等：同一 (invite_code, seed) 若队列里已有，跳过
                bool duplicate = false;
                for (int j = 0; j < _pendingReports.Count; j++)
                {
                    if (_pendingReports[j].InviteCode == rec.InviteCode && _pendingReports[j].Seed == rec.Seed)
                    {
                        duplicate = true;
                        break;
                    }
                }

                if (duplicate)
                {
                    continue;
                }

                _pendingReports.Add(new PendingReport
                {
                    InviteCode = rec.InviteCode,
                    OpponentSteamId = rec.OpponentSteamId,
                    OpponentName = rec.OpponentName,
                    OpponentElo = rec.OpponentElo,
                    WinnerSteamId = rec.WinnerSteamId,
                    Seed = rec.Seed,
                    LevelIndex = rec.LevelIndex,
                    Ascent = rec.Ascent,
                    Format = (PcsrRuleFormat)rec.Format,
                    Route = rec.Route,
                    DurationMs = rec.DurationMs,
                    MyProgress = rec.MyProgress,
                    OppProgress = rec.OppProgress,
                    IsVoid = rec.IsVoid,
                    VoidReason = rec.VoidReason ?? "",
                    Attempts = 0,
                    FirstSeenUnixSec = rec.FirstSeenUnixSec > 0 ? rec.FirstSeenUnixSec : NowUnixSec(),
                    NextAttemptAt = -1f
                });
                restored++;
            }

            // Pending status is shown only when at least one report was actually restored.
            if (restored > 0)
            {
                PcsrLog.LogInfo("[PeakCSR] 已从磁盘恢复 " + restored + " 条待补传战报。");
                _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Pending };
            }
        }

        /// <summary>
        /// Rebuilds the whole store from the in-memory queue on every change. NextAttemptAt,
        /// VerifyPolls, CloudAccepted and Integrity are not written into the record, so they do not
        /// carry over to the next session.
        /// </summary>
        private void SavePendingReports()
        {
            List<PendingReportStore.Record> records = new List<PendingReportStore.Record>();
            for (int i = 0; i < _pendingReports.Count; i++)
            {
                PendingReport p = _pendingReports[i];
                records.Add(new PendingReportStore.Record
                {
                    FirstSeenUnixSec = p.FirstSeenUnixSec,
                    InviteCode = p.InviteCode,
                    OpponentSteamId = p.OpponentSteamId,
                    OpponentName = p.OpponentName,
                    OpponentElo = p.OpponentElo,
                    WinnerSteamId = p.WinnerSteamId,
                    Seed = p.Seed,
                    LevelIndex = p.LevelIndex,
                    Ascent = p.Ascent,
                    Format = (int)p.Format,
                    Route = p.Route,
                    DurationMs = p.DurationMs,
                    MyProgress = p.MyProgress,
                    OppProgress = p.OppProgress,
                    IsVoid = p.IsVoid,
                    VoidReason = p.VoidReason,
                    Attempts = p.Attempts
                });
            }

            PendingReportStore.Save(records);
        }

        /// <summary>
        /// Retries a stalled personal-best upload every 300 s while the service reports pending
        /// items. The first check passes at once because the stamp starts at -999.
        /// </summary>
        private void TickPendingPbPush()
        {
            if (!IsCloudConfigured())
            {
                return;
            }

            PersonalBestService pbService = PersonalBestService.Instance;
            if (pbService == null || !pbService.HasPendingUpload)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            if ((now - _lastPendingPbPushAt) < PendingPbRetrySeconds)
            {
                return;
            }

            _lastPendingPbPushAt = now;
            SyncPendingPbs();
        }

        /// <summary>
        /// Runs every frame. It calls the request-slot watchdog (exceptions ignored), then each
        /// Tick, then starts a drain as soon as any queued report's NextAttemptAt has passed. The
        /// early return keeps a drain from overlapping one already running.
        /// </summary>
        private void Update()
        {
            try { CloudLadderClient.TickRequestSlotWatchdog(); } catch { }

            TickMyProfileResync();
            TickLoadingWatchdog();
            TickVersionCheck();
            TickPendingPbSync();
            TickPendingPbPush();
            TickStartupSync();

            if (_pendingReports.Count == 0 || _pendingDrainRunning)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            for (int i = 0; i < _pendingReports.Count; i++)
            {
                if (now >= _pendingReports[i].NextAttemptAt)
                {
                    DrainPendingReports();
                    return;
                }
            }
        }

        /// <summary>
        /// Clears a loading flag held for over 45 s so later refreshes are not blocked forever.
        /// Only the leaderboard also changes status, and only while it still reads Loading. A
        /// response that arrives afterwards is still applied by its routine.
        /// </summary>
        private void TickLoadingWatchdog()
        {
            float now = Time.realtimeSinceStartup;
            if (_isLoading && _leaderboardLoadingSince > 0f && (now - _leaderboardLoadingSince) > LoadingWatchdogSeconds)
            {
                _isLoading = false;
                _leaderboardLoadingSince = -1f;
                if (_cloudStatus.Kind == CloudStatusKind.Loading)
                {
                    _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Error, Detail = "timeout" };
                }

                PcsrLog.LogWarning("[PeakCSR] 天梯拉取超过 " + Mathf.RoundToInt(LoadingWatchdogSeconds) + "s 未返回，已强制解除加载态，可手动刷新重试。");
            }

            if (_historyLoading && _historyLoadingSince > 0f && (now - _historyLoadingSince) > LoadingWatchdogSeconds)
            {
                _historyLoading = false;
                _historyLoadingSince = -1f;
                PcsrLog.LogWarning("[PeakCSR] 历史战绩拉取超过 " + Mathf.RoundToInt(LoadingWatchdogSeconds) + "s 未返回，已强制解除加载态。");
            }

            if (_myProfileLoading && _myProfileLoadingSince > 0f && (now - _myProfileLoadingSince) > LoadingWatchdogSeconds)
            {
                _myProfileLoading = false;
                _myProfileLoadingSince = -1f;
                PcsrLog.LogWarning("[PeakCSR] 自身档案拉取超过 " + Mathf.RoundToInt(LoadingWatchdogSeconds) + "s 未返回，已强制解除在途标记。");
            }
        }

        /// <summary>
        /// Re-runs the version check every 120 s for the whole session. RefreshVersionCheck does
        /// the configuration and in-flight checks.
        /// </summary>
        private void TickVersionCheck()
        {
            if (_versionCheckInFlight)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            if ((now - _lastVersionCheckAt) < VersionCheckRetrySeconds)
            {
                return;
            }

            RefreshVersionCheck(false);
        }

        /// <summary>
        /// Fires once per session after a Steam id appears, checking every second for up to 180 s
        /// before giving up. It forces a leaderboard refresh only when the list is empty or
        /// errored, and it always forces history, which needs the Steam id that Start may not have
        /// had.
        /// </summary>
        private void TickStartupSync()
        {
            if (_startupSyncDone)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            if (now < _startupSyncCheckAt)
            {
                return;
            }
            _startupSyncCheckAt = now + StartupSyncCheckIntervalSeconds;

            if (string.IsNullOrEmpty(SafeSteamId()))
            {
                if (_startupSyncWaitStartedAt < 0f) _startupSyncWaitStartedAt = now;
                if ((now - _startupSyncWaitStartedAt) > StartupSyncWaitMaxSeconds)
                {
                    _startupSyncDone = true;
                    PcsrLog.LogInfo("[PeakCSR] 等待 Steam 身份超时, 启动首轮拉取交给面板兜底。");
                }
                return;
            }

            _startupSyncDone = true;
            if (_entries.Count == 0 || _cloudStatus.Kind == CloudStatusKind.Error)
            {
                RefreshLeaderboard(true);
            }
            RefreshHistory(true);
        }

        /// <summary>
        /// Queues a report keyed by (InviteCode, Seed). A repeat of an existing key only moves its
        /// next attempt to PendingRetryDelay of its attempt count and replaces Integrity when a
        /// present one is given, keeping the other fields as first recorded. A new report's first
        /// send is 45 s out. The queue is saved in both cases, and reports without an invite code
        /// or opponent id are ignored.
        /// </summary>
        public void EnqueuePendingReport(string inviteCode, string opponentSteamId, string opponentName, int opponentElo, string winnerSteamId, int seed, int levelIndex, int ascent, PcsrRuleFormat format, int route, long durationMs, float myProgress01, float oppProgress01, bool isVoid, string voidReason, MatchIntegritySummary integrity = null)
        {
            if (string.IsNullOrEmpty(inviteCode) || string.IsNullOrEmpty(opponentSteamId))
            {
                return;
            }

            for (int i = 0; i < _pendingReports.Count; i++)
            {
                PendingReport existing = _pendingReports[i];
                if (existing.InviteCode == inviteCode && existing.Seed == seed)
                {
                    existing.NextAttemptAt = Time.realtimeSinceStartup + PendingRetryDelay(existing.Attempts);
                    if (integrity != null && integrity.Present) existing.Integrity = integrity;
                    SavePendingReports();
                    return;
                }
            }

            _pendingReports.Add(new PendingReport
            {
                InviteCode = inviteCode,
                OpponentSteamId = opponentSteamId,
                OpponentName = opponentName,
                OpponentElo = opponentElo,
                WinnerSteamId = winnerSteamId,
                Seed = seed,
                LevelIndex = levelIndex,
                Ascent = ascent,
                Format = format,
                Route = route,
                DurationMs = durationMs,
                MyProgress = myProgress01,
                OppProgress = oppProgress01,
                IsVoid = isVoid,
                VoidReason = voidReason ?? "",
                Integrity = integrity,
                Attempts = 0,
                FirstSeenUnixSec = NowUnixSec(),
                NextAttemptAt = Time.realtimeSinceStartup + PendingRetryDelay(0)
            });
            _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Pending };
            PcsrLog.LogInfo("[PeakCSR] 战报已登记待补传队列 (共 " + _pendingReports.Count + " 条)。");
            SavePendingReports();
        }

        public int PendingReportCount => _pendingReports.Count;

        /// <summary>
        /// Returns the largest age, in seconds, among queued reports. As a side effect it stamps a
        /// missing FirstSeenUnixSec with now, and it clamps a negative age (from a clock set back)
        /// to zero.
        /// </summary>
        private float OldestPendingAgeSeconds()
        {
            long nowSec = NowUnixSec();
            float max = 0f;
            for (int i = 0; i < _pendingReports.Count; i++)
            {
                PendingReport p = _pendingReports[i];
                if (p.FirstSeenUnixSec <= 0)
                {
                    p.FirstSeenUnixSec = nowSec;
                }

                long age = nowSec - p.FirstSeenUnixSec;
                if (age < 0) age = 0;
                if (age > max) max = age;
            }

            return max;
        }

        /// <summary>
        /// True when every queued report has used all five verification polls. An empty queue also
        /// gives true.
        /// </summary>
        private bool AllPendingPollsExhausted()
        {
            for (int i = 0; i < _pendingReports.Count; i++)
            {
                if (_pendingReports[i].VerifyPolls < VerifyPollSeconds.Length)
                {
                    return false;
                }
            }

            return true;
        }

        public int DroppedReportCount => _droppedReportCount;

        /// <summary>
        /// Starts a drain only when the cloud is configured, no drain is running and the queue is
        /// not empty.
        /// </summary>
        public void DrainPendingReports()
        {
            if (!IsCloudConfigured())
            {
                return;
            }

            if (_pendingDrainRunning)
            {
                return;
            }

            if (_pendingReports.Count == 0)
            {
                return;
            }

            StartCoroutine(DrainPendingReportsRoutine());
        }

        /// <summary>
        /// Sends only reports that are already due, taken into a snapshot list so removals from
        /// _pendingReports inside the loop do not upset the iteration. Reports queued during the
        /// yields wait for a later drain. Attempts is increased before each send.
        /// </summary>
        private IEnumerator DrainPendingReportsRoutine()
        {
            _pendingDrainRunning = true;
            bool anySettledThisRound = false;
            try
            {
                float now = Time.realtimeSinceStartup;
                List<PendingReport> batch = new List<PendingReport>();
                for (int i = 0; i < _pendingReports.Count; i++)
                {
                    if (_pendingReports[i].NextAttemptAt <= now)
                    {
                        batch.Add(_pendingReports[i]);
                    }
                }

                for (int i = 0; i < batch.Count; i++)
                {
                    PendingReport report = batch[i];
                    report.Attempts++;

                    CloudLadderClient.ReportResult delivered = null;
                    yield return _client.ReportMatch(
                        report.InviteCode,
                        report.OpponentSteamId,
                        report.OpponentName,
                        report.OpponentElo,
                        report.WinnerSteamId,
                        report.Seed,
                        report.LevelIndex,
                        report.Ascent,
                        report.Format,
                        report.Route,
                        report.DurationMs,
                        report.MyProgress,
                        report.OppProgress,
                        report.IsVoid,
                        report.VoidReason,
                        r => { delivered = r; },
                        false,
                        null,
                        report.Integrity);

                    // 权威终结: 唯一正向条件 = 云端给出了可触发系统消息的权威分 (HasAuthoritativeElo)。
                    // 本局跳过/失败/仅未核验「Pending」均不终结 — 留在 Pending 由轮询逼近真值。
                    if (delivered != null && delivered.HasAuthoritativeElo)
                    {
                        // The report leaves the queue even when ApplySettledAuthoritative rejects
                        // the rating below. In that case the local profile is kept unchanged.
                        _pendingReports.Remove(report);
                        SavePendingReports();
                        ClearReportFailureStreak();

                        if (!ApplySettledAuthoritative(delivered.Profile, delivered.AuthElo))
                        {
                            PcsrLog.LogWarning("[PeakCSR] 待补传战报补发结算但权威分不可信，保留本地档案。");
                        }
                        else
                        {
                            _cloudStatus = new CloudStatusView
                            {
                                Kind = delivered.IsVoid ? CloudStatusKind.Voided : CloudStatusKind.Settled,
                                Elo = delivered.AuthElo,
                                Detail = delivered.VerifyMethod
                            };
                            PcsrLog.LogInfo("[PeakCSR] 待补传战报补发成功 (" + delivered.VerifyMethod + ") -> ELO " + delivered.AuthElo);
                            AnnounceCloudSettled(delivered.AuthElo, delivered.VerifyMethod);
                            anySettledThisRound = true;
                        }
                    }
                    else
                    {
                        // A null result or Failed counts as a hard failure. Any other result
                        // without an authoritative rating means the cloud accepted the report but
                        // has not rated it yet.
                        bool hardFail = (delivered == null || delivered.Failed);
                        if (hardFail)
                        {
                            NoteReportFailure();
                            report.CloudAccepted = false;
                        }
                        else
                        {
                            ClearReportFailureStreak();
                            report.CloudAccepted = true;
                        }

                        if (!report.CloudAccepted)
                        {
                            // 会话内反复打云端仍为网络失败时与旧行为一致，打满即丢。
                            if (report.Attempts >= MaxPendingAttempts)
                            {
                                _pendingReports.Remove(report);
                                SavePendingReports();
                                _droppedReportCount++;
                                PcsrLog.LogWarning("[PeakCSR] 待补传战报重试 " + report.Attempts + " 次仍失败，已放弃 (房间 " + report.InviteCode + ")。本局本地分已生效, 但云端未认账, 总放弃数: " + _droppedReportCount + "。");
                            }
                            else
                            {
                                // Example: after a third failed attempt, the next try is
                                // PendingRetryDelay(3) = 180 s later.
                                report.NextAttemptAt = Time.realtimeSinceStartup + PendingRetryDelay(report.Attempts);
                                SavePendingReports();
                            }
                        }
                        else
                        {
                            // 云端已受理，等对手或上游核验；轮询次数用尽后按普通退避重试。
                            if (report.VerifyPolls >= VerifyPollSeconds.Length)
                            {
                                if (report.Attempts >= MaxPendingAttempts)
                                {
                                    _pendingReports.Remove(report);
                                    SavePendingReports();
                                    _droppedReportCount++;
                                    PcsrLog.LogWarning("[PeakCSR] 待补传战报重试 " + report.Attempts + " 次仍失败，已放弃 (房间 " + report.InviteCode + ")。本局本地分已生效, 但云端未认账, 总放弃数: " + _droppedReportCount + "。");
                                    continue;
                                }

                                report.NextAttemptAt = Time.realtimeSinceStartup + PendingRetryDelay(report.Attempts);
                            }
                            else
                            {
                                // Polls are spaced 20, 40, 80, 160 and 300 s apart. The index is
                                // read before the increment, so the first accepted response waits
                                // 20 s.
                                float pollDelaySec = VerifyPollSeconds[report.VerifyPolls];
                                report.VerifyPolls++;
                                report.NextAttemptAt = Time.realtimeSinceStartup + pollDelaySec;
                                PcsrLog.LogInfo("[PeakCSR] 待核验轮询 " + report.VerifyPolls + "/" + VerifyPollSeconds.Length + " (房间 " + report.InviteCode + ")，" + Mathf.CeilToInt(pollDelaySec) + "s 后再试探撮合。");
                            }

                            SavePendingReports();
                        }
                    }
                }

                // After any settlement this round, re-push personal bests and force fresh
                // leaderboard and history so the views match the new rating.
                if (anySettledThisRound)
                {
                    SyncPendingPbs();
                    RefreshLeaderboard(true);
                    RefreshHistory(true);
                }
            }
            finally
            {
                _pendingDrainRunning = false;
            }
        }

        private static float PendingRetryDelay(int attempt)
        {
            // attempt 是“已尝试次数”。45s/90s/180s... 封顶 15m。
            if (attempt <= 1) return PendingRetryBaseSeconds;
            // Example: attempt 4 gives 45 × 2³ = 360 s. From attempt 6 the computed 1440 s is cut
            // to 900 s.
            float delay = PendingRetryBaseSeconds * (float)System.Math.Pow(2, attempt - 1);
            return delay > PendingRetryMaxSeconds ? PendingRetryMaxSeconds : delay;
        }

        public bool IsCloudConfigured()
        {
            return _client != null && _client.IsCloudConfigured();
        }

        /// <summary>
        /// Drops cached data and loading flags when the endpoint changes, so the next refreshes
        /// start clean with fresh Ensure budgets, and sets the status to Loading. The pending
        /// report queue, _myProfile and _versionInfo are left as they are. The version check
        /// becomes due at once.
        /// </summary>
        public void ResetForEndpointSwitch()
        {
            _isLoading = false;
            _leaderboardLoadingSince = -1f;
            _historyLoading = false;
            _historyLoadingSince = -1f;
            _historyForcePending = false;
            _myProfileLoading = false;
            _myProfileLoadingSince = -1f;

            _versionCheckInFlight = false;
            _lastVersionCheckAt = -999f;

            _entries.Clear();
            _history.Clear();
            _leaderboardResolvedEmpty = false;
            _historyResolvedEmpty = false;

            _profileCache.Clear();
            _profileCacheAt.Clear();

            _ensureLeaderboardAttempts = 0;
            _ensureHistoryAttempts = 0;
            _lastEnsureLeaderboardAt = -999f;
            _lastEnsureHistoryAt = -999f;

            _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Loading };
            PcsrLog.LogInfo("[PeakCSR] 接入点切换: 已清空旧接入点缓存与在途状态，准备重拉。");
        }

        /// <summary>
        /// Returns an empty string when there is no client or the client throws. EndpointChain
        /// returns null in the same cases.
        /// </summary>
        public string ActiveEndpointUrl()
        {
            try { return _client != null ? _client.ActiveBaseUrl() : ""; } catch { return ""; }
        }

        public System.Collections.Generic.List<string> EndpointChain()
        {
            try { return _client != null ? _client.ChannelChain() : null; } catch { return null; }
        }

        /// <summary>
        /// Escalates at the third consecutive hard failure, and only once per streak. The status
        /// becomes Error with cloud_unreachable, and a chat notice is posted.
        /// </summary>
        private void NoteReportFailure()
        {
            _consecutiveReportFailures++;
            if (_consecutiveReportFailures < CloudUnreachableWarnThreshold)
            {
                return;
            }

            if (_cloudUnreachableAnnounced)
            {
                return;
            }

            _cloudUnreachableAnnounced = true;
            _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Error, Detail = "cloud_unreachable" };
            PcsrLog.LogWarning("[PeakCSR] 连续 " + _consecutiveReportFailures + " 次无法连接云端天梯，本局分数暂时只在本机生效，稍后会自动补传。");
            TryAnnounceCloudUnreachable();
        }

        private void ClearReportFailureStreak()
        {
            _consecutiveReportFailures = 0;
            _cloudUnreachableAnnounced = false;
        }

        private static void TryAnnounceCloudUnreachable()
        {
            try
            {
                MatchCoordinator mc = MatchCoordinator.Instance;
                if (mc == null)
                {
                    return;
                }

                mc.Gateway.PushSystemChat(CsrLoc.T("cloud.unreachable"));
            }
            catch { }
        }

        public static string FormatRefreshClockStatic(long utcMs)
        {
            // 保留对外 API 形状; 委托给 CloudLadderClient。
            return CloudLadderClient.FormatRefreshClock(utcMs);
        }

        /// <summary>
        /// Lazy first load for an empty leaderboard. It is skipped while loading, when rows exist,
        /// when an earlier fetch confirmed the list is empty, or after five attempts. Each attempt
        /// must wait EnsureNextAllowedAt after the previous one.
        /// </summary>
        public void EnsureLeaderboardLoaded()
        {
            if (!IsCloudConfigured() || _isLoading) return;
            if (_entries.Count > 0 || _leaderboardResolvedEmpty) return;
            if (_ensureLeaderboardAttempts >= EnsureFetchMaxAttempts) return;

            float now = Time.realtimeSinceStartup;
            float nextAllowed = EnsureNextAllowedAt(_lastEnsureLeaderboardAt, _ensureLeaderboardAttempts);
            if (now < nextAllowed) return;

            _lastEnsureLeaderboardAt = now;
            _ensureLeaderboardAttempts++;
            StartCoroutine(FetchLeaderboardRoutine());
        }

        /// <summary>
        /// Follows the same rules as EnsureLeaderboardLoaded, applied to match history.
        /// </summary>
        public void EnsureHistoryLoaded()
        {
            if (!IsCloudConfigured() || _historyLoading) return;
            if (_history.Count > 0 || _historyResolvedEmpty) return;
            if (_ensureHistoryAttempts >= EnsureFetchMaxAttempts) return;

            float now = Time.realtimeSinceStartup;
            float nextAllowed = EnsureNextAllowedAt(_lastEnsureHistoryAt, _ensureHistoryAttempts);
            if (now < nextAllowed) return;

            _lastEnsureHistoryAt = now;
            _ensureHistoryAttempts++;
            StartCoroutine(FetchHistoryRoutine());
        }

        /// <summary>
        /// When unconfigured, it sets the status and returns. A forced call is limited to one per 3
        /// s and resets the Ensure budget, while a plain call is skipped within 60 s of the last
        /// fetch. A call made while a fetch runs is dropped, whereas RefreshHistory remembers a
        /// forced request.
        /// </summary>
        public void RefreshLeaderboard(bool force = true)
        {
            if (!IsCloudConfigured())
            {
                _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Unconfigured };
                return;
            }

            if (_isLoading)
            {
                return;
            }

            if (force)
            {
                if (!AllowForceRefresh(ref _lastForceLeaderboardAt)) return;
                ResetEnsureQuota(leaderboard: true);
            }
            else
            {
                if (Time.realtimeSinceStartup - _lastLeaderboardFetchAt < LeaderboardStaleSeconds) return;
            }

            StartCoroutine(FetchLeaderboardRoutine());
        }

        /// <summary>
        /// lastAt is stamped only when the refresh is allowed, so a dropped call does not extend
        /// the wait.
        /// </summary>
        private static bool AllowForceRefresh(ref float lastAt)
        {
            float now = Time.realtimeSinceStartup;
            if ((now - lastAt) < ForceRefreshMinSeconds) return false;
            lastAt = now;
            return true;
        }

        /// <summary>
        /// Starts an own-profile fetch and cancels any queued resync, since this fetch takes its
        /// place.
        /// </summary>
        public void SyncMyCloudProfile()
        {
            if (!IsCloudConfigured())
            {
                return;
            }

            if (_myProfileLoading)
            {
                return;
            }

            _myProfileResyncPending = false;
            StartCoroutine(FetchMyProfileRoutine());
        }

        internal void ResetMyProfileResyncBudget()
        {
            _myProfileResyncCount = 0;
        }

        /// <summary>
        /// Queues one re-fetch 0.5 s out. It is skipped when unconfigured, when one is already
        /// queued, or after three in the current budget.
        /// </summary>
        private void ScheduleMyProfileReSync()
        {
            if (!IsCloudConfigured()) return;
            if (_myProfileResyncCount >= MyProfileResyncMaxPerSession) return;
            if (_myProfileResyncPending) return;

            _myProfileResyncPending = true;
            _myProfileResyncAt = Time.realtimeSinceStartup + MyProfileResyncDelaySeconds;
            _myProfileResyncCount++;
        }

        /// <summary>
        /// Fires the queued re-fetch once it is due and no own-profile fetch is running. The
        /// pending flag is cleared before the configured check, so an unconfigured client does not
        /// retry every frame.
        /// </summary>
        private void TickMyProfileResync()
        {
            if (!_myProfileResyncPending)
            {
                return;
            }

            if (_myProfileLoading)
            {
                return;
            }

            if (Time.realtimeSinceStartup < _myProfileResyncAt)
            {
                return;
            }

            _myProfileResyncPending = false;
            if (!IsCloudConfigured()) return;

            PcsrLog.LogInfo("[PeakCSR] 自身档案快照因结算失效，正在补拉一次权威档案。");
            StartCoroutine(FetchMyProfileRoutine());
        }

        /// <summary>
        /// Uploads personal bests queued in PersonalBestService, and starts the Steam wait instead
        /// when there is no Steam id. DrainPendingUpload takes the items out of the service, so
        /// PushPbsRoutine must hand them back on failure.
        /// </summary>
        public void SyncPendingPbs()
        {
            if (!IsCloudConfigured())
            {
                return;
            }

            if (string.IsNullOrEmpty(SafeSteamId()))
            {
                BeginAwaitSteamForPbs();
                return;
            }

            _pbAwaitSteam = false;

            PersonalBestService pbService = PersonalBestService.Instance;
            if (pbService == null)
            {
                return;
            }

            List<PersonalBest> pending = pbService.DrainPendingUpload();
            if (pending == null || pending.Count == 0)
            {
                return;
            }

            StartCoroutine(PushPbsRoutine(pending));
        }

        /// <summary>
        /// The wait start is stamped only on the first call, so repeated calls do not extend the
        /// 180 s limit.
        /// </summary>
        private void BeginAwaitSteamForPbs()
        {
            float now = Time.realtimeSinceStartup;
            if (!_pbAwaitSteam)
            {
                _pbSteamWaitStartedAt = now;
            }

            _pbAwaitSteam = true;
            _pbNextSteamCheckAt = now + PbSteamCheckIntervalSeconds;
        }

        /// <summary>
        /// Once a second while waiting, it either gives up after 180 s without an id or retries the
        /// upload as soon as an id appears.
        /// </summary>
        private void TickPendingPbSync()
        {
            if (!_pbAwaitSteam)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            if (now < _pbNextSteamCheckAt)
            {
                return;
            }

            _pbNextSteamCheckAt = now + PbSteamCheckIntervalSeconds;

            if (string.IsNullOrEmpty(SafeSteamId()))
            {
                if ((now - _pbSteamWaitStartedAt) > PbSteamWaitMaxSeconds)
                {
                    _pbAwaitSteam = false;
                    PcsrLog.LogWarning("[PeakCSR] 等待 Steam 身份超时, PB 补传推迟到下次结算。");
                }
                return;
            }

            _pbAwaitSteam = false;
            SyncPendingPbs();
        }

        /// <summary>
        /// An unconfigured cloud publishes completion false at once. A pull already running for
        /// this id is not duplicated, and that pull publishes its own completion event.
        /// </summary>
        public void PullPbs(string steamId)
        {
            if (string.IsNullOrEmpty(steamId))
            {
                return;
            }

            if (!IsCloudConfigured())
            {
                EventBus.PublishPbsFetchCompleted(steamId, false);
                return;
            }

            if (_pbsPullInFlight.Contains(steamId))
            {
                return;
            }

            StartCoroutine(FetchPbsRoutine(steamId));
        }

        /// <summary>
        /// Resolves a report from the best source in this order. First the local archive, with the
        /// history entry's cloud Elo laid over it. Next history-only data when the cloud is
        /// unconfigured, the entry has no MatchKey, or the same key is already being fetched.
        /// Otherwise a cloud fetch. The second callback argument names the source: none, local,
        /// history or cloud.
        /// </summary>
        public void RequestReportDetail(CsrHistoryEntry entry, System.Action<CsrPostMatchData, string> onDone)
        {
            if (entry == null)
            {
                if (onDone != null) onDone(null, "none");
                return;
            }

            LocalReportArchive archive = LocalReportArchive.Instance;
            if (archive != null)
            {
                CsrReportLookup hit = archive.TryFind(entry.InviteCode, entry.Seed);
                if (hit.Found && hit.Data != null)
                {
                    ApplyCloudEloVerdict(hit.Data, entry);
                    if (onDone != null) onDone(hit.Data, "local");
                    return;
                }
            }

            if (!IsCloudConfigured() || string.IsNullOrEmpty(entry.MatchKey))
            {
                if (onDone != null) onDone(BuildReportFromHistory(entry), "history");
                return;
            }

            if (_reportDetailInFlight.Contains(entry.MatchKey))
            {
                if (onDone != null) onDone(BuildReportFromHistory(entry), "history");
                return;
            }

            StartCoroutine(FetchReportDetailRoutine(entry, onDone));
        }

        /// <summary>
        /// Leaves the data untouched when EloAfter is zero or less. Otherwise the before, after and
        /// delta values all come from the history entry.
        /// </summary>
        private static void ApplyCloudEloVerdict(CsrPostMatchData data, CsrHistoryEntry h)
        {
            if (data == null || h == null) return;
            if (h.EloAfter <= 0) return;
            data.OldElo = h.EloBefore;
            data.NewElo = h.EloAfter;
            data.TotalDelta = h.Delta;
        }

        /// <summary>
        /// Corrects the last post-match screen to the authoritative rating. When the estimate's
        /// base looks far off, the base is moved so the estimated delta is kept. Example: OldElo
        /// 1000, NewElo 1020 and authElo 1500 give a gap of 500, above 20 × 2 + 20 = 60, so OldElo
        /// becomes 1480 and TotalDelta stays 20. With authElo 1025 the gap of 25 is within 60, so
        /// OldElo stays 1000, TotalDelta becomes 25 and CloudDrift is set.
        /// </summary>
        private void ApplySettledVerdictToPostMatch(int authElo)
        {
            CsrPostMatchData pm = PostMatchReportView.LastPostMatch;
            if (pm == null) return;
            if (authElo <= 0) return;

            // A void match keeps its displayed values and only records that the cloud settled it.
            if (pm.IsVoid)
            {
                pm.CloudSettled = true;
                pm.AuthNewElo = authElo;
                pm.CloudDrift = false;
                PostMatchReportView.RepaintFromData();
                return;
            }

            int priorOld = pm.OldElo;
            int estimatedDelta = pm.NewElo - priorOld;
            bool exact = (pm.NewElo == authElo);

            // A zero estimated delta never moves the base, since there is no delta to preserve.
            if (!exact && estimatedDelta != 0 && System.Math.Abs(authElo - priorOld) > System.Math.Abs(estimatedDelta) * 2 + 20)
            {
                pm.OldElo = authElo - estimatedDelta;
            }

            // The local estimate is kept in LocalEstimateNewElo before NewElo is overwritten.
            pm.LocalEstimateNewElo = pm.NewElo;
            pm.AuthNewElo = authElo;
            pm.CloudSettled = true;
            pm.CloudDrift = !exact;

            pm.NewElo = authElo;
            pm.TotalDelta = authElo - pm.OldElo;
            pm.NewTier = TierCatalog.GetTierName(authElo);

            if (exact)
            {
                PcsrLog.LogInfo("[PeakCSR] 战报已确认云端核验 (权威分与本地预估一致: " + authElo + ")。");
            }
            else
            {
                PcsrLog.LogInfo("[PeakCSR] 战报已按云端权威结算校正: " + pm.OldElo + " -> " + authElo + " (" + (pm.TotalDelta >= 0 ? "+" : "") + pm.TotalDelta + ")");
            }

            PostMatchReportView.RepaintFromData();
        }

        /// <summary>
        /// The MatchKey stays in _reportDetailInFlight until the finally runs, so duplicate
        /// requests are answered from history meanwhile. Splits are applied only when the cloud
        /// returned at least one of the player's own rows; otherwise the history-built report is
        /// returned, labelled history.
        /// </summary>
        private IEnumerator FetchReportDetailRoutine(CsrHistoryEntry entry, System.Action<CsrPostMatchData, string> onDone)
        {
            _reportDetailInFlight.Add(entry.MatchKey);
            try
            {
                List<CloudSplitDto> mine = null;
                List<CloudSplitDto> theirs = null;

                yield return _client.FetchReportDetail(entry.MatchKey, (m, o) => { mine = m; theirs = o; });

                CsrPostMatchData composed = BuildReportFromHistory(entry);

                if (mine != null && mine.Count > 0)
                {
                    ApplyCloudSplits(composed, mine, theirs);
                    ApplyCloudEloVerdict(composed, entry);
                    PcsrLog.LogInfo("[PeakCSR] 战报分段已从云端取回 (" + mine.Count + " 段)。");
                    if (onDone != null) onDone(composed, "cloud");
                    yield break;
                }

                if (onDone != null) onDone(composed, "history");
            }
            finally
            {
                _reportDetailInFlight.Remove(entry.MatchKey);
            }
        }

        /// <summary>
        /// On failure the same list goes back to the service. A no_steam_id error also starts the
        /// Steam wait, so the upload resumes once an id appears.
        /// </summary>
        private IEnumerator PushPbsRoutine(List<PersonalBest> pending)
        {
            bool ok = false;
            string err = "";
            yield return _client.PushPbs(pending, (success, error) =>
            {
                ok = success;
                err = error;
            });

            if (ok)
            {
                PcsrLog.LogInfo("[PeakCSR] PB 已同步到云端 (" + pending.Count + " 条)。");
            }
            else
            {
                PersonalBestService pbService = PersonalBestService.Instance;
                if (pbService != null)
                {
                    pbService.RequeuePendingUpload(pending);
                }

                if (err == "no_steam_id")
                {
                    BeginAwaitSteamForPbs();
                }

                PcsrLog.LogWarning("[PeakCSR] PB 云端同步失败 (已放回队列, 下次结算重试): " + err);
            }
        }

        /// <summary>
        /// Tries up to three times: at once, after 1.5 s, then after 4 s. A non-null list, even an
        /// empty one, counts as success; it merges into PersonalBestService and publishes
        /// completion and update events. Three misses publish completion false. The id leaves
        /// _pbsPullInFlight in the finally.
        /// </summary>
        private IEnumerator FetchPbsRoutine(string steamId)
        {
            _pbsPullInFlight.Add(steamId);
            try
            {
                int attempt = 0;
                while (true)
                {
                    if (attempt > 0)
                    {
                        // Attempt 1 waits PbsFetchRetrySeconds[0] = 1.5 s, and attempt 2 waits 4
                        // s.
                        yield return new WaitForSecondsRealtime(PbsFetchRetrySeconds[attempt - 1]);
                    }

                    List<PersonalBest> remote = null;
                    yield return _client.FetchPbs(steamId, list => remote = list);

                    if (remote != null)
                    {
                        PersonalBestService pbService = PersonalBestService.Instance;
                        if (pbService != null)
                        {
                            pbService.MergeFromCloud(steamId, remote);
                        }

                        EventBus.PublishPbsFetchCompleted(steamId, true);
                        EventBus.PublishPbsUpdated(steamId);
                        yield break;
                    }

                    if (attempt < PbsFetchRetrySeconds.Length)
                    {
                        attempt++;
                        continue;
                    }

                    PcsrLog.LogWarning("[PeakCSR] 拉取云端 PB 失败 (" + steamId + "), 已重试 " + PbsFetchRetrySeconds.Length + " 次。");
                    EventBus.PublishPbsFetchCompleted(steamId, false);
                    yield break;
                }
            }
            finally
            {
                _pbsPullInFlight.Remove(steamId);
            }
        }

        /// <summary>
        /// Builds a post-match view from a history row only, with splits left to ApplyCloudSplits.
        /// SelfSummited needs a win with a positive duration and progress of at least 0.999.
        /// MyTotalMs is the duration for wins and voids and 0 otherwise.
        /// </summary>
        private static CsrPostMatchData BuildReportFromHistory(CsrHistoryEntry h)
        {
            return new CsrPostMatchData
            {
                IWon = h.Won,
                IsVoid = h.IsVoid,
                OpponentName = h.OpponentName,
                InviteCode = h.InviteCode,
                LevelIndex = h.LevelIndex,
                BiomeLabel = h.BiomeLabel,
                Seed = h.Seed,
                Ascent = h.Ascent,
                Format = (PcsrRuleFormat)h.Format,
                OldElo = h.EloBefore,
                NewElo = h.EloAfter,
                TotalDelta = h.Delta,
                SelfSummited = h.Won && h.DurationMs > 0 && h.MyProgress >= 0.999f,
                MyTotalMs = (h.Won || h.IsVoid) ? h.DurationMs : 0L,
                MyProgress = h.MyProgress,
                OppProgress = h.OppProgress
            };
        }

        /// <summary>
        /// Rebuilds Splits from cumulative times. The opponent's per-segment time is each
        /// cumulative value minus the previous one: keys A at 100 ms and B at 250 ms give 100 and
        /// 150, and negative gaps become 0. Only the first row with a given key keeps a segment.
        /// The player's rows use the same subtraction, and each row is matched to the opponent row
        /// with the same key using ordinal comparison.
        /// </summary>
        private static void ApplyCloudSplits(CsrPostMatchData data, List<CloudSplitDto> mine, List<CloudSplitDto> theirs)
        {
            if (data == null || mine == null) return;

            data.Splits.Clear();

            long prev = 0L;
            Dictionary<string, long> theirSeg = new Dictionary<string, long>(System.StringComparer.Ordinal);
            if (theirs != null)
            {
                for (int i = 0; i < theirs.Count; i++)
                {
                    CloudSplitDto t = theirs[i];
                    // Null or keyless rows are skipped without moving prev forward.
                    if (t == null || string.IsNullOrEmpty(t.Key)) continue;
                    long seg = t.CumMs - prev;
                    if (!theirSeg.ContainsKey(t.Key)) theirSeg[t.Key] = seg > 0 ? seg : 0L;
                    prev = t.CumMs;
                }
            }

            long myPrev = 0L;
            for (int i = 0; i < mine.Count; i++)
            {
                CloudSplitDto m = mine[i];
                if (m == null) continue;

                CsrSplitRow row = new CsrSplitRow
                {
                    Key = m.Key ?? "",
                    Label = BiomeSegmenter.LocalizeKey(m.Key),
                    MyMs = m.CumMs,
                    MyEstimated = m.Estimated,
                    MyReached = m.Reached,
                    IsFinal = (i == mine.Count - 1)
                };

                long mySeg = m.CumMs - myPrev;
                row.MySegMs = mySeg > 0 ? mySeg : 0L;
                myPrev = m.CumMs;

                if (theirs != null)
                {
                    for (int j = 0; j < theirs.Count; j++)
                    {
                        CloudSplitDto t = theirs[j];
                        if (t != null && string.Equals(t.Key, m.Key, System.StringComparison.Ordinal))
                        {
                            row.OppMs = t.CumMs;
                            row.OppEstimated = t.Estimated;
                            row.OppReached = t.Reached;
                            long oseg;
                            if (theirSeg.TryGetValue(t.Key, out oseg)) row.OppSegMs = oseg;
                            break;
                        }
                    }
                }

                data.Splits.Add(row);
            }
        }

        /// <summary>
        /// A forced call made during a running fetch sets _historyForcePending, so one more fetch
        /// runs when the current one ends. Otherwise forced calls are limited to one per 3 s and
        /// plain calls to one per 60 s.
        /// </summary>
        public void RefreshHistory(bool force = false)
        {
            if (!IsCloudConfigured())
            {
                return;
            }

            if (_historyLoading)
            {
                if (force) _historyForcePending = true;
                return;
            }

            if (force)
            {
                if (!AllowForceRefresh(ref _lastForceHistoryAt)) return;
                ResetEnsureQuota(leaderboard: false);
            }
            else
            {
                if (Time.realtimeSinceStartup - _lastHistoryFetchAt < HistoryStaleSeconds) return;
            }

            StartCoroutine(FetchHistoryRoutine());
        }

        /// <summary>
        /// Gives a cached profile at once, then fetches when the cache is older than 120 s or
        /// absent and no pull for the id is running. So onDone can run twice: first with the cached
        /// value, then with the fresh one. An unconfigured cloud answers from the cache, or with
        /// null.
        /// </summary>
        public void RequestProfile(string steamId, System.Action<CloudProfile> onDone)
        {
            if (string.IsNullOrEmpty(steamId))
            {
                if (onDone != null) onDone(null);
                return;
            }

            bool hasCache = _profileCache.TryGetValue(steamId, out CloudProfile cached) && cached != null;

            if (!IsCloudConfigured())
            {
                if (onDone != null) onDone(hasCache ? cached : null);
                return;
            }

            if (hasCache && onDone != null) onDone(cached);

            if (hasCache && IsProfileCacheFresh(steamId)) return;
            if (_profilePullInFlight.Contains(steamId)) return;

            StartCoroutine(FetchProfileRoutine(steamId, fresh =>
            {
                // A failed fetch after a cached answer stays silent, so the caller keeps the
                // cached value.
                if (fresh == null && hasCache) return;
                if (onDone != null) onDone(fresh);
            }));
        }

        /// <summary>
        /// Returns a cached profile whatever its age.
        /// </summary>
        public CloudProfile CachedProfile(string steamId)
        {
            if (!string.IsNullOrEmpty(steamId) && _profileCache.TryGetValue(steamId, out CloudProfile p))
            {
                return p;
            }
            return null;
        }

        public bool IsOpponentProfileFresh(string steamId)
        {
            return IsProfileCacheFresh(steamId);
        }

        /// <summary>
        /// Uploads the local favourite ascent and format when they differ from the cloud copy. It
        /// skips when the ascent is -900 or below and the format is negative. A negative local map
        /// is filled from the cloud copy.
        /// </summary>
        public void PushDerivedPreferences()
        {
            MatchCoordinator mc = MatchCoordinator.Instance;
            if (mc == null) return;
            PlayerProfileBridge profile = mc.Profile;
            if (profile == null) return;

            int favoriteAscent = profile.FavoriteAscent;
            int favoriteFormat = profile.FavoriteFormat;
            if (favoriteAscent <= -900 && favoriteFormat < 0)
            {
                return;
            }

            CloudProfile cached = MyProfile;
            if (cached != null && cached.FavoriteAscent == favoriteAscent && cached.FavoriteFormat == favoriteFormat)
            {
                return;
            }

            int map = profile.FavoriteMap;
            if (map < 0 && cached != null) map = cached.FavoriteMap;

            PushFavoriteProfile(map, favoriteAscent, favoriteFormat);
        }

        /// <summary>
        /// Uploads preferences while keeping the stored nickname. The disliked map and country come
        /// from the local profile.
        /// </summary>
        public void PushFavoriteProfile(int favoriteMap, int favoriteAscent, int favoriteFormat)
        {
            int dislikedMap = LocalDislikedMap();
            PushProfileInternal(favoriteMap, dislikedMap, favoriteAscent, favoriteFormat, "", true, LocalCountry(), null);
        }

        /// <summary>
        /// Works like PushFavoriteProfile, but sends the given nickname and reports the outcome
        /// through onDone.
        /// </summary>
        public void PushNickname(string nickname, int favoriteMap, int favoriteAscent, int favoriteFormat, System.Action<bool, string> onDone)
        {
            PushProfileInternal(favoriteMap, LocalDislikedMap(), favoriteAscent, favoriteFormat, nickname, false, LocalCountry(), onDone);
        }

        // 旧重载: dislikedMap 取本地值 (取不到时为 -1)。
        public void PushProfile(int favoriteMap, int favoriteAscent, int favoriteFormat, string nickname, System.Action<bool, string> onDone)
        {
            PushProfileInternal(favoriteMap, LocalDislikedMap(), favoriteAscent, favoriteFormat, nickname, false, LocalCountry(), onDone);
        }

        public void PushProfile(int favoriteMap, int dislikedMap, int favoriteAscent, int favoriteFormat, string nickname, bool keepNickname, System.Action<bool, string> onDone)
        {
            PushProfileInternal(favoriteMap, dislikedMap, favoriteAscent, favoriteFormat, nickname, keepNickname, LocalCountry(), onDone);
        }

        public void PushProfile(int favoriteMap, int dislikedMap, int favoriteAscent, int favoriteFormat, string country, string nickname, bool keepNickname, System.Action<bool, string> onDone)
        {
            PushProfileInternal(favoriteMap, dislikedMap, favoriteAscent, favoriteFormat, nickname, keepNickname, country, onDone);
        }

        /// <summary>
        /// Returns -1 when there is no coordinator or reading the profile throws.
        /// </summary>
        private static int LocalDislikedMap()
        {
            try
            {
                MatchCoordinator mc = MatchCoordinator.Instance;
                return mc != null ? mc.Profile.DislikedMap : -1;
            }
            catch { return -1; }
        }

        // 上传偏好时使用本机档案中的国家; 取不到时为空串。
        private static string LocalCountry()
        {
            try
            {
                MatchCoordinator mc = MatchCoordinator.Instance;
                return mc != null ? mc.Profile.Country : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Fails fast by passing cloud_unconfigured to onDone. When keepNickname is set the name
        /// sent is empty whatever nickname holds, and a null nickname also becomes empty.
        /// </summary>
        private void PushProfileInternal(int favoriteMap, int dislikedMap, int favoriteAscent, int favoriteFormat, string nickname, bool keepNickname, string country, System.Action<bool, string> onDone)
        {
            if (!IsCloudConfigured())
            {
                if (onDone != null) onDone(false, "cloud_unconfigured");
                return;
            }

            string sendName = keepNickname ? "" : (nickname ?? "");
            StartCoroutine(PushProfileRoutine(favoriteMap, dislikedMap, favoriteAscent, favoriteFormat, sendName, keepNickname, country, onDone));
        }

        /// <summary>
        /// Fetches the player's own profile, with fallbacks. No Steam id gives null, an
        /// unconfigured cloud gives an unloaded local skeleton, and a fetch already running gives
        /// the cache. After a fetch, a profile is passed on, a failed request gives the cache
        /// (possibly null), and a request that succeeded without a profile yields a local skeleton
        /// that is also cached.
        /// </summary>
        public void RequestMyProfile(System.Action<CloudProfile> onDone)
        {
            string steamId = SafeSteamId();
            if (string.IsNullOrEmpty(steamId))
            {
                if (onDone != null) onDone(null);
                return;
            }

            if (!IsCloudConfigured())
            {
                if (onDone != null) onDone(BuildLocalProfile(steamId, false));
                return;
            }

            if (_myProfileExInFlight.Contains(steamId))
            {
                if (onDone != null) onDone(CachedProfile(steamId));
                return;
            }

            StartCoroutine(FetchMyProfileExRoutine(steamId, (p, requestFailed) =>
            {
                if (p != null)
                {
                    if (onDone != null) onDone(p);
                    return;
                }

                if (requestFailed)
                {
                    CloudProfile cached = CachedProfile(steamId);
                    PcsrLog.LogInfo("[PeakCSR] 自身档案拉取请求失败，" + (cached != null ? "沿用已有缓存。" : "本次不构造本地骨架。"));
                    if (onDone != null) onDone(cached);
                    return;
                }

                CloudProfile fallback = BuildLocalProfile(steamId, false);
                CacheProfile(steamId, fallback);
                if (onDone != null) onDone(fallback);
            }));
        }

        /// <summary>
        /// requestFailed starts true, so a client that never calls back counts as a failed request.
        /// </summary>
        private IEnumerator FetchMyProfileExRoutine(string steamId, System.Action<CloudProfile, bool> onDone)
        {
            _myProfileExInFlight.Add(steamId);
            try
            {
                CloudProfile result = null;
                bool requestFailed = true;
                yield return _client.FetchProfileEx(steamId, (p, rank, failed) =>
                {
                    result = p;
                    requestFailed = failed;
                    if (p != null)
                    {
                        try { CacheProfile(steamId, p); }
                        catch (System.Exception e) { PcsrLog.LogWarning("[PeakCSR] 缓存云端档案失败: " + e.Message); }
                    }
                });

                if (onDone != null) onDone(result, requestFailed);
            }
            finally
            {
                _myProfileExInFlight.Remove(steamId);
            }
        }

        /// <summary>
        /// The overloads fill in void false with an empty reason, then null splits, then null
        /// integrity.
        /// </summary>
        public void SubmitSignedMatchReport(
            string inviteCode,
            string opponentSteamId,
            string opponentName,
            int opponentElo,
            string winnerSteamId,
            int seed,
            int levelIndex,
            int ascent,
            PcsrRuleFormat format,
            int route,
            long durationMs,
            float myProgress01,
            float oppProgress01)
        {
            SubmitSignedMatchReport(inviteCode, opponentSteamId, opponentName, opponentElo, winnerSteamId, seed, levelIndex, ascent, format, route, durationMs, myProgress01, oppProgress01, false, "");
        }

        public void SubmitSignedMatchReport(
            string inviteCode,
            string opponentSteamId,
            string opponentName,
            int opponentElo,
            string winnerSteamId,
            int seed,
            int levelIndex,
            int ascent,
            PcsrRuleFormat format,
            int route,
            long durationMs,
            float myProgress01,
            float oppProgress01,
            bool isVoid,
            string voidReason)
        {
            SubmitSignedMatchReport(inviteCode, opponentSteamId, opponentName, opponentElo, winnerSteamId, seed, levelIndex, ascent, format, route, durationMs, myProgress01, oppProgress01, isVoid, voidReason, null);
        }

        public void SubmitSignedMatchReport(
            string inviteCode,
            string opponentSteamId,
            string opponentName,
            int opponentElo,
            string winnerSteamId,
            int seed,
            int levelIndex,
            int ascent,
            PcsrRuleFormat format,
            int route,
            long durationMs,
            float myProgress01,
            float oppProgress01,
            bool isVoid,
            string voidReason,
            List<CloudSplitDto> mySplits)
        {
            SubmitSignedMatchReport(inviteCode, opponentSteamId, opponentName, opponentElo, winnerSteamId, seed, levelIndex, ascent, format, route, durationMs, myProgress01, oppProgress01, isVoid, voidReason, mySplits, null);
        }

        public void SubmitSignedMatchReport(
            string inviteCode,
            string opponentSteamId,
            string opponentName,
            int opponentElo,
            string winnerSteamId,
            int seed,
            int levelIndex,
            int ascent,
            PcsrRuleFormat format,
            int route,
            long durationMs,
            float myProgress01,
            float oppProgress01,
            bool isVoid,
            string voidReason,
            List<CloudSplitDto> mySplits,
            MatchIntegritySummary integrity)
        {
            // Needs a configured cloud, an invite code and an opponent id, and then sends the
            // report once through ReportMatchRoutine.
            if (!IsCloudConfigured() || string.IsNullOrEmpty(inviteCode) || string.IsNullOrEmpty(opponentSteamId))
            {
                return;
            }

            if (integrity != null && integrity.Present)
            {
                PcsrLog.LogInfo("[PeakCSR] 本局完整性摘要: suspicious=" + integrity.Suspicious + " blocking=" + integrity.Blocking + " ticks=" + integrity.FlaggedTicks + "/" + integrity.TotalTicks + " clock=" + integrity.ClockRatio.ToString("F3") + (string.IsNullOrEmpty(integrity.Reason) ? "" : " reason=" + integrity.Reason));
            }

            StartCoroutine(ReportMatchRoutine(inviteCode, opponentSteamId, opponentName, opponentElo, winnerSteamId, seed, levelIndex, ascent, format, route, durationMs, myProgress01, oppProgress01, isVoid, voidReason, mySplits, integrity));
        }

        /// <summary>
        /// Marks the leaderboard as loading, stamps the watchdog and staleness clocks, and shows
        /// Loading. On error the previous rows are kept and the status shows the error. On success
        /// the rows are replaced, an empty result is remembered and the Ensure budget is reset.
        /// </summary>
        private IEnumerator FetchLeaderboardRoutine()
        {
            _isLoading = true;
            _leaderboardLoadingSince = Time.realtimeSinceStartup;
            _lastLeaderboardFetchAt = Time.realtimeSinceStartup;
            _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Loading };

            bool done = false;
            try
            {
                yield return _client.FetchLeaderboard((entries, refreshedAt, error) =>
                {
                    done = true;
                    _isLoading = false;

                    if (error != null)
                    {
                        _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Error, Detail = error };
                        return;
                    }

                    try
                    {
                        _entries.Clear();
                        if (entries != null) _entries.AddRange(entries);
                        _leaderboardResolvedEmpty = (_entries.Count == 0);
                        ResetEnsureQuota(leaderboard: true);
                        _lastRefreshedAtMs = refreshedAt;
                        _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Updated, Count = _entries.Count };
                    }
                    catch (System.Exception e)
                    {
                        _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Error, Detail = "parse_failed" };
                        PcsrLog.LogWarning("[PeakCSR] 应用天梯数据失败: " + e);
                    }
                });
            }
            finally
            {
                _isLoading = false;
                _leaderboardLoadingSince = -1f;
            }

            // Checking for Loading keeps a timeout status already set by the watchdog from being
            // overwritten with no_callback.
            if (!done && _cloudStatus.Kind == CloudStatusKind.Loading)
            {
                _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Error, Detail = "no_callback" };
            }
        }

        /// <summary>
        /// Records RatingRevision before fetching so ApplyMyCloudProfile can tell whether a
        /// settlement changed the local rating while the request was out. Without a Steam id
        /// nothing starts and no loading flag is set.
        /// </summary>
        private IEnumerator FetchMyProfileRoutine()
        {
            string steamId = SafeSteamId();
            if (string.IsNullOrEmpty(steamId))
            {
                yield break;
            }

            int revisionAtStart = _profile.RatingRevision;

            _myProfileLoading = true;
            _myProfileLoadingSince = Time.realtimeSinceStartup;
            bool done = false;
            try
            {
                yield return _client.FetchProfile(steamId, (p, rank) =>
                {
                    done = true;
                    try { ApplyMyCloudProfile(steamId, p, revisionAtStart); }
                    catch (System.Exception e) { PcsrLog.LogWarning("[PeakCSR] 应用自身云端档案失败: " + e.Message); }
                });
            }
            finally
            {
                _myProfileLoading = false;
                _myProfileLoadingSince = -1f;
            }

            _ = done;
        }

        /// <summary>
        /// Applies the own cloud profile in one of three ways. If the local revision moved, only
        /// preferences merge and a resync is queued. With reports still pending, preferences merge,
        /// and the cloud Elo is taken only when the oldest report is at least 600 s old and every
        /// report has used its polls; win and loss counts stay local. Otherwise the full cloud
        /// state is applied.
        /// </summary>
        private void ApplyMyCloudProfile(string steamId, CloudProfile p, int revisionAtStart)
        {
            if (p == null)
            {
                return;
            }

            if (_profile.RatingRevision != revisionAtStart)
            {
                bool prefsApplied = _profile.ApplyCloudPreferences(p.FavoriteMap, p.DislikedMap, p.FavoriteAscent, p.FavoriteFormat, p.Country);
                PcsrLog.LogInfo("[PeakCSR] 自身档案快照已过期 (期间发生过结算)，分数与战绩本次不采纳" + (prefsApplied ? "，偏好字段已单独合并。" : "。"));
                ScheduleMyProfileReSync();
                return;
            }

            // The profile is stored and cached only when the snapshot is current, including while
            // reports are pending.
            _myProfile = p;
            CacheProfile(steamId, p);

            if (_pendingReports.Count > 0)
            {
                _profile.ApplyCloudPreferences(p.FavoriteMap, p.DislikedMap, p.FavoriteAscent, p.FavoriteFormat, p.Country);

                float oldestAge = OldestPendingAgeSeconds();
                if (oldestAge >= PendingConvergeAgeSeconds && AllPendingPollsExhausted())
                {
                    if (_profile.ApplyCloudAuthoritativeElo(p.Elo))
                    {
                        PcsrLog.LogWarning("[PeakCSR] 有 " + _pendingReports.Count + " 局待云端核验且最久已达 " + Mathf.RoundToInt(oldestAge) + "s，判定不会补回，采纳云端权威分 " + p.Elo + " ELO (胜负统计保留本地)。");
                        return;
                    }
                }
                else
                {
                    PcsrLog.LogInfo("[PeakCSR] 有 " + _pendingReports.Count + " 局待云端核验 (最久 " + Mathf.RoundToInt(oldestAge) + "s)，本轮不采纳云端权威分数 (保留本地结算结果 " + _profile.Record.Elo + " ELO，偏好字段已合并)。");
                }
                return;
            }

            PlayerRecord localRec = _profile.Record;
            // 云端未存自选群系但本地有记录时补传一次。
            if (p.FavoriteMap < 0 && localRec != null && localRec.FavoriteMap >= 0)
            {
                PcsrLog.LogInfo("[PeakCSR] 云端档案缺少自选群系, 已用本地值补传: " + localRec.FavoriteMap);
                PushFavoriteProfile(localRec.FavoriteMap, _profile.FavoriteAscent, _profile.FavoriteFormat);
            }

            if (_profile.ApplyCloudAuthoritativeState(p.Elo, p.PeakElo, p.Wins, p.Losses, p.Draws, p.Streak, p.BestStreak, p.WinsAllPeak, p.LossesAllPeak, p.WinsHardcore, p.LossesHardcore, p.WinsSprint, p.LossesSprint, p.FavoriteMap, p.DislikedMap, p.FavoriteAscent, p.FavoriteFormat, p.Country))
            {
                PcsrLog.LogInfo("[PeakCSR] 已从云端天梯同步权威档案: " + p.Elo + " ELO");
            }
        }

        /// <summary>
        /// Fetches another player's profile. A null profile leaves the cache unchanged, and onDone
        /// receives null.
        /// </summary>
        private IEnumerator FetchProfileRoutine(string steamId, System.Action<CloudProfile> onDone)
        {
            _profilePullInFlight.Add(steamId);
            try
            {
                CloudProfile result = null;
                yield return _client.FetchProfile(steamId, (p, rank) =>
                {
                    if (p == null) return;
                    try { result = p; CacheProfile(steamId, p); }
                    catch (System.Exception e) { PcsrLog.LogWarning("[PeakCSR] 缓存云端档案失败: " + e.Message); }
                });

                if (onDone != null) onDone(result);
            }
            finally
            {
                _profilePullInFlight.Remove(steamId);
            }
        }

        /// <summary>
        /// Needs a Steam id. A null list keeps the previous history. On success the history is
        /// replaced and the empty flag and Ensure budget are updated.
        /// </summary>
        private IEnumerator FetchHistoryRoutine()
        {
            string steamId = SafeSteamId();
            if (string.IsNullOrEmpty(steamId))
            {
                yield break;
            }

            _historyLoading = true;
            _historyLoadingSince = Time.realtimeSinceStartup;
            _lastHistoryFetchAt = Time.realtimeSinceStartup;
            bool ok = false;
            try
            {
                yield return _client.FetchHistory(steamId, list =>
                {
                    ok = (list != null);
                    if (!ok) return;
                    try
                    {
                        _history.Clear();
                        _history.AddRange(list);
                        _historyResolvedEmpty = (_history.Count == 0);
                        ResetEnsureQuota(leaderboard: false);
                    }
                    catch (System.Exception e)
                    {
                        ok = false;
                        PcsrLog.LogWarning("[PeakCSR] 应用历史战绩失败: " + e);
                    }
                });
            }
            finally
            {
                _historyLoading = false;
                _historyLoadingSince = -1f;
            }

            if (!ok)
            {
                PcsrLog.LogInfo("[PeakCSR] 历史战绩拉取失败，保留上一次的结果。");
            }

            // Runs after the finally, so the loading flag is already clear when the follow-up
            // fetch starts. That fetch bypasses the force and staleness throttles.
            if (_historyForcePending)
            {
                _historyForcePending = false;
                StartCoroutine(FetchHistoryRoutine());
            }
        }

        /// <summary>
        /// On success it drops the cached own profile, forces a leaderboard refresh and re-fetches
        /// the own profile so the new values show. onDone runs in every case, with the error code.
        /// </summary>
        private IEnumerator PushProfileRoutine(int favoriteMap, int dislikedMap, int favoriteAscent, int favoriteFormat, string nickname, bool keepNickname, string country, System.Action<bool, string> onDone)
        {
            bool ok = false;
            string errCode = "";
            yield return _client.PushProfile(favoriteMap, dislikedMap, favoriteAscent, favoriteFormat, nickname, keepNickname, country, (success, error) =>
            {
                ok = success;
                errCode = error;
            });

            if (ok)
            {
                InvalidateProfileCache(SafeSteamId());
                RefreshLeaderboard(true);
                SyncMyCloudProfile();
            }

            if (onDone != null) onDone(ok, errCode);
        }

        /// <summary>
        /// Sends a live report and handles the reply. Null leaves Pending. Failed shows
        /// report_failed and counts toward the failure streak. Accepted without an authoritative
        /// rating shows Pending and leaves the local profile as it is. An authoritative rating is
        /// applied; if the bridge accepts it, the post-match screen is corrected for non-void
        /// matches, the resync budget is restored, the result is announced, and leaderboard,
        /// history and personal bests are refreshed.
        /// </summary>
        private IEnumerator ReportMatchRoutine(
            string inviteCode,
            string opponentSteamId,
            string opponentName,
            int opponentElo,
            string winnerSteamId,
            int seed,
            int levelIndex,
            int ascent,
            PcsrRuleFormat format,
            int route,
            long durationMs,
            float myProgress01,
            float oppProgress01,
            bool isVoid,
            string voidReason,
            List<CloudSplitDto> mySplits,
            MatchIntegritySummary integrity)
        {
            CloudLadderClient.ReportResult delivered = null;
            bool callbackReturned = false;
            yield return _client.ReportMatch(
                inviteCode,
                opponentSteamId,
                opponentName,
                opponentElo,
                winnerSteamId,
                seed,
                levelIndex,
                ascent,
                format,
                route,
                durationMs,
                myProgress01,
                oppProgress01,
                isVoid,
                voidReason,
                r =>
                {
                    callbackReturned = true;

                    if (r == null)
                    {
                        _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Pending };
                        PcsrLog.LogInfo("[PeakCSR] 战报暂未结算，已转入待补传队列，稍后自动补发。");
                        return;
                    }

                    if (r.Failed)
                    {
                        _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Error, Detail = "report_failed" };
                        PcsrLog.LogWarning("[PeakCSR] 战报上报失败，已转入待补传队列，稍后自动补发。");
                        NoteReportFailure();
                        return;
                    }

                    ClearReportFailureStreak();

                    // 权威终结唯一判据: 云端给出的权威 ELO (HasAuthoritativeElo)；没有则不覆盖本地档案。
                    if (!r.HasAuthoritativeElo)
                    {
                        _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Pending };
                        string why = string.IsNullOrEmpty(r.UpstreamReason) ? "" : ("，上游: " + r.UpstreamReason);
                        PcsrLog.LogInfo("[PeakCSR] 云端已受理本局 (等待对手上报或上游核验)，未取得权威分 (AuthElo=" + r.AuthElo + ")" + why + "，不覆盖本地档案。");
                        return;
                    }

                    // delivered is set before the rating is checked, so even a rejected
                    // authoritative reply leads to draining the queue afterwards.
                    delivered = r;
                    if (!ApplySettledAuthoritative(r.Profile, r.AuthElo))
                    {
                        _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Error, Detail = "implausible_elo" };
                        PcsrLog.LogWarning("[PeakCSR] 云端结算权威分不可信 (" + r.AuthElo + ")，保留本地档案。");
                        return;
                    }

                    if (r.IsVoid)
                    {
                        _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Voided, Elo = r.AuthElo };
                    }
                    else
                    {
                        _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Settled, Elo = r.AuthElo, Detail = r.VerifyMethod };
                        ApplySettledVerdictToPostMatch(r.AuthElo);
                    }

                    ResetMyProfileResyncBudget();
                    PcsrLog.LogInfo("[PeakCSR] 云端天梯权威结算完成 (" + r.VerifyMethod + ") -> 当前 ELO: " + r.AuthElo);
                    AnnounceCloudSettled(r.AuthElo, r.VerifyMethod);
                    RefreshLeaderboard(true);
                    RefreshHistory(true);
                    SyncPendingPbs();
                },
                true,
                mySplits,
                integrity);

            // A client that never called back leaves the status at Pending. Any authoritative
            // reply is followed by a drain of the retry queue.
            if (delivered == null)
            {
                if (!callbackReturned)
                {
                    _cloudStatus = new CloudStatusView { Kind = CloudStatusKind.Pending };
                }
            }
            else
            {
                DrainPendingReports();
            }
        }

        /// <summary>
        /// With a snapshot, it pushes the authoritative Elo and the snapshot's counters into the
        /// local profile, passing -1, -1, -999, -1 and an empty country in the preference slots
        /// instead of the snapshot's values. A false return means the bridge refused, and nothing
        /// else changes. On acceptance the merged profile becomes _myProfile and is cached. Without
        /// a snapshot only the Elo is applied.
        /// </summary>
        private bool ApplySettledAuthoritative(CloudProfile snapshot, int authElo)
        {
            if (snapshot != null)
            {
                if (!_profile.ApplyCloudAuthoritativeState(authElo, snapshot.PeakElo, snapshot.Wins, snapshot.Losses, snapshot.Draws, snapshot.Streak, snapshot.BestStreak, snapshot.WinsAllPeak, snapshot.LossesAllPeak, snapshot.WinsHardcore, snapshot.LossesHardcore, snapshot.WinsSprint, snapshot.LossesSprint, -1, -1, -999, -1, ""))
                {
                    return false;
                }

                CloudProfile fresh = MergeSnapshotIntoProfile(snapshot, authElo);
                _myProfile = fresh;
                string sid = SafeSteamId();
                if (!string.IsNullOrEmpty(sid)) CacheProfile(sid, fresh);
                return true;
            }

            return _profile.ApplyCloudAuthoritativeElo(authElo);
        }

        /// <summary>
        /// Counters and peak come from the snapshot and Elo from authElo. Identity, preferences,
        /// rank and game counts come from the previous own profile. BestStreak keeps the larger
        /// value, so a snapshot with 4 and a previous value of 6 gives 6.
        /// </summary>
        private CloudProfile MergeSnapshotIntoProfile(CloudProfile snapshot, int authElo)
        {
            CloudProfile fallback = _myProfile ?? new CloudProfile();
            return new CloudProfile
            {
                SteamId = string.IsNullOrEmpty(fallback.SteamId) ? SafeSteamId() : fallback.SteamId,
                PlayerName = fallback.PlayerName,
                Nickname = fallback.Nickname,
                FavoriteMap = fallback.FavoriteMap,
                DislikedMap = fallback.DislikedMap,
                FavoriteAscent = fallback.FavoriteAscent,
                FavoriteFormat = fallback.FavoriteFormat,
                Country = fallback.Country,
                GlobalRank = fallback.GlobalRank,
                GamesAllPeak = fallback.GamesAllPeak,
                GamesHardcore = fallback.GamesHardcore,
                GamesSprint = fallback.GamesSprint,
                Elo = authElo,
                PeakElo = snapshot.PeakElo,
                Wins = snapshot.Wins,
                Losses = snapshot.Losses,
                Draws = snapshot.Draws,
                Streak = snapshot.Streak,
                BestStreak = System.Math.Max(snapshot.BestStreak, fallback.BestStreak),
                WinsAllPeak = snapshot.WinsAllPeak,
                LossesAllPeak = snapshot.LossesAllPeak,
                WinsHardcore = snapshot.WinsHardcore,
                LossesHardcore = snapshot.LossesHardcore,
                WinsSprint = snapshot.WinsSprint,
                LossesSprint = snapshot.LossesSprint,
                Loaded = true
            };
        }

        /// <summary>
        /// Returns an empty string when Steam has no id or throws. Callers treat an empty string as
        /// having no identity yet.
        /// </summary>
        private static string SafeSteamId()
        {
            try
            {
                return SteamIdentity.GetSteamId64() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Builds a local skeleton from the coordinator's record, or from a new PlayerRecord when
        /// there is no coordinator. Draws and per-mode counts are not filled in.
        /// </summary>
        private CloudProfile BuildLocalProfile(string steamId, bool loaded)
        {
            MatchCoordinator coord = MatchCoordinator.Instance;
            PlayerRecord rec = coord != null ? coord.Profile.Record : new PlayerRecord();
            return new CloudProfile
            {
                SteamId = steamId,
                PlayerName = PlayerNameSanitizer.Current("") ?? "",
                Elo = rec.Elo,
                PeakElo = rec.PeakElo,
                Wins = rec.Wins,
                Losses = rec.Losses,
                Streak = rec.Streak,
                FavoriteMap = rec.FavoriteMap,
                FavoriteAscent = rec.FavoriteAscentEffective,
                FavoriteFormat = rec.FavoriteFormatEffective,
                Loaded = loaded
            };
        }

        /// <summary>
        /// One queued report. Attempts counts sends made this session, and NextAttemptAt is on the
        /// realtimeSinceStartup clock. FirstSeenUnixSec is wall-clock time. CloudAccepted and
        /// VerifyPolls track the accepted-but-unrated state.
        /// </summary>
        internal sealed class PendingReport
        {
            public string InviteCode;
            public string OpponentSteamId;
            public string OpponentName;
            public int OpponentElo;
            public string WinnerSteamId;
            public int Seed;
            public int LevelIndex;
            public int Ascent;
            public PcsrRuleFormat Format;
            public int Route;
            public long DurationMs;
            public float MyProgress;
            public float OppProgress;
            public bool IsVoid;
            public string VoidReason;
            public int Attempts;
            public float NextAttemptAt;
            public long FirstSeenUnixSec;
            public bool CloudAccepted;
            public int VerifyPolls;
            public MatchIntegritySummary Integrity;
        }

        /// <summary>
        /// Status categories, each turned into text by RenderStatus.
        /// </summary>
        public enum CloudStatusKind
        {
            None = 0,
            Unconfigured = 1,
            Loading = 2,
            Updated = 3,
            Pending = 4,
            Settled = 5,
            Voided = 6,
            Error = 7
        }

        /// <summary>
        /// Count is used for Updated, Elo for Settled and Voided, and Detail for Error and Settled.
        /// </summary>
        public struct CloudStatusView
        {
            public CloudStatusKind Kind;
            public int Count;
            public int Elo;
            public string Detail;
        }
    }
}
