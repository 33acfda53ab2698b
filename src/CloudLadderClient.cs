/*
 * Talks to the ladder server over HTTP from Unity coroutines. It reads leaderboards, profiles,
 * personal bests, history, version notices, presence counts and report details. It posts profile
 * edits, personal bests, presence and match reports, each signed with a truncated SHA-256 hash of
 * a canonical string. Every request builds an ordered channel list from configuration, reorders it
 * using static health state shared by all instances, and walks it, moving to the next base URL
 * only on connectivity-class failures. A static in-flight counter serializes requests and spaces
 * them apart, so each request path claims and releases that slot around its network work.
 */
#nullable disable
using Newtonsoft.Json.Linq;
namespace PeakCSR
{
    /**
     * Central ladder integration.
     * Owns PBs, profiles, leaderboard fetch, version check, and authoritative ELO
     * returned by the worker after match reports.
     */
    public sealed class CloudLadderClient
    {
        /// <summary>
        /// Chooses the per-attempt timeout from the chain length. One channel gets 30 s; two or
        /// more get 10 s each, so a three-channel walk that times out everywhere still ends after
        /// about 30 s instead of 90 s. A count of zero or below also takes the single-channel
        /// value.
        /// </summary>
        private int RequestTimeoutSeconds(int channelCount)
        {
            if (channelCount <= 1) return PrimaryTimeoutSeconds;

            // Multi-channel mode: leave room for failover so a slow/dead
            // channel doesn't consume the entire request budget before the
            // next channel gets a turn.
            return MultiChannelTimeoutSeconds;
        }
        /// <summary>
        /// Plain snapshot of one finished request, filled by Snapshot so the UnityWebRequest can be
        /// disposed before callers read it. Ok mirrors a Success result, which excludes HTTP error
        /// statuses. Code is 0 when no response arrived. Text keeps the body even on error
        /// statuses, so error fields can still be parsed from it.
        /// </summary>
        public sealed class HttpResult
        {
            public bool Ok;
            public long Code;
            public string Text = "";
            public string Error = "";
            public int ElapsedMs;
            public string Url = "";
        }

        /// <summary>
        /// Appended as the last pipe-separated part of every canonical string hashed into a
        /// signature (PB upload, profile update, match report), so changing it changes every
        /// signature the server receives.
        /// </summary>
        private const string SharedCloudSalt = "CLOUD_SIGNING_SALT";

        // Per-channel timeout (seconds): a single channel gets the full budget,
        // several channels each get a shorter one.
        private const int PrimaryTimeoutSeconds = 30;
        private const int MultiChannelTimeoutSeconds = 10;

        /// <summary>
        /// Supplies the first candidate base URL on each ChannelChain call in the default endpoint
        /// mode. It is invoked afresh every time, and a null delegate or an empty answer simply
        /// adds no channel.
        /// </summary>
        private readonly System.Func<string> _baseUrlSource;

        // Packaged worker address; used when no API URL is configured.
        private static readonly string DefaultWorkerUrl = "https://ladder-worker.example";
        /// <summary>
        /// Fixed channels: modes 1 and 2 each use one of them alone. In the default chain the
        /// direct URL is appended last, while the self-host URL is filtered out of auto-discovered
        /// channels and never added.
        /// </summary>
        private const string CloudflareDirectUrl = "https://ladder-direct.example";
        private const string LegacySelfHostUrl = "https://ladder-selfhost.example:41339";

        // Last base URL that responded successfully. Used to bias subsequent
        // requests toward a working channel instead of re-trying a known-dead
        // route every time.
        private static string _lastGoodBase = "";

        // Channels that recently failed with a connectivity error. Map from
        // base URL -> timestamp (Time.realtimeSinceStartup) of the most recent
        // connectivity failure. We skip them for ChannelCooldownSeconds before
        // giving them another shot.
        private static readonly System.Collections.Generic.Dictionary<string, float>
            _channelFailedAt = new System.Collections.Generic.Dictionary<string, float>();

        // How long a recently-failed channel stays out of the rotation.
        private const float ChannelCooldownSeconds = 60f;

        public CloudLadderClient(System.Func<string> baseUrlSource)
        {
            _baseUrlSource = baseUrlSource;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of raw with SHA-256 and keeps only the first 8 of the 32 hash
        /// bytes, each as two lowercase hex digits, giving a 16-character string. For example, hash
        /// bytes 0x0a, 0xff, ... start the result with "0aff".
        /// </summary>
        public static string ComputeSha256Hex16(string raw)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(raw);
                var hash = sha.ComputeHash(bytes);
                var sb = new System.Text.StringBuilder(16);
                for (var i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds one base URL without the channel chain. It uses the normalized configured API
        /// URL, or the packaged worker URL when that is empty or reading configuration throws. Like
        /// NormalizeBase, it keeps only what precedes the first "/api/" and drops trailing slashes.
        /// </summary>
        private static string FallbackUrl()
        {
            // Configured API URL first, packaged worker URL otherwise.
            var baseUrl = "";
            try
            {
                if (Plugin.Instance != null && Plugin.Instance.CloudApiUrl != null)
                    baseUrl = NormalizeBase(Plugin.Instance.CloudApiUrl.Value);
            }
            catch { }

            if (string.IsNullOrEmpty(baseUrl)) baseUrl = DefaultWorkerUrl;

            var pathIdx = baseUrl.IndexOf("/api/", System.StringComparison.OrdinalIgnoreCase);
            if (pathIdx > 0) baseUrl = baseUrl.Substring(0, pathIdx);
            return baseUrl.TrimEnd('/');
        }

        // 0 = default chain (configured / packaged worker, auto channels, direct)
        // 1 = direct worker only
        // 2 = legacy self-host only
        // Any other value is clamped into this range.
        private static int EndpointMode()
        {
            // Configuration access is wrapped, so a missing plugin instance or a throwing config
            // entry falls back to mode 0. Out-of-range settings are clamped: 5 becomes 2 and -1
            // becomes 0.
            try
            {
                if (Plugin.Instance != null && Plugin.Instance.CloudEndpointMode != null)
                    return UnityEngine.Mathf.Clamp(Plugin.Instance.CloudEndpointMode.Value, 0, 2);
            }
            catch { }
            return 0;
        }

        // Connectivity errors (DNS failure, TLS handshake fail, timeout, network
        // unreachable) and 5xx responses trigger an automatic retry on the next
        // channel. 4xx responses do NOT failover; the server is reachable, it
        // just rejected the request, and switching channels won't help.
        private static void MarkChannelOk(string baseUrl)
        {
            // Records the channel as last good (unless it is empty) and lifts any cooldown, so the
            // next SortByHealth call can put it first when it is not a stock URL.
            if (!string.IsNullOrEmpty(baseUrl)) _lastGoodBase = baseUrl;
            _channelFailedAt.Remove(baseUrl);
        }

        private static void MarkChannelFailed(string baseUrl)
        {
            if (string.IsNullOrEmpty(baseUrl)) return;
            // Stamps the failure with Unity's realtime clock, the same clock SortByHealth compares
            // against. A repeat failure overwrites the stamp and restarts the 60 s cooldown.
            _channelFailedAt[baseUrl] = UnityEngine.Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Forgets the last good channel and all cooldowns, so the next chain keeps its configured
        /// order. Both fields are static, so this affects every CloudLadderClient instance.
        /// </summary>
        public static void ResetChannelState()
        {
            _lastGoodBase = "";
            _channelFailedAt.Clear();
        }

        /// <summary>
        /// Appends raw in normalized form unless it normalizes to empty or is already present,
        /// compared without case. So "X/" after "x" is dropped, and the chain keeps first-seen
        /// order.
        /// </summary>
        private static void AddChannel(System.Collections.Generic.List<string> list, string raw)
        {
            var normalized = NormalizeBase(raw);
            if (string.IsNullOrEmpty(normalized)) return;
            for (var i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], normalized, System.StringComparison.OrdinalIgnoreCase)) return;
            }
            list.Add(normalized);
        }

        /// <summary>
        /// Builds a fresh candidate list on each call. Modes 1 and 2 return one fixed channel. Mode
        /// 0 starts with the delegate's URL. A configured API URL that is not one of the three
        /// stock URLs is added next and the list stops there, giving at most two channels.
        /// Otherwise the packaged worker, the auto-discovered channels minus the self-host and
        /// direct URLs, and finally the direct URL follow, with duplicates removed.
        /// </summary>
        public System.Collections.Generic.List<string> ChannelChain()
        {
            var list = new System.Collections.Generic.List<string>();
            var mode = EndpointMode();
            if (mode == 1)
            {
                AddChannel(list, CloudflareDirectUrl);
                // SortByHealth returns a single-entry list as it is, so a cooldown never reorders
                // or hides the only channel.
                return SortByHealth(list);
            }
            if (mode == 2)
            {
                AddChannel(list, LegacySelfHostUrl);
                return SortByHealth(list);
            }

            AddChannel(list, _baseUrlSource != null ? _baseUrlSource.Invoke() : "");

            // A custom API URL stays isolated: no failover to the stock channels.
            var userPrimary = "";
            try
            {
                if (Plugin.Instance != null && Plugin.Instance.CloudApiUrl != null)
                    userPrimary = NormalizeBase(Plugin.Instance.CloudApiUrl.Value);
            }
            catch { }
            // An empty configured URL counts as stock in IsStockBase, so leaving the setting blank
            // selects the stock chain below.
            if (!string.IsNullOrEmpty(userPrimary) && !IsStockBase(userPrimary))
            {
                AddChannel(list, userPrimary);
                return SortByHealth(list);
            }

            // Stock mode: packaged worker, auto-discovered channels, then direct.
            AddChannel(list, DefaultWorkerUrl);
            // Auto-discovered entries are filtered here so the self-host URL never enters the
            // default chain, and the direct URL is appended last rather than at its discovered
            // position.
            var auto = CloudEndpointResolver.AutoChannels();
            for (var i = 0; i < auto.Count; i++)
            {
                if (!IsLegacySelfHost(auto[i]) && !IsCloudflareDirect(auto[i]))
                    AddChannel(list, auto[i]);
            }
            AddChannel(list, CloudflareDirectUrl);
            return SortByHealth(list);
        }

        /// <summary>
        /// Reorder a channel list so the most recently successful base URL
        /// goes first, then any channels not currently in a failure cooldown,
        /// then channels that failed recently (still tried, just as a
        /// last-ditch retry).
        /// </summary>
        private static System.Collections.Generic.List<string> SortByHealth(
            System.Collections.Generic.List<string> list)
        {
            if (list.Count <= 1) return list;

            var now = UnityEngine.Time.realtimeSinceStartup;
            var lastGood = _lastGoodBase;
            // The last-good boost applies only to non-stock URLs. When the last success was the
            // packaged worker or the direct URL, stock order is kept and only cooldowns reorder
            // it. Example: for [A, B, C] with non-stock B last good and A failed 20 s ago, the
            // result is [B, C, A]; once A's failure is 60 s old, it is [B, A, C].
            var healthyLastGoodKnown = !string.IsNullOrEmpty(lastGood) && !IsStockBase(lastGood);

            var healthy = new System.Collections.Generic.List<string>(list.Count);
            // Last known-good first, but only if we have one.
            if (healthyLastGoodKnown)
            {
                for (var i = 0; i < list.Count; i++)
                {
                    if (string.Equals(list[i], lastGood, System.StringComparison.OrdinalIgnoreCase))
                    {
                        healthy.Add(list[i]);
                        break;
                    }
                }
            }
            // Then everything else not in cooldown.
            for (var i = 0; i < list.Count; i++)
            {
                var url = list[i];
                if (healthyLastGoodKnown && string.Equals(url, lastGood, System.StringComparison.OrdinalIgnoreCase)) continue;
                if (_channelFailedAt.TryGetValue(url, out var failedAt) &&
                    now - failedAt < ChannelCooldownSeconds)
                    continue;
                healthy.Add(url);
            }
            // Finally, re-add any cooling-down channels we skipped before.
            for (var i = 0; i < list.Count; i++)
            {
                // Cooling-down channels are deferred, not dropped. This loop appends them in their
                // original relative order, so the result holds every input entry exactly once.
                if (!healthy.Contains(list[i])) healthy.Add(list[i]);
            }
            return healthy;
        }

        /// <summary>
        /// Compares after normalizing both sides, so trailing slashes, surrounding spaces, an /api/
        /// suffix or letter case do not prevent a match; IsCloudflareDirect below works the same
        /// way.
        /// </summary>
        private static bool IsLegacySelfHost(string url)
        {
            return string.Equals(NormalizeBase(url),
                NormalizeBase(LegacySelfHostUrl),
                System.StringComparison.OrdinalIgnoreCase);
        }
        private static bool IsCloudflareDirect(string url)
        {
            return string.Equals(NormalizeBase(url),
                NormalizeBase(CloudflareDirectUrl),
                System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Primary (first-choice) channel after channel-selection. Used by UI that
        /// just shows "where the leaderboard is" without traversing fallbacks.
        /// Reachability failover still goes through the full chain via
        /// GetWithFailover / PostWithFailover.
        /// </summary>
        public string BaseUrl()
        {
            // Takes the head of the health-sorted chain, so the answer can change between calls as
            // channels succeed, fail or leave cooldown.
            var chain = ChannelChain();
            if (chain.Count > 0) return chain[0];
            return FallbackUrl();
        }

        /// <summary>
        /// Expects an already-normalized URL and compares it, ignoring case, with the normalized
        /// packaged worker, direct and self-host URLs.
        /// </summary>
        private static bool IsStockBase(string normalized)
        {
            if (string.IsNullOrEmpty(normalized)) return true; // treat missing as default
            var def = NormalizeBase(DefaultWorkerUrl);
            var fallback = NormalizeBase(CloudflareDirectUrl);
            var legacy = NormalizeBase(LegacySelfHostUrl);
            return string.Equals(normalized, def, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, fallback, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, legacy, System.StringComparison.OrdinalIgnoreCase);
        }

        public string ActiveBaseUrl()
        {
            return BaseUrl();
        }

        /// <summary>
        /// Returns empty for null or empty input. The cut happens only when /api/ is found past
        /// index 0, so a string starting with /api/ stays whole apart from trailing slashes.
        /// Example: "  X/api/leaderboard?limit=50 " becomes "X".
        /// </summary>
        private static string NormalizeBase(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            var s = raw.Trim();
            // Strip path components that some users mistakenly include in the
            // URL (e.g. someone copy-pasting an API endpoint instead of the
            // bare host). Cut everything after the first /api/ segment.
            var idx = s.IndexOf("/api/", System.StringComparison.OrdinalIgnoreCase);
            if (idx > 0) s = s.Substring(0, idx);
            return s.TrimEnd('/');
        }

        // True for connectivity-class failures where the request never
        // reached the server (DNS, refused, reset, TLS handshake fail, timeout,
        // network unreachable) and for any 5xx response, where another channel
        // may route differently. 4xx and other answered requests are NOT
        // connectivity failures.
        private static bool IsConnectivityError(HttpResult r)
        {
            // A null result counts as a connectivity failure, so a missing response still moves to
            // the next channel. The checks run in order: any 5xx fails over, 4xx does not, any
            // other positive code does not, and only with Code 0 is the error text searched.
            // Examples: 503 fails over, 404 stops, Code 0 with "Request timeout" fails over, and
            // Code 0 with an unlisted message stops the walk.
            if (r == null) return true;
            if (r.Ok) return false;
            var code = r.Code;
            // Edge gateway misses — try another channel.
            if (code == 502 || code == 503 || code == 504) return true;
            if (code >= 500 && code <= 599) return true; // other 5xx: try another channel too
            if (code >= 400 && code <= 499) return false; // 4xx means the client request was wrong; no failover
            if (code > 0) return false; // 2xx/3xx are not connectivity failures.
            var err = (r.Error ?? "").ToLowerInvariant();
            return err.Contains("cannot resolve") ||
                   err.Contains("no address") ||
                   err.Contains("timeout") ||
                   err.Contains("timed out") ||
                   err.Contains("ssl") ||
                   err.Contains("tls") ||
                   err.Contains("certificate") ||
                   err.Contains("connection reset") ||
                   err.Contains("cannot connect") ||
                   err.Contains("network is unreachable") ||
                   err.Contains("connection refused");
        }

        /// <summary>True if the active channel looks usable (http scheme).</summary>
        public bool IsCloudConfigured()
        {
            // The prefix test ignores case and matches both http and https.
            var b = BaseUrl();
            return !string.IsNullOrEmpty(b) && b.StartsWith("http", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Static counter behind the request gate, shared by every instance. AcquireRequestSlot
        /// lets a waiter through only when it reads zero; ReleaseRequestSlot and the watchdog bring
        /// it back down.
        /// </summary>
        private static int _inFlightRequests = 0;
        // Minimum gap between requests, so queued calls don't hammer the edge
        // into HTTP 504s.
        private const float MinRequestGapSeconds = 0.35f;

        /// <summary>
        /// _lastRequestEndedAt starts far in the past so the first request never waits for the gap.
        /// _slotLeakSince holds -1 while no busy period is being timed.
        /// </summary>
        private static float _lastRequestEndedAt = -999f;
        private static float _slotLeakSince = -1f;
        /// <summary>
        /// Query limits for the leaderboard and history fetches, and the accepted PB upload range:
        /// 30,000 ms (30 s) up to 21,600,000 ms (6 h).
        /// </summary>
        private const int LeaderboardFetchLimit = 50;
        private const int HistoryFetchLimit = 300;
        private const long PbUploadMinMs = 30000L;
        private const long PbUploadMaxMs = 6L * 60L * 60L * 1000L;
        /// <summary>
        /// Fixed offset used for every displayed clock, regardless of the player's local time zone.
        /// </summary>
        private static readonly System.TimeSpan RefreshClockOffset = System.TimeSpan.FromHours(8);
        // 战报结算重试的时间点（秒），补偿临时超时/边缘网关抖动。
        private static readonly float[] ReportRetryOffsets = { 0f, 3f, 10f, 25f };

        /// <summary>
        /// Polls every 0.1 s of real time until nothing is in flight, then claims the slot. The
        /// check and the increment run with no yield between them, so two coroutines resumed in the
        /// same frame cannot both pass. After claiming, it waits out the rest of the 0.35 s gap
        /// since the last release: a request that ended 0.1 s ago causes a further 0.25 s wait.
        /// Callers must pair it with ReleaseRequestSlot.
        /// </summary>
        private System.Collections.IEnumerator AcquireRequestSlot()
        {
            while (_inFlightRequests > 0)
                yield return new UnityEngine.WaitForSecondsRealtime(0.1f);
            _inFlightRequests++;

            var elapsed = UnityEngine.Time.realtimeSinceStartup - _lastRequestEndedAt;
            if (elapsed < MinRequestGapSeconds)
                yield return new UnityEngine.WaitForSecondsRealtime(MinRequestGapSeconds - elapsed);
        }

        /// <summary>
        /// An in-flight count that survives past ChannelCooldownSeconds is a
        /// leak, not a long request (PrimaryTimeoutSeconds is only 30s): every
        /// request takes this lock, and a stuck count silently turns the plugin
        /// offline, so it is reset.
        /// </summary>
        public static void TickRequestSlotWatchdog()
        {
            if (_inFlightRequests <= 0)
            {
                _slotLeakSince = -1f;
                return;
            }

            // The timer starts at the first tick that sees a non-zero count and restarts only when
            // a tick sees zero, so this must be called repeatedly. The reset happens on the first
            // tick at least 60 s after the count was first seen busy. Example: ticks at 0 s, 30 s
            // and 61 s with the count stuck at 1 reset it on the 61 s tick.
            var now = UnityEngine.Time.realtimeSinceStartup;
            if (_slotLeakSince < 0f)
            {
                _slotLeakSince = now;
                return;
            }

            if (now - _slotLeakSince < ChannelCooldownSeconds) return;
            PcsrLog.LogWarning("[PeakCSR] 请求闸门疑似泄漏 (在途 " + _inFlightRequests + ") 已强制复位，避免后续请求全部卡死。");
            _inFlightRequests = 0;
            _slotLeakSince = -1f;
        }

        private static void ReleaseRequestSlot()
        {
            // The guard keeps the count from going negative when the watchdog has already forced
            // it to zero while a request was still running. The end time feeds the spacing check
            // in AcquireRequestSlot.
            if (_inFlightRequests > 0) _inFlightRequests--;
            _lastRequestEndedAt = UnityEngine.Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Walks the health-sorted chain with one GET per channel, all using the timeout picked
        /// from the chain length. A success marks the channel good and stops. A non-connectivity
        /// failure such as a 404 stops without touching channel health. A connectivity failure puts
        /// the channel in cooldown and tries the next one. onDone receives the last attempt's
        /// snapshot, whether or not it succeeded.
        /// </summary>
        private System.Collections.IEnumerator GetWithFailover(string apiPath, System.Action<HttpResult> onDone)
        {
            yield return AcquireRequestSlot();
            HttpResult lastResult = null;
            try
            {
                var chain = ChannelChain();
                var timeoutSec = RequestTimeoutSeconds(chain.Count);
                for (var ci = 0; ci < chain.Count; ci++)
                {
                    var baseUrl = chain[ci];
                    var fullUrl = baseUrl + apiPath;
                    using (var req = UnityEngine.Networking.UnityWebRequest.Get(fullUrl))
                    {
                        req.timeout = timeoutSec;
                        // Every request carries this client build header; PostJson and
                        // PostJsonFreshTls send the same one.
                        req.SetRequestHeader("X-Pcsr-Client", "unity/" + PluginInfo.PLUGIN_VERSION);
                        var t0 = UnityEngine.Time.realtimeSinceStartup;
                        yield return req.SendWebRequest();
                        var ms = UnityEngine.Mathf.RoundToInt((UnityEngine.Time.realtimeSinceStartup - t0) * 1000f);
                        // The snapshot is taken inside the using block because the request and its
                        // download handler are disposed when the block exits.
                        lastResult = Snapshot(req, fullUrl, ms);
                        if (lastResult.Ok)
                        {
                            MarkChannelOk(baseUrl);
                            LogHttpVerbose("[PeakCSR] GET " + apiPath + " -> " + lastResult.Code + " " + ms + "ms res=" + lastResult.Text.Length + "B @ " + baseUrl);
                            break;
                        }

                        // Only failover on connectivity errors.
                        if (!IsConnectivityError(lastResult)) break;

                        // Remember this channel is unhealthy so the next request
                        // doesn't re-try it first.
                        MarkChannelFailed(baseUrl);
                        PcsrLog.LogWarning("[PeakCSR] GET " + apiPath + " 通道失败 " + ms + "ms @ " + baseUrl + " -> " +
                            (lastResult.Code > 0 ? "HTTP " + lastResult.Code : lastResult.Error) +
                            (ci + 1 < chain.Count ? ", 切换到下一条通道" : ", 已无可用通道"));
                    }
                }
            }
            finally
            {
                // The slot is released before onDone runs, so a callback that starts another
                // request does not wait on this one's slot.
                ReleaseRequestSlot();
            }
            if (onDone != null) onDone(lastResult);
        }

        /// <summary>
        /// Copies what callers need from a finished request into an HttpResult. A null request
        /// gives Ok false, Code 0 and a fixed error text. If reading the request throws, the result
        /// is marked not Ok with the exception message and a warning is logged, while any fields
        /// already copied stay set.
        /// </summary>
        private static HttpResult Snapshot(UnityEngine.Networking.UnityWebRequest req, string url, int elapsedMs)
        {
            var r = new HttpResult();
            r.Url = url;
            r.ElapsedMs = elapsedMs;

            // 防御：req 可能为 null
            if (req == null)
            {
                r.Error = "request was null";
                return r;
            }

            try
            {
                r.Ok = req.result == UnityEngine.Networking.UnityWebRequest.Result.Success;
                r.Code = req.responseCode;
                r.Error = req.error ?? "";
                // downloadHandler 也可能为 null
                if (req.downloadHandler != null)
                {
                    r.Text = req.downloadHandler.text ?? "";
                }
            }
            catch (System.Exception e)
            {
                r.Ok = false;
                r.Error = "snapshot failed: " + e.Message;
                PcsrLog.LogWarning($"[PeakCSR] 读取响应内容失败: {e.Message} @ {url}");
            }

            return r;
        }

        private static void LogHttpVerbose(string line)
        {
            try
            {
                // Logging failures are swallowed so a diagnostics problem cannot abort a request
                // path.
                if (VerboseHttpLog())
                    PcsrLog.LogInfo(line);
            }
            catch { }
        }

        private static bool VerboseHttpLog()
        {
            try
            {
                // Returns false when there is no plugin instance, no config entry, or reading it
                // throws.
                if (Plugin.Instance == null) return false;
                var entry = Plugin.Instance.VerboseHttpLog;
                return entry != null && entry.Value;
            }
            catch { return false; }
        }

        /// <summary>
        /// Same channel walk as GetWithFailover, but each attempt goes through PostJson, and the
        /// outcome is rebuilt into an HttpResult only to classify it. onDone gets the last
        /// attempt's success flag, response body and error text. Unlike the GET path, it runs
        /// inside the try, so the slot is still held while the callback executes and is released
        /// right after.
        /// </summary>
        private System.Collections.IEnumerator PostWithFailover(string apiPath, Newtonsoft.Json.Linq.JObject payload, System.Action<bool, string, string> onDone)
        {
            yield return AcquireRequestSlot();
            try
            {
                bool lastOk = false;
                string lastBody = "";
                string lastErr = null;

                var chain = ChannelChain();
                var timeoutSec = RequestTimeoutSeconds(chain.Count);
                for (var ci = 0; ci < chain.Count; ci++)
                {
                    var baseUrl = chain[ci];
                    var attemptOk = false;
                    string attemptBody = "";
                    string attemptErr = null;
                    long attemptCode = 0;
                    yield return PostJson(baseUrl + apiPath, payload,
                        (success, body, err, code) => { attemptOk = success; attemptBody = body; attemptErr = err; attemptCode = code; },
                        timeoutSec);
                    lastOk = attemptOk;
                    lastBody = attemptBody;
                    lastErr = attemptErr;
                    if (attemptOk) { MarkChannelOk(baseUrl); break; }
                    // The status code is carried along so a 5xx still fails over and a 4xx stops,
                    // exactly as for GET.
                    if (!IsConnectivityError(new HttpResult { Ok = false, Code = attemptCode, Error = attemptErr ?? "" })) break;
                    MarkChannelFailed(baseUrl);
                    if (ci + 1 < chain.Count) PcsrLog.LogWarning($"[PeakCSR] POST {apiPath} 通道失败 @ {baseUrl}, 切换到下一条通道");
                }
                if (onDone != null) onDone(lastOk, lastBody, lastErr);
            }
            finally
            {
                ReleaseRequestSlot();
            }
        }

        /// <summary>Server stores UTC; UI uses UTC+8.</summary>
        public static string FormatRefreshClock(long utcMs)
        {
            // Zero, negative and out-of-range timestamps give the placeholder;
            // FromUnixTimeMilliseconds throws on out-of-range values and the catch turns that into
            // the placeholder. Example: a moment at 16:30:00 UTC prints 00:30:00 of the next day
            // in UTC+8, with no date shown.
            if (utcMs <= 0) return "--:--:--";
            try
            {
                var dt = System.DateTimeOffset.FromUnixTimeMilliseconds(utcMs);
                dt = dt.ToOffset(RefreshClockOffset);
                return dt.ToString("HH:mm:ss");
            }
            catch
            {
                return "--:--:--";
            }
        }

        /// <summary>
        /// UTC 毫秒 -> UTC+8 的 "yyyy-MM-dd HH:mm:ss"。
        /// 只有 HH:mm:ss 无法区分不同日期，历史记录走这条路径。
        /// </summary>
        public static string FormatHistoryClock(long utcMs)
        {
            // Same conversion with the date included; four dashes mark missing or out-of-range
            // values.
            if (utcMs <= 0) return "----";
            try
            {
                var dt = System.DateTimeOffset.FromUnixTimeMilliseconds(utcMs);
                dt = dt.ToOffset(RefreshClockOffset);
                return dt.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch
            {
                return "----";
            }
        }

        // ------------------------------------------------------------------
        // GET /api/leaderboard
        // ------------------------------------------------------------------
        public System.Collections.IEnumerator FetchLeaderboard(System.Action<System.Collections.Generic.List<CloudRankEntry>, long, string> onDone)
        {
            HttpResult res = null;
            // On failure onDone gets a null list, refresh time 0 and the error text, or "request
            // failed" when no result came back. On success, refreshedAt falls back to the current
            // UTC time when the server omits it or sends null. A malformed body reports the parse
            // exception message instead.
            yield return GetWithFailover("/api/leaderboard?limit=" + LeaderboardFetchLimit, r => res = r);
            if (res == null || !res.Ok)
            {
                if (onDone != null) onDone(null, 0, res != null ? res.Error : "request failed");
                yield break;
            }

            try
            {
                var root = Newtonsoft.Json.Linq.JObject.Parse(res.Text);
                var refreshedAt = root["refreshedAt"] != null && root["refreshedAt"].Type != Newtonsoft.Json.Linq.JTokenType.Null
                    ? root["refreshedAt"].Value<long>() : System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var list = new System.Collections.Generic.List<CloudRankEntry>();
                var arr = root["entries"] as Newtonsoft.Json.Linq.JArray;
                if (arr != null)
                {
                    for (var i = 0; i < arr.Count; i++)
                    {
                        var e = arr[i];
                        // Rank comes from array position, so the server's order is taken as
                        // ranking order. Missing or unconvertible fields take their defaults: ELO
                        // 1000, peak 0, maps and format -1, ascent -999.
                        list.Add(new CloudRankEntry
                        {
                            Rank = i + 1,
                            SteamId = Str(e, "steam_id"),
                            PlayerName = Str(e, "player_name", "Player"),
                            Nickname = Str(e, "nickname", ""),
                            Elo = Int(e, "elo", 1000),
                            PeakElo = Int(e, "peak_elo", 0),
                            Wins = Int(e, "wins", 0),
                            Losses = Int(e, "losses", 0),
                            Streak = Int(e, "streak", 0),
                            BestStreak = Int(e, "best_streak", 0),
                            WinsAllPeak = Int(e, "wins_all_peak", 0),
                            LossesAllPeak = Int(e, "losses_all_peak", 0),
                            WinsHardcore = Int(e, "wins_hardcore", 0),
                            LossesHardcore = Int(e, "losses_hardcore", 0),
                            WinsSprint = Int(e, "wins_sprint", 0),
                            LossesSprint = Int(e, "losses_sprint", 0),
                            GamesAllPeak = Int(e, "games_all_peak", 0),
                            GamesHardcore = Int(e, "games_hardcore", 0),
                            GamesSprint = Int(e, "games_sprint", 0),
                            FavoriteMap = Int(e, "favorite_map", -1),
                            DislikedMap = Int(e, "disliked_map", -1),
                            FavoriteAscent = Int(e, "favorite_ascent", -999),
                            FavoriteFormat = Int(e, "favorite_format", -1),
                            Country = PcsrCountries.Normalize(Str(e, "country"))
                        });
                    }
                }
                if (onDone != null) onDone(list, refreshedAt, null);
            }
            catch (System.Exception e)
            {
                if (onDone != null) onDone(null, 0, e.Message);
            }
        }

        // ------------------------------------------------------------------
        // GET /api/profile?steamId=
        // ------------------------------------------------------------------
        public System.Collections.IEnumerator FetchProfile(string steamId, System.Action<CloudProfile, int> onDone)
        {
            // Drops FetchProfileEx's failure flag, so callers of this overload cannot tell a
            // failed request from an absent player: both arrive as (null, 0).
            yield return FetchProfileEx(steamId, (p, rank, _) => { if (onDone != null) onDone(p, rank); });
        }

        /// <summary>
        /// Same wire as <see cref="FetchProfile"/>, plus a third flag so the caller can
        /// tell a transport / parse failure apart from a 200 answer that really
        /// reports the player is absent.
        /// </summary>
        public System.Collections.IEnumerator FetchProfileEx(string steamId, System.Action<CloudProfile, int, bool> onDone)
        {
            HttpResult res = null;
            yield return GetWithFailover("/api/profile?steamId=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(steamId), r => res = r);
            if (res == null || !res.Ok)
            {
                if (onDone != null) onDone(null, 0, true);
                yield break;
            }

            try
            {
                var root = Newtonsoft.Json.Linq.JObject.Parse(res.Text);
                var prof = root["profile"];
                // There are three outcomes. A profile object gives the parsed profile with rank
                // and Loaded set, and flag false. A 200 without a profile object gives null with
                // flag false. A failed request or a parse exception gives null with flag true.
                // Rank defaults to 0 when missing or null.
                if (prof != null && prof.Type == Newtonsoft.Json.Linq.JTokenType.Object)
                {
                    var p = ParseProfile(prof);
                    p.GlobalRank = root["rank"] != null && root["rank"].Type != Newtonsoft.Json.Linq.JTokenType.Null
                        ? root["rank"].Value<int>() : 0;
                    p.Loaded = true;
                    if (onDone != null) onDone(p, p.GlobalRank, false);
                    yield break;
                }
                // 200 with no profile object: the server answered and has no row.
                if (onDone != null) onDone(null, 0, false);
                yield break;
            }
            catch (System.Exception e) { PcsrLog.LogWarning("[PeakCSR] 解析玩家档案失败: " + e.Message); }

            if (onDone != null) onDone(null, 0, true);
        }

        // ------------------------------------------------------------------
        // POST /api/pbs — upload fastest route splits per category/subChoice.
        // ------------------------------------------------------------------
        public System.Collections.IEnumerator PushPbs(System.Collections.Generic.List<PersonalBest> pbs, System.Action<bool, string> onDone)
        {
            // Requires a SteamID and reports "no_steam_id" without one. A null or empty list
            // counts as success with nothing sent.
            var steamId = RankedPeak.Services.SteamIdentity.GetSteamId64();
            if (string.IsNullOrEmpty(steamId)) { if (onDone != null) onDone(false, "no_steam_id"); yield break; }
            if (pbs == null || pbs.Count == 0) { if (onDone != null) onDone(true, ""); yield break; }

            // Entries outside the upload bounds are not sent.
            var arr = new Newtonsoft.Json.Linq.JArray();
            var canon = new System.Collections.Generic.List<string>();
            for (var i = 0; i < pbs.Count; i++)
            {
                var pb = pbs[i];
                if (pb == null) continue;
                // Accept valid PBs AND zero-PB rows that have at least one
                // recorded finish.
                var hasFinishButNoPb = pb.Finishes > 0 && pb.TotalMs > 0;
                // Besides choosing which rows to keep, this guard ensures Finishes is above zero
                // before the average below divides by it.
                if (!pb.IsValid && !hasFinishButNoPb) continue;
                var ci = (int)pb.Key.Category;
                // Rows are kept only when the category index is 0 to 3, the sub key is 0 to 15,
                // and the upload time lies within 30 s to 6 h. A row without a valid PB is
                // range-checked on its average finish time: 4 finishes totalling 480,000 ms
                // average 120,000 ms and pass, while 1 finish of 20,000 ms is dropped.
                if (ci < 0 || ci > 3 || pb.Key.SubKey < 0 || pb.Key.SubKey > 15) continue;
                var upTimeMs = pb.IsValid ? pb.TimeMs : (pb.TotalMs / pb.Finishes);
                if (upTimeMs < PbUploadMinMs || upTimeMs > PbUploadMaxMs) continue;
                arr.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["category"] = ci,
                    ["subKey"] = pb.Key.SubKey,
                    ["timeMs"] = pb.TimeMs,
                    ["levelIndex"] = pb.LevelIndex,
                    ["seed"] = pb.Seed,
                    ["ascent"] = pb.Ascent,
                    ["format"] = (int)pb.Format,
                    ["achievedAt"] = pb.AchievedAtMs,
                    ["finishes"] = pb.Finishes,
                    ["totalMs"] = pb.TotalMs
                });
                // The canonical entry uses category, sub key and TimeMs, which is also the timeMs
                // value sent, even for rows whose range check used the average.
                canon.Add(ci + ":" + pb.Key.SubKey + ":" + pb.TimeMs);
            }
            // When every row is filtered out, nothing is posted and the caller gets failure with
            // "all_entries_filtered", unlike empty input, which reports success.
            if (arr.Count == 0)
            {
                PcsrLog.LogWarning("[PeakCSR] PB 上传候选全部被本地区间校验剔除 (" + pbs.Count + " 条), 回退到待补传队列。");
                if (onDone != null) onDone(false, "all_entries_filtered");
                yield break;
            }
            // Ordinal sorting makes the signature independent of the order of pbs. Example:
            // entries "1:0:120000" and "0:3:95000" always hash as
            // steamId|0:3:95000,1:0:120000|salt.
            canon.Sort(System.StringComparer.Ordinal);
            var signatureRaw = steamId + "|" + string.Join(",", canon.ToArray()) + "|" + SharedCloudSalt;
            var signature = ComputeSha256Hex16(signatureRaw);

            var payload = new Newtonsoft.Json.Linq.JObject
            {
                ["steamId"] = steamId,
                ["pbs"] = arr,
                ["signature"] = signature
            };

            bool ok = false;
            string err = "";

            yield return PostWithFailover("/api/pbs", payload, (success, body, error) =>
            {
                ok = success;
                // On failure the error field from the response body is preferred; when the body
                // has none or is not JSON, the transport error text is used.
                if (!success) err = ParseProfileError(body) ?? error;
            });

            if (onDone != null) onDone(ok, err);
        }

        // ------------------------------------------------------------------
        // GET /api/pbs?steamId= — public PB track for a player.
        // ------------------------------------------------------------------
        public System.Collections.IEnumerator FetchPbs(string steamId, System.Action<System.Collections.Generic.List<PersonalBest>> onDone)
        {
            // An empty SteamID, a failed request, a body without a pbs array and a parse exception
            // all give null, so null means no data, not no PBs. An empty array gives an empty
            // list.
            if (string.IsNullOrEmpty(steamId))
            {
                if (onDone != null) onDone(null);
                yield break;
            }

            HttpResult res = null;
            yield return GetWithFailover("/api/pbs?steamId=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(steamId),
                r => res = r);
            if (res == null || !res.Ok)
            {
                if (onDone != null) onDone(null);
                yield break;
            }

            try
            {
                var root = Newtonsoft.Json.Linq.JObject.Parse(res.Text);
                var arr = root["pbs"] as Newtonsoft.Json.Linq.JArray;
                if (arr == null)
                {
                    if (onDone != null) onDone(null);
                    yield break;
                }
                var list = new System.Collections.Generic.List<PersonalBest>();
                for (var i = 0; i < arr.Count; i++)
                {
                    var e = arr[i];
                    list.Add(new PersonalBest
                    {
                        Key = new PbKey((PbCategory)Int(e, "category", -1), Int(e, "subKey", -1)),
                        TimeMs = Long(e, "timeMs", 0),
                        LevelIndex = Int(e, "levelIndex", 0),
                        Seed = Int(e, "seed", 0),
                        Ascent = Int(e, "ascent", 0),
                        Format = (PcsrRuleFormat)Int(e, "format", 0),
                        AchievedAtMs = Long(e, "achievedAt", 0),
                        Finishes = Int(e, "finishes", 0),
                        TotalMs = Long(e, "totalMs", 0)
                    });
                }
                if (onDone != null) onDone(list);
            }
            catch (System.Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] 解析云端 PB 失败: " + e.Message);
                if (onDone != null) onDone(null);
            }
        }

        // ------------------------------------------------------------------
        // GET /api/version — short version announcement.
        // ------------------------------------------------------------------
        public System.Collections.IEnumerator FetchVersionCheck(System.Action<VersionCheckInfo> onDone)
        {
            HttpResult res = null;
            yield return GetWithFailover("/api/version", r => res = r);
            if (res == null || !res.Ok) { if (onDone != null) onDone(null); yield break; }

            VersionCheckInfo info = null;
            try
            {
                var root = Newtonsoft.Json.Linq.JObject.Parse(res.Text);
                // info stays null unless the body parses and its ok field is true, so a failed
                // request, a parse error and ok false look the same to the caller.
                if (Bool(root, "ok"))
                {
                    info = new VersionCheckInfo
                    {
                        Latest = Str(root, "latest"),
                        MinSupported = Str(root, "minSupported"),
                        ProtocolVersion = Int(root, "protocolVersion", 0),
                        WebsiteUrl = Str(root, "websiteUrl"),
                        CheckedAtMs = Long(root, "checkedAt", 0)
                    };
                }
            }
            catch (System.Exception e) { PcsrLog.LogWarning("[PeakCSR] 解析版本公告失败: " + e.Message); }
            if (onDone != null) onDone(info);
        }

        // ------------------------------------------------------------------
        // 服务端「在线聚合」: POST /api/presence 同时上报并拉取全服聚合
        // (一次往返),GET /api/presence/summary 只拉取。
        // ------------------------------------------------------------------
        public System.Collections.IEnumerator PushPresence(string steamId, string phase, int format,
            int ascent, string roomCode, System.Action<bool, PresenceSnapshot> onDone)
        {
            // One POST both reports this player's state and returns the server aggregate. A
            // missing phase is sent as "queued" and a missing room code as empty. onDone's flag is
            // true only when the post succeeded and its body parsed into a snapshot; on failure
            // the body is ignored.
            if (string.IsNullOrEmpty(steamId))
            {
                if (onDone != null) onDone(false, null);
                yield break;
            }
            var payload = new Newtonsoft.Json.Linq.JObject();
            payload["steamId"] = steamId;
            payload["phase"] = phase ?? "queued";
            payload["format"] = format;
            payload["ascent"] = ascent;
            payload["roomCode"] = roomCode ?? "";
            payload["clientVer"] = PluginInfo.PLUGIN_VERSION;
            var ok = false;
            var body = "";
            yield return PostWithFailover("/api/presence", payload, (s, b, e) => { ok = s; body = b; });
            PresenceSnapshot snap = null;
            if (ok) snap = ParsePresence(body);
            if (onDone != null) onDone(ok && snap != null, snap);
        }

        public System.Collections.IEnumerator FetchPresenceSummary(System.Action<PresenceSnapshot> onDone)
        {
            HttpResult res = null;
            yield return GetWithFailover("/api/presence/summary", r => res = r);
            // Gives null on a failed request or an unparsable body; ParsePresence unwraps both
            // response shapes.
            var snap = res != null && res.Ok ? ParsePresence(res.Text) : null;
            if (onDone != null) onDone(snap);
        }

        private static PresenceSnapshot ParsePresence(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                var root = Newtonsoft.Json.Linq.JObject.Parse(json);
                // A body whose ok field is missing, null or false gives null before any counts are
                // read.
                if (!Bool(root, "ok")) return null;
                // POST 返回 { ok, stats } 包一层;GET summary 直接是 stats
                var node = root["stats"];
                var st = node != null && node.Type == Newtonsoft.Json.Linq.JTokenType.Object ? node : root;
                var snap = new PresenceSnapshot();
                snap.Online = Int(st, "online", 0);
                snap.Waiting = Int(st, "waiting", 0);
                snap.Active = Int(st, "active", 0);
                snap.RefreshedAtMs = Long(st, "refreshedAt", 0L);
                snap.Empty = Bool(st, "empty");
                var byFormat = st["byFormat"] as Newtonsoft.Json.Linq.JArray;
                if (byFormat != null)
                    for (var i = 0; i < byFormat.Count; i++)
                    {
                        var e = byFormat[i];
                        if (e == null) continue;
                        var row = new PresenceFormatRow();
                        row.Format = Int(e, "format", -1);
                        row.Waiting = Int(e, "waiting", 0);
                        row.Active = Int(e, "active", 0);
                        // players defaults to the sum of waiting and active: waiting 2 and active
                        // 3 with no players field give 5. Null elements are skipped rather than
                        // failing the whole parse.
                        row.Players = Int(e, "players", row.Waiting + row.Active);
                        snap.Formats.Add(row);
                    }
                var ascents = st["ascents"] as Newtonsoft.Json.Linq.JArray;
                if (ascents != null)
                    for (var i = 0; i < ascents.Count; i++)
                    {
                        var e = ascents[i];
                        if (e == null) continue;
                        var cell = new PresenceCellRow();
                        cell.Format = Int(e, "format", -1);
                        cell.Ascent = Int(e, "ascent", -1);
                        cell.Waiting = Int(e, "waiting", 0);
                        cell.Active = Int(e, "active", 0);
                        cell.Players = Int(e, "players", cell.Waiting + cell.Active);
                        snap.Cells.Add(cell);
                    }
                return snap;
            }
            catch (System.Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] 解析在线聚合失败: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// GET /api/reportdetail — 战报两侧分段明细。
        /// 成功回 mySplits(自己的)与 oppSplits(对手的)；对阵
        /// 没记录/请求失败统一回调两个 null。
        /// </summary>
        public System.Collections.IEnumerator FetchReportDetail(string matchKey,
            System.Action<System.Collections.Generic.List<CloudSplitDto>, System.Collections.Generic.List<CloudSplitDto>> onDone)
        {
            // Sends both the match key and the local SteamID, URL-escaped, which is how the server
            // knows which side is "my". A missing key or ID, a failed request, found not true, or
            // a parse error all give (null, null). A missing split array on one side gives null
            // for that side only.
            var steamId = RankedPeak.Services.SteamIdentity.GetSteamId64();
            if (string.IsNullOrEmpty(matchKey) || string.IsNullOrEmpty(steamId))
            {
                if (onDone != null) onDone(null, null);
                yield break;
            }
            var url = "/api/reportdetail?matchKey=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(matchKey)
                + "&steamId=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(steamId);
            HttpResult res = null;
            yield return GetWithFailover(url, r => res = r);
            if (res == null || !res.Ok)
            {
                if (onDone != null) onDone(null, null);
                yield break;
            }
            try
            {
                var root = Newtonsoft.Json.Linq.JObject.Parse(res.Text);
                if (!(root["found"] != null && root["found"].Type != Newtonsoft.Json.Linq.JTokenType.Null && root["found"].Value<bool>()))
                {
                    if (onDone != null) onDone(null, null);
                    yield break;
                }
                if (onDone != null) onDone(ParseSplits(root["mySplits"] as Newtonsoft.Json.Linq.JArray),
                    ParseSplits(root["oppSplits"] as Newtonsoft.Json.Linq.JArray));
            }
            catch (System.Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] 解析战报分段失败: " + e.Message);
                if (onDone != null) onDone(null, null);
            }
        }

        private static System.Collections.Generic.List<CloudSplitDto> ParseSplits(Newtonsoft.Json.Linq.JArray arr)
        {
            // A null array gives null rather than an empty list; otherwise every element is kept
            // in order, with defaults for missing fields.
            if (arr == null) return null;
            var list = new System.Collections.Generic.List<CloudSplitDto>();
            for (var i = 0; i < arr.Count; i++)
            {
                var e = arr[i];
                list.Add(new CloudSplitDto
                {
                    Key = Str(e, "key"),
                    SegMs = Long(e, "segMs", 0),
                    CumMs = Long(e, "cumMs", 0),
                    Estimated = Bool(e, "est"),
                    Reached = Bool(e, "reached")
                });
            }
            return list;
        }

        // ------------------------------------------------------------------
        // GET /api/history?limit=&steamId= — CSR wins/losses for this SteamID (max 300).
        // ------------------------------------------------------------------
        public System.Collections.IEnumerator FetchHistory(string steamId, System.Action<System.Collections.Generic.List<CsrHistoryEntry>> onDone)
        {
            // Success is reported only when the history array exists and every element is a JSON
            // object. One non-object element discards the whole list and onDone gets null, as for
            // a failed request or a parse exception. An empty array gives an empty list.
            var path = "/api/history?limit=" + HistoryFetchLimit + "&steamId=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(steamId);
            HttpResult res = null;
            yield return GetWithFailover(path, r => res = r);
            if (res == null || !res.Ok)
            {
                if (onDone != null) onDone(null);
                yield break;
            }

            var list = new System.Collections.Generic.List<CsrHistoryEntry>();
            bool historyValid = false;
            try
            {
                var root = Newtonsoft.Json.Linq.JObject.Parse(res.Text);
                var arr = root["history"] as Newtonsoft.Json.Linq.JArray;
                historyValid = arr != null;
                if (arr != null)
                {
                    for (var i = 0; i < arr.Count; i++)
                    {
                        var e = arr[i];
                        if (e == null || e.Type != Newtonsoft.Json.Linq.JTokenType.Object)
                        {
                            historyValid = false;
                            break;
                        }
                        var entry = new CsrHistoryEntry
                        {
                            MatchKey = Str(e, "matchKey"),
                            InviteCode = Str(e, "inviteCode"),
                            Seed = Int(e, "seed", 0),
                            Won = Bool(e, "won"),
                            IsVoid = Bool(e, "isVoid"),
                            OpponentSteamId = Str(e, "opponentSteamId"),
                            OpponentName = Str(e, "opponentName"),
                            Delta = Int(e, "delta", 0),
                            EloBefore = Int(e, "eloBefore", 0),
                            EloAfter = Int(e, "eloAfter", 0),
                            LevelIndex = Int(e, "levelIndex", 0),
                            Ascent = Int(e, "ascent", 0),
                            Format = Int(e, "format", 0),
                            Route = Int(e, "route", 0),
                            DurationMs = Long(e, "durationMs", 0),
                            MyProgress = Float(e, "myProgress", 0f),
                            OppProgress = Float(e, "oppProgress", 0f),
                            SettledAtMs = Long(e, "settledAt", 0)
                        };
                        // A failing biome lookup leaves BiomeLabel at its default and keeps the
                        // entry.
                        try { entry.BiomeLabel = MapCatalogHelper.BiomeLabel(entry.LevelIndex); } catch { }
                        list.Add(entry);
                    }
                }
            }
            catch (System.Exception e) { PcsrLog.LogWarning("[PeakCSR] 解析历史战绩失败: " + e.Message); historyValid = false; }

            // Only signal success when the payload parsed cleanly.
            if (onDone != null) onDone(historyValid ? list : null);
        }

        // ------------------------------------------------------------------
        // POST /api/profile — update favorite/disliked/nickname.
        // ------------------------------------------------------------------
        public System.Collections.IEnumerator PushProfile(
            int favoriteMap, int dislikedMap, int favoriteAscent, int favoriteFormat,
            string nickname, bool keepNickname,
            System.Action<bool, string> onDone)
        {
            // Not an iterator itself: it returns the full overload's enumerator with an empty
            // country, so callers still run it as a coroutine.
            return PushProfile(favoriteMap, dislikedMap, favoriteAscent, favoriteFormat,
                nickname, keepNickname, "", onDone);
        }

        public System.Collections.IEnumerator PushProfile(
            int favoriteMap, int dislikedMap, int favoriteAscent, int favoriteFormat,
            string nickname, bool keepNickname, string country,
            System.Action<bool, string> onDone)
        {
            var steamId = RankedPeak.Services.SteamIdentity.GetSteamId64();
            if (string.IsNullOrEmpty(steamId)) { if (onDone != null) onDone(false, "no_steam_id"); yield break; }

            var cleanCountry = PcsrCountries.Normalize(country);
            // The signature covers steamId, the four preference values, nickname, keepNickname as
            // 1 or 0 and the normalized country, in that order, with the salt last. A null
            // nickname concatenates as empty text, matching the empty string sent in the payload.
            // playerName and seedElo are sent but not signed.
            var sigRaw = steamId + "|" + favoriteMap + "|" + dislikedMap + "|" + favoriteAscent + "|" + favoriteFormat + "|" + nickname + "|" + (keepNickname ? 1 : 0) + "|" + cleanCountry + "|" + SharedCloudSalt;
            var sig = ComputeSha256Hex16(sigRaw);

            // seedElo is clamped to EloEngine's seed bounds, the same clamp ReportMatch applies to
            // both players' seeds.
            var payload = new Newtonsoft.Json.Linq.JObject
            {
                ["steamId"] = steamId,
                ["playerName"] = RankedPeak.Services.PlayerNameSanitizer.Current("") ?? "",
                ["seedElo"] = UnityEngine.Mathf.Clamp(PlayerProfileSeed(), EloEngine.MinSeedElo, EloEngine.MaxSeedElo),
                ["nickname"] = nickname ?? "",
                ["keepNickname"] = keepNickname,
                ["favoriteMap"] = favoriteMap,
                ["dislikedMap"] = dislikedMap,
                ["favoriteAscent"] = favoriteAscent,
                ["favoriteFormat"] = favoriteFormat,
                ["country"] = cleanCountry,
                ["signature"] = sig
            };

            bool ok = false;
            string errCode = "";

            yield return PostWithFailover("/api/profile", payload, (success, body, err) =>
            {
                ok = success;
                // A failure carries the server's error field when the body has one, otherwise the
                // transport error text; success always reports an empty code.
                if (!success) errCode = ParseProfileError(body) ?? err;
            });

            if (ok) { if (onDone != null) onDone(true, ""); yield break; }
            if (onDone != null) onDone(false, errCode);
        }

        // Integrity summary for the match report. Missing / not-present returns
        // null so the report is sent without the field instead of with an
        // all-zero integrity block.
        private static Newtonsoft.Json.Linq.JObject BuildIntegrityJson(MatchIntegritySummary s)
        {
            // Doubles are rounded to four decimals before sending, and a null census hash is sent
            // as empty text.
            if (s == null || !s.Present) return null;
            return new Newtonsoft.Json.Linq.JObject
            {
                ["v"] = s.Version,
                ["gameElapsedMs"] = s.GameElapsedMs,
                ["realElapsedMs"] = s.RealElapsedMs,
                ["clockRatio"] = System.Math.Round(s.ClockRatio, 4),
                ["sampleCount"] = s.SampleCount,
                ["flaggedTicks"] = s.FlaggedTicks,
                ["totalTicks"] = s.TotalTicks,
                ["staminaNoDrainTicks"] = s.StaminaNoDrainTicks,
                ["staminaOverMaxTicks"] = s.StaminaOverMaxTicks,
                ["statusFrozenTicks"] = s.StatusFrozenTicks,
                ["speedModTicks"] = s.SpeedModTicks,
                ["speedImpossibleTicks"] = s.SpeedImpossibleTicks,
                ["teleportTicks"] = s.TeleportTicks,
                ["flightTicks"] = s.FlightTicks,
                ["kinematicTicks"] = s.KinematicTicks,
                ["timeScaleTicks"] = s.TimeScaleTicks,
                ["clockMismatchTicks"] = s.ClockMismatchTicks,
                ["groundedNoGroundTicks"] = s.GroundedNoGroundTicks,
                ["forceWinEvents"] = s.ForceWinEvents,
                ["warpEvents"] = s.WarpEvents,
                ["warpRpcEvents"] = s.WarpRpcEvents,
                ["itemSpawnEvents"] = s.ItemSpawnEvents,
                ["consoleEvents"] = s.ConsoleEvents,
                ["reviveEvents"] = s.ReviveEvents,
                ["censusHash"] = s.CensusHash ?? "",
                ["censusCount"] = s.CensusCount,
                ["missingAnchors"] = s.MissingAnchors,
                ["guardedCommands"] = s.GuardedCommands,
                ["exploitKinds"] = BuildExploitKindsArray(s.ExploitKinds),
                ["foreignItemSamples"] = BuildForeignItemArray(s.ForeignItemSamples),
                ["minTimeScale"] = System.Math.Round(s.MinTimeScale, 4),
                ["maxTimeScale"] = System.Math.Round(s.MaxTimeScale, 4),
                ["timeScaleFrames"] = s.TimeScaleFrames,
                ["pausedFrames"] = s.PausedFrames
            };
        }

        private static Newtonsoft.Json.Linq.JArray BuildForeignItemArray(string[] names)
        {
            if (names == null || names.Length == 0) return null;
            var arr = new Newtonsoft.Json.Linq.JArray();
            // Only the first 16 names are considered, so empty entries among them still use up
            // places, and each kept name is cut to 48 characters. Example: 20 names with 2 empty
            // among the first 16 give 14 entries. Nothing left gives null.
            for (var i = 0; i < names.Length && i < 16; i++)
            {
                if (string.IsNullOrEmpty(names[i])) continue;
                arr.Add(names[i].Length > 48 ? names[i].Substring(0, 48) : names[i]);
            }
            return arr.Count > 0 ? arr : null;
        }

        private static Newtonsoft.Json.Linq.JArray BuildExploitKindsArray(string[] kinds)
        {
            if (kinds == null || kinds.Length == 0) return null;
            var arr = new Newtonsoft.Json.Linq.JArray();
            // Same rule as the foreign item list, capped at the first 8 kinds: empty ones are
            // skipped, long ones cut to 48 characters, and null is returned when none remain.
            for (var i = 0; i < kinds.Length && i < 8; i++)
            {
                if (string.IsNullOrEmpty(kinds[i])) continue;
                arr.Add(kinds[i].Length > 48 ? kinds[i].Substring(0, 48) : kinds[i]);
            }
            return arr.Count > 0 ? arr : null;
        }

        private static Newtonsoft.Json.Linq.JArray BuildSplitsArray(System.Collections.Generic.List<CloudSplitDto> splits)
        {
            if (splits == null || splits.Count == 0) return null;
            var arr = new Newtonsoft.Json.Linq.JArray();
            for (var i = 0; i < splits.Count && i < 16; i++)
            {
                var s = splits[i];
                // Only the first 16 splits are considered; one without a key or with a cumulative
                // time of 0 or less is skipped, and null is returned when nothing remains.
                if (s == null || string.IsNullOrEmpty(s.Key) || s.CumMs <= 0L) continue;
                arr.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["key"] = s.Key,
                    ["segMs"] = s.SegMs,
                    ["cumMs"] = s.CumMs,
                    ["est"] = s.Estimated,
                    ["reached"] = s.Reached
                });
            }
            return arr.Count > 0 ? arr : null;
        }

        public System.Collections.IEnumerator ReportMatch(
            string inviteCode, string opponentSteamId, string opponentName, int opponentElo, string winnerSteamId,
            int seed, int levelIndex, int ascent, PcsrRuleFormat format, int route, long durationMs,
            float myProgress01, float oppProgress01, bool isVoid, string voidReason,
            System.Action<ReportResult> onSettled)
        {
            // The shorter overloads are plain methods that forward with defaults: retry ladder on,
            // no splits, no integrity summary.
            return ReportMatch(inviteCode, opponentSteamId, opponentName, opponentElo, winnerSteamId,
                seed, levelIndex, ascent, format, route, durationMs,
                myProgress01, oppProgress01, isVoid, voidReason, onSettled, true);
        }

        public System.Collections.IEnumerator ReportMatch(
            string inviteCode, string opponentSteamId, string opponentName, int opponentElo, string winnerSteamId,
            int seed, int levelIndex, int ascent, PcsrRuleFormat format, int route, long durationMs,
            float myProgress01, float oppProgress01, bool isVoid, string voidReason,
            System.Action<ReportResult> onSettled,
            bool useRetryLadder)
        {
            return ReportMatch(inviteCode, opponentSteamId, opponentName, opponentElo, winnerSteamId,
                seed, levelIndex, ascent, format, route, durationMs,
                myProgress01, oppProgress01, isVoid, voidReason, onSettled, useRetryLadder, null);
        }

        public System.Collections.IEnumerator ReportMatch(
            string inviteCode, string opponentSteamId, string opponentName, int opponentElo, string winnerSteamId,
            int seed, int levelIndex, int ascent, PcsrRuleFormat format, int route, long durationMs,
            float myProgress01, float oppProgress01, bool isVoid, string voidReason,
            System.Action<ReportResult> onSettled,
            bool useRetryLadder, System.Collections.Generic.List<CloudSplitDto> mySplits)
        {
            return ReportMatch(inviteCode, opponentSteamId, opponentName, opponentElo, winnerSteamId,
                seed, levelIndex, ascent, format, route, durationMs,
                myProgress01, oppProgress01, isVoid, voidReason, onSettled, useRetryLadder, mySplits, null);
        }

        public System.Collections.IEnumerator ReportMatch(
            string inviteCode, string opponentSteamId, string opponentName, int opponentElo, string winnerSteamId,
            int seed, int levelIndex, int ascent, PcsrRuleFormat format, int route, long durationMs,
            float myProgress01, float oppProgress01, bool isVoid, string voidReason,
            System.Action<ReportResult> onSettled,
            bool useRetryLadder, System.Collections.Generic.List<CloudSplitDto> mySplits,
            MatchIntegritySummary integrity)
        {
            var reporter = RankedPeak.Services.SteamIdentity.GetSteamId64();
            var reporterName = RankedPeak.Services.PlayerNameSanitizer.Current(null);
            // The invite code is trimmed and upper-cased once, so the signature and the payload
            // agree. A null inviteCode throws here.
            var inv = inviteCode.Trim().ToUpperInvariant();
            var seedA = UnityEngine.Mathf.Clamp(PlayerProfileSeed(), EloEngine.MinSeedElo, EloEngine.MaxSeedElo);
            var seedB = UnityEngine.Mathf.Clamp(opponentElo, EloEngine.MinSeedElo, EloEngine.MaxSeedElo);
            // The canonical string fixes field order: invite, reporter, opponent, winner, seed,
            // ascent, format number, both clamped seed ELOs, void as 1 or 0, then the salt. A null
            // winner or opponent ID concatenates as empty text. Level, route, duration, progress
            // and names are sent but not signed.
            var canon = inv + "|" + reporter + "|" + opponentSteamId + "|" + winnerSteamId + "|" + seed + "|" + ascent + "|" +
                        ((int)format) + "|" + seedA + "|" + seedB + "|" + (isVoid ? 1 : 0) + "|" + SharedCloudSalt;
            var sig = ComputeSha256Hex16(canon);

            var payload = new Newtonsoft.Json.Linq.JObject
            {
                ["inviteCode"] = inv,
                ["reporterSteamId"] = reporter,
                ["opponentSteamId"] = opponentSteamId,
                ["reporterName"] = reporterName,
                ["opponentName"] = opponentName,
                ["reporterSeedElo"] = seedA,
                ["opponentSeedElo"] = seedB,
                ["winnerSteamId"] = winnerSteamId ?? "",
                ["seed"] = seed,
                ["levelIndex"] = levelIndex,
                ["ascent"] = ascent,
                ["format"] = (int)format,
                ["route"] = route,
                ["durationMs"] = durationMs,
                ["reporterProgress"] = UnityEngine.Mathf.Clamp01(myProgress01),
                ["opponentProgress"] = UnityEngine.Mathf.Clamp01(oppProgress01),
                ["isVoid"] = isVoid,
                ["voidReason"] = voidReason ?? "",
                ["signature"] = sig
            };

            // 可选 mySplits / integrity（老服务端忽略未知字段）
            var splitArr = BuildSplitsArray(mySplits);
            // Splits and integrity are attached only when their builders return something, so
            // empty inputs leave the fields out entirely.
            if (splitArr != null) payload["mySplits"] = splitArr;
            var integrityJson = BuildIntegrityJson(integrity);
            if (integrityJson != null) payload["integrity"] = integrityJson;

            // When not opted into the retry ladder, only one attempt is made so
            // the caller's timeout fallback can decide immediately. When opted in,
            // attempt through the full ladder until a settled ack arrives.
            var attempts = useRetryLadder ? ReportRetryOffsets.Length : 1;

            // With the ladder, up to four attempts run, each after waiting the difference between
            // consecutive offsets: 3 s, then 7 s, then 15 s. The last attempt therefore starts
            // about 25 s after the first, plus request time.
            ReportResult lastResult = null;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                if (useRetryLadder && attempt > 0)
                {
                    var waitSec = ReportRetryOffsets[attempt] - ReportRetryOffsets[attempt - 1];
                    if (waitSec > 0f) yield return new UnityEngine.WaitForSecondsRealtime(waitSec);
                }

                ReportResult result = null;
                string lastError = null;
                long lastCode = 0;

                // The slot is claimed per attempt and released after the channel walk, so other
                // requests can run during the waits between attempts. The walk itself holds the
                // slot, including any fresh-TLS retry.
                yield return AcquireRequestSlot();
                var chain = ChannelChain();
                var reportTimeoutSec = RequestTimeoutSeconds(chain.Count);
                for (var ci = 0; ci < chain.Count; ci++)
                {
                    var baseUrl = chain[ci];
                    var reportUrl = baseUrl + "/api/report";
                    result = null;
                    lastError = null;
                    lastCode = 0;
                    yield return PostJson(reportUrl, payload, (success, body, err, code) =>
                    {
                        if (success)
                        {
                            // A 200 whose body does not parse leaves result null and records up to
                            // 160 characters of the body as the error, which is then classified by
                            // its text like any transport error.
                            result = ParseReportResponse(body);
                            // A 200 that won't parse is not a delivered report.
                            if (result == null)
                            {
                                var raw = body ?? "";
                                lastError = "unparsable response: " + raw.Substring(0, System.Math.Min(160, raw.Length));
                            }
                        }
                        else
                        {
                            lastError = err;
                            lastCode = code;
                        }
                    }, reportTimeoutSec);

                    // Mono's SSL stack sometimes reports a failed handshake even
                    // though the server is reachable. One retry on a fresh
                    // connection, only for transient TLS / reset errors so we
                    // don't paper over a real misconfiguration.
                    if (result == null && IsTransientTlsError(lastError))
                    {
                        // Only a TLS, certificate, reset or cannot-connect error triggers this
                        // single fresh-connection retry. Its outcome replaces the first attempt's
                        // and is classified the same way below.
                        PcsrLog.LogInfo("[PeakCSR] 战报 SSL 握手失败，重建 TLS 连接重试: " + (lastError ?? ""));
                        lastError = null;
                        yield return PostJsonFreshTls(reportUrl, payload, (success, body, err, code) =>
                        {
                            if (success)
                            {
                                result = ParseReportResponse(body);
                                if (result == null)
                                {
                                    var raw = body ?? "";
                                    lastError = "unparsable response: " + raw.Substring(0, System.Math.Min(160, raw.Length));
                                }
                            }
                            else
                            {
                                lastError = err;
                                lastCode = code;
                            }
                        });
                    }
                    // A parsed answer counts as channel success even when it is not settled,
                    // because the server was reached. An unsettled result ends the walk and waits
                    // for the next attempt.
                    if (result != null) { MarkChannelOk(baseUrl); break; }
                    if (!IsConnectivityError(new HttpResult { Ok = false, Code = lastCode, Error = lastError ?? "" })) break;
                    MarkChannelFailed(baseUrl);
                    if (ci + 1 < chain.Count) PcsrLog.LogWarning("[PeakCSR] 战报通道失败 @ " + baseUrl + ", 切换到下一条通道");
                }
                ReleaseRequestSlot();

                // A settled answer is delivered at once. An unsettled one is remembered, so if no
                // later attempt settles, the caller still gets the server's last answer rather
                // than a generic failure.
                if (result != null && result.Settled)
                {
                    PcsrLog.LogInfo("[PeakCSR] 战报上报成功 (第 " + (attempt + 1) + " 次, " + result.VerifyMethod + "): ELO " + result.AuthElo);
                    if (onSettled != null) onSettled(result);
                    yield break;
                }
                if (result != null) lastResult = result;

                PcsrLog.LogInfo("[PeakCSR] 战报第 " + (attempt + 1) + "/" + attempts + " 次上报未结算 (等待对手上报或上游核验)" +
                    (lastError != null ? "，错误: " + lastError : "") + "，将在后续重试。");
            }

            // After the ladder runs out, the report is handed to LadderSyncService's pending queue
            // with the invite code as passed in and the integrity summary; splits are not part of
            // that call. Without the ladder nothing is queued, and the caller decides what comes
            // next.
            if (useRetryLadder)
            {
                PcsrLog.LogWarning($"[PeakCSR] 战报重试窗口内始终未结算，已登记为待补传 (房间 {inviteCode}, 种子 {seed})。");
                var svc = LadderSyncService.Instance;
                if (svc != null)
                    svc.EnqueuePendingReport(inviteCode, opponentSteamId, opponentName, opponentElo,
                        winnerSteamId, seed, levelIndex, ascent, format, route, durationMs,
                        myProgress01, oppProgress01, isVoid, voidReason, integrity);
            }

            if (lastResult != null)
            {
                if (onSettled != null) onSettled(lastResult);
                yield break;
            }

            // When no attempt produced a parsable answer, the result is Failed with method
            // "report_failed" and AuthElo -1, so HasAuthoritativeElo is false.
            if (onSettled != null) onSettled(new ReportResult { Failed = true, VerifyMethod = "report_failed", AuthElo = -1 });
        }

        /// <summary>
        /// Three statuses count as settled: settled, already_settled and settled_void; any other or
        /// missing status leaves Settled false. elo stays -1 when missing or unconvertible, and a
        /// bad embedded profile is dropped with a warning. An exception outside those guarded
        /// reads, such as a body that is not JSON, returns null.
        /// </summary>
        private static ReportResult ParseReportResponse(string body)
        {
            try
            {
                var root = Newtonsoft.Json.Linq.JObject.Parse(body);
                var status = root["status"] != null ? root["status"].ToString() : "";
                var settled = status == "settled" || status == "already_settled" || status == "settled_void";
                var r = new ReportResult
                {
                    Settled = settled,
                    IsVoid = root["isVoid"] != null && root["isVoid"].Type != Newtonsoft.Json.Linq.JTokenType.Null && root["isVoid"].Value<bool>()
                };
                var eloTok = root["elo"];
                if (eloTok != null && eloTok.Type != Newtonsoft.Json.Linq.JTokenType.Null)
                {
                    try { r.AuthElo = eloTok.Value<int>(); } catch { r.AuthElo = -1; }
                }
                r.VerifyMethod = root["verifyMethod"] != null ? root["verifyMethod"].ToString() : "cloud";
                r.UpstreamReason = root["upstreamReason"] != null ? root["upstreamReason"].ToString() : "";
                var profTok = root["profile"];
                if (profTok != null && profTok.Type == Newtonsoft.Json.Linq.JTokenType.Object)
                {
                    try
                    {
                        var snap = ParseProfile(profTok);
                        snap.Loaded = true;
                        r.Profile = snap;
                    }
                    catch (System.Exception e)
                    {
                        PcsrLog.LogWarning("[PeakCSR] 解析结算应答档案快照失败: " + e.Message);
                        r.Profile = null;
                    }
                }
                return r;
            }
            catch { return null; }
        }

        // ------------------------------------------------------------------
        // HTTP transport helpers.
        // ------------------------------------------------------------------
        private static int PlayerProfileSeed()
        {
            // Seed ELO of the local profile, or 1000 when there is no MatchCoordinator; callers
            // clamp it to EloEngine's seed bounds.
            var m = MatchCoordinator.Instance;
            return m != null ? m.Profile.SeedElo : 1000;
        }

        private static System.Collections.IEnumerator PostJson(string url, Newtonsoft.Json.Linq.JObject payload,
            System.Action<bool, string, string, long> onDone, int timeoutSeconds = 10)
        {
            // Serializes the payload once as UTF-8 JSON and sends it as a raw body. onDone gets
            // the response body even on failure, so callers can read an error field. It also gets
            // the status code (0 without a response) for failover classification. Successes are
            // logged only in verbose mode; failures are always logged.
            var body = System.Text.Encoding.UTF8.GetBytes(payload.ToString());
            using (var req = new UnityEngine.Networking.UnityWebRequest(url, "POST"))
            {
                req.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(body);
                req.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.SetRequestHeader("X-Pcsr-Client", "unity/" + PluginInfo.PLUGIN_VERSION);
                req.timeout = timeoutSeconds;
                var t0 = UnityEngine.Time.realtimeSinceStartup;
                yield return req.SendWebRequest();
                var ms = UnityEngine.Mathf.RoundToInt((UnityEngine.Time.realtimeSinceStartup - t0) * 1000f);
                var h = Snapshot(req, url, ms);
                if (h.Ok) LogHttpVerbose("[PeakCSR] POST " + UrlPath(url) + " -> " + h.Code + " " + ms + "ms res=" + h.Text.Length + "B");
                else PcsrLog.LogWarning("[PeakCSR] POST " + UrlPath(url) + " 失败 " + ms + "ms -> " + (h.Code > 0L ? "HTTP " + h.Code : h.Error));
                if (onDone != null)
                {
                    if (h.Ok) onDone(true, h.Text, null, h.Code);
                    else onDone(false, h.Text, h.Error, h.Code);
                }
            }
        }

        // URL with the query trimmed, for log lines.
        private static string UrlPath(string url)
        {
            // Keeps queries out of logs: "X/api/pbs?steamId=1" logs as "X/api/pbs". A string
            // starting with ? is left whole.
            if (string.IsNullOrEmpty(url)) return "";
            try { var q = url.IndexOf('?'); return q > 0 ? url.Substring(0, q) : url; }
            catch { return url; }
        }

        // Retry on a brand-new UnityWebRequest with "Connection: close", so no
        // connection state is shared with the failed attempt.
        private static System.Collections.IEnumerator PostJsonFreshTls(string url, Newtonsoft.Json.Linq.JObject payload,
            System.Action<bool, string, string, long> onDone)
        {
            // Short wait so any TLS state in the OS / Mono cleans up.
            yield return new UnityEngine.WaitForSecondsRealtime(0.6f);

            // After a 0.6 s pause, sends the same body on a new request with Connection: close and
            // a 15 s timeout. Elapsed time is recorded as 0 and nothing is logged here; the caller
            // logs before starting the retry.
            var body = System.Text.Encoding.UTF8.GetBytes(payload.ToString());
            using (var req = new UnityEngine.Networking.UnityWebRequest(url, "POST"))
            {
                req.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(body);
                req.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.SetRequestHeader("Connection", "close");
                req.SetRequestHeader("X-Pcsr-Client", "unity/" + PluginInfo.PLUGIN_VERSION);
                req.disposeCertificateHandlerOnDispose = true;
                req.disposeDownloadHandlerOnDispose = true;
                // Longer timeout than the default attempt: Mono's SSL handshake
                // on cold connections occasionally takes several seconds.
                req.timeout = 15;
                yield return req.SendWebRequest();
                var h = Snapshot(req, url, 0);
                if (onDone != null)
                {
                    if (h.Ok) onDone(true, h.Text, null, h.Code);
                    else onDone(false, h.Text, h.Error, h.Code);
                }
            }
        }

        // Heuristic: classify the error text as a transient TLS handshake /
        // certificate failure that's worth retrying on a fresh connection.
        // We DON'T retry pure HTTP-layer 4xx/5xx since the server already
        // told us what it thinks, and we DON'T retry timeouts because the
        // primary attempt already had the full timeout budget.
        private static bool IsTransientTlsError(string error)
        {
            // Its keywords are a subset of IsConnectivityError's, without the DNS, timeout and
            // unreachable phrases, so a timeout goes straight to channel failover without a
            // fresh-TLS retry.
            if (string.IsNullOrEmpty(error)) return false;
            var lower = error.ToLowerInvariant();
            return lower.Contains("ssl") ||
                   lower.Contains("tls") ||
                   lower.Contains("certificate") ||
                   lower.Contains("connection reset") ||
                   lower.Contains("cannot connect");
        }

        // Lift "error" out of an error body for the caller.
        private static string ParseProfileError(string body)
        {
            // Returns the body's error text, or null for an empty body, a non-JSON body, or one
            // without an error field. A nickname cooldown gains its hour count: error "Nickname
            // cooldown" with cooldownHours 12 becomes "Nickname cooldown:12".
            if (string.IsNullOrEmpty(body)) return null;
            try
            {
                var root = Newtonsoft.Json.Linq.JObject.Parse(body);
                var errCode = root["error"] != null ? root["error"].ToString() : null;
                if (errCode == "Nickname cooldown" && root["cooldownHours"] != null)
                    return "Nickname cooldown:" + root["cooldownHours"].Value<int>();
                return errCode;
            }
            catch { return null; }
        }

        /// <summary>
        /// Shared by profile fetches and settled report answers. Defaults mirror the leaderboard
        /// rows, except that peak ELO falls back to 1000 here rather than 0, and draws are read
        /// only for profiles.
        /// </summary>
        private static CloudProfile ParseProfile(Newtonsoft.Json.Linq.JToken prof)
        {
            return new CloudProfile
            {
                SteamId = Str(prof, "steam_id"),
                PlayerName = Str(prof, "player_name", "Player"),
                Nickname = Str(prof, "nickname", ""),
                Elo = Int(prof, "elo", 1000),
                PeakElo = Int(prof, "peak_elo", 1000),
                Wins = Int(prof, "wins", 0),
                Losses = Int(prof, "losses", 0),
                Draws = Int(prof, "draws", 0),
                Streak = Int(prof, "streak", 0),
                BestStreak = Int(prof, "best_streak", 0),
                WinsAllPeak = Int(prof, "wins_all_peak", 0),
                LossesAllPeak = Int(prof, "losses_all_peak", 0),
                WinsHardcore = Int(prof, "wins_hardcore", 0),
                LossesHardcore = Int(prof, "losses_hardcore", 0),
                WinsSprint = Int(prof, "wins_sprint", 0),
                LossesSprint = Int(prof, "losses_sprint", 0),
                GamesAllPeak = Int(prof, "games_all_peak", 0),
                GamesHardcore = Int(prof, "games_hardcore", 0),
                GamesSprint = Int(prof, "games_sprint", 0),
                FavoriteMap = Int(prof, "favorite_map", -1),
                DislikedMap = Int(prof, "disliked_map", -1),
                FavoriteAscent = Int(prof, "favorite_ascent", -999),
                FavoriteFormat = Int(prof, "favorite_format", -1),
                Country = PcsrCountries.Normalize(Str(prof, "country", "")),
            };
        }

        private static string Str(Newtonsoft.Json.Linq.JToken t, string key, string fallback = "")
        {
            // Missing or JSON-null keys give fallback; any other token is returned through
            // ToString, so the number 5 reads as "5".
            var v = t[key];
            if (v == null || v.Type == Newtonsoft.Json.Linq.JTokenType.Null) return fallback;
            return v.ToString();
        }

        // Tolerant reads keep one odd row from tearing down a whole fetch
        // through an uncaught exception.
        private static int Int(Newtonsoft.Json.Linq.JToken t, string key, int fallback)
        {
            // A value that does not convert, such as the text "abc" or a number beyond the int
            // range, gives fallback instead of throwing.
            var v = t[key];
            if (v == null || v.Type == Newtonsoft.Json.Linq.JTokenType.Null) return fallback;
            try { return v.Value<int>(); } catch { return fallback; }
        }

        // Times and dates can exceed an int; read them at their true width.
        // Same corrupt-token tolerance as Int.
        private static long Long(Newtonsoft.Json.Linq.JToken t, string key, long fallback)
        {
            var v = t[key];
            if (v == null || v.Type == Newtonsoft.Json.Linq.JTokenType.Null) return fallback;
            try { return v.Value<long>(); } catch { return fallback; }
        }

        private static float Float(Newtonsoft.Json.Linq.JToken t, string key, float fallback)
        {
            var v = t[key];
            if (v == null || v.Type == Newtonsoft.Json.Linq.JTokenType.Null) return fallback;
            try { return v.Value<float>(); } catch { return fallback; }
        }
        private static bool Bool(Newtonsoft.Json.Linq.JToken t, string key)
        {
            // Missing, null or unconvertible values read as false, so an absent flag counts as
            // off.
            var v = t[key];
            if (v == null || v.Type == Newtonsoft.Json.Linq.JTokenType.Null) return false;
            try { return v.Value<bool>(); } catch { return false; }
        }

        /// <summary>
        /// Outcome of ReportMatch as the caller sees it. AuthElo stays -1 unless the server sent a
        /// usable ELO, and Failed is set only when no attempt produced a parsable answer.
        /// </summary>
        public sealed class ReportResult
        {
            public bool Settled;
            public bool IsVoid;
            public bool Failed;
            public string UpstreamReason = "";
            public int AuthElo = -1;
            public string VerifyMethod = "cloud";
            public CloudProfile Profile;
            /// <summary>
            /// An authoritative ELO needs both a settled status and a positive value: a settled
            /// answer without elo keeps -1 and reports false. A profile counts as authoritative
            /// only when that also holds.
            /// </summary>
            public bool HasAuthoritativeElo { get { return Settled && AuthElo > 0; } }
            public bool HasAuthoritativeProfile { get { return HasAuthoritativeElo && Profile != null; } }
        }
    }
}
