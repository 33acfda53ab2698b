/*
 * Best-possible-time (BPT) maths over a player's per-biome segment bests. The mountain is climbed
 * layer by layer, and each layer is one biome out of a small set of alternatives: SHORE; TROPICS or
 * ROOTS; ALPINE or MESA; CALDERA or GLOOM; THE KILN or THE CITADEL (the closing PEAK block is
 * folded into the last segment and NADIR points never form a segment). The BPT is the sum over the
 * layers of the fastest recorded segment among the layer's biomes; the biomes picked form the best
 * route. A layer without any recorded segment has no BPT yet and is reported as missing. Only the
 * layer biomes are collected as segment PBs and listed in the profile's PB table. Biome indexes
 * and labels are those of PcsrBiomes.
 */
using System;
using System.Collections.Generic;

namespace PeakCSR
{
    /// <summary>
    /// 最佳可能时间: 把历史最快赛段按山体分层组合。
    /// </summary>
    public static class BptCalculator
    {
        /// <summary>
        /// 山体分层: 每层列出可互相替代的群系 (PcsrBiomes 索引), 自下而上。
        /// </summary>
        private static readonly int[][] Layers = new int[][]
        {
            new[] { 0 },      // 海岸 SHORE
            new[] { 1, 2 },   // 雨林 TROPICS / 森蕈 ROOTS
            new[] { 3, 4 },   // 雪山 ALPINE / 方山 MESA
            new[] { 5, 7 },   // 火山 CALDERA / 雾沼 GLOOM
            new[] { 6, 8 },   // 熔炉 THE KILN / 城塞 THE CITADEL
        };

        /// <summary>
        /// Joins the labels of one route; an arrow reads as "then" in both languages.
        /// </summary>
        private const string RouteSeparator = " → ";
        /// <summary>
        /// Joins the alternatives of one layer.
        /// </summary>
        private const string AlternativeSeparator = " / ";

        /// <summary>最佳可能时间 (毫秒); 有任何一层缺记录时为 0。</summary>
        public static long ComputeBestPossible(Func<int, long> segmentMs)
        {
            int missing;
            return ComputeBestPossible(segmentMs, out missing);
        }

        /// <summary>
        /// 最佳可能时间 (毫秒)。missingLayer = 第一个没有任何赛段记录的层 (自下而上), 全部齐全时为 -1;
        /// 有缺层时返回 0。A null lookup counts as every layer missing, so layer 0 is reported.
        /// </summary>
        public static long ComputeBestPossible(Func<int, long> segmentMs, out int missingLayer)
        {
            missingLayer = -1;
            long total = 0L;
            for (int layer = 0; layer < Layers.Length; layer++)
            {
                int biome;
                long best = FastestInLayer(segmentMs, layer, out biome);
                if (best <= 0L)
                {
                    missingLayer = layer;
                    return 0L;
                }
                total += best;
            }
            return total;
        }

        /// <summary>
        /// 最优路线说明: 每层取最快群系, 依次连接。有缺层时返回空串。
        /// </summary>
        public static string Describe(Func<int, long> segmentMs, bool chinese)
        {
            List<string> parts = new List<string>();
            for (int layer = 0; layer < Layers.Length; layer++)
            {
                int biome;
                if (FastestInLayer(segmentMs, layer, out biome) <= 0L) return "";
                parts.Add(PcsrBiomes.Label(biome, chinese));
            }
            return string.Join(RouteSeparator, parts.ToArray());
        }

        /// <summary>
        /// 某一层的名称: 该层可选群系以 " / " 连接, 例如 "雨林 / 森蕈"。越界时返回空串。
        /// </summary>
        public static string DescribeLayer(int layer, bool chinese)
        {
            if (layer < 0 || layer >= Layers.Length) return "";
            int[] biomes = Layers[layer];
            string[] labels = new string[biomes.Length];
            for (int i = 0; i < biomes.Length; i++) labels[i] = PcsrBiomes.Label(biomes[i], chinese);
            return string.Join(AlternativeSeparator, labels);
        }

        /// <summary>该群系是否收录为赛段 PB (属于某一山体层)。</summary>
        public static bool IsCollectibleSegmentBiome(int biome)
        {
            for (int layer = 0; layer < Layers.Length; layer++)
            {
                if (Array.IndexOf(Layers[layer], biome) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// 档案 PB 表列出的群系 (PcsrBiomes 索引, 按表序)。Returns a fresh array on each call.
        /// </summary>
        public static int[] TrackableBiomes()
        {
            List<int> list = new List<int>();
            for (int b = 0; b < PcsrBiomes.Count; b++)
            {
                if (IsCollectibleSegmentBiome(b)) list.Add(b);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Smallest positive segment time among the layer's biomes, or 0 when none is recorded;
        /// biome is the one that holds it (-1 when none). A lookup that throws counts as no time.
        /// </summary>
        private static long FastestInLayer(Func<int, long> segmentMs, int layer, out int biome)
        {
            biome = -1;
            long best = 0L;
            if (segmentMs == null) return 0L;
            int[] biomes = Layers[layer];
            for (int i = 0; i < biomes.Length; i++)
            {
                long ms;
                try { ms = segmentMs(biomes[i]); }
                catch { ms = 0L; }
                if (ms <= 0L) continue;
                if (best <= 0L || ms < best)
                {
                    best = ms;
                    biome = biomes[i];
                }
            }
            return best;
        }
    }
}
