/*
 * Value types of the biome segmentation. BiomeSegment is one biome-sized stretch of a route as
 * BiomeSegmenter builds it: its ordinal and key, the first and last progress-point index it covers,
 * where it starts and ends on the Y/Z axes and whether the end came from a campfire report, and
 * whether it is the route's final segment. SegmentPoint is a bare Y/Z position, such as a campfire
 * point reported by the gateway; callers pass it as SegmentPoint? to mean "maybe no point".
 */
namespace PeakCSR
{
    /// <summary>
    /// 一段群系赛段 (值类型: BiomeSegmenter 取出末段、改写后写回列表)。
    /// </summary>
    public struct BiomeSegment
    {
        /// <summary>段序号 (从 0 起)。</summary>
        public int Ordinal;
        /// <summary>段 key: 规范化的群系标题, 无标题时为 "SEG" + 序号。</summary>
        public string Key;
        /// <summary>本段覆盖的首个进度点索引。</summary>
        public int FirstPointIdx;
        /// <summary>本段覆盖的末个进度点索引 (即本段终点边界)。</summary>
        public int LastPointIdx;

        public bool HasStartPos;
        public float StartY;
        public float StartZ;

        public bool HasEndPos;
        public float EndY;
        public float EndZ;
        /// <summary>出口坐标来自篝火上报。</summary>
        public bool EndFromCampfire;

        /// <summary>本条路线的最后一段。</summary>
        public bool IsFinal;
    }

    /// <summary>Y/Z 坐标点 (篝火位置等)。</summary>
    public struct SegmentPoint
    {
        public float Y;
        public float Z;
    }
}
