/*
 * Turns a climber's Y/Z position into a cost travelled along a chain of map anchors and into a
 * 0..1 progress value. Anchors are first cleaned into a chain that strictly advances along a
 * chosen main axis. Each kept segment's weighted cost, and the cost accumulated before it, sit in
 * parallel arrays. A position is placed in one segment by its main-axis value, and its weighted
 * cost from that segment's start anchor is added to the segment's start cost. TryPrepare builds
 * the chain in fresh arrays that callers may keep, while ComputeByAnchors, ChainSummary and
 * TotalLength rebuild it in shared static buffers on every call, overwriting each other's
 * contents.
 */
using System;

namespace PeakCSR;

/// <summary>
/// 把玩家的三维坐标投影到"地图锚点折线"上，算出 0~1 的进度值。
///
/// 主轴按锚点 Z / Y 的 min-max 跨度选定；锚点沿主轴单调化（推进不足
/// <see cref="MinAxisAdvance"/> 的丢弃）后，每段代价 = |dz| + 加权 dy
/// （dy ≥ 0 乘 <see cref="ClimbWeight"/>，dy &lt; 0 乘 <see cref="DownWeight"/>）。
///
/// 全程静态函数，不引用 Unity 类型（坐标拆成 float 喂进来）。
/// </summary>
public static class ProgressProjection
{
    // ---- 调参常量 ----

    /// <summary>Y 增大方向的权重：Y 增大 1m 计 5m 代价。</summary>
    public const float ClimbWeight = 5f;

    /// <summary>Y 减小方向的权重：Y 减小 1m 计 1m 代价。</summary>
    public const float DownWeight = 1f;

    /// <summary>主轴推进量 &lt; 5m 的锚点视为"没明显往前走"，直接丢弃。</summary>
    public const float MinAxisAdvance = 5f;

    /// <summary>主轴选 Z</summary>
    public const int AxisZ = 0;

    /// <summary>主轴选 Y</summary>
    public const int AxisY = 1;

    /// <summary>折线最大锚点数</summary>
    private const int MaxChain = 64;

    /// <summary>
    /// 预处理出单调折线（数组独立分配，可长期持有）。
    /// 锚点不足、清洗后不足 2 点、超出最大锚点数或总代价 ≤ 1m 时返回 false。
    /// </summary>
    public static bool TryPrepare(ProgressAnchor[] anchors, out PreparedChain chain)
    {
        // Every early failure leaves chain null.
        chain = null;
        if (anchors == null || anchors.Length < 2) return false;

        int axis = ChooseAxis(anchors);
        // Arrays never exceed MaxChain; kept anchors can't outnumber the input, so the buffer-full
        // guard below only trips for inputs longer than 64 whose cleaned chain needs more than 64
        // points.
        int size = anchors.Length < MaxChain ? anchors.Length : MaxChain;
        var axisPos = new float[size];
        var cum = new float[size];
        var own = new float[size];
        var kept = new ProgressAnchor[size];

        // 第一个锚点强制保留
        kept[0] = anchors[0];
        // Segment k runs from kept[k-1] to kept[k], so anchor 0 carries no cost of its own.
        axisPos[0] = AxisValue(anchors[0], axis);
        cum[0] = 0f;
        own[0] = 0f;
        int count = 1;
        int dropped = 0;

        for (int i = 1; i < anchors.Length; i++)
        {
            float axisVal = AxisValue(anchors[i], axis);
            // Each anchor is compared with the last kept anchor, not its raw predecessor, so a run
            // of small or backward steps is dropped until one lands at least 5 m further on, which
            // keeps AxisPos strictly increasing for the segment search.
            if (axisVal - axisPos[count - 1] < MinAxisAdvance)
            {
                dropped++;
                continue;
            }
            if (count >= MaxChain) return false;  // 防御：buffer 满
            // Cum[k] is the cost at the start of segment k (kept[k-1]) and Own[k] the cost of
            // segment k, so Cum[k] + Own[k] is the cost at kept[k].
            cum[count] = cum[count - 1] + own[count - 1];
            own[count] = StepCost(kept[count - 1], anchors[i]);
            axisPos[count] = axisVal;
            kept[count] = anchors[i];
            count++;
        }
        if (count < 2) return false;

        // Example with (Y, Z) anchors (0,0), (10,50), (10,52), (40,100): Z spans 100 against Y's
        // 40, so Z is the axis, (10,52) advances 2 m and is dropped, Own[1] = 50 + 10*5 = 100,
        // Cum[2] = 100, Own[2] = 50 + 30*5 = 200, Total = 300.
        float total = cum[count - 1] + own[count - 1];
        // 清洗后仍几乎没距离：不可用
        if (total <= 1f) return false;

        // Source is the caller's own array; slots past Count in the other arrays stay unused.
        chain = new PreparedChain
        {
            Source = anchors,
            Axis = axis,
            Count = count,
            Dropped = dropped,
            Total = total,
            AxisPos = axisPos,
            Cum = cum,
            Own = own,
            Kept = kept,
        };
        return true;
    }

    /// <summary>
    /// 已准备折线上的投影：定段 + 段内比例，得出玩家处的累积代价（夹在 0..Total）。
    /// </summary>
    public static bool TryProjectToCost(PreparedChain chain, float py, float pz, out float cost)
    {
        // Yields a cost on the 0..Total scale instead of a fraction, which lets
        // SegmentProgressPlan place segment boundaries on the same scale as a player's travelled
        // cost.
        cost = 0f;
        if (chain == null || chain.Count < 2) return false;
        if (float.IsNaN(py) || float.IsNaN(pz)) return false;

        // 玩家主轴值
        float playerAxis = (chain.Axis == AxisZ) ? pz : py;

        // 定段
        int seg = LocateSegmentIn(chain.AxisPos, chain.Count, playerAxis);

        // 段内比例
        float local = SegmentCostRatioIn(chain.Own, chain.Kept, seg, py, pz);

        // 玩家代价
        float rawCost = chain.Cum[seg] + local * chain.Own[seg];
        if (float.IsNaN(rawCost) || float.IsInfinity(rawCost)) return false;
        if (rawCost < 0f) rawCost = 0f;
        if (rawCost > chain.Total) rawCost = chain.Total;
        cost = rawCost;
        return true;
    }

    /// <summary>已准备版 Compute：不分配。</summary>
    public static ProgressSample ComputeByPrepared(PreparedChain chain, float px, float py, float pz)
    {
        // The sample starts as default, so every failure path returns Valid false; Axis and
        // DroppedAnchors are set first so a later failure still reports them. X is only
        // NaN-checked, since the cost ignores it.
        var sample = default(ProgressSample);
        if (chain == null || chain.Count < 2) return sample;
        if (float.IsNaN(px) || float.IsNaN(py) || float.IsNaN(pz)) return sample;

        sample.Axis = chain.Axis;
        sample.DroppedAnchors = chain.Dropped;

        float playerAxis = (chain.Axis == AxisZ) ? pz : py;
        int seg = LocateSegmentIn(chain.AxisPos, chain.Count, playerAxis);
        float local = SegmentCostRatioIn(chain.Own, chain.Kept, seg, py, pz);
        float travelled = chain.Cum[seg] + local * chain.Own[seg];

        // With the example chain and a player at Y=20, Z=75: segment 2 is chosen because 50 < 75 <
        // 100, local = (25 + 10*5) / 200 = 0.375, travelled = 100 + 0.375*200 = 175, progress =
        // 175 / 300 ≈ 0.58.
        float progress = travelled / chain.Total;
        if (float.IsNaN(progress) || float.IsInfinity(progress)) return sample;
        if (progress < 0f) progress = 0f;
        if (progress > 1f) progress = 1f;

        sample.Valid = true;
        sample.Progress = progress;
        sample.Travelled = travelled;
        sample.Total = chain.Total;
        sample.SegmentIndex = seg;
        sample.SegmentT = local;
        return sample;
    }


    /// <summary>
    /// 核心投影：把玩家世界坐标 (px, py, pz) 投到折线，返回 0~1 进度。
    ///
    /// 算法：
    /// 1. 选主轴：按 Z 或 Y 的 min-max 跨度决定
    /// 2. 单调化：丢弃主轴不前的"过挤"锚点，得到干净折线
    /// 3. 求每段代价 own[i]，累加成 cum[i]
    /// 4. 按主轴定位玩家在哪段
    /// 5. 段内比例 = 上一锚点到玩家的代价 ÷ 本段代价，夹在 0..1
    /// 6. travelled = cum[i] + local * own[i]
    /// 7. progress = travelled / total，夹在 0..1
    ///
    /// 退化段（own ≤ 0.0001）→ 段内比例 0；结果绝不返回 NaN。
    /// </summary>
    public static ProgressSample ComputeByAnchors(ProgressAnchor[] anchors,
        float px, float py, float pz)
    {
        // Same result as ComputeByPrepared, but the chain is rebuilt in the static buffers on each
        // call, so nothing is allocated and any call to ChainSummary or TotalLength in between
        // replaces the buffer contents.
        var sample = default(ProgressSample);
        if (anchors == null || anchors.Length < 2) return sample;
        if (float.IsNaN(px) || float.IsNaN(py) || float.IsNaN(pz)) return sample;

        // (1) 选主轴
        int axis = ChooseAxis(anchors);
        sample.Axis = axis;

        // (2) 单调化
        if (!BuildMonotonicChain(anchors, axis, out int count, out int dropped))
            return sample;
        sample.DroppedAnchors = dropped;

        // (3) 总长度
        float total = _cumBuf[count - 1] + _ownBuf[count - 1];
        if (total <= 1f) return sample; // 全段都没距离 → 无意义

        // (4) 玩家主轴值
        float playerAxis = (axis == AxisZ) ? pz : py;

        // (5) 定段
        int seg = LocateSegment(count, playerAxis);

        // (6) 段内比例
        float local = SegmentCostRatio(seg, py, pz);

        float travelled = _cumBuf[seg] + local * _ownBuf[seg];
        float progress = travelled / total;

        if (float.IsNaN(progress) || float.IsInfinity(progress)) return sample;
        if (progress < 0f) progress = 0f;
        if (progress > 1f) progress = 1f;

        sample.Valid = true;
        sample.Progress = progress;
        sample.Travelled = travelled;
        sample.Total = total;
        sample.SegmentIndex = seg;
        sample.SegmentT = local;
        return sample;
    }

    // ---- 内部管线 ----

    /// <summary>静态复用 buffer：避免每次 ComputeByAnchors 都新建数组。
    /// 仅限单线程调用。</summary>
    private static readonly ProgressAnchor[] _keptBuf = new ProgressAnchor[MaxChain];
    /// <summary>
    /// The buffers mirror PreparedChain's Kept, AxisPos, Cum and Own, and are meaningful only up to
    /// the count returned by the last BuildMonotonicChain.
    /// </summary>
    private static readonly float[] _axisBuf = new float[MaxChain];
    private static readonly float[] _cumBuf = new float[MaxChain];
    private static readonly float[] _ownBuf = new float[MaxChain];
    /// <summary>
    /// Picks the axis along which all anchors, including ones later dropped, spread most.
    /// </summary>
    private static int ChooseAxis(ProgressAnchor[] anchors)
    {
        float minZ = float.MaxValue, maxZ = float.MinValue;
        float minY = float.MaxValue, maxY = float.MinValue;
        for (int i = 0; i < anchors.Length; i++)
        {
            float z = anchors[i].Z;
            float y = anchors[i].Y;
            if (z < minZ) minZ = z;
            if (z > maxZ) maxZ = z;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
        }
        // 跨度相等时选 Z
        return (maxZ - minZ) >= (maxY - minY) ? AxisZ : AxisY;
    }

    private static float AxisValue(ProgressAnchor a, int axis)
        => axis == AxisZ ? a.Z : a.Y;

    /// <summary>
    /// 维持主轴单调递增，结果写入静态 buffer。
    /// - 第 0 个锚点强制保留
    /// - 之后每个锚点：与 _axisBuf[count-1] 的差 ≥ MinAxisAdvance(5m) 才保留，
    ///   否则丢弃并 dropped++
    /// - 同时把每段 own[i] / cum[i] 填进静态 buffer
    /// </summary>
    private static bool BuildMonotonicChain(ProgressAnchor[] src, int axis,
        out int count, out int dropped)
    {
        count = 0;
        dropped = 0;
        if (src == null || src.Length < 2) return false;

        // 第一个锚点强制保留
        _keptBuf[0] = src[0];
        _axisBuf[0] = AxisValue(src[0], axis);
        _cumBuf[0] = 0f;
        _ownBuf[0] = 0f;
        count = 1;

        for (int i = 1; i < src.Length; i++)
        {
            float axisVal = AxisValue(src[i], axis);
            if (axisVal - _axisBuf[count - 1] < MinAxisAdvance)
            {
                dropped++;
                continue;
            }
            if (count >= MaxChain) return false;  // 防御：buffer 满
            // 用该段预累积 cum + 自身 own 推出 cum[count]
            _cumBuf[count] = _cumBuf[count - 1] + _ownBuf[count - 1];
            _ownBuf[count] = StepCost(_keptBuf[count - 1], src[i]);
            _axisBuf[count] = axisVal;
            _keptBuf[count] = src[i];
            count++;
        }

        return count >= 2; // 清洗后还要 ≥2 个点才能算段
    }

    /// <summary>
    /// 给定主轴值，线性查找它落在哪段。
    /// 边界情况：
    ///   主轴 ≤ 第一个锚 → 段 1
    ///   主轴 ≥ 最后一个锚 → 段 count-1
    ///   中间 → 命中的段 [axisBuf[seg-1], axisBuf[seg]]
    /// </summary>
    private static int LocateSegment(int count, float playerAxis)
        => LocateSegmentIn(_axisBuf, count, playerAxis);

    /// <summary>
    /// Returns 1..count-1; positions before the first anchor map to segment 1 and past the last to
    /// count-1, and a value exactly on an inner anchor belongs to the segment starting there.
    /// </summary>
    private static int LocateSegmentIn(float[] axisBuf, int count, float playerAxis)
    {
        int last = count - 1;
        if (playerAxis <= axisBuf[0]) return 1;
        if (playerAxis >= axisBuf[last]) return last;
        for (int seg = 1; seg <= last; seg++)
        {
            if (playerAxis < axisBuf[seg]) return seg;
        }
        return last;
    }

    /// <summary>
    /// 段内比例 = StepCost(上一锚点 → 玩家) ÷ 本段代价 own[seg]，夹在 0..1。
    /// 本段代价 ≤ 0.0001 时返回 0。
    /// </summary>
    private static float SegmentCostRatio(int seg, float py, float pz)
        => SegmentCostRatioIn(_ownBuf, _keptBuf, seg, py, pz);

    /// <summary>
    /// Uses the player's raw Y and Z offsets from the segment's start anchor rather than a
    /// projection onto the segment, so an off-line position can exceed the segment cost; the clamp
    /// caps it at 1. seg is at least 1 from LocateSegmentIn, so seg - 1 is in range.
    /// </summary>
    private static float SegmentCostRatioIn(float[] ownBuf, ProgressAnchor[] keptBuf,
        int seg, float py, float pz)
    {
        float own = ownBuf[seg];
        if (own <= 0.0001f) return 0f;

        ProgressAnchor prev = keptBuf[seg - 1];
        float local = StepCost(pz - prev.Z, py - prev.Y) / own;
        if (local < 0f) local = 0f;
        if (local > 1f) local = 1f;
        return local;
    }

    // ---- 代价函数 ----

    private static float StepCost(float dz, float dy)
    {
        // dz 走完整权重；Y 方向按增大/减小分别加权
        return Math.Abs(dz) + WeightedDy(dy);
    }
    /// <summary>
    /// The sign of dy is kept, so the cost depends on direction: dz=50, dy=10 gives 50 + 50 = 100
    /// going up but 50 + 10 = 60 coming back down.
    /// </summary>
    private static float StepCost(ProgressAnchor a, ProgressAnchor b)
        => StepCost(b.Z - a.Z, b.Y - a.Y);

    private static float WeightedDy(float dy)
    {
        // dy ≥ 0：Y 增大，按 ClimbWeight 计
        // dy < 0：Y 减小，按 DownWeight 计
        return dy >= 0f ? dy * ClimbWeight : -dy * DownWeight;
    }

    // ---- 可调试性：折线摘要 ----

    /// <summary>给调试输出用：把单调化后的折线打成一行。
    /// 例如 "主轴=Z 丢弃=4 锚点=8 总代价=... | 段1 dy=... dz=... 占12%"。
    /// 锚点不足 / 清洗后不足时返回说明文字，不抛异常。</summary>
    public static string ChainSummary(ProgressAnchor[] anchors)
    {
        // Rebuilds the chain in the static buffers, replacing their contents.
        if (anchors == null || anchors.Length < 2) return "(锚点不足)";
        int axis = ChooseAxis(anchors);
        if (!BuildMonotonicChain(anchors, axis, out int count, out int dropped))
            return "(清洗后不足 2 点)";

        float total = _cumBuf[count - 1] + _ownBuf[count - 1];
        var sb = new System.Text.StringBuilder();
        sb.Append("主轴=").Append(axis == AxisZ ? "Z" : "Y")
          .Append(" 丢弃=").Append(dropped)
          .Append(" 锚点=").Append(count)
          .Append(" 总代价=").Append(total.ToString("F0"));
        for (int i = 1; i < count; i++)
        {
            float dy = _keptBuf[i].Y - _keptBuf[i - 1].Y;
            float dz = _keptBuf[i].Z - _keptBuf[i - 1].Z;
            // Each share is the segment cost over the total; in the example segment 1 prints 33%
            // and segment 2 prints 67%.
            float pct = total > 0.01f ? (_ownBuf[i] / total * 100f) : 0f;
            sb.Append(" | 段").Append(i)
              .Append(" dy=").Append(dy.ToString("F0"))
              .Append(" dz=").Append(dz.ToString("F0"))
              .Append(" 占").Append(pct.ToString("F0")).Append('%');
        }
        return sb.ToString();
    }

    /// <summary>折线总代价：内部跑一遍单调化，不缓存。</summary>
    public static float TotalLength(ProgressAnchor[] anchors)
    {
        // Skips TryPrepare's 1 m minimum, so a chain TryPrepare rejects can still report a small
        // total here.
        if (anchors == null || anchors.Length < 2) return 0f;
        if (!BuildMonotonicChain(anchors, ChooseAxis(anchors),
            out int count, out _)) return 0f;
        return _cumBuf[count - 1] + _ownBuf[count - 1];
    }

    /// <summary>仅展示/调试：把 anchors[] 相邻点的三维直线距离累加
    /// （不做单调化过滤、不挑主轴、不加权）。</summary>
    public static float RawLength(ProgressAnchor[] anchors)
    {
        // Only place X is read: straight 3D distance over every raw anchor, unlike Total, which
        // ignores X, weights Y and skips dropped anchors.
        if (anchors == null || anchors.Length < 2) return 0f;
        float total = 0f;
        for (int i = 1; i < anchors.Length; i++)
        {
            float dx = anchors[i].X - anchors[i - 1].X;
            float dy = anchors[i].Y - anchors[i - 1].Y;
            float dz = anchors[i].Z - anchors[i - 1].Z;
            total += (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        return total;
    }
    /// <summary>两锚点之间的加权段代价（|dz| + 加权 dy）。</summary>
    public static float SegmentLength(ProgressAnchor a, ProgressAnchor b)
        => StepCost(a, b);

    /// <summary>预准备的单调折线。Source 为生成时传入的原始 anchors[]。</summary>
    public sealed class PreparedChain
    {
        /// <summary>
        /// Count is the number of kept anchors, so segments are numbered 1..Count-1 and Total
        /// equals Cum[Count-1] + Own[Count-1].
        /// </summary>
        public ProgressAnchor[] Source;
        public int Axis;
        public int Count;
        public int Dropped;
        public float Total;
        public float[] AxisPos;
        public float[] Cum;
        public float[] Own;
        public ProgressAnchor[] Kept;
    }
}
