/*
 * Packs a room's rule format, ascent and rated flag into one auto-end millisecond value, and reads
 * them back out. GetMagicAutoEndMs adds an offset to the 90000 base: the format code times ten,
 * plus an ascent digit, plus 30 when the room is unrated. Every current value therefore lies in
 * 90000..90059. Recognition runs the offset through TryParseCore, which also rejects ascents
 * outside the range that the decoded format accepts; values in the older 30000..30059 window
 * decode the same way. ParseMagicAutoEndMs never fails, because an invalid value is clamped and
 * decoded by position.
 */
using System;

namespace PeakCSR
{
    /// <summary>
    /// 房间 Magic: 把规则格式 + 上升 + 计分模式 (计分 / 未计分) 编码进同一个
    /// 现有的 “结束暗号秒数” 数字里。
    /// 新编码使用一段独立高位基线; 旧基线的暗号仍可识别与解码。
    /// 本类只依赖 int (不依赖 UnityEngine), 方便在 project-tools 单测工程里直接编译进来测。
    /// </summary>
    public static class RoomMagicCodec
    {
        /// <summary>当前基线 (90s).</summary>
        public const int BaseAutoEndMagicMs = 90000;

        /// <summary>旧版基线 (30s), 仅用于识别与解码旧房的暗号.</summary>
        public const int LegacyBaseAutoEndMagicMs = 30000;

        /// <summary>计分偏移区间: offset 0..29 为计分, 30..59 为未计分.</summary>
        public const int RatedOffsetSpan = 30;

        /// <summary>
        /// Width of each base's window: 30 rated offsets plus 30 unrated ones; a value at or above
        /// base + 60 belongs to neither window.
        /// </summary>
        public const int MagicSpan = 60;
        public const int MinAscent = -1;
        public const int MaxAscent = 8;

        /// <summary>
        /// Keeps the ascent in -1..8 so that its code always fits in one decimal digit, which the
        /// format*10 layout relies on.
        /// </summary>
        public static int ClampAscent(int ascent)
        {
            if (ascent < MinAscent) return MinAscent;
            if (ascent > MaxAscent) return MaxAscent;
            return ascent;
        }

        /// <summary>把真实上升 -1..8 编码成单个数字码 (0..9、刚好一位). -1→0, 0..8→1..9.</summary>
        public static int EncodeAscent(int ascent) => ClampAscent(ascent) - MinAscent;

        /// <summary>把单个数字码解码回真实上升 (0..9 → -1..8). 越界先夹到 0..9.</summary>
        public static int DecodeAscent(int code)
        {
            // Clamps the digit to 0..9 before shifting back; for example, code 12 becomes 9 and
            // gives ascent 8, and code -3 becomes 0 and gives ascent -1.
            int c = code < 0 ? 0 : (code > MaxAscent + 1 ? MaxAscent + 1 : code);
            return c + MinAscent;
        }

        /// <summary>编码: 基线 + format*10 + 上升码; 未计分再加 RatedOffsetSpan.</summary>
        public static int GetMagicAutoEndMs(PcsrRuleFormat format, int ascent, bool rated = true)
        {
            int formatCode = (int)format;
            // Format codes outside 0..2 are clamped, so the largest offset is 2*10 + 9 = 29 when
            // rated, or 59 when unrated.
            if (formatCode < 0) formatCode = 0;
            if (formatCode > 2) formatCode = 2;
            // Example: format code 1, ascent 3, unrated gives 1*10 + 4 + 30 = 44, so the result is
            // 90044.
            int offset = formatCode * 10 + EncodeAscent(ascent);
            if (!rated) offset += RatedOffsetSpan;
            return BaseAutoEndMagicMs + offset;
        }

        /// <summary>只认新基线下的合法暗号.</summary>
        public static bool IsCurrentCsrMagicMs(int autoEndMs)
        {
            if (!IsWithinNewRange(autoEndMs)) return false;
            PcsrRuleFormat format;
            int ascent;
            bool rated;
            return TryParseCore(autoEndMs - BaseAutoEndMagicMs, out format, out ascent, out rated);
        }

        /// <summary>
        /// 判断毫秒值是不是 CSR 模组自己写进「自动结束秒数」的暗号: 新基线或旧基线下的合法暗号都算.
        /// </summary>
        public static bool IsCsrMagicMs(int autoEndMs)
        {
            if (IsCurrentCsrMagicMs(autoEndMs)) return true;
            if (!IsWithinLegacyRange(autoEndMs)) return false;
            PcsrRuleFormat format;
            int ascent;
            bool rated;
            return TryParseCore(autoEndMs - LegacyBaseAutoEndMagicMs, out format, out ascent, out rated);
        }

        /// <summary>
        /// Only checks the 30000..30059 window; unlike IsCsrMagicMs, it does not apply the
        /// per-format ascent check.
        /// </summary>
        public static bool IsLegacyCsrMagicMs(int autoEndMs)
        {
            return IsWithinLegacyRange(autoEndMs);
        }

        private static bool IsWithinNewRange(int autoEndMs)
        {
            return autoEndMs >= BaseAutoEndMagicMs && autoEndMs < BaseAutoEndMagicMs + MagicSpan;
        }

        private static bool IsWithinLegacyRange(int autoEndMs)
        {
            return autoEndMs >= LegacyBaseAutoEndMagicMs && autoEndMs < LegacyBaseAutoEndMagicMs + MagicSpan;
        }

        public static void ParseMagicAutoEndMs(
            int autoEndMs,
            out PcsrRuleFormat format,
            out int ascent,
            out bool rated)
        {
            // Any value outside the new window is read against the legacy base, even a value
            // outside both windows. For example, 5000 gives offset -25000, which fails
            // TryParseCore and goes to the clamped decode below.
            int baseMs = IsWithinNewRange(autoEndMs) ? BaseAutoEndMagicMs : LegacyBaseAutoEndMagicMs;
            int offset = autoEndMs - baseMs;
            if (TryParseCore(offset, out format, out ascent, out rated)) return;

            // 非法暗号: 夹到合法区间后按布局硬解, 计分模式兜底为计分.
            ClampOffset(ref offset);
            // After clamping, offset/10 can reach 5 for unrated offsets, so Math.Min caps the
            // format code at 2. For example, offset 45 gives format code 2, ascent 4 and rated
            // true, so the unrated flag is lost.
            format = (PcsrRuleFormat)Math.Min(2, offset / 10);
            ascent = DecodeAscent(offset % 10);
            rated = true;
        }

        // 不关心计分模式的简化重载
        public static void ParseMagicAutoEndMs(int autoEndMs, out PcsrRuleFormat format, out int ascent)
        {
            ParseMagicAutoEndMs(autoEndMs, out format, out ascent, out _);
        }

        private static bool TryParseCore(int offset, out PcsrRuleFormat format, out int ascent, out bool rated)
        {
            // Outputs get defaults first because out parameters must be assigned on every return
            // path, including the ones that return false.
            format = PcsrRuleFormat.StandardAllPeak;
            ascent = 0;
            rated = true;
            if (offset < 0 || offset >= MagicSpan) return false;
            // Example: offset 44 is unrated, rule code 14 gives format code 1 and ascent code 4, so
            // ascent is 3; this is accepted only if that format's ascent range allows 3.
            rated = offset < RatedOffsetSpan;
            int ruleCode = rated ? offset : offset - RatedOffsetSpan;
            if (ruleCode < 0 || ruleCode >= RatedOffsetSpan) return false;
            int formatCode = ruleCode / 10;
            int ascentCode = ruleCode % 10;
            if (formatCode < 0 || formatCode > 2) return false;
            PcsrRuleFormat decoded = (PcsrRuleFormat)formatCode;
            ascent = DecodeAscent(ascentCode);
            // 每种规则格式只接受自己的上升区间: StandardAllPeak[-1..0], HardcoreAscent4[1..8], 其余[-1..8].
            bool valid;
            switch (decoded)
            {
                case PcsrRuleFormat.StandardAllPeak:
                    valid = ascent >= MinAscent && ascent <= 0;
                    break;
                case PcsrRuleFormat.HardcoreAscent4:
                    valid = ascent >= 1 && ascent <= MaxAscent;
                    break;
                default:
                    valid = ascent >= MinAscent && ascent <= MaxAscent;
                    break;
            }
            if (!valid) return false;
            format = decoded;
            return true;
        }

        private static void ClampOffset(ref int offset)
        {
            if (offset < 0) offset = 0;
            if (offset >= MagicSpan) offset = MagicSpan - 1;
        }

        /// <summary>把房间的上升/路线映射到规则格式: 有路线即生物群冲刺, 上升 ≥1 为 Hardcore, 否则标准全峰. 恒返回 true.</summary>
        public static bool TryDecodeRuleset(int ascent, int route, out PcsrRuleFormat format, out int decodedAscent)
        {
            // The ascent is clamped for the output, but the format choice below uses the raw
            // ascent; any positive route takes precedence over the ascent.
            decodedAscent = ClampAscent(ascent);
            if (route > 0)
            {
                format = PcsrRuleFormat.BiomeSprint;
                return true;
            }
            format = ascent >= 1
                ? PcsrRuleFormat.HardcoreAscent4
                : PcsrRuleFormat.StandardAllPeak;
            return true;
        }
    }
}
