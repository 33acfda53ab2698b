/*
 * Holds per-game-version sets of original item names and judges a run's item names against them.
 * EnsureLoaded fills the shared static buckets once, trying the disk file first and the embedded
 * JSON second. Until a load succeeds, it retries at most every five seconds. Check looks up the
 * bucket by sanitized version and returns Unavailable instead of a verdict whenever no data
 * applies. A separate name set lets callers report each unknown name once until ResetReported
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace PeakCSR
{
    /// <summary>
    /// 游戏版本号分桶的「原版道具基线」, 模组道具校验的本地基础.
    /// 基线按游戏版本号分桶存「原版道具名」— 局内出现基线外的道具名 → 判可疑。
    /// 基线文件 = 插件目录 vanilla-items.json, 缺失时回落到内嵌资源; 都不可用 / 解析失败不
    /// 产生任何判定 (不误判)。
    /// </summary>
    public static class VanillaItemBaseline
    {
        private const string FileName = "vanilla-items.json";
        /// <summary>
        /// Keyed by the sanitized version string and compared case-insensitively; only non-empty
        /// name sets are ever stored, and every parse attempt clears the dictionary first.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> _buckets = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only by a successful TryParse; once it is true, EnsureLoaded never reads again.
        /// </summary>
        private static bool _loaded;

        /// <summary>内嵌资源名: 基线 JSON 作为嵌入资源随程序集发行。插件优先读磁盘文件, 缺失时回落到此处。</summary>
        public const string EmbeddedResourceName = "PeakCSR.vanilla-items.json";
        // 读盘重试节流: 失败后每 5s 才重试一次。
        private const int RetryIntervalMs = 5000;
        /// <summary>
        /// Zero means no attempt has been made yet, so the first call always tries; a later call
        /// within 5000 ms of the last attempt returns at once.
        /// </summary>
        private static long _lastAttemptTicks;

        /// <summary>上次尝试或成功解析的来源 (路径或「内嵌资源」), 供诊断使用。</summary>
        private static string _loadedPath = "";

        public static void EnsureLoaded(string pluginDirOrFilePath)
        {
            if (_loaded) return;
            long now = Environment.TickCount;
            // Environment.TickCount counts milliseconds, so the difference compares directly with
            // RetryIntervalMs.
            if (_lastAttemptTicks != 0 && now - _lastAttemptTicks < RetryIntervalMs) return;
            _lastAttemptTicks = now;
            string path = ResolveDiskPath(pluginDirOrFilePath);
            // Records the attempted path for the final warning; a successful parse replaces it
            // with its own source label.
            _loadedPath = path ?? "";
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                try
                {
                    // A file that parses but yields no usable bucket returns false here and falls
                    // through to the embedded copy, just as a read exception does.
                    if (TryParse(File.ReadAllText(path), path)) return;
                }
                catch (Exception e)
                {
                    PcsrLog.LogWarning("[PeakCSR] 原版道具基线读取失败 (" + path + "): " + e.Message);
                }
            }
            // 磁盘文件缺失/不可读/无有效桶时, 再试内嵌资源。
            if (TryParseEmbedded()) return;

            // 磁盘与内嵌都不可用: 日志级 Warning + 只警告一次。
            if (!_missingLogged)
            {
                // The flag limits the unavailable warning to one per process, while load attempts
                // keep repeating every five seconds.
                _missingLogged = true;
                PcsrLog.LogWarning("[PeakCSR] 原版道具基线在磁盘与内嵌资源中均不可用 ("
                    + (string.IsNullOrEmpty(_loadedPath) ? "?" : _loadedPath) + "), 道具校验将不产生任何判定。请重装本模组版本。");
            }
        }

        private static bool _missingLogged;

        /// <summary>
        /// 磁盘上的候选基线路径: 目录 → 目录\vanilla-items.json, 否则原样当文件路径; 未给出时返回空串。
        /// </summary>
        public static string ResolveDiskPath(string pathOrDir)
        {
            if (!string.IsNullOrEmpty(pathOrDir))
            {
                // If the existence check throws, the input is treated as a file path.
                try { if (Directory.Exists(pathOrDir)) return Path.Combine(pathOrDir, FileName); } catch { }
                return pathOrDir;
            }
            return "";
        }

        private static bool TryParseEmbedded()
        {
            try
            {
                System.Reflection.Assembly asm = typeof(VanillaItemBaseline).Assembly;
                using (Stream s = asm.GetManifestResourceStream(EmbeddedResourceName))
                {
                    // A missing resource gives a null stream, which counts as unavailable rather
                    // than as an error.
                    if (s == null) return false;
                    using (StreamReader reader = new StreamReader(s))
                    {
                        return TryParse(reader.ReadToEnd(), "内嵌资源");
                    }
                }
            }
            catch (Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] 读取内嵌道具基线失败: " + e.Message);
                return false;
            }
        }

        private static bool TryParse(string text, string source)
        {
            // Clearing first means a failed or empty parse leaves no buckets from an earlier
            // source.
            _buckets.Clear();
            try
            {
                JObject root = JObject.Parse(text);
                // Two layouts are accepted: an object of named buckets, each holding a names
                // array, or a single flat object with gameVersion and names.
                JObject buckets = root["buckets"] as JObject;
                if (buckets != null)
                {
                    foreach (KeyValuePair<string, JToken> kv in buckets)
                    {
                        HashSet<string> names = ReadNames(kv.Value as JObject);
                        if (names != null && names.Count > 0)
                        {
                            // 桶键按规格化后的版本号建, 规格化为空时用原键。
                            string key = SanitizeGameVersion(kv.Key);
                            // When two keys sanitize to the same version, such as 1.2.3 and
                            // 1.2.3-fix, the later bucket overwrites the earlier one.
                            if (string.IsNullOrEmpty(key)) key = kv.Key;
                            _buckets[key] = names;
                        }
                    }
                }
                else
                {
                    // 兼容扁平结构: { "gameVersion": "3.4.1-camp-fix", "names": ["..."] }
                    string gameVersion = (string)root["gameVersion"];
                    HashSet<string> names = ReadNames(root);
                    if (!string.IsNullOrEmpty(gameVersion) && names != null && names.Count > 0)
                    {
                        string key = SanitizeGameVersion(gameVersion);
                        if (string.IsNullOrEmpty(key)) key = gameVersion;
                        _buckets[key] = names;
                    }
                }
            }
            catch (Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] 原版道具基线解析失败 (" + source + "), 道具校验不产生判定: " + e.Message);
                _buckets.Clear();
                return false;
            }
            // An empty result counts as a failure, so EnsureLoaded keeps retrying and Check keeps
            // answering Unavailable.
            if (_buckets.Count == 0)
            {
                PcsrLog.LogInfo("[PeakCSR] 原版道具基线文件存在, 但还没有任何版本桶 (道具校验暂不判定, 进对局后会自动导出可粘贴的桶)。来源=" + source);
                return false;
            }
            _loaded = true;
            _loadedPath = source;
            PcsrLog.LogInfo("[PeakCSR] 原版道具基线已加载: " + _buckets.Count + " 个版本桶 [" + string.Join(", ", new List<string>(_buckets.Keys).ToArray()) + "] 来源=" + source);
            return true;
        }

        private static HashSet<string> ReadNames(JObject bucket)
        {
            if (bucket == null) return null;
            JArray arr = bucket["names"] as JArray;
            if (arr == null) return null;
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < arr.Count; i++)
            {
                // Baseline entries are only trimmed here; the (Clone) suffix is removed from run
                // items by Normalize, not from baseline names.
                string n = (string)arr[i];
                if (!string.IsNullOrEmpty(n)) set.Add(n.Trim());
            }
            return set;
        }

        /// <summary>
        /// 规格化游戏版本号 (用作 bucket 键): 只保留开头的数字与点 (至多三段 X.Y.Z), 去掉末尾多余的点;
        /// 开头不是数字时原样返回 (已去首尾空白)。
        /// </summary>
        public static string SanitizeGameVersion(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            string t = raw.Trim();
            // keep is the length of the prefix accepted so far; dots limits the prefix to three
            // numeric parts.
            int keep = 0, dots = 0;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c >= '0' && c <= '9')
                    keep = i + 1;
                else if (c == '.' && dots < 2)
                {
                    dots++;
                    keep = i + 1;
                }
                else
                    break;
            }
            while (keep > 0 && t[keep - 1] == '.') keep--;
            if (keep == 0) return t;
            return t.Substring(0, keep);
        }

        public enum Verdict { Unavailable, Clean, Suspicious }

        /// <summary>
        /// 按游戏版本号取桶, 判定本地名单. gameVersion 为空或无对应桶 → Unavailable, *没有数据时不给判决*;
        /// itemNames = null → Clean。名单含基线外名字 → Suspicious, unknown 收集具体名字。
        /// </summary>
        public static Verdict Check(string gameVersion, IEnumerable<string> itemNames, out List<string> unknown)
        {
            unknown = new List<string>();
            if (string.IsNullOrEmpty(gameVersion)) return Verdict.Unavailable;
            // 桶按规格化版本号建, 校验侧先规格化再查桶, 查不到再用原值试一次。
            string bucketKey = SanitizeGameVersion(gameVersion);
            HashSet<string> known;
            // The trimmed raw version is tried second, which matches a bucket that was stored
            // under its raw key.
            if (string.IsNullOrEmpty(bucketKey) || !_buckets.TryGetValue(bucketKey, out known))
            {
                if (!_buckets.TryGetValue(gameVersion.Trim(), out known))
                    return Verdict.Unavailable; // 本地不认这个版本 → 没基线
            }
            if (known == null || known.Count == 0) return Verdict.Unavailable;

            // Null names mean there is nothing to check and yield Clean, whereas an unknown
            // version has already yielded Unavailable above.
            if (itemNames == null) return Verdict.Clean;

            bool hasUnknown = false;
            foreach (string raw in itemNames)
            {
                // Empty names are skipped; an unknown name seen twice is added to unknown twice.
                string n = Normalize(raw);
                if (n.Length == 0) continue;
                if (!known.Contains(n))
                {
                    hasUnknown = true;
                    unknown.Add(n);
                }
            }
            if (!hasUnknown) return Verdict.Clean;
            return Verdict.Suspicious;
        }

        /// <summary>道具名归一化: 去首尾空白 / 去行尾 (Clone)。大小写由桶的比较器忽略。</summary>
        public static string Normalize(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            string t = name.Trim();
            // Only one trailing (Clone) is removed, case-insensitively, so Rope (Clone) becomes
            // Rope.
            if (t.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                t = t.Substring(0, t.Length - "(Clone)".Length).Trim();
            return t;
        }

        /// <summary>
        /// 已知非法道具名去重: true = 第一次见到该名字, false = 已报过。
        /// </summary>
        public static bool MarkReported(string name)
        {
            // Empty names are never marked and always return false; the set ignores case, so Rope
            // and rope count as the same name.
            if (string.IsNullOrEmpty(name)) return false;
            return _reportedNames.Add(name);
        }

        /// <summary>进局/换局时清一次.</summary>
        public static void ResetReported()
        {
            _reportedNames.Clear();
        }

        /// <summary>至少一本版本桶已加载 (供只告警一次的配置提示/诊断)。</summary>
        public static bool HasAnyBucket { get { return _buckets.Count > 0; } }

        // ─ 内部状态 ────────────────────────────────────────
        private static readonly HashSet<string> _reportedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
