/*
 * Forwards ascent and format naming to three delegates injected through Bind, so domain code can
 * ask for names without referring to the UI layer. Each lookup just calls whichever delegate is
 * currently bound.
 */
using System;

namespace PeakCSR
{
    /// <summary>
    /// 域命名层：只产“逻辑名”，不含颜色等呈现符号。
    /// 具体显示器由外部通过 Bind 注入，本类不反向依赖 UI 命名空间。
    /// </summary>
    public static class MatchNaming
    {
        /// <summary>
        /// Calls made before Bind get "?" instead of a null delegate.
        /// </summary>
        private static Func<int, string> _ascentName = (a) => "?";
        private static Func<int, string> _ascentShort = (a) => "?";
        private static Func<PcsrRuleFormat, int, string> _formatFull = (a, b) => "?";

        /// <summary>缺省全部返回 "?" 占位；传入 null 的参数保持原显示器不变。</summary>
        public static void Bind(Func<int, string> ascentName, Func<int, string> ascentShort, Func<PcsrRuleFormat, int, string> formatFull)
        {
            // Each delegate is replaced independently, so Bind(null, f, null) changes only the
            // short names. Repeated calls keep the last non-null value for each.
            if (ascentName != null) _ascentName = ascentName;
            if (ascentShort != null) _ascentShort = ascentShort;
            if (formatFull != null) _formatFull = formatFull;
        }

        /// <summary>原版天阶 (Ascent) 逻辑名。</summary>
        public static string GetAscentDisplayName(int ascent)
        {
            return _ascentName(ascent);
        }

        /// <summary>原版天阶 (Ascent) 短名。</summary>
        public static string GetAscentShortName(int ascent)
        {
            return _ascentShort(ascent);
        }

        /// <summary>赛制逻辑名。</summary>
        public static string GetFormatDisplayName(PcsrRuleFormat format, int ascent)
        {
            return _formatFull(format, ascent);
        }
    }
}
