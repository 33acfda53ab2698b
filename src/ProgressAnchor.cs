/*
 * Route geometry the gateway hands out. ProgressAnchor is one point of the route's anchor chain
 * (the X/Y/Z position of a progress point, with a flag for the summit point) that
 * ProgressProjection and SegmentProgressPlan measure progress along. ProgressPointInfo is one of
 * the game's progress points as the gateway exposes it: its title, whether it has a position, its
 * Y/Z position and whether it is a nadir sub-point.
 */
namespace PeakCSR
{
    /// <summary>路线锚点 (进度折线上的一点)。</summary>
    public sealed class ProgressAnchor
    {
        public float X;
        public float Y;
        public float Z;
        /// <summary>该锚点是顶峰点。</summary>
        public bool IsSummit;
    }

    /// <summary>游戏进度点 (经网关读取)。</summary>
    public sealed class ProgressPointInfo
    {
        /// <summary>进度点标题 (群系名)。</summary>
        public string Title;
        /// <summary>进度点带有位置。</summary>
        public bool HasPosition;
        public float Y;
        public float Z;
        /// <summary>天底子标题点 (分段时从尾部剥掉)。</summary>
        public bool IsNadir;
    }
}
