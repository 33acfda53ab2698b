/*
 * Keeps per-player split times keyed by absolute segment index, plus the route limits and
 * final-boundary clamp that decide which indices are written and exported. Every observe method
 * goes through Write, which settles clashes at one index by source value and by exact versus
 * estimated. A per-player last index lets peer frames turn a jump in point index into splits for
 * each newly passed segment. SetRoute clears last indices and final-boundary data but keeps
 * splits, so SetFinalBoundary has to come after it.
 */
using System;
using System.Collections.Generic;

namespace PeakCSR;

/// <summary>
/// 按绝对段索引记录每位玩家的 split。
///
/// 记录来源（同一 index 被不同来源写入时按 SplitSource 优先级比较）：
///   - Campfire：篝火处自报
///   - Completion：段完成
///   - ProgressPoint：本机/peer 的进度点，可能是估算值
///
/// 调用方可用 TryClampProgressBoundary 把终点 boundary 钳到倒数第二段。
/// </summary>
public sealed class SplitTracker
{
    /// <summary>
    /// SortedDictionary per player is what gives Export its ascending order.
    /// </summary>
    private readonly Dictionary<string, SortedDictionary<int, SplitEntry>> _splits =
        new Dictionary<string, SortedDictionary<int, SplitEntry>>();
    /// <summary>
    /// ObserveSegmentsLit and ObservePeerFrame both read and raise this, so a value stored by one
    /// becomes the starting point of the other.
    /// </summary>
    private readonly Dictionary<string, int> _lastIndex =
        new Dictionary<string, int>();

    /// <summary>route 起点的绝对段索引；−1 = 无 route。</summary>
    private int _routeStartIndex = -1;
    /// <summary>route 终点的绝对段索引；−1 = 不限制。</summary>
    private int _routeEndIndex = -1;
    /// <summary>终点 boundary 的绝对段索引；−1 = 未知。</summary>
    private int _finalBoundaryIndex = -1;
    /// <summary>终点前一段的绝对段索引（钳终点用）。</summary>
    private int _preFinalBoundaryIndex = -1;
    /// <summary>终点段 key。</summary>
    private string _finalSegmentKey = "";

    // ========== 公共 API ==========

    public void Clear()
    {
        _splits.Clear();
        _lastIndex.Clear();
        _routeStartIndex = -1;
        _routeEndIndex = -1;
        _finalBoundaryIndex = -1;
        _preFinalBoundaryIndex = -1;
        _finalSegmentKey = "";
    }

    public void SetRoute(int routeStartIndex, int routeEndIndex)
    {
        _routeStartIndex = routeStartIndex;
        _routeEndIndex = routeEndIndex;
        _lastIndex.Clear();
        // 终点信息随 route 改变而重置。
        _finalBoundaryIndex = -1;
        _preFinalBoundaryIndex = -1;
        _finalSegmentKey = "";
    }

    public int RouteStartIndex => _routeStartIndex;
    public int RouteEndIndex => _routeEndIndex;

    public void SetFinalBoundary(int finalBoundaryIndex, int preFinalBoundaryIndex, string finalKey)
    {
        _finalBoundaryIndex = finalBoundaryIndex;
        _preFinalBoundaryIndex = preFinalBoundaryIndex;
        _finalSegmentKey = string.IsNullOrEmpty(finalKey) ? "" : finalKey;
    }

    public int FinalBoundaryIndex => _finalBoundaryIndex;
    public string FinalSegmentKey => _finalSegmentKey;

    /// <summary>
    /// completedIndex >= finalBoundaryIndex → 返回 preFinalBoundaryIndex；
    /// 超出 route 范围 → false。终点未知时原值通过。
    /// </summary>
    public bool TryClampProgressBoundary(int completedIndex, out int clamped)
    {
        // Example: final 5, pre-final 4, route 0..3: index 6 clamps to 4 and is rejected as past
        // the route end. Without a route it returns true with 4.
        clamped = completedIndex;
        if (completedIndex < 0) return false;
        if (_finalBoundaryIndex >= 0 && completedIndex >= _finalBoundaryIndex)
        {
            if (_preFinalBoundaryIndex < 0) return false;   // 没有可用的倒数第二段 → 不写终点
            clamped = _preFinalBoundaryIndex;
        }
        // 仅做 route 范围护栏（无 route = 不限制）。
        if (_routeStartIndex >= 0 && clamped < _routeStartIndex) return false;
        if (_routeEndIndex >= 0 && clamped > _routeEndIndex) return false;
        return clamped >= 0;
    }

    /// <summary>记录某玩家已点亮段数的最大值（只更新最后索引，不写 split）。</summary>
    public void ObserveSegmentsLit(string steamId, int segmentsLit, long elapsedMs)
    {
        // A missing entry reads as 0, so only counts above the stored value (or above 0) are kept;
        // elapsedMs is checked but not stored.
        if (string.IsNullOrEmpty(steamId)) return;
        if (segmentsLit < 0) return;
        if (elapsedMs <= 0L) return;
        int newLit = segmentsLit;
        _lastIndex.TryGetValue(steamId, out int oldLit);
        if (newLit <= oldLit) return;
        _lastIndex[steamId] = newLit;
    }

    /// <summary>
    /// 篝火自报：在 boundaryIndex（负数按 0 处理）写一条精确 split。
    /// </summary>
    public void ObserveCampfire(string steamId, string segmentKey, int boundaryIndex, long elapsedMs)
    {
        if (string.IsNullOrEmpty(steamId)) return;
        if (string.IsNullOrEmpty(segmentKey)) return;
        if (elapsedMs <= 0L) return;
        // Unlike the other sources, negative indices are moved to 0 instead of ignored.
        if (boundaryIndex < 0) boundaryIndex = 0;
        Write(steamId, boundaryIndex, segmentKey, elapsedMs, estimated: false,
            source: SplitSource.Campfire);
    }

    /// <summary>
    /// 段完成时落 split。boundaryIndex 为负时改用终点 boundary。
    /// </summary>
    public void ObserveCompletion(string steamId, string segmentKey, int boundaryIndex, long elapsedMs)
    {
        if (string.IsNullOrEmpty(steamId)) return;
        if (elapsedMs <= 0L) return;
        if (boundaryIndex < 0) boundaryIndex = _finalBoundaryIndex;
        if (boundaryIndex < 0) return;                  // 终点未知
        // key 参数为空时退化为 _finalSegmentKey。
        if (string.IsNullOrEmpty(segmentKey)) segmentKey = _finalSegmentKey;
        if (string.IsNullOrEmpty(segmentKey)) return;
        Write(steamId, boundaryIndex, segmentKey, elapsedMs, estimated: false,
            source: SplitSource.Completion);
    }

    /// <summary>本地现场观察到的已点亮段（精确值）。</summary>
    public void ObserveLocalSegment(string steamId, int absoluteIndex, string segmentKey, long elapsedMs)
    {
        if (string.IsNullOrEmpty(steamId)) return;
        if (absoluteIndex < 0) return;
        if (elapsedMs <= 0L) return;
        // This path skips TryClampProgressBoundary and route checks; Export still filters by
        // route.
        Write(steamId, absoluteIndex, segmentKey, elapsedMs, estimated: false,
            source: SplitSource.ProgressPoint);
    }

    /// <summary>
    /// 补点已点亮但没现场观察到的段。**永不覆盖**同来源的精确 split。
    /// </summary>
    public void ObserveLocalSegmentEstimated(string steamId, int absoluteIndex, string segmentKey, long elapsedMs)
    {
        if (string.IsNullOrEmpty(steamId)) return;
        if (absoluteIndex < 0) return;
        if (elapsedMs <= 0L) return;
        // Replaces only entries whose source has a lower value; any same-source entry is kept.
        Write(steamId, absoluteIndex, segmentKey, elapsedMs, estimated: true,
            source: SplitSource.ProgressPoint);
    }

    /// <summary>
    /// 根据 peer 帧的进度点索引，为新点亮的各段记 split：
    /// 首帧只记录索引；之后把上次索引到（钳后）当前边界之间的段写入，
    /// 只有最后一段为精确值，其余为估算值。
    /// </summary>
    public void ObservePeerFrame(string steamId, int pointIndex, float progress01, long liveTimeMs,
        Func<int, string> keyAt, Func<int, bool> inRoute)
    {
        if (string.IsNullOrEmpty(steamId)) return;
        if (pointIndex < 0) return;
        if (liveTimeMs <= 0L) return;
        // A point-0 frame with no progress is ignored and does not seed the last index.
        if (pointIndex == 0 && progress01 <= 0.001f) return;
        if (keyAt == null) return;

        // The first frame only records the index, so segments passed before tracking began get no
        // splits.
        if (!_lastIndex.TryGetValue(steamId, out int oldIdx)) { _lastIndex[steamId] = pointIndex; return; }
        if (pointIndex <= oldIdx) return;
        _lastIndex[steamId] = pointIndex;

        // Point n means boundaries through n-1 are done; the new index is already stored, so a
        // failed clamp is not retried.
        if (!TryClampProgressBoundary(pointIndex - 1, out int clamped)) return;

        // Example: last index 2, point 5, no final boundary: clamped is 4, indices 2 and 3 get
        // estimated splits and 4 an exact one, all at this frame's time; an exact entry already at
        // 2 survives in Write.
        int firstNew = oldIdx < 0 ? 0 : oldIdx;
        for (int i = firstNew; i <= clamped; i++)
        {
            if (inRoute != null && !inRoute(i)) continue;
            string key = keyAt(i);
            if (string.IsNullOrEmpty(key)) continue;
            bool est = i != clamped;
            Write(steamId, i, key, liveTimeMs, est, SplitSource.ProgressPoint);
        }
    }

    /// <summary>
    /// 写入口：把 (index → SplitEntry) 存到 per-player 字典。
    /// 同一 index 按 SplitSource 数值比较 —— 已有来源数值更大则保留；
    /// 相同来源时精确值不被覆盖，估算值只能被精确值覆盖。
    /// </summary>
    private void Write(string steamId, int index, string key, long elapsedMs,
        bool estimated, SplitSource source)
    {
        if (!_splits.TryGetValue(steamId, out var dict))
        {
            dict = new SortedDictionary<int, SplitEntry>();
            _splits[steamId] = dict;
        }
        // An existing source with a larger value always wins; with equal sources an estimated
        // entry yields only to an exact write, and an existing source with a smaller value is
        // always replaced.
        if (dict.TryGetValue(index, out var existing))
        {
            // 高优先级来源覆盖低优先级。
            if ((int)existing.Source > (int)source) return;
            // 同一来源内 exact 不被 estimated 覆盖。
            if (existing.Source == source)
            {
                if (!existing.Estimated) return;            // 保留精确值
                if (estimated) return;                      // 已是估算值，保留
            }
            // 覆盖写入 —— 保留已有 Key 除非本次非空。
            existing.ElapsedMs = elapsedMs;
            existing.Estimated = estimated;
            existing.Source = source;
            if (!string.IsNullOrEmpty(key)) existing.Key = key;
            existing.AbsoluteIndex = index;
            dict[index] = existing;
        }
        else
        {
            var entry = new SplitEntry
            {
                Key = key,
                ElapsedMs = elapsedMs,
                Estimated = estimated,
                Source = source,
                AbsoluteIndex = index,
            };
            dict[index] = entry;
        }
    }

    // ========== 查询 / 导出 API ==========

    /// <summary>
    /// 该玩家已记录的 split 数（不按 route 过滤）。
    /// </summary>
    public int CountFor(string steamId)
    {
        if (string.IsNullOrEmpty(steamId)) return 0;
        return _splits.TryGetValue(steamId, out var d) ? d.Count : 0;
    }

    public bool HasAnyRecord(string steamId)
    {
        if (string.IsNullOrEmpty(steamId)) return false;
        return _splits.TryGetValue(steamId, out var d) && d.Count > 0;
    }

    /// <summary>
    /// 按 route 范围导出该玩家的 split（按绝对索引升序）。
    /// 路线起点之前、终点之后的记录不导出。
    /// </summary>
    public List<SplitEntry> Export(string steamId)
    {
        var list = new List<SplitEntry>();
        if (string.IsNullOrEmpty(steamId)) return list;
        if (!_splits.TryGetValue(steamId, out var dict)) return list;

        // Start defaults to 0 and a negative end means no upper limit; because splits survive
        // route changes, a later route that covers old indices exports them again.
        int lo = _routeStartIndex < 0 ? 0 : _routeStartIndex;
        int hi = _routeEndIndex;
        foreach (var kv in dict)
        {
            if (kv.Key < lo) continue;
            if (hi >= 0 && kv.Key > hi) continue;
            list.Add(kv.Value);
        }
        return list;
    }

    /// <summary>
    /// 导出列表中第 relativeIndex 个 entry。
    /// </summary>
    public bool TryGetRelative(string steamId, int relativeIndex, out SplitEntry entry)
    {
        entry = default;
        // Builds a fresh filtered list each call, so relativeIndex counts splits inside the
        // current route, not absolute indices.
        var exported = Export(steamId);
        if (relativeIndex < 0 || relativeIndex >= exported.Count) return false;
        entry = exported[relativeIndex];
        return true;
    }
}
