/*
 * One recorded split time of one player: the absolute progress-point index it belongs to, the
 * segment key, the elapsed milliseconds, whether the time is an estimate, and where it came from.
 * SplitTracker keeps these per player and replaces an entry only by a source of equal or higher
 * value, so SplitSource's numbers are its priority order: a progress point is the weakest, a
 * campfire report is exact, and the completion (timer stop at the end of the run) wins over both.
 */
namespace PeakCSR
{
    /// <summary>
    /// split 来源。数值越大优先级越高 (SplitTracker.Write 按数值比较)。
    /// </summary>
    public enum SplitSource
    {
        /// <summary>本机/对手的进度点, 可能是估算值。</summary>
        ProgressPoint = 0,
        /// <summary>篝火处自报 (精确值)。</summary>
        Campfire = 1,
        /// <summary>段完成 / 终点 (计时器停表值)。</summary>
        Completion = 2
    }

    /// <summary>
    /// 一条 split 记录 (值类型: SplitTracker 取出、改写后再写回字典)。
    /// </summary>
    public struct SplitEntry
    {
        /// <summary>绝对进度点索引。</summary>
        public int AbsoluteIndex;
        /// <summary>段 key (规范化的群系标题)。</summary>
        public string Key;
        /// <summary>从开赛起的累计毫秒。</summary>
        public long ElapsedMs;
        /// <summary>是否为估算值 (未在现场观察到)。</summary>
        public bool Estimated;
        public SplitSource Source;
    }
}
