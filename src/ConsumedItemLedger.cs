/*
 * Keeps a per-match record of item instances, keyed by Guid, that were consumed locally, plus a
 * short-lived record of local drop requests; every timestamp comes from realtimeSinceStartup.
 * MarkConsumed and MarkDropRequest write entries. IsConsumed and WasDroppedRecently answer
 * time-window questions. ObserveLive counts each later sighting of a consumed guid and reports it
 * through ExploitGuard, softly or hard depending on trust and count. Consumed entries and report
 * times never expire on their own, so Reset is what clears them between matches. Every method
 * ignores Guid.Empty and swallows exceptions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// 本地已被消耗的道具实例账本。
    ///
    /// 本地某个 guid 被记为已消耗, 之后它又在场景里出现, 就按来源是否可信
    /// 报一次软/硬异常。标记后的短暂宽限期内的观察不算, 同一实例短时间内只报一次。
    /// </summary>
    public static class ConsumedItemLedger
    {
        private struct Entry
        {
            public float At;      // 本地标记时刻
            public bool Trusted;  // 来源可信
            public int Revives;   // 之后被观察到的次数
        }

        /// <summary>
        /// Capped at MaxEntries. Once it is full, new guids are ignored rather than older ones
        /// being evicted.
        /// </summary>
        private static readonly Dictionary<Guid, Entry> _consumed = new Dictionary<Guid, Entry>();
        /// <summary>
        /// Time of the last report per guid, used for the RepeatSeconds throttle. It is only
        /// cleared by Reset.
        /// </summary>
        private static readonly Dictionary<Guid, float> _lastReported = new Dictionary<Guid, float>();

        // 本地对这个 guid 发出丢弃请求的时刻。
        private static readonly Dictionary<Guid, float> _recentDrops = new Dictionary<Guid, float>();

        private const int MaxEntries = 2048;
        private const float GraceSeconds = 0.5f; // 本地标记后这么久内的探测不算
        private const float RepeatSeconds = 5f;  // 同一实例在这段时间内只报一次
        private const float ConflictSeconds = 1f; // 丢弃请求在这段时间内算"刚刚丢过"

        public static void Reset()
        {
            _consumed.Clear();
            _lastReported.Clear();
            _recentDrops.Clear();
        }

        /// <summary>本地对这个道具实例发出丢弃请求时记下时刻。满了就整体清空。</summary>
        public static void MarkDropRequest(Guid guid)
        {
            try
            {
                if (guid == Guid.Empty) return;
                if (_recentDrops.Count >= MaxEntries) _recentDrops.Clear();
                _recentDrops[guid] = Time.realtimeSinceStartup;
            }
            catch { }
        }

        public static int Count => _consumed.Count; // 本局被本地消耗过的数量

        /// <summary>
        /// 这个 guid 是否在不久之前被本地请求丢弃过。
        /// </summary>
        public static bool WasDroppedRecently(Guid guid)
        {
            try
            {
                if (guid == Guid.Empty) return false;
                float at;
                if (!_recentDrops.TryGetValue(guid, out at)) return false;
                // Example: a drop requested at 10.0 gives true at 10.8 and false at 11.0.
                return Time.realtimeSinceStartup - at < ConflictSeconds;
            }
            catch { return false; }
        }

        /// <summary>本局本地已消耗过该道具实例, 且已过宽限期。</summary>
        public static bool IsConsumed(Guid guid)
        {
            try
            {
                if (guid == Guid.Empty) return false;
                Entry entry;
                if (!_consumed.TryGetValue(guid, out entry)) return false;
                // Example: marked at 5.0, a query at 5.3 gives false and one at 5.5 gives true.
                return Time.realtimeSinceStartup - entry.At >= GraceSeconds;
            }
            catch { return false; }
        }

        /// <summary>本地记下一次消耗。已经可信的记录不会被覆盖。</summary>
        public static void MarkConsumed(Guid guid, bool trusted)
        {
            try
            {
                if (guid == Guid.Empty) return;
                // Once 2048 entries exist, every call returns here, including calls that would
                // upgrade an existing untrusted entry.
                if (_consumed.Count >= MaxEntries) return;

                Entry entry;
                if (_consumed.TryGetValue(guid, out entry))
                {
                    if (entry.Trusted) return; // 已经可信就不降级
                }

                // Re-marking an untrusted entry restarts its grace window and sets Revives back to
                // zero.
                _consumed[guid] = new Entry
                {
                    At = Time.realtimeSinceStartup,
                    Trusted = trusted
                };
            }
            catch { }
        }

        /// <summary>
        /// 探针在场景里找到一个本局已被本地消耗的道具时调用, 记一次复用。
        /// 来源不可信或只出现一次时只报软异常, 可信来源第二次起报硬异常。
        /// </summary>
        public static void ObserveLive(Guid guid, string source, Vector3 position)
        {
            try
            {
                if (guid == Guid.Empty) return;

                Entry entry;
                if (!_consumed.TryGetValue(guid, out entry)) return;

                float now = Time.realtimeSinceStartup;
                if (now - entry.At < GraceSeconds) return; // 标记那一刻发生的事不算

                float lastReported;
                if (_lastReported.TryGetValue(guid, out lastReported))
                {
                    if (now - lastReported < RepeatSeconds) return; // 同一条持续居留
                }
                // Example: a first report at t=10, a sighting at t=13 is skipped, and a sighting
                // at t=15.5 reports again with Revives now 2.
                _lastReported[guid] = now;

                entry.Revives++;
                // Entry is a struct, so the incremented copy must be written back or the count is
                // lost.
                _consumed[guid] = entry;

                // The "N" format gives 32 hex digits without dashes, and the first 8 serve as a
                // short id in the report.
                string detail = source + " 实例号 " + guid.ToString("N").Substring(0, 8)
                              + " 第 " + entry.Revives + " 次";

                // Untrusted entries always report softly. A trusted entry reports softly on its
                // first counted sighting and hard from the second one on.
                if (!entry.Trusted)
                {
                    ExploitGuard.ReportSoft("revive_consumed_item_untrusted", position, detail);
                }
                else if (entry.Revives >= 2)
                {
                    ExploitGuard.ReportHard("revive_consumed_item", position, detail);
                }
                else
                {
                    ExploitGuard.ReportSoft("revive_consumed_item_once", position, detail);
                }
            }
            catch { }
        }
    }
}
