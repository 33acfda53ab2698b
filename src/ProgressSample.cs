/*
 * The result of projecting one position onto a route's anchor chain (ProgressProjection). Valid is
 * false when no projection could be made. Progress is the 0..1 share of the chain's total cost,
 * Travelled and Total are the costs behind it, SegmentIndex and SegmentT locate the position inside
 * the chain, Axis is the main axis the chain was built on and DroppedAnchors counts anchors the
 * chain cleaning discarded. It is a value type so a projection allocates nothing.
 */
namespace PeakCSR
{
    /// <summary>一次进度投影的结果 (值类型, 不分配)。</summary>
    public struct ProgressSample
    {
        public bool Valid;
        /// <summary>0..1 进度。</summary>
        public float Progress;
        /// <summary>已走过的加权代价。</summary>
        public float Travelled;
        /// <summary>折线总代价。</summary>
        public float Total;
        /// <summary>所在折线段 (1..Count-1)。</summary>
        public int SegmentIndex;
        /// <summary>段内 0..1 位置。</summary>
        public float SegmentT;
        /// <summary>主轴: ProgressProjection.AxisZ 或 AxisY。</summary>
        public int Axis;
        /// <summary>清洗时丢弃的锚点数。</summary>
        public int DroppedAnchors;
    }
}
