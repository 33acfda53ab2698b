/*
 * Reads the item names in the game's ItemDatabase through reflection and compares them with
 * VanillaItemBaseline for the running game version, writing results only to the log.
 * ItemDatabaseSnapshotDriver.Tick polls the active scene at 4 Hz, waits about a second after a
 * Level_ scene becomes active, then calls CaptureOnce once for that scene. Leaving Level_ scenes
 * after a capture, or switching to another Level_ scene, resets the driver and also
 * ItemSpawnAudit. When the version has no baseline, CaptureOnce logs a one-line fragment from
 * ExportBucketJson for filling one in. ReadItemNames prefers the itemLookup dictionary and falls
 * back to the Objects list; every path yields an empty result instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using RankedPeak.Services;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakCSR
{
    /// <summary>
    /// 原版道具数据库快照: 读出 ItemDatabase 的道具名字清单, 与当前游戏版本的基线比对。
    /// 只写日志, 不做判定, 不上报网络。
    /// </summary>
    public static class ItemDatabaseSnapshot
    {
        /// <summary>
        /// Caps how many unknown names are listed in the warning; the full count is still reported.
        /// </summary>
        private const int MaxLoggedNames = 40;

        /// <summary>
        /// 返回一段可直接贴进 buckets 的数据片 (带外层引号和冒号), 不含换行。
        /// 读不到或失败都返回空串, 绝不抛异常。
        /// </summary>
        public static string ExportBucketJson()
        {
            try
            {
                List<string> names = ReadItemNames();
                if (names.Count == 0) return "";

                // A case-insensitive sort makes the fragment the same whatever order the database
                // enumerates in.
                names.Sort(StringComparer.OrdinalIgnoreCase);

                string version = "";
                try { version = MapCatalog.GameVersion ?? ""; } catch { }
                version = VanillaItemBaseline.SanitizeGameVersion(version);
                if (string.IsNullOrEmpty(version)) version = "unknown";

                StringBuilder sb = new StringBuilder();
                // Example with two items and no usable version: "unknown": {"count": 2, "names":
                // ["Apple", "Rope"]}
                sb.Append('"').Append(version).Append("\": {");
                sb.Append("\"count\": ").Append(names.Count).Append(", ");
                sb.Append("\"names\": [");
                for (int i = 0; i < names.Count; i++)
                {
                    if (i != 0) sb.Append(", ");
                    sb.Append('"').Append(names[i]).Append('"');
                }
                sb.Append("]}");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 导出原版道具基线失败: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// 读场景里的 ItemDatabase, 把道具名字清单与基线比对并写进日志。幂等由调用方保证。
        /// 失败时只写日志, 不抛异常。
        /// </summary>
        public static void CaptureOnce()
        {
            try
            {
                List<string> names = ReadItemNames();
                if (names.Count == 0)
                {
                    PcsrLog.LogInfo("[PeakCSR] 道具数据库快照: 场景内读不到 ItemDatabase, 跳过。");
                    return;
                }

                string version = "";
                // Check receives the raw version string; only ExportBucketJson sanitizes its own
                // copy.
                try { version = MapCatalog.GameVersion ?? ""; } catch { }

                // 当场拿名单比一次基线。
                List<string> unknown;
                VanillaItemBaseline.Verdict verdict =
                    VanillaItemBaseline.Check(version, names, out unknown);
                if (verdict == VanillaItemBaseline.Verdict.Unavailable)
                {
                    PcsrLog.LogInfo("[PeakCSR] 道具数据库快照: 版本 " + version + " 无对应基线, 跳过判定"
                        + " (本次共 " + names.Count + " 个道具)。");
                    // 没有基线时把当前版本的清单落成一行, 以便回填。
                    string bucket = ExportBucketJson();
                    if (!string.IsNullOrEmpty(bucket))
                        PcsrLog.LogInfo("[PeakCSR] 原版道具基线导出 (单行, 直接粘进 buckets): " + bucket);
                    return;
                }

                // Any verdict other than Unavailable or Clean falls through and is reported as
                // unknown names.
                if (verdict == VanillaItemBaseline.Verdict.Clean)
                {
                    PcsrLog.LogInfo("[PeakCSR] 道具数据库快照: " + names.Count + " 个道具全部命中基线。");
                    return;
                }

                int shown = 0;
                List<string> sample = new List<string>();
                // Both i and shown advance together, so shown equals the sample size. Example: 55
                // unknown names list the first 40 followed by " ...".
                for (int i = 0; i < unknown.Count && shown < MaxLoggedNames; i++, shown++)
                    sample.Add(unknown[i]);

                PcsrLog.LogWarning("[PeakCSR] 道具数据库快照: 有 " + unknown.Count
                    + " 个名字不在基线中 (L0 观察, 不判定): "
                    + string.Join(", ", sample.ToArray())
                    + (unknown.Count > shown ? " ..." : ""));
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 道具数据库快照失败 (不影响对局): " + ex.Message);
            }
        }

        private static List<string> ReadItemNames()
        {
            List<string> found = new List<string>();
            try
            {
                // Looked up by simple name in the assembly that defines Character, so only a
                // namespace-less type there is found.
                Type dbType = FindType("ItemDatabase");
                if (dbType == null) return found;

                // 先读单例上的 itemLookup, 取不到再读 Objects 列表。
                FieldInfo lookupField = dbType.GetField("itemLookup",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // FlattenHierarchy lets a static Instance property declared on a base type be
                // found as well.
                object singleton = GetSingletonInstance(dbType);
                if (lookupField != null && singleton != null)
                {
                    IDictionary dict = lookupField.GetValue(singleton) as IDictionary;
                    if (dict != null && dict.Count > 0)
                    {
                        // Names come from the dictionary's values; the keys are not read.
                        foreach (object item in dict.Values)
                        {
                            string nm = ReadItemName(item);
                            if (nm.Length > 0) found.Add(nm);
                        }
                        // Returns early only if at least one name was read; otherwise it falls
                        // through to the Objects list.
                        if (found.Count > 0) return found;
                    }
                }

                FieldInfo listField = dbType.GetField("Objects",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (listField != null && singleton != null)
                {
                    IEnumerable list = listField.GetValue(singleton) as IEnumerable;
                    if (list != null)
                    {
                        foreach (object item in list)
                        {
                            string nm = ReadItemName(item);
                            if (nm.Length > 0) found.Add(nm);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 读取道具数据库失败: " + ex.Message);
            }
            return found;
        }

        private static string ReadItemName(object item)
        {
            try
            {
                if (item == null) return "";
                Component c = item as Component;
                // A Component yields its GameObject's name and any other Unity object its own
                // name. Non-Unity values give "".
                if (c != null) return c.gameObject != null ? c.gameObject.name ?? "" : "";
                UnityEngine.Object o = item as UnityEngine.Object;
                if (o != null) return o.name ?? "";
            }
            catch { }
            return "";
        }

        private static object GetSingletonInstance(Type dbType)
        {
            try
            {
                PropertyInfo pi = dbType.GetProperty("Instance",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                return pi != null ? pi.GetValue(null) : null;
            }
            catch { return null; }
        }

        private static Type FindType(string name)
        {
            // Passing false makes GetType return null instead of throwing when the type is absent.
            try { return typeof(Character).Assembly.GetType(name, false); } catch { return null; }
        }
    }

    /// <summary>
    /// 比赛场景内的触发器: 进入 Level_ 场景约一秒后抓一次快照,
    /// 换场景或离开比赛场景时复位。不写网络, 不做判定, 只写日志。
    /// </summary>
    public static class ItemDatabaseSnapshotDriver
    {
        /// <summary>
        /// Set when a capture starts and blocks further captures until Reset.
        /// </summary>
        private static bool _capturedThisMatch;
        /// <summary>
        /// -1 means no delayed attempt has been scheduled yet.
        /// </summary>
        private static float _nextAttempt = -1f;
        private static string _lastSceneName = "";
        private static float _nextScenePoll = -1f;

        // 场景轮询压到 4 Hz。
        private const float ScenePollSeconds = 0.25f;

        public static void Tick()
        {
            try
            {
                float now = Time.realtimeSinceStartup;
                if (now < _nextScenePoll) return;
                _nextScenePoll = now + ScenePollSeconds;

                Scene scene = SceneManager.GetActiveScene();
                string sceneName = scene.IsValid() && scene.name != null ? scene.name : "";
                if (!sceneName.StartsWith("Level_", StringComparison.Ordinal))
                {
                    // Leaving the Level_ scenes resets state only if a capture already happened.
                    if (_capturedThisMatch) Reset();
                    _lastSceneName = sceneName;
                    return;
                }

                // Moving directly from one Level_ scene to another after a capture starts a fresh
                // cycle for the new scene.
                if (_capturedThisMatch && sceneName != _lastSceneName) Reset();
                _lastSceneName = sceneName;
                if (_capturedThisMatch) return;
                // Example: entering at t=20.0 schedules the attempt for 21.0, and the first poll
                // at or after 21.0 captures.
                if (_nextAttempt < 0f)
                {
                    // 给数据库至少一点时间来建立, 避免进场第一帧就读到空壳。
                    _nextAttempt = Time.realtimeSinceStartup + 1f;
                    return;
                }
                if (Time.realtimeSinceStartup < _nextAttempt) return;

                // The flag is set before capturing, so a capture that fails is not retried on
                // every poll.
                _capturedThisMatch = true;
                ItemDatabaseSnapshot.CaptureOnce();
            }
            catch { }
        }

        public static void Reset()
        {
            _capturedThisMatch = false;
            _nextAttempt = -1f;
            // 顺带清掉上一局的生成审计记录。
            ItemSpawnAudit.Reset();
        }
    }
}
