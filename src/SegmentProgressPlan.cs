/*
 * Splits the route's total cost into consecutive bands so a progress bar can fill each segment on
 * its own. Build projects segment positions onto a prepared anchor chain and turns them into
 * Count+1 clamped, spaced boundaries. The queries then compare a travelled cost from the same
 * chain against those boundaries. Any failure yields the shared Invalid instance, whose queries
 * return 0 or false.
 */
using System.Collections.Generic;

namespace PeakCSR;

/// <summary>
/// 段边界 + 段内烧录度算法。
///
/// 把每段的起止坐标投影到锚点折线上，得到累积代价边界：
///   - Bound[0] = 第 0 段起点处的代价；
///     Bound[i] = 第 i − 1 段终点处的代价；Bound[Count] = 折线 Total。
///   - 边界严格递增，相邻余量 ≥ MinSpanCost(1.0m)。
///   - 第 i 段的烧录度 = (travelled − Bound[i]) ÷ (Bound[i+1] − Bound[i])。
///
/// 构建失败 → 返回 <see cref="Invalid"/>；
/// 所有查询对 NaN/越界/无效计划稳定返回 0/false。
/// </summary>
public sealed class SegmentProgressPlan
{
    public static readonly SegmentProgressPlan Invalid = new SegmentProgressPlan();

    private const float MinSpanCost = 1f;

    /// <summary>
    /// Bound has Count+1 entries: segment i spans Bound[i] to Bound[i+1] on the chain's cost scale.
    /// </summary>
    public int Count;
    public float[] Bound;
    public float Total;
    public bool Valid;

    private SegmentProgressPlan() { Count = 0; Bound = new float[0]; Total = 0f; Valid = false; }

    private SegmentProgressPlan(int count)
    {
        Count = count;
        Bound = new float[count + 1];
        Total = 0f;
        Valid = false;
    }

    /// <summary>
    /// 用锚点折线把各段的坐标位置投成累积代价边界。
    /// 构建失败 / 任何 NaN/退化 → Invalid。
    /// </summary>
    public static SegmentProgressPlan Build(List<BiomeSegment> segments, ProgressAnchor[] anchors)
    {
        if (segments == null || segments.Count == 0 || anchors == null || anchors.Length < 2) return Invalid;
        if (!ProgressProjection.TryPrepare(anchors, out var chain)) return Invalid;
        if (chain == null || chain.Count < 2 || chain.Total <= MinSpanCost) return Invalid;

        // Only segment 0's start is projected; each later segment starts where the previous one
        // ends.
        var plan = new SegmentProgressPlan(segments.Count);
        plan.Total = chain.Total;

        // 起点：第 0 段必须有起点坐标，否则 Invalid。
        if (!TryCostAt(chain, segments[0], atStart: true, out float startCost)) return Invalid;
        plan.Bound[0] = startCost;

        for (int i = 0; i < segments.Count; i++)
        {
            // The last segment's end must still project, though Total replaces it just below so
            // the final band reaches the route's end.
            if (!TryCostAt(chain, segments[i], atStart: false, out float cost)) return Invalid;
            plan.Bound[i + 1] = cost;
        }

        // 最后一个 bound = 路线终点总代价（= chain.Total）。
        plan.Bound[plan.Count] = chain.Total;

        // 防 NaN + 夹范围
        for (int i = 0; i <= plan.Count; i++)
        {
            if (float.IsNaN(plan.Bound[i])) return Invalid;
            if (plan.Bound[i] < 0f) plan.Bound[i] = 0f;
            if (plan.Bound[i] > chain.Total) plan.Bound[i] = chain.Total;
        }

        // 保证相邻边界余量 ≥ MinSpanCost（从后往前，前段让后段）。
        for (int i = plan.Count - 1; i >= 0; i--)
        {
            // Walking backwards pulls each boundary at least 1 below the next. Example, Total 300,
            // bounds [0.5, 0.8, 300]: Bound[1] stays, Bound[0] becomes -0.2 and the plan turns
            // Invalid.
            float maxStart = plan.Bound[i + 1] - MinSpanCost;
            if (plan.Bound[i] > maxStart) plan.Bound[i] = maxStart;
        }
        if (plan.Bound[0] < 0f) return Invalid;
        for (int i = 1; i <= plan.Count; i++)
        {
            // 边界不严格递增 → 失效。
            if (plan.Bound[i] <= plan.Bound[i - 1]) return Invalid;
        }

        plan.Valid = true;
        return plan;
    }

    /// <summary>
    /// 第 seg 段起点（atStart）或终点处的累积代价。坐标缺失 / 投影失败 → false。
    /// </summary>
    private static bool TryCostAt(ProgressProjection.PreparedChain chain, BiomeSegment seg,
        bool atStart, out float cost)
    {
        cost = 0f;
        if (!(atStart ? seg.HasStartPos : seg.HasEndPos)) return false;
        float y = atStart ? seg.StartY : seg.EndY;
        float z = atStart ? seg.StartZ : seg.EndZ;
        return ProgressProjection.TryProjectToCost(chain, y, z, out cost);
    }

    /// <summary>
    /// 第 index 段的烧录度：travelled 落在段内时为 (travelled − 起点) ÷ 段宽。
    /// 越界 / 段宽为 0 / NaN / 不在段内 → 0。
    /// </summary>
    public float FractionWithin(int index, float travelledCost)
    {
        // Example: bounds 20 and 120 with travelled 70 give 0.5; a cost at or past the end returns
        // 0, the same as one before the start.
        if (!Valid) return 0f;
        if (index < 0 || index >= Count) return 0f;
        if (float.IsNaN(travelledCost)) return 0f;

        float a = Bound[index];
        float b = Bound[index + 1];
        float span = b - a;
        if (span <= 0.0001f) return 0f;
        if (travelledCost <= a) return 0f;
        if (travelledCost >= b) return 0f;

        float t = (travelledCost - a) / span;
        if (t < 0f) return 0f;
        if (t > 1f) return 1f;
        return t;
    }

    /// <summary>规范化 0~1 进度转代价（NaN/边界护栏）。</summary>
    public float ProgressToCost(float progress01)
    {
        if (!Valid || Total <= 0.01f) return 0f;
        if (float.IsNaN(progress01)) return 0f;
        if (progress01 < 0f) progress01 = 0f;
        if (progress01 > 1f) progress01 = 1f;
        return progress01 * Total;
    }

    /// <summary>第 index 段的 0..1 进度区间。</summary>
    public bool TryGetProgressSpan(int index, out float start01, out float end01)
    {
        start01 = 0f;
        end01 = 0f;
        if (!Valid || Total <= 0.01f) return false;
        if (index < 0 || index >= Count) return false;
        // Example: Total 300 with bounds 100 and 250 gives 0.333 to 0.833.
        start01 = Bound[index] / Total;
        end01 = Bound[index + 1] / Total;
        return true;
    }
}
