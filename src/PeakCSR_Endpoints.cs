#if DLL_BUILD
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Newtonsoft.Json.Linq;
using RankedPeak.Services;
using UnityEngine;
using UnityEngine.Networking;

namespace PeakCSR
{
    /// <summary>
    /// 云端接入点 (primary / fallback) 解析器。
    ///
    /// 解析优先级：
    ///   1) 已落盘的云端接入点缓存 (<see cref="PcsrDataPaths.Resolve"/>)  —— 启动期 Bootstrap 同步读取。
    ///   2) 周期性拉取：优先向当前云端 API 根请求 <c>/api/endpoints</c>；失败时回退到旧的 raw.githubusercontent 链路。
    ///   3) 缓存过期 (&gt; 10 分钟) 自动后台重新拉取，无需重启游戏即可吃到最新链路。
    /// </summary>
    public static class CloudEndpointResolver
    {
        /// <summary>
        /// 服务端下发的 relay 列表 (用于 AUTO 多链路)。
        /// </summary>
        private static readonly List<string> _cachedRelays = new List<string>();

        private const string EndpointsPath = "/api/endpoints";
        private const string LegacyRawUrl = "https://raw.githubusercontent.com/example-owner/PeakCSR/main/shared/cloud-endpoints.json";
        private const int FetchTimeoutSeconds = 20;
        private const float ResolvedTtlSeconds = 600f;  // 10 分钟

        private static string _cachedPrimary;
        private static string _cachedFallback;
        private static float _cachedAt = -999f;
        private static bool _fetchInFlight;

        private const string CacheFileName = "cloud-endpoints.cache.json";

        private static string CachePathForRead
        {
            get { try { return PcsrDataPaths.Resolve(CacheFileName); } catch { return null; } }
        }

        private static string CachePathForWrite
        {
            get { try { return PcsrDataPaths.PrepareSave(CacheFileName); } catch { return null; } }
        }

        /// <summary>当前生效的 primary 接入点 (缓存命中即返回，否则内置默认)。</summary>
        public static string Primary
        {
            get
            {
                RefreshIfStale();
                if (!string.IsNullOrEmpty(_cachedPrimary)) return _cachedPrimary;
                return "https://pcsr.example";
            }
        }

        /// <summary>当前生效的 fallback 接入点。</summary>
        public static string Fallback
        {
            get
            {
                RefreshIfStale();
                if (!string.IsNullOrEmpty(_cachedFallback)) return _cachedFallback;
                return "https://pcsr-ladder.example";
            }
        }

        /// <summary>
        /// AUTO 阶梯：下发的 relay 列表 + primary + fallback，依次尝试。
        /// </summary>
        public static List<string> AutoChannels()
        {
            RefreshIfStale();
            var list = new List<string>();
            AddUnique(list, _cachedRelays);
            AddUnique(list, Primary);
            AddUnique(list, Fallback);
            AddUnique(list, "https://pcsr.example");
            return list;
        }

        private static void AddUnique(List<string> list, IEnumerable<string> items)
        {
            if (items == null) return;
            foreach (string raw in items)
            {
                string u = SanitizeUrl(raw);
                if (string.IsNullOrEmpty(u)) continue;
                bool dup = false;
                for (int i = 0; i < list.Count; i++)
                {
                    if (string.Equals(list[i], u, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                }
                if (!dup) list.Add(u);
            }
        }

        private static void AddUnique(List<string> list, string item)
        {
            if (string.IsNullOrEmpty(item)) return;
            AddUnique(list, new[] { item });
        }

        /// <summary>游戏启动时同步调用一次，读取本地缓存（如有）。</summary>
        public static void Bootstrap()
        {
            // 启动期只读取本地缓存；联网刷新交给 RefreshIfStale 在第一次访问 Primary/Fallback 时启动。
            try { LoadDiskCache(); }
            catch (Exception e) { PcsrLog.LogWarning("[PeakCSR] 读取云端接入点缓存失败: " + e.Message); }
        }

        /// <summary>如果缓存已经超过 10 分钟就后台刷新一次。</summary>
        public static void RefreshIfStale()
        {
            if (_fetchInFlight) return;
            if (Time.realtimeSinceStartup - _cachedAt < ResolvedTtlSeconds) return;
            _cachedAt = Time.realtimeSinceStartup;
            try
            {
                CloudEndpointFetchHost.Ensure();
                _fetchInFlight = true;
                CloudEndpointFetchHost.Instance.StartCoroutine(FetchRoutine());
            }
            catch (Exception e)
            {
                _fetchInFlight = false;
                PcsrLog.LogWarning("[PeakCSR] 启动云端接入点拉取失败: " + e.Message);
            }
        }

        private static IEnumerator FetchRoutine()
        {
            string cloudBase = "";
            try
            {
                if (Plugin.Instance != null && Plugin.Instance.CloudApiUrl != null)
                    cloudBase = (Plugin.Instance.CloudApiUrl.Value ?? "").Trim().TrimEnd('/');
            }
            catch { }
            if (string.IsNullOrEmpty(cloudBase)) cloudBase = "https://pcsr.example".TrimEnd('/');

            bool applied = false;

            // 1) 向当前云端 API 根查询其下发的 endpoint 列表
            if (!string.IsNullOrEmpty(cloudBase))
            {
                using (var req = UnityWebRequest.Get(cloudBase + EndpointsPath))
                {
                    req.timeout = FetchTimeoutSeconds;
                    req.SetRequestHeader("X-Pcsr-Client", "unity/0.6.30");
                    yield return req.SendWebRequest();
                    applied = TryApply(req, "服务端下发");
                }
            }

            // 2) 旧链路回退
            if (!applied)
            {
                using (var req = UnityWebRequest.Get(LegacyRawUrl))
                {
                    req.timeout = FetchTimeoutSeconds;
                    yield return req.SendWebRequest();
                    TryApply(req, "GitHub Raw");
                }
            }

            _fetchInFlight = false;
        }

        private static bool TryApply(UnityWebRequest req, string source)
        {
            if (req == null) return false;
            if (req.result != UnityWebRequest.Result.Success || req.downloadHandler == null)
            {
                PcsrLog.LogInfo("[PeakCSR] 云端接入点(" + source + ")拉取失败: " + req.error);
                return false;
            }
            try
            {
                ApplyRemoteJson(req.downloadHandler.text, persist: true);
                return true;
            }
            catch (Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] 解析云端接入点(" + source + ")失败: " + e.Message);
                return false;
            }
        }

        private static void ApplyRemoteJson(string json, bool persist)
        {
            if (string.IsNullOrEmpty(json)) return;
            JObject obj;
            try { obj = JObject.Parse(json); }
            catch (Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] 云端接入点 JSON 格式错误: " + e.Message);
                return;
            }
            string newPrimary = SanitizeUrl(Str(obj, "primary"));
            string newFallback = SanitizeUrl(Str(obj, "fallback"));
            bool changed = false;
            if (!string.IsNullOrEmpty(newPrimary) && !string.Equals(newPrimary, _cachedPrimary, StringComparison.OrdinalIgnoreCase))
            {
                _cachedPrimary = newPrimary;
                changed = true;
            }
            if (!string.IsNullOrEmpty(newFallback) && !string.Equals(newFallback, _cachedFallback, StringComparison.OrdinalIgnoreCase))
            {
                _cachedFallback = newFallback;
                changed = true;
            }
            // 上游下发的 relay 列表 (用于 AUTO 多链路)
            var relays = obj["relays"] as JArray;
            if (relays != null)
            {
                var next = new List<string>();
                for (int i = 0; i < relays.Count; i++)
                {
                    string u = SanitizeUrl(relays[i] != null ? relays[i].ToString() : "");
                    if (!string.IsNullOrEmpty(u)) next.Add(u);
                }
                if (!SequenceEqual(_cachedRelays, next))
                {
                    _cachedRelays.Clear();
                    _cachedRelays.AddRange(next);
                    changed = true;
                }
            }

            if (changed)
                PcsrLog.LogInfo("[PeakCSR] 云端接入点已更新: primary=" + _cachedPrimary + " fallback=" + _cachedFallback);

            if (persist) SaveDiskCache();
        }

        private static string SanitizeUrl(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            string s = raw.Trim();
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return "";

            // Strip an "/api/..." path suffix
            int cutPos = s.IndexOf("/api/", StringComparison.OrdinalIgnoreCase);
            if (cutPos > 0) s = s.Substring(0, cutPos);
            s = s.TrimEnd('/');
            if (s.Substring(s.IndexOf("://") + 3).Length == 0) return "";
            return s;
        }

        private static bool SequenceEqual(List<string> a, List<string> b)
        {
            if (a == null || b == null) return a == b;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        private static string Str(JToken t, string key)
        {
            if (t == null) return "";
            var v = t[key];
            if (v == null || v.Type == JTokenType.Null) return "";
            try { return v.ToString(); } catch { return ""; }
        }

        // ---------- 磁盘缓存 ----------
        private static void LoadDiskCache()
        {
            string path = CachePathForRead;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            try
            {
                string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                ApplyRemoteJson(json, persist: false);
            }
            catch (Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] 云端接入点缓存损坏已忽略: " + e.Message);
            }
        }

        private static void SaveDiskCache()
        {
            string path = CachePathForWrite;
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                var relays = new JArray();
                for (int i = 0; i < _cachedRelays.Count; i++) relays.Add(_cachedRelays[i]);
                var payload = new JObject
                {
                    ["primary"] = _cachedPrimary ?? "",
                    ["fallback"] = _cachedFallback ?? "",
                    ["relays"] = relays,
                    ["savedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                File.WriteAllText(path, payload.ToString(), System.Text.Encoding.UTF8);
            }
            catch (Exception e)
            {
                PcsrLog.LogInfo("[PeakCSR] 写入接入点缓存失败(不影响运行): " + e.Message);
            }
        }
    }

    /// <summary>
    /// 用来挂载云端接入点拉取协程的隐藏 MonoBehaviour。
    /// </summary>
    public sealed class CloudEndpointFetchHost : MonoBehaviour
    {
        public static CloudEndpointFetchHost Instance { get; private set; }

        public static void Ensure()
        {
            if (Instance != null) return;
            var go = new GameObject("PeakCSR_EndpointFetch");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<CloudEndpointFetchHost>();
        }

        private void Awake() { Instance = this; }
    }
}
#endif
