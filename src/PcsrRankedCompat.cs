/*
 * Harmony patches that adapt the ranked race layer to PCSR rooms. Ban writes and ban-list pushes
 * are blocked during PCSR play, and the host's local ban list is emptied while room creation runs
 * inside the upload shield. Ranked HTTP and WebSocket URLs are rewritten to a configured relay,
 * and repeated upload attempts for the same run are spaced out until the upload service reports
 * the run settled. Ghost-ball hazard timing and placement are redrawn from the race seed, so every
 * racer sees the same sequence. The remaining patches adjust the spectator camera, ghost item
 * visibility and the kick and ready-timeout paths for players who are only watching.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using RankedPeak.Live;
using RankedPeak.Seeds;
using RankedPeak.Services;
using RankedPeak.Ui;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace PeakCSR
{
    /// <summary>
    /// Skips RaceBanStore.Add for PCSR rooms. Returning false from the prefix suppresses the
    /// original, so the steam id is never stored.
    /// </summary>
    [HarmonyPatch(typeof(RaceBanStore), nameof(RaceBanStore.Add))]
    public static class RankedBanStoreGatePatch
    {
        /// <summary>
        /// Internal actions and non-PCSR rooms go through unchanged. Any exception also returns
        /// true, so a failing check falls back to the normal ban behaviour rather than silently
        /// dropping it.
        /// </summary>
        public static bool Prefix(string __0)
        {
            try
            {
                if (PcsrInternalAction.IsActive) return true;
                if (!PcsrMatchGuard.IsPcsrRoom) return true;
                PcsrLog.LogWarning("[PeakCSR] 已拦截 PCSR 排位房内的拉黑请求: steamId=" + __0);
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// Nesting counter that marks a span in which ban-list loads must come back empty. Each Begin
    /// must be matched by one End. End never drops below zero, so an extra End cannot leave the
    /// shield stuck on.
    /// </summary>
    public static class RankedBanUploadShield
    {
        private static int _depth;

        public static bool IsActive { get { return _depth > 0; } }

        public static void Begin() { _depth++; }
        public static void End() { if (_depth > 0) _depth--; }
    }

    /// <summary>
    /// Postfix on RaceBanStore.Load. It clears the returned list in place, so the caller sees zero
    /// entries while the shield is active.
    /// </summary>
    [HarmonyPatch(typeof(RaceBanStore), nameof(RaceBanStore.Load))]
    public static class RankedBanUploadShieldPatch
    {
        public static void Postfix(ref List<RaceBanStore.Entry> __result)
        {
            try
            {
                if (__result == null) return;
                if (!RankedBanUploadShield.IsActive) return;
                // An empty list is left alone so that nothing is logged when there is nothing to
                // hide.
                if (__result.Count == 0) return;
                PcsrLog.LogInfo("[PeakCSR] PCSR 建房不携带本地黑名单: 已屏蔽 "
                    + __result.Count + " 条, 匹配池不被拉黑影响。");
                __result.Clear();
            }
            catch { }
        }
    }

    /// <summary>
    /// Blocks RaceService.PushBans for the whole PCSR session, which is broader than the room check
    /// used for Add. Internal actions still pass.
    /// </summary>
    [HarmonyPatch(typeof(RaceService), nameof(RaceService.PushBans))]
    public static class RankedPushBansGatePatch
    {
        public static bool Prefix()
        {
            try
            {
                if (PcsrInternalAction.IsActive) return true;
                if (!PcsrMatchGuard.IsSessionActive) return true;
                PcsrLog.LogInfo("[PeakCSR] PCSR 会话期间不向房间推送黑名单。");
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// Observer prefix on OnKicked. It returns void, so it never blocks the kick. It only logs the
    /// kick and records the reason on the active match session.
    /// </summary>
    [HarmonyPatch(typeof(RaceService), nameof(RaceService.OnKicked))]
    public static class RankedKickedObserverPatch
    {
        public static void Prefix(string __0)
        {
            try
            {
                RaceService svc = RaceService.Instance;
                RaceInfo r = (svc != null) ? svc.CurrentRace : null;
                if (r == null) return;
                // Only races whose AutoEndMs carries the current CSR marker, as judged by
                // RoomMagicCodec, are treated as PCSR matches here.
                if (!RoomMagicCodec.IsCurrentCsrMagicMs(r.AutoEndMs)) return;
            {
                    // The kick kind is compared ordinally, so only the exact lowercase "ban"
                    // counts as a ban. Every other value is recorded as a plain host kick.
                    bool ban = string.Equals(__0, "ban", StringComparison.Ordinal);
                    PcsrLog.LogWarning("[PeakCSR] 本机被移出了 PCSR 对局: 方式="
                        + (ban ? "拉黑" : "移出") + " 房间=" + r.InviteCode
                        + " 状态=" + r.Status);
                    MatchCoordinator coord = MatchCoordinator.Instance;
                    MatchSession session = (coord != null) ? coord.CurrentSession : null;
                    if (session != null)
                        session.DisconnectReason = ban ? "kicked_by_host_ban" : "kicked_by_host";
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Rewrites URLs that start with the fixed source host onto the configured relay base,
    /// inserting PathPrefix in front of the original path.
    /// </summary>
    public static class RankedRelay
    {
        private const string SourceHost = "relay-origin.example";
        private const string PathPrefix = "/rp";
        private static bool _logged;

        /// <summary>
        /// Reads the plugin config on every call. A missing plugin, a missing entry or an exception
        /// all count as disabled.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                try { Plugin p = Plugin.Instance; return p != null && p.RankedRelayEnabled != null && p.RankedRelayEnabled.Value; }
                catch { return false; }
            }
        }

        private static string Base
        {
            get
            {
                try { Plugin p = Plugin.Instance; string v = (p != null && p.RankedRelayUrl != null) ? p.RankedRelayUrl.Value : null; return (v ?? "").Trim().TrimEnd('/'); }
                catch { return ""; }
            }
        }

        /// <summary>
        /// WebSocket form of the base, built by swapping the http scheme for its ws counterpart. A
        /// base with any other scheme is returned unchanged.
        /// </summary>
        private static string BaseWs
        {
            get
            {
                string b = Base;
                if (b.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return "wss://" + b.Substring("https://".Length);
                if (b.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return "ws://" + b.Substring("http://".Length);
                return b;
            }
        }

        public static string Map(string url)
        {
            if (string.IsNullOrEmpty(url) || !Enabled) return url;
            string b = Base;
            if (string.IsNullOrEmpty(b)) return url;
            string rest;
            string mapped = null;
            if (Strip(url, "https://" + SourceHost, out rest)) mapped = b + PathPrefix + rest;
            else if (Strip(url, "http://" + SourceHost, out rest)) mapped = b + PathPrefix + rest;
            else if (Strip(url, "wss://" + SourceHost, out rest)) mapped = BaseWs + PathPrefix + rest;
            else if (Strip(url, "ws://" + SourceHost, out rest)) mapped = BaseWs + PathPrefix + rest;
            if (mapped == null) return url;
            // Only the first successful rewrite is logged, so per-request traffic does not flood
            // the log.
            if (!_logged) { _logged = true; PcsrLog.LogInfo("[PeakCSR] RANKED 后端改道: " + url + " -> " + mapped); }
            return mapped;
        }

        /// <summary>
        /// Uri wrapper for the WebSocket path. The original instance is returned when nothing
        /// changed, or when the rewritten string is not a valid absolute URI.
        /// </summary>
        public static Uri MapUri(Uri uri)
        {
            if (uri == null) return null;
            string s = uri.ToString();
            string mapped = Map(s);
            if (string.Equals(mapped, s, StringComparison.Ordinal)) return uri;
            Uri made;
            return Uri.TryCreate(mapped, UriKind.Absolute, out made) ? made : uri;
        }

        /// <summary>
        /// Case-insensitive prefix test. On success, rest holds everything after the prefix,
        /// including any leading slash or query.
        /// </summary>
        private static bool Strip(string url, string prefix, out string rest)
        {
            rest = null;
            if (url.Length < prefix.Length) return false;
            if (string.Compare(url, 0, prefix, 0, prefix.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
            rest = url.Substring(prefix.Length);
            return true;
        }
    }

    /// <summary>
    /// Each of the following prefixes replaces the URL argument before Unity builds the request. If
    /// mapping throws, the original URL is kept.
    /// </summary>
    [HarmonyPatch(typeof(UnityWebRequest), "Get", new Type[] { typeof(string) })]
    public static class RankedRelayGetPatch
    {
        [HarmonyPrefix] public static void Prefix(ref string __0) { try { __0 = RankedRelay.Map(__0); } catch { } }
    }

    /// <summary>
    /// Covers the (url, method) constructor. Its first string argument is the URL.
    /// </summary>
    [HarmonyPatch(typeof(UnityWebRequest), MethodType.Constructor, new Type[] { typeof(string), typeof(string) })]
    public static class RankedRelayCtorPatch
    {
        [HarmonyPrefix] public static void Prefix(ref string __0) { try { __0 = RankedRelay.Map(__0); } catch { } }
    }

    [HarmonyPatch(typeof(UnityWebRequest), "set_url")]
    public static class RankedRelayUrlPatch
    {
        [HarmonyPrefix] public static void Prefix(ref string __0) { try { __0 = RankedRelay.Map(__0); } catch { } }
    }

    /// <summary>
    /// The WebSocket connect receives its Uri rewritten through MapUri, so live connections follow
    /// the same relay.
    /// </summary>
    [HarmonyPatch(typeof(System.Net.WebSockets.ClientWebSocket), "ConnectAsync",
        new Type[] { typeof(Uri), typeof(System.Threading.CancellationToken) })]
    public static class RankedRelayWsPatch
    {
        [HarmonyPrefix] public static void Prefix(ref Uri __0) { try { __0 = RankedRelay.MapUri(__0); } catch { } }
    }

    /// <summary>
    /// Per-run throttle on UploadOnce. The first attempt passes immediately, and each attempt that
    /// passes doubles the wait imposed on the next, from 30 seconds up to a cap of 600.
    /// </summary>
    [HarmonyPatch(typeof(RunUploadService), nameof(RunUploadService.UploadOnce))]
    public static class RankedUploadBackoffPatch
    {
        private const float BaseBackoffSeconds = 30f;
        private const float MaxBackoffSeconds = 600f;

        /// <summary>
        /// Both maps are keyed by run id and live for the whole process. Entries are removed only
        /// when UploadSettled fires for that run.
        /// </summary>
        private static readonly Dictionary<string, float> NextAllowedAt = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> Backoff = new Dictionary<string, float>();
        private static bool _hooked;

        /// <summary>
        /// Trace: at t=0 the call passes, next allowed becomes 30 and backoff becomes 60. At t=10
        /// the original is skipped and a 20-second sleep is returned instead. At t=31 the call
        /// passes, next allowed becomes 91 and backoff becomes 120.
        /// </summary>
        public static bool Prefix(RunUploadService.RunUploadDto dto, ref IEnumerator __result)
        {
            try
            {
                HookSettledOnce();
                if (dto == null) return true;
                string runId = dto.id ?? "";
                // A null dto or an empty id gets no throttling, because there is no key to track
                // it under.
                if (string.IsNullOrEmpty(runId)) return true;

                float now = Time.realtimeSinceStartup;
                float next;
                if (NextAllowedAt.TryGetValue(runId, out next) && now < next)
                {
                    // Returning false makes the caller iterate this sleep coroutine instead of the
                    // upload, so the caller still gets a valid enumerator.
                    __result = Sleep(next - now);
                    return false;
                }

                float cur;
                // A missing entry, or a stored value below the base, restarts the wait at 30
                // seconds.
                if (!Backoff.TryGetValue(runId, out cur) || cur < BaseBackoffSeconds) cur = BaseBackoffSeconds;
                NextAllowedAt[runId] = now + cur;
                Backoff[runId] = Mathf.Min(cur * 2f, MaxBackoffSeconds);
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// Subscribes to UploadSettled lazily, on the first upload call. The flag is set before
        /// subscribing, so a failed subscription is not retried.
        /// </summary>
        private static void HookSettledOnce()
        {
            if (_hooked) return;
            _hooked = true;
            try { RunUploadService.UploadSettled += OnSettled; } catch { }
        }

        /// <summary>
        /// Any settlement, whatever its status, clears that run's throttle so a later upload of the
        /// same id starts fresh.
        /// </summary>
        private static void OnSettled(string runId, string status)
        {
            if (string.IsNullOrEmpty(runId)) return;
            NextAllowedAt.Remove(runId);
            Backoff.Remove(runId);
        }

        /// <summary>
        /// Clamps the wait into the range 1 to 600 seconds. Real time is used, so a paused or
        /// scaled timeScale does not stretch the delay.
        /// </summary>
        private static IEnumerator Sleep(float seconds)
        {
            if (seconds < 1f) seconds = 1f;
            if (seconds > MaxBackoffSeconds) seconds = MaxBackoffSeconds;
            yield return new WaitForSecondsRealtime(seconds);
        }
    }

    /// <summary>
    /// Deterministic draws shared by all racers, derived from the race seed plus a string key and
    /// an integer salt.
    /// </summary>
    internal static class SeedSyncRandom
    {
        /// <summary>
        /// The live race seed is preferred when positive. Otherwise SeedService is used if it
        /// yields a non-zero value. Without either, callers leave the game's own randomness in
        /// place.
        /// </summary>
        public static bool TryGetSeed(out int seed)
        {
            seed = 0;
            try
            {
                RaceInfo race = PcsrLiveRaceGate.CurrentRace;
                if (race != null && race.Seed > 0) { seed = race.Seed; return true; }
            }
            catch { }
            try
            {
                SeedService ss = SeedService.Instance;
                if (ss != null && ss.TryGetSeed(out seed) && seed != 0) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Identifies an object across clients by name and position rounded to whole units, so tiny
        /// float differences between machines still produce the same key. For example, "Spawner" at
        /// (10.4, 2.6, -3.5) gives "Spawner@10,3,-4".
        /// </summary>
        public static string ObjectKey(Component c)
        {
            if (c == null) return "?";
            Vector3 p = c.transform.position;
            return c.gameObject.name + "@" + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.y) + "," + Mathf.RoundToInt(p.z);
        }

        /// <summary>
        /// A fresh System.Random is seeded per call, so the result depends only on seed, key and
        /// salt, never on call order. The value lies in [0, 1).
        /// </summary>
        public static bool TryRoll(string key, int salt, out double value)
        {
            value = 0.0;
            int seed; if (!TryGetSeed(out seed)) return false;
            System.Random rng = new System.Random(WeatherSync.Hash(seed, key, salt, 0));
            value = rng.NextDouble();
            return true;
        }
    }

    /// <summary>
    /// Replaces the ghost-ball spawner's random timer and spawn offset with seeded draws. NextIndex
    /// counts spawns per spawner and salts each draw.
    /// </summary>
    [HarmonyPatch(typeof(GhostBallSpawner))]
    public static class GhostBallSeedPatch
    {
        private static readonly Dictionary<GhostBallSpawner, int> NextIndex = new Dictionary<GhostBallSpawner, int>();
        private static readonly Dictionary<GhostBallSpawner, float> PrevSpawnTime = new Dictionary<GhostBallSpawner, float>();

        private static AccessTools.FieldRef<GhostBallSpawner, float> _currentSpawnTime;

        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        public static void AwakePostfix(GhostBallSpawner __instance)
        {
            try
            {
                if (__instance == null) return;
                NextIndex[__instance] = 0;
                double v;
                if (!SeedSyncRandom.TryRoll(SeedSyncRandom.ObjectKey(__instance) + "|first", 0, out v)) return;
                Vector2 r = __instance.timeBetweenSpawns;
                // Lerp maps the draw into the range. For example, a range of (20, 40) with v=0.25
                // gives 25 seconds.
                CurrentSpawnTime(__instance) = Mathf.Lerp(r.x, r.y, (float)v);
            }
            catch (Exception e) { if (DiagOnce.First("seedspawn.first")) PcsrLog.LogWarning("[PeakCSR] 大幽灵首刷同步异常: " + DiagOnce.Describe(e, "seedspawn.first")); }
        }

        [HarmonyPatch("UpdateSpawning")]
        [HarmonyPrefix]
        public static void UpdateSpawningPrefix(GhostBallSpawner __instance)
        {
            try
            {
                if (__instance == null) return;
                PrevSpawnTime[__instance] = CurrentSpawnTime(__instance);
            }
            catch { }
        }

        [HarmonyPatch("UpdateSpawning")]
        [HarmonyPostfix]
        public static void UpdateSpawningPostfix(GhostBallSpawner __instance)
        {
            try
            {
                if (__instance == null) return;
                float prev;
                if (!PrevSpawnTime.TryGetValue(__instance, out prev)) return;
                // An unchanged timer means no spawn happened this frame, so no draw is consumed
                // and the index stays put.
                if (Mathf.Approximately(prev, CurrentSpawnTime(__instance))) return;

                int n; if (!NextIndex.TryGetValue(__instance, out n)) n = 0;
                double v;
                if (SeedSyncRandom.TryRoll(SeedSyncRandom.ObjectKey(__instance) + "|interval", n, out v))
                {
                    Vector2 r = __instance.timeBetweenSpawns;
                    CurrentSpawnTime(__instance) = Mathf.Lerp(r.x, r.y, (float)v);
                }
                // The index advances even when no seed is available, so later salts stay aligned
                // with the number of spawns.
                NextIndex[__instance] = n + 1;
            }
            catch (Exception e) { if (DiagOnce.First("seedspawn.interval")) PcsrLog.LogWarning("[PeakCSR] 大幽灵刷新间隔同步异常: " + DiagOnce.Describe(e, "seedspawn.interval")); }
        }

        [HarmonyPatch("GetSpawn")]
        [HarmonyPostfix]
        public static void GetSpawnPostfix(GhostBallSpawner __instance, Character target, ref Vector3 __result)
        {
            try
            {
                if (__instance == null || target == null) return;
                int n; if (!NextIndex.TryGetValue(__instance, out n)) n = 0;
                string key = SeedSyncRandom.ObjectKey(__instance) + "|pos";
                double r1, r2;
                // Salts n*2 and n*2+1 give each spawn its own pair of draws without overlapping
                // the next spawn's pair.
                if (!SeedSyncRandom.TryRoll(key, n * 2, out r1)) return;
                if (!SeedSyncRandom.TryRoll(key, n * 2 + 1, out r2)) return;
                // The square root spreads points evenly over the disc. For example, randomization
                // 4, r1=0.25 and r2=0.5 give radius 2 and angle π, so the jitter is (-2, 0, 0).
                double radius = __instance.spawnOffsetRandomization * Math.Sqrt(r1);
                double ang = r2 * Math.PI * 2.0;
                Vector3 jitter = new Vector3((float)(Math.Cos(ang) * radius), 0f, (float)(Math.Sin(ang) * radius));
                // The offset uses world forward, not the target's facing, so every client computes
                // the same point for the same target centre.
                __result = target.Center + Vector3.forward * __instance.spawnOffset + jitter;
            }
            catch (Exception e) { if (DiagOnce.First("seedspawn.pos")) PcsrLog.LogWarning("[PeakCSR] 大幽灵落点同步异常: " + DiagOnce.Describe(e, "seedspawn.pos")); }
        }

        /// <summary>
        /// After every scene load the per-spawner maps are cleared, so spawners from the previous
        /// scene are not kept as keys.
        /// </summary>
        [HarmonyPatch(typeof(SceneManager), "Internal_SceneLoaded")]
        public static class SceneResetPatch
        {
            public static void Postfix()
            {
                GhostBallSeedPatch.Forget();
            }
        }

        /// <summary>
        /// Lazily builds and caches a ref accessor to the private currentSpawnTime field. Assigning
        /// through the returned ref writes the spawner's field directly.
        /// </summary>
        private static ref float CurrentSpawnTime(GhostBallSpawner inst)
        {
            if (_currentSpawnTime == null)
                _currentSpawnTime = AccessTools.FieldRefAccess<GhostBallSpawner, float>("currentSpawnTime");
            return ref _currentSpawnTime(inst);
        }

        public static void Forget()
        {
            NextIndex.Clear();
            PrevSpawnTime.Clear();
        }
    }

    /// <summary>
    /// Position that a watching player's view is centred on. It is the followed racer's ghost when
    /// one can be resolved, otherwise the main camera.
    /// </summary>
    internal static class SpectatorFocus
    {
        public static bool TryGet(out Vector3 position)
        {
            position = Vector3.zero;
            try
            {
                if (!PcsrLiveRaceGate.IsWatchingOthers()) return false;
                // If the followed ghost cannot be located, TryGet falls back to the camera
                // position rather than failing.
                if (TryFollowedTarget(out position)) return true;
                MainCamera cam = MainCamera.instance;
                if (cam == null) return false;
                position = cam.transform.position;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// True only while spectating and when the focus point lies inside the zone's wind bounds.
        /// </summary>
        public static bool IsInside(WindChillZone zone, out Vector3 position)
        {
            position = Vector3.zero;
            if (zone == null) return false;
            if (!TryGet(out position)) return false;
            return zone.windZoneBounds.Contains(position);
        }

        /// <summary>
        /// Resolves the followed steam id to a live slot through the connection's peer table, then
        /// reads that slot's ghost position. The first matching peer decides the result, even if it
        /// has no position yet.
        /// </summary>
        private static bool TryFollowedTarget(out Vector3 position)
        {
            position = Vector3.zero;
            SpectatorService svc = SpectatorService.Instance;
            if (svc == null || !svc.Attached) return false;
            string want = svc.FollowSteamId;
            if (string.IsNullOrEmpty(want)) return false;
            LiveGhostManager mgr = LiveGhostManager.Instance;
            RaceLiveConnection conn = RaceLiveConnection.Instance;
            if (mgr == null || conn == null) return false;

            foreach (KeyValuePair<byte, string> kv in conn.PeerSteamIds)
            {
                if (kv.Value != want) continue;
                Vector3? p = mgr.PositionOf(kv.Key);
                if (!p.HasValue) return false;
                position = p.Value;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Follow-camera distance, adjusted by the scroll wheel.
    /// </summary>
    internal static class SpectatorFollowZoom
    {
        public const float MinOffset = 1.5f;
        public const float MaxOffset = 18.0f;
        public const float Step = 0.9f;

        /// <summary>
        /// -1 is the unset marker. Any non-positive value makes Offset report the default of 9.
        /// </summary>
        private static float _offset = -1f;

        public static float Offset
        {
            get { return (_offset > 0f) ? _offset : 9.0f; }
            set { _offset = Mathf.Clamp(value, MinOffset, MaxOffset); }
        }

        /// <summary>
        /// A positive wheel delta moves the camera closer. For example, offset 9 with delta 0.1
        /// gives 9 - 0.09 = 8.91, which is then clamped into the range 1.5 to 18.
        /// </summary>
        public static void Scroll(float delta)
        {
            Offset = Offset - delta * Step;
        }

        public static void Reset() { _offset = -1f; }
    }

    /// <summary>
    /// Runs after DriveCamera and repositions the spectator rig around the followed ghost at the
    /// zoomable distance.
    /// </summary>
    [HarmonyPatch(typeof(SpectatorService), "DriveCamera")]
    public static class SpectatorFollowZoomPatch
    {
        private static AccessTools.FieldRef<SpectatorService, bool> _attached;
        private static AccessTools.FieldRef<SpectatorService, Transform> _rig;
        private static AccessTools.FieldRef<SpectatorService, float> _pitch;
        private static AccessTools.FieldRef<SpectatorService, float> _yaw;
        private static AccessTools.FieldRef<SpectatorService, int> _followSlot;

        private static bool _logged;

        /// <summary>
        /// Builds the private field accessors on first use. A reflection failure, or any accessor
        /// still null, makes the postfix do nothing.
        /// </summary>
        private static bool EnsureRefs()
        {
            try
            {
                if (_attached == null) _attached = AccessTools.FieldRefAccess<SpectatorService, bool>("_attached");
                if (_rig == null) _rig = AccessTools.FieldRefAccess<SpectatorService, Transform>("_rig");
                if (_pitch == null) _pitch = AccessTools.FieldRefAccess<SpectatorService, float>("_pitch");
                if (_yaw == null) _yaw = AccessTools.FieldRefAccess<SpectatorService, float>("_yaw");
                if (_followSlot == null) _followSlot = AccessTools.FieldRefAccess<SpectatorService, int>("_followSlot");
            }
            catch { return false; }

            return _attached != null && _rig != null && _pitch != null && _yaw != null && _followSlot != null;
        }

        public static void Postfix(SpectatorService __instance)
        {
            try
            {
                if (__instance == null || !__instance.Active) return;
                if (!PcsrLiveRaceGate.IsWatchingOthers()) return;
                if (!EnsureRefs()) return;
                if (!_attached(__instance)) return;
                Transform rig = _rig(__instance);
                if (rig == null) return;
                int slot = _followSlot(__instance);
                LiveGhostManager mgr = LiveGhostManager.Instance;
                // The slot is cast to byte only after the negative check, because negative values
                // mean nothing is being followed.
                if (slot < 0 || mgr == null) return;
                Vector3? pos = mgr.PositionOf((byte)slot);
                if (!pos.HasValue) return;

                float wheel = Input.GetAxis("Mouse ScrollWheel");
                if (Mathf.Abs(wheel) > 0.001f) SpectatorFollowZoom.Scroll(wheel);

                float off = SpectatorFollowZoom.Offset;
                Quaternion orbit = Quaternion.Euler(_pitch(__instance), _yaw(__instance), 0f);
                // The rig sits 4 units up and off units back, rotated by the service's own pitch
                // and yaw. With pitch 0, yaw 0 and offset 9, it ends up at ghost + (0, 4, -9).
                rig.position = pos.Value + orbit * new Vector3(0f, 4.0f, -off);

                if (!_logged)
                {
                    _logged = true;
                    PcsrLog.LogInfo("[PeakCSR] 观战跟随: 已启用滚轮视距调整。");
                }
            }
            catch (Exception e) { if (DiagOnce.First("spectator.follow.zoom")) PcsrLog.LogWarning("[PeakCSR] 观战视距补丁异常: " + DiagOnce.Describe(e, "spectator.follow.zoom")); }
        }

        public static void Forget()
        {
            SpectatorFollowZoom.Reset();
        }
    }

    /// <summary>
    /// After JumpToSlot the spectator is forced into attached follow mode, and zoom returns to its
    /// default for the new target.
    /// </summary>
    [HarmonyPatch(typeof(SpectatorService), "JumpToSlot")]
    public static class SpectatorAutoAttachPatch
    {
        private static AccessTools.FieldRef<SpectatorService, bool> _attached;

        public static void Postfix(SpectatorService __instance)
        {
            try
            {
                if (__instance == null || !__instance.Active) return;
                if (!PcsrLiveRaceGate.IsWatchingOthers()) return;
                if (_attached == null) _attached = AccessTools.FieldRefAccess<SpectatorService, bool>("_attached");
                if (_attached == null) return;
                _attached(__instance) = true;
                SpectatorFollowZoom.Reset();
            }
            catch (Exception e) { if (DiagOnce.First("spectator.follow.attach")) PcsrLog.LogWarning("[PeakCSR] 观战自动附着补丁异常: " + DiagOnce.Describe(e, "spectator.follow.attach")); }
        }
    }

    internal static class SpectatorItemVisibility
    {
        public static bool ForceVisible()
        {
            return PcsrLiveRaceGate.IsWatchingOthers();
        }
    }

    /// <summary>
    /// Re-enables held-item objects on ghosts that Render left inactive, but only while watching
    /// others.
    /// </summary>
    [HarmonyPatch(typeof(LiveGhostManager), "Render")]
    public static class SpectatorGhostItemPatch
    {
        private static bool _logged;

        /// <summary>
        /// The decision is captured before Render runs, so a state change during rendering does not
        /// affect this frame's postfix.
        /// </summary>
        public static void Prefix(out bool __state)
        {
            __state = SpectatorItemVisibility.ForceVisible();
        }

        public static void Postfix(LiveGhostManager __instance, bool __state)
        {
            try
            {
                if (!__state || __instance == null) return;
                int revived;
                ReviveGhostItems(out revived, __instance);
                if (revived > 0 && !_logged)
                {
                    _logged = true;
                    PcsrLog.LogInfo("[PeakCSR] 观战可见性: 已解除手持物品的近距离显示限制。");
                }
            }
            catch (Exception e) { if (DiagOnce.First("spectator.item")) PcsrLog.LogWarning("[PeakCSR] 观战手持物品补丁异常: " + DiagOnce.Describe(e, "spectator.item")); }
        }

        /// <summary>
        /// Reads the private _ghosts map by reflection. If it is not an IDictionary, nothing is
        /// done. Each view's ItemObject that is inactive is turned back on and counted.
        /// </summary>
        private static void ReviveGhostItems(out int revived, LiveGhostManager mgr)
        {
            revived = 0;
            System.Collections.IDictionary ghosts =
                Traverse.Create(mgr).Field("_ghosts").GetValue() as System.Collections.IDictionary;
            if (ghosts == null) return;
            foreach (System.Collections.DictionaryEntry entry in ghosts)
            {
                object view = entry.Value;
                if (view == null) continue;
                Traverse t = Traverse.Create(view);
                GameObject item = t.Field("ItemObject").GetValue<GameObject>();
                if (item == null) continue;
                if (item.activeSelf) continue;
                item.SetActive(true);
                revived++;
            }
        }
    }

    /// <summary>
    /// Decides whether the local player is no longer racing. Spectators are always counted as done.
    /// So is a player whose entry is finished or dnf, or who has no active entry in the race.
    /// </summary>
    public static class SpectatorKickGuard
    {
        public static bool SelfRunOver()
        {
            try
            {
                RaceService svc = RaceService.Instance;
                if (svc == null) return false;
                if (svc.IsSpectator) return true;
                RaceInfo r = svc.CurrentRace;
                // Without race data or a local steam id the answer is false, which keeps the
                // normal ready checks in force.
                if (r == null || r.Participants == null) return false;
                string me = SteamIdentity.GetSteamId64();
                if (string.IsNullOrEmpty(me)) return false;
                for (int i = 0; i < r.Participants.Count; i++)
                {
                    RaceParticipant p = r.Participants[i];
                    if (p == null || p.Removed) continue;
                    if (p.SteamId != me) continue;
                    return p.State == "finished" || p.State == "dnf";
                }
                // Reached only when no entry left in the list belongs to this player.
                return true;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// During a running or counting-down PCSR match, a player who is no longer racing gets a null
    /// not-ready reason, and the original check is skipped.
    /// </summary>
    [HarmonyPatch(typeof(RaceService), "NotReadyReason")]
    public static class SpectatorReadyTimeoutPatch
    {
        private static bool _logged;

        public static bool Prefix(ref string __result)
        {
            try
            {
                if (!PcsrLiveRaceGate.IsPcsrRoom()) return true;
                RaceInfo r = PcsrLiveRaceGate.CurrentRace;
                if (r == null) return true;
                if (r.Status != "running" && r.Status != "countdown") return true;
                if (!MatchTeardownService.IsInMatchScene()) return true;
                if (!SpectatorKickGuard.SelfRunOver()) return true;

                __result = null;
                if (!_logged)
                {
                    _logged = true;
                    PcsrLog.LogInfo("[PeakCSR] 观战防踢: 本机已不跑图, 就绪超时判定改为直接通过。");
                }
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// Drops non-ban kick notices for a watching player in a running PCSR race. Bans and internal
    /// actions always reach the original handler.
    /// </summary>
    [HarmonyPatch(typeof(RaceService), nameof(RaceService.OnKicked))]
    public static class SpectatorKickSwallowPatch
    {
        public static bool Prefix(string __0)
        {
            try
            {
                if (__0 == "ban") return true;
                if (PcsrInternalAction.IsActive) return true;
                if (!PcsrLiveRaceGate.IsPcsrRoom()) return true;
                if (!PcsrLiveRaceGate.IsWatchingOthers()) return true;
                RaceInfo r = PcsrLiveRaceGate.CurrentRace;
                if (r == null) return true;
                if (r.Status != "running") return true;
                PcsrLog.LogWarning("[PeakCSR] 已忽略对观战者的移出通知 (方式=" + (__0 ?? "?")
                    + ", 房间=" + r.InviteCode + ", 状态=" + r.Status + ")。");
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// In racer view, placement visuals from other slots are suppressed, while the player's own
    /// slot goes through. Slot 255 is always passed to the original.
    /// </summary>
    [HarmonyPatch(typeof(GhostPlacements), "OnPlaced")]
    public static class RivalPlacementHiddenPatch
    {
        private static bool _logged;

        public static bool Prefix(byte slot)
        {
            try
            {
                if (slot == 255) return true;
                if (!PcsrLiveRaceGate.IsRacerView()) return true;

                RaceLiveConnection conn = RaceLiveConnection.Instance;
                // If the local slot is unknown (-1), every slot other than 255 is suppressed.
                int mine = (conn != null) ? conn.MySlot : -1;
                if (mine >= 0 && slot == (byte)mine) return true;

                if (!_logged)
                {
                    _logged = true;
                    PcsrLog.LogInfo("[PeakCSR] 观战可见性: 参赛者视角已拦截对手摆放物可视化。");
                }
                return false;
            }
            catch (Exception e) { if (DiagOnce.First("spectator.leak.place")) PcsrLog.LogWarning("[PeakCSR] 对手摆放物拦截补丁异常: " + DiagOnce.Describe(e, "spectator.leak.place")); return true; }
        }
    }

    /// <summary>
    /// While watching others in a PCSR room, the timer overlay is told that no control input was
    /// detected, and its own check is skipped.
    /// </summary>
    [HarmonyPatch(typeof(TimerOverlay), "ControlInputDetected")]
    public static class SpectatorTimerInputGuardPatch
    {
        public static bool Prefix(ref bool __result)
        {
            try
            {
                if (!PcsrLiveRaceGate.IsPcsrRoom()) return true;
                if (!PcsrLiveRaceGate.IsWatchingOthers()) return true;
                __result = false;
                return false;
            }
            catch (Exception e) { if (DiagOnce.First("spectator.leak.input")) PcsrLog.LogWarning("[PeakCSR] 观战输入屏蔽补丁异常: " + DiagOnce.Describe(e, "spectator.leak.input")); return true; }
        }
    }
}
