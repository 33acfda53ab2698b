/*
 * Counts how often each caller-supplied key occurs so that a distinct error is logged in full only
 * the first time. Later occurrences produce a one-line message with a count of how many were
 * skipped. The counts live in one static dictionary that is never cleared.
 */
using System;
using System.Collections.Generic;

namespace PeakCSR
{
    /// <summary>
    /// 同一逻辑位置的异常日志只打一份，后续重复出现时静默计数, 避免高频重复异常把日志撑爆.
    ///
    /// 去重 key 由调用方传入, 建议格式 "方法名|异常类型".
    ///
    /// 线程契约: 只在 <b>Unity 主线程</b> 调用, 内部 Dictionary 不加锁.
    /// </summary>
    public static class DiagOnce
    {
        // key -> 已发生次数 (含首次). 仅在主线程访问.
        private static readonly Dictionary<string, int> _seen =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>returns true 第一次遇到此 key (调用方应记录完整堆栈), 否则 false (应跳过)。</summary>
        public static bool First(string key)
        {
            // A null or empty key is never recorded, so every such call counts as first and logs
            // in full.
            if (string.IsNullOrEmpty(key))
            {
                return true;
            }
            int n;
            if (_seen.TryGetValue(key, out n))
            {
                _seen[key] = n + 1;
                return false;
            }
            _seen[key] = 1;
            return true;
        }

        /// <summary>已发生次数 (含首次); 空 key 或未出现过返回 0。</summary>
        public static int Count(string key)
        {
            int n;
            if (string.IsNullOrEmpty(key) || !_seen.TryGetValue(key, out n))
            {
                return 0;
            }
            return n;
        }

        /// <summary>
        /// 取同类异常去重后的简短诊断说明 (取 message 首行 + 汇总计数)。
        ///
        /// 首次同类时只返回首行; 之后同类时在末尾追加 "(同类异常已忽略 N 次)"。
        ///
        /// 先 <see cref="First(string)"/> 再 <see cref="Describe(System.Exception,string)"/> —
        /// 调用方 First 返回 true 时记录完整堆栈, 之后 Describe 走简短提示。
        /// </summary>
        public static string Describe(Exception ex, string key)
        {
            // A null exception gives "?"; a null message becomes empty and then falls back to the
            // exception type name.
            string msg = ex != null ? (ex.Message ?? "") : "?";
            // 只取首行
            int nl = msg.IndexOfAny(new char[] { '\r', '\n' });
            if (nl >= 0)
            {
                // Only text before the first line break is kept, and it is trimmed.
                msg = msg.Substring(0, nl).Trim();
            }
            if (string.IsNullOrEmpty(msg))
            {
                msg = ex != null ? ex.GetType().Name : "?";
            }
            // Example: a key seen 3 times gives seen = 3, so the suffix reports 2 ignored, because
            // the first was logged in full.
            int seen = Count(key);
            if (seen > 1)
            {
                msg += " (同类异常已忽略 " + (seen - 1) + " 次)";
            }
            return msg;
        }
    }
}
