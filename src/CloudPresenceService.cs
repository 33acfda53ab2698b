/*
 * Reports the local player's match phase to the ladder service and keeps the latest presence
 * snapshot for the panel. Update runs every frame: it resolves a phase from the current match
 * session, then starts a presence push, a summary poll or nothing. The _inFlight flag allows one
 * such request at a time. Each request coroutine clears that flag, stores the result or counts a
 * failure, and calls ScheduleNext to set the next due time. ReportOffline sends an idle push
 * outside this loop, and nothing is sent until Initialize supplies a client.
 */
using System;
using System.Collections;
using RankedPeak.Services;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// Drives the presence reporter loop.
    ///
    /// Cadence model (runs every frame in Update, throttled internally):
    ///   - Steady cadence: heartbeat every 45s while in queued/active.
    ///   - Panel-open cadence: 5s while the local player is viewing the CSR panel,
    ///     regardless of phase.
    ///   - State transition: any change in the locally-derived phase triggers an
    ///     immediate send so other peers see the new state quickly.
    ///   - Idle: once idle has been sent, no further heartbeats go out; while the
    ///     panel is open the presence summary is polled instead.
    ///
    /// Failure handling: HTTP failures use exponential backoff capped at 60s
    /// to avoid spamming a dead endpoint. _lastSnapshot stays readable across
    /// failures so the CSR panel keeps rendering.
    /// </summary>
    public sealed class CloudPresenceService : MonoBehaviour
    {
        /// <summary>
        /// Initialize always overwrites this; Awake sets it only while it is still unset.
        /// </summary>
        public static CloudPresenceService Instance { get; private set; }

        private const float HeartbeatOpenSeconds = 5f;
        private const float SteadyHeartbeatSeconds = 45f;
        // Idle gets a 5-minute floor; the panel-open cadence still
        // refreshes at 5s because that's a transient surface.
        private const float IdleReconcileSeconds = 300f;
        private const int RequestTimeoutSeconds = 6;
        /// <summary>
        /// Indexed by consecutive failures minus one and clamped to the last entry, so 1, 3 and 7
        /// failures wait 5, 20 and 60 seconds.
        /// </summary>
        private static readonly float[] RetryBackoffSeconds = { 5f, 10f, 20f, 40f, 60f };

        private CloudLadderClient _client;
        private float _nextHeartbeatAt;
        /// <summary>
        /// Holds -1 while no request is running; the watchdog in Update ignores values that are not
        /// positive.
        /// </summary>
        private float _heartbeatStartedAt = -1f;
        private bool _inFlight;
        /// <summary>
        /// This starts true and _lastSentPhase starts empty, so the first Update with a resolvable
        /// phase sends at once.
        /// </summary>
        private bool _dirty = true;
        private int _consecutiveFailures;
        private string _lastSentPhase = "";
        private PresenceSnapshot _lastSnapshot;
        private long _lastSnapshotAtMs;
        private bool _panelOpen;
        private float _lastDirtyFlushAt = -999f;
        /// <summary>
        /// Whether the phase just left was queued or active; OfflineRoutine uses it to decide
        /// whether to lower the cached online count.
        /// </summary>
        private bool _lastSentWasCounted;
        // Coalesce back-to-back MarkDirty triggers from chained state events.
        // Beyond 2s the next event will still flush — we only delay follow-on ticks.
        private const float MinDirtyIntervalSeconds = 2f;

        public PresenceSnapshot LastSnapshot => _lastSnapshot;
        /// <summary>
        /// True only when a snapshot exists and was stored less than 30000 ms (30 s) ago, measured
        /// by wall clock rather than Unity time.
        /// </summary>
        public bool HasFreshData
        {
            get
            {
                if (_lastSnapshot == null) return false;
                return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _lastSnapshotAtMs < 30000;
            }
        }
        /// <summary>
        /// A single successful routine resets the count to zero.
        /// </summary>
        public bool CloudHealthy => _consecutiveFailures == 0;

        public void Initialize(CloudLadderClient client)
        {
            Instance = this;
            _client = client;
            // Zero lets the first eligible Update send without waiting.
            _nextHeartbeatAt = 0f;
        }

        private void Awake()
        {
            if (Instance == null) Instance = this;
        }

        public void SetPanelOpen(bool open)
        {
            // Repeated calls with the same value do nothing. Closing the panel keeps the time
            // already scheduled, so a 5 s slot may run once more before the longer cadence
            // applies.
            if (_panelOpen == open) return;
            _panelOpen = open;
            if (open)
            {
                // Opening the panel forces a request on the next frame so it shows current
                // numbers.
                _dirty = true;
                _nextHeartbeatAt = 0f;
            }
        }

        public void MarkDirty()
        {
            // The flag is set even when the timer reset below is skipped, so the check in Update
            // still sees pending work.
            _dirty = true;
            // Coalesce: if we just flushed within the dirty interval, defer
            // the next tick rather than firing again.
            if (Time.realtimeSinceStartup - _lastDirtyFlushAt < MinDirtyIntervalSeconds) return;
            _nextHeartbeatAt = 0f;
        }

        private void Update()
        {
            if (_client == null) return;

            float now = Time.realtimeSinceStartup;

            // Stuck-flight watchdog: a wedged coroutine can leave _inFlight=true
            // forever. After 8s with no resolution, force-release and record a
            // failure so the backoff path resumes.
            if (_inFlight && _heartbeatStartedAt > 0f && now - _heartbeatStartedAt > 8f)
            {
                _inFlight = false;
                _heartbeatStartedAt = -1f;
                // Counting the stall as a failure makes ScheduleNext pick a backoff delay; a first
                // stall, for example, waits 5 s.
                _consecutiveFailures++;
                ScheduleNext(now, _lastSentPhase);
            }

            // This also blocks new requests during the 8 s watchdog window.
            if (_inFlight) return;
            if (!_client.IsCloudConfigured()) return;

            string steamId = SafeSteamId();
            // Without a Steam id no request can be made, so the frame is skipped and no state
            // changes.
            if (string.IsNullOrEmpty(steamId)) return;

            ResolveLocalState(out string phase, out PcsrRuleFormat format, out int ascent, out string roomCode);
            // An empty phase means no MatchCoordinator exists yet, which is not the same as idle.
            if (string.IsNullOrEmpty(phase)) return;

            bool phaseChanged = phase != _lastSentPhase;
            // A change into idle does not take the branch below; it falls through and sends a full
            // idle push.
            bool isIdle = phase == "idle";

            if (!phaseChanged && isIdle)
            {
                // Already reported idle: only refresh the presence summary,
                // and only while the panel is open.
                if (!_panelOpen) return;
                // A pending dirty flag bypasses the timer, for example when the panel has just
                // opened.
                if (!_dirty && now < _nextHeartbeatAt) return;
                _inFlight = true;
                _heartbeatStartedAt = now;
                _dirty = false;
                // Recording the flush time lets MarkDirty skip its timer reset for the next 2
                // seconds.
                _lastDirtyFlushAt = now;
                StartCoroutine(SummaryRoutine());
                return;
            }

            // A send happens when the state is dirty, the phase has moved, or the scheduled time
            // has passed.
            if (!_dirty && !phaseChanged && now < _nextHeartbeatAt) return;

            _inFlight = true;
            _heartbeatStartedAt = now;
            _dirty = false;
            _lastDirtyFlushAt = now;
            // Set before the request completes, so a failed push is not retried as a phase change;
            // retries follow the backoff timer instead.
            _lastSentPhase = phase;
            _lastSentWasCounted = phase == "queued" || phase == "active";
            StartCoroutine(HeartbeatRoutine(steamId, phase, (int)format, ascent, roomCode));
        }

        private IEnumerator HeartbeatRoutine(string steamId, string phase, int format, int ascent, string roomCode)
        {
            bool ok = false;
            PresenceSnapshot snap = null;

            yield return _client.PushPresence(steamId, phase, format, ascent, roomCode,
                delegate(bool success, PresenceSnapshot s)
                {
                    ok = success;
                    snap = s;
                });

            _inFlight = false;
            _heartbeatStartedAt = -1f;

            // A reported success that returns no snapshot is also counted as a failure.
            if (ok && snap != null)
            {
                _lastSnapshot = snap;
                _lastSnapshotAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _consecutiveFailures = 0;
            }
            else
            {
                _consecutiveFailures++;
            }

            // Uses the time after the response, so the interval counts from completion rather than
            // from the start.
            ScheduleNext(Time.realtimeSinceStartup, phase);
        }

        private IEnumerator SummaryRoutine()
        {
            PresenceSnapshot snap = null;
            // A null snapshot is the only failure signal on this path.
            yield return _client.FetchPresenceSummary(delegate(PresenceSnapshot s) { snap = s; });
            _inFlight = false;
            _heartbeatStartedAt = -1f;
            if (snap != null)
            {
                _lastSnapshot = snap;
                _lastSnapshotAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _consecutiveFailures = 0;
            }
            else
            {
                _consecutiveFailures++;
            }
            // Always scheduled as idle because this routine runs only after idle has been sent.
            ScheduleNext(Time.realtimeSinceStartup, "idle");
        }

        private void ScheduleNext(float now, string phase)
        {
            // Failure backoff takes priority over both the panel cadence and the phase cadence.
            if (_consecutiveFailures > 0)
            {
                int idx = Mathf.Min(_consecutiveFailures - 1, RetryBackoffSeconds.Length - 1);
                _nextHeartbeatAt = now + RetryBackoffSeconds[idx];
                return;
            }

            if (phase == "idle")
            {
                _nextHeartbeatAt = now + (_panelOpen ? HeartbeatOpenSeconds : IdleReconcileSeconds);
                return;
            }

            // Queued or active: every 5 s with the panel open, otherwise every 45 s.
            _nextHeartbeatAt = now + (_panelOpen ? HeartbeatOpenSeconds : SteadyHeartbeatSeconds);
        }

        public void ReportOffline()
        {
            if (_client == null) return;
            string steamId = SafeSteamId();
            if (string.IsNullOrEmpty(steamId)) return;

            // If we already know we're idle and the reconcile timer hasn't fired,
            // a fresh "I'm offline" POST is duplicate work. Skip and let the
            // timer carry us.
            if (_lastSentPhase == "idle" && Time.realtimeSinceStartup < _nextHeartbeatAt) return;

            // Must be read before _lastSentPhase is overwritten on the next line.
            _lastSentWasCounted = _lastSentPhase == "queued" || _lastSentPhase == "active";
            _lastSentPhase = "idle";
            // With the phase set to idle and the dirty flag cleared, Update sees no change and
            // afterwards only polls the summary.
            _dirty = false;
            // Push the natural offline reconcile out by the full window so the
            // next regularly-scheduled beat doesn't fire within seconds.
            _nextHeartbeatAt = Time.realtimeSinceStartup + IdleReconcileSeconds;
            // Does not set _inFlight, so it can overlap a heartbeat or summary request that is
            // already running.
            StartCoroutine(OfflineRoutine(steamId));
        }

        private IEnumerator OfflineRoutine(string steamId)
        {
            PresenceSnapshot snap = null;
            // Format and ascent are sent as -1 with an empty room code because no session applies.
            yield return _client.PushPresence(steamId, "idle", -1, -1, "",
                delegate(bool ok, PresenceSnapshot s) { snap = s; });
            // The callback's success flag is ignored and only a returned snapshot counts. On
            // failure, a cached count after leaving queued or active drops by one but never below
            // zero: 1 becomes 0, and 0 stays 0.
            if (snap != null)
            {
                _lastSnapshot = snap;
                _lastSnapshotAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _consecutiveFailures = 0;
            }
            else if (_lastSnapshot != null && _lastSentWasCounted)
            {
                // Network failed on our offline beat, but we know we just left
                // a counted phase. Decrement optimistically so the CSR tab
                // reflects reality instead of waiting for the next reconcile.
                _lastSnapshot.Online = Mathf.Max(0, _lastSnapshot.Online - 1);
            }
        }

        public void SyncWithState()
        {
            ResolveLocalState(out string phase, out _, out _, out _);
            // Only the phase is compared, so a change in format, ascent or room code alone does
            // not mark the state dirty.
            if (!string.IsNullOrEmpty(phase) && phase != _lastSentPhase) MarkDirty();
        }

        private void ResolveLocalState(out string phase, out PcsrRuleFormat format, out int ascent, out string roomCode)
        {
            phase = "";
            format = PcsrRuleFormat.StandardAllPeak;
            ascent = 0;
            roomCode = "";

            MatchCoordinator coord = MatchCoordinator.Instance;
            // Leaves the phase empty, which makes Update skip the frame.
            if (coord == null) return;

            MatchSession sess = coord.CurrentSession;
            if (sess == null)
            {
                // No session means idle, with format left at StandardAllPeak and ascent at 0.
                phase = "idle";
                return;
            }

            format = sess.Format;
            ascent = sess.Ascent;
            // A null invite code is sent as an empty string.
            roomCode = sess.InviteCode ?? "";

            switch (sess.State)
            {
                case CsMatchState.SearchingLobby:
                case CsMatchState.WaitingOpponent:
                    phase = "queued";
                    break;
                case CsMatchState.LoadingLevel:
                case CsMatchState.Countdown:
                case CsMatchState.Running:
                    phase = "active";
                    break;
                // Any other match state is reported as idle.
                default:
                    phase = "idle";
                    break;
            }
        }

        private static string SafeSteamId()
        {
            // Any exception or null id becomes an empty string, which every caller treats as "no
            // id" and skips sending.
            try { return SteamIdentity.GetSteamId64() ?? ""; } catch { return ""; }
        }
    }
}
