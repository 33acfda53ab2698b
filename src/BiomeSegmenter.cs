/*
 * Splits one route's ordered title points into consecutive biome segments, each a run of points
 * with the same normalized title. A segment's start position comes from its first point, and its
 * end from a campfire report, the next point or its own last point, in that order. Trailing NADIR
 * points are dropped, and a closing PEAK block is folded into the segment before it.
 * IndexAtProgress then maps a 0..1 progress value onto the chain, weighting each segment by its
 * rough Z span.
 */
using System;
using System.Collections.Generic;

namespace PeakCSR
{
    /// <summary>
    /// 中间层 segmentation. 把 route 上的 biome 主气段从有序 title+position 点列线性扫出来.
    /// 每段对外表现 = (key title, 入口 z, 出口 z). 下一段入口 = 上一段出口, 形成接续的窗口链.
    /// 段切换判据统一走本类 NormalizeTitle 单一事实源; nadir 子标题不出现在段链里 (相同 title 自动合并 =&gt; 视作一段).
    /// 出口坐标优先用篝火上报坐标, 否则取下一点 / 本段末点坐标.
    /// </summary>
    public static class BiomeSegmenter
    {
        public struct PointInput
        {
            public string Title;
            public bool HasPosition;
            public float Y;
            public float Z;
            public bool IsNadir;
        }

        /// <summary>
        /// 中间层 segmentation 入口. pts = 暂存的有序点列, routeStartIdx/EndIdx = 本条 route 在暂存里的起止下标 (含两端).
        /// campfireAt 是篝火上报的位置查表 (key: 该段出口在暂存里的 index), 命中则优先用上报坐标.
        /// </summary>
        public static List<BiomeSegment> Build(
            PointInput[] pts,
            int routeStartIdx,
            int routeEndIdx,
            Func<int, SegmentPoint?> campfireAt)
        {
            List<BiomeSegment> segs = new List<BiomeSegment>();
            // Fewer than two points yield an empty list.
            if (pts == null || pts.Length < 2) return segs;

            // 剥掉尾部所有 NADIR 子标题点,
            // 避免 "PEAK + NADIR" 被渲染成两段高度相同的 PEAK 子段.
            int scanEnd = pts.Length - 1;
            while (scanEnd > 0 && pts[scanEnd].IsNadir) scanEnd--;
            if (scanEnd < 1) return segs; // 只剩一个标题, 没法形成段
            // Indices are clamped into 0..scanEnd, with a negative end meaning the last kept
            // point, and the end is never left before the start.
            routeStartIdx = routeStartIdx < 0 ? 0 : routeStartIdx;
            if (routeStartIdx > scanEnd) routeStartIdx = scanEnd;
            routeEndIdx = routeEndIdx < 0 ? scanEnd : routeEndIdx;
            if (routeEndIdx > scanEnd) routeEndIdx = scanEnd;
            if (routeEndIdx < routeStartIdx) routeEndIdx = routeStartIdx;

            // 主路线段补尾 — 主路线尾部可能同时存在同名的 PEAK 点 (同 title 写一次主点 + 一次补点).
            // 这里把末段出口前移到连续 PEAK 块的起点, 让补点算为末段出口而不是另开一个段.
            int canonicalRouteEndIdx = routeEndIdx + 1;
            // By default the fold index lies past the route end, so the tail branch never runs. It
            // moves only when the route ends on PEAK and a non-PEAK point comes before that PEAK
            // block; a route that is all PEAK stays one normal segment.
            if (routeEndIdx >= routeStartIdx && NormalizeTitle(pts[routeEndIdx].Title) == "PEAK")
            {
                int routeEndBlockStart = routeEndIdx;
                while (routeEndBlockStart > routeStartIdx && NormalizeTitle(pts[routeEndBlockStart - 1].Title) == "PEAK")
                    routeEndBlockStart--;
                if (routeEndBlockStart > routeStartIdx)
                    canonicalRouteEndIdx = routeEndBlockStart;
            }

            int ordinal = 0;
            int i = routeStartIdx;
            while (i <= routeEndIdx)
            {
                // NADIR and empty titles both normalize to an empty key, so runs of them merge
                // into one segment named SEG plus its ordinal.
                string key = NormalizeTitle(pts[i].Title);
                int j = i;
                // 同 title 连续点视作一段, 这里只做正向合并.
                while (j + 1 <= routeEndIdx
                    && string.Equals(NormalizeTitle(pts[j + 1].Title), key, StringComparison.Ordinal))
                {
                    j++;
                }

                // Example: titles SHORE, TROPICS, TROPICS, PEAK, PEAK over indices 0..4 fold at 3.
                // SHORE covers point 0, and TROPICS covers 1..2 and is then extended to point 4.
                // If point 4 has a position, it becomes TROPICS' end, replacing a campfire end.
                if (canonicalRouteEndIdx <= routeEndIdx && i >= canonicalRouteEndIdx)
                {
                    // 主路线末段之后整段连续的点全部算作主路线终局补齐区,
                    // 并入上一段而不是当成独立末段.
                    if (segs.Count > 0)
                    {
                        BiomeSegment finalTail = segs[segs.Count - 1];
                        finalTail.LastPointIdx = routeEndIdx;
                        finalTail.IsFinal = true;
                        if (pts[routeEndIdx].HasPosition)
                        {
                            finalTail.HasEndPos = true;
                            finalTail.EndZ = pts[routeEndIdx].Z;
                            finalTail.EndY = pts[routeEndIdx].Y;
                            finalTail.EndFromCampfire = false;
                        }
                        segs[segs.Count - 1] = finalTail;
                    }
                    break;
                }

                BiomeSegment seg = new BiomeSegment();
                seg.Key = string.IsNullOrEmpty(key) ? ("SEG" + ordinal.ToString()) : key;
                seg.FirstPointIdx = i;
                seg.LastPointIdx = j;
                seg.Ordinal = ordinal;
                // True when the run reaches the route end; the fold branch also sets it on the
                // segment it extends.
                seg.IsFinal = (j >= routeEndIdx);
                if (pts[i].HasPosition)
                {
                    seg.HasStartPos = true;
                    seg.StartZ = pts[i].Z;
                    seg.StartY = pts[i].Y;
                }
                // The exit index is one past the run and may lie beyond routeEndIdx or even beyond
                // pts, so the campfire lookup receives any index; an exception from it is treated
                // as no report.
                int exitPointsIdx = j + 1;
                SegmentPoint? camp = null;
                if (campfireAt != null)
                {
                    try { camp = campfireAt(exitPointsIdx); } catch { camp = null; }
                }
                if (camp.HasValue)
                {
                    seg.HasEndPos = true;
                    seg.EndZ = camp.Value.Z;
                    seg.EndY = camp.Value.Y;
                    seg.EndFromCampfire = true;
                }
                else if (exitPointsIdx < pts.Length && pts[exitPointsIdx].HasPosition)
                {
                    // The next point is bounded by pts.Length rather than routeEndIdx, so a
                    // following route's point or a stripped NADIR point can supply this end.
                    seg.HasEndPos = true;
                    seg.EndZ = pts[exitPointsIdx].Z;
                    seg.EndY = pts[exitPointsIdx].Y;
                    seg.EndFromCampfire = false;
                }
                else if (pts[j].HasPosition)
                {
                    seg.HasEndPos = true;
                    seg.EndZ = pts[j].Z;
                    seg.EndY = pts[j].Y;
                    seg.EndFromCampfire = false;
                }

                segs.Add(seg);
                ordinal++;
                // Continuing at the exit index makes each segment's exit point the next segment's
                // first point.
                i = exitPointsIdx;
            }

            return segs;
        }

        /// <summary>
        /// biome key 本地化查表. 走 NormalizeTitle 把 title 正规化, 在 PcsrBiomes.All 里匹配 En,
        /// 命中返回 Zh, 未命中返回正规化后的 key (大写).
        /// </summary>
        public static string LocalizeKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            string norm = NormalizeTitle(key);
            if (string.IsNullOrEmpty(norm)) return "";
            // Matching is ordinal against En, so only an uppercase En entry can match; a miss
            // returns the normalized key.
            for (int i = 0; i < PcsrBiomes.All.Length; i++)
            {
                if (string.Equals(PcsrBiomes.All[i].En, norm, StringComparison.Ordinal))
                {
                    return PcsrBiomes.All[i].Zh;
                }
            }
            return norm;
        }

        /// <summary>单一事实源: Title 大写 trim. NADIR 统一收归空串.</summary>
        public static string NormalizeTitle(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            string r = raw.Trim().ToUpperInvariant();
            if (r == "NADIR") return "";
            return r;
        }

        /// <summary>
        /// 粗估段跨度: 起止坐标都有时取 EndZ - StartZ (至少 0.5f), 否则 1f 兜底.
        /// 下限避免 0 跨度 / 违反比例单调.
        /// </summary>
        private static float RoughSpan(BiomeSegment seg)
        {
            if (!seg.HasStartPos || !seg.HasEndPos) return 1f;
            float d = seg.EndZ - seg.StartZ;
            // Spans of 0.5 or less, including negative ones, count as 0.5, so every segment keeps
            // some share of the progress bar.
            return d > 0.5f ? d : 0.5f;
        }

        /// <summary>
        /// 进度 0..1 落在第几段: 段长由 RoughSpan 定; 空链返回 -1.
        /// </summary>
        public static int IndexAtProgress(List<BiomeSegment> segs, float progress01)
        {
            if (segs == null || segs.Count == 0) return -1;
            if (progress01 <= 0f) return 0;
            if (progress01 >= 1f) return segs.Count - 1;
            float total = 0f;
            for (int i = 0; i < segs.Count; i++) total += RoughSpan(segs[i]);
            if (total <= 0.01f) return 0;
            // Example: spans 10, 30 and 1 (for a segment missing a position) total 41. Progress
            // 0.5 wants 20.5, which first fits under the running sum 40, so the result is index 1.
            float want = progress01 * total;
            float acc = 0f;
            for (int i = 0; i < segs.Count; i++)
            {
                acc += RoughSpan(segs[i]);
                if (want <= acc) return i;
            }
            return segs.Count - 1;
        }
    }
}
