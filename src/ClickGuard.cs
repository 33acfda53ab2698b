/*
 * Rate-limits local clicks per string key: Allow returns true at most once per cooldown window for
 * each key, timed with realtimeSinceStartup, and the table of last-allowed times is pruned once it
 * grows past 256 keys.
 */
using System;
using System.Collections.Generic;
using RankedPeak;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// 本地点击冷却: 同一个键在冷却期内只放行一次。
    /// </summary>
    public static class ClickGuard
    {
        private static readonly Dictionary<string, float> LastAllowedAt = new Dictionary<string, float>(StringComparer.Ordinal);

        // 键数上限, 防止字典无界增长。
        private const int MaxKeys = 256;

        public static bool Allow(string key, float cooldownSeconds)
        {
            if (string.IsNullOrEmpty(key)) return true;
            // An empty key or a cooldown of zero or less is always allowed and never recorded.
            if (cooldownSeconds <= 0f) return true;

            float now = Time.realtimeSinceStartup;
            float last;
            // Example with a 2 s cooldown: allowed at 10.0, refused at 11.5, allowed at 12.0.
            // Refused calls do not move the timestamp.
            if (LastAllowedAt.TryGetValue(key, out last) && now - last < cooldownSeconds)
                return false;

            LastAllowedAt[key] = now;
            TrimIfNeeded(now);
            return true;
        }

        // 同一个按钮要按目标分冷却, 不能只靠功能键。
        public static bool Allow(string key, string target, float cooldownSeconds)
        {
            if (string.IsNullOrEmpty(target)) return Allow(key, cooldownSeconds);
            // Uses the composite key "key|target". Reset(key) clears only the plain key, not these
            // composite entries.
            return Allow(key + "|" + target, cooldownSeconds);
        }

        /// <summary>清掉某个键的冷却。</summary>
        public static void Reset(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            LastAllowedAt.Remove(key);
        }

        private static void TrimIfNeeded(float now)
        {
            if (LastAllowedAt.Count <= MaxKeys) return;

            // 只清掉已经无关紧要的; 还在冷却窗口里的必须留着,
            // 否则"清一下字典"本身就能绕过这条约束。
            List<string> stale = null;
            foreach (KeyValuePair<string, float> kv in LastAllowedAt)
            {
                // Entries older than 60 s count as stale, whatever cooldown they were recorded
                // with.
                if (now - kv.Value >= 60f)
                {
                    if (stale == null) stale = new List<string>();
                    stale.Add(kv.Key);
                }
            }
            if (stale != null)
                for (int i = 0; i < stale.Count; i++) LastAllowedAt.Remove(stale[i]);

            // 还是满的说明这一刻压根没有老记录, 宁可多给一次也不要无界增长。
            if (LastAllowedAt.Count > MaxKeys)
            {
                // Falls back to clearing everything, including keys still in their cooldown.
                LastAllowedAt.Clear();
            }
        }
    }
}
