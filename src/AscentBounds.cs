/*
 * Defines which ascent values each rule format accepts and its default ascent. GetRange supplies
 * the bounds. IsInRange and Clamp first pass the ascent through RoomMagicCodec.ClampAscent and
 * then test or pin it against those bounds.
 */
namespace PeakCSR
{
    // 各赛制允许的 Ascent 区间与默认值。
    public static class AscentBounds
    {
        public static bool IsKnownFormat(PcsrRuleFormat format)
        {
            return format == PcsrRuleFormat.FullPeak || format == PcsrRuleFormat.HardcoreAscent4 || format == PcsrRuleFormat.BiomeSprint;
        }

        public static int FormatIndex(PcsrRuleFormat format)
        {
            // Unlike PlayerRecord's index, which clamps, an out-of-range format gives -1 here, so
            // callers must check the result before indexing.
            int idx = (int)format;
            if (idx < 0 || idx > 2) return -1;
            return idx;
        }

        public static void GetRange(PcsrRuleFormat format, out int min, out int max)
        {
            switch (format)
            {
                case PcsrRuleFormat.HardcoreAscent4:
                    min = 1;
                    max = 8;
                    return;
                case PcsrRuleFormat.BiomeSprint:
                    min = -1;
                    max = 8;
                    return;
                // FullPeak and any unlisted format fall here.
                default:
                    min = -1;
                    max = 0;
                    return;
            }
        }

        public static int GetDefault(PcsrRuleFormat format)
        {
            // HardcoreAscent4 defaults to 4, and every other format defaults to 0.
            return format == PcsrRuleFormat.HardcoreAscent4 ? 4 : 0;
        }

        public static bool IsInRange(PcsrRuleFormat format, int ascent)
        {
            int clamped = RoomMagicCodec.ClampAscent(ascent);
            int min, max;
            GetRange(format, out min, out max);
            return clamped >= min && clamped <= max;
        }

        public static int Clamp(PcsrRuleFormat format, int ascent)
        {
            int clamped = RoomMagicCodec.ClampAscent(ascent);
            int min, max;
            GetRange(format, out min, out max);
            // For example, HardcoreAscent4 with ascent 0 returns its minimum of 1, and FullPeak
            // with ascent 3 returns 0.
            if (clamped < min) return min;
            if (clamped > max) return max;
            return clamped;
        }
    }
}
