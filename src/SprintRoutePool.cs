/*
 * Rolls a route number for a sprint run, and exposes the bound calculation so that other code can
 * apply the same limit.
 */
using System;

namespace PeakCSR
{
    /// <summary>
    /// 生物群冲刺路线骰子 (主机骰子与路线判定共用同一上限口径).
    /// Ascent 8 时上限封到 4, 即只在 1..3 中抽取。
    /// </summary>
    public static class SprintRoutePool
    {
        public const int LastCampfireEndingRoute = 3;
        public const int NadirRequiredAscent = 8;

        /// <summary>
        /// 骰子的开区间上限: 至少 2; Ascent ≥ 8 时最多 4.
        /// </summary>
        public static int EffectiveUpperBound(int ascent, int exclusiveUpper)
        {
            // Example: ascent 8 with exclusiveUpper 6 gives 4, so Roll returns 1..3; an
            // exclusiveUpper below 2 becomes 2, which always rolls 1.
            int ub = exclusiveUpper < 2 ? 2 : exclusiveUpper;
            if (ascent >= NadirRequiredAscent && ub > 4) ub = 4;
            return ub;
        }

        /// <summary>
        /// 在 [1, EffectiveUpperBound) 中随机抽取路线, 本方法仅处理随机抽取.
        /// </summary>
        public static int Roll(int ascent, int exclusiveUpper, Random rng)
        {
            int ub = EffectiveUpperBound(ascent, exclusiveUpper);
            return rng.Next(1, ub);
        }
    }
}
