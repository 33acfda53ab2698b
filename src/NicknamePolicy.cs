/*
 * Cleans a raw player nickname into display text of 2 to 16 characters, or returns an empty string
 * when nothing usable is left.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PeakCSR
{
    public static class NicknamePolicy
    {
        public const int MaxLen = 16;
        public const int MinLen = 2;

        private static readonly Regex RichTagRegex = new(@"</?(?:align|allcaps|alpha|b|br|color|cspace|font|gradient|i|indent|line-height|line-indent|link|lowercase|margin|mark|material|mspace|nobr|noparse|page|pos|quad|rotate|s|size|smallcaps|space|sprite|strikethrough|style|sub|sup|u|uppercase|voffset|width)(?:[=\s][^<>]*)?>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex MultiSpaceRegex = new(@"\s{2,}", RegexOptions.Compiled);

        public static string Sanitize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";

            // Rich-text tags are removed before the character filter runs. If the filter ran
            // first, it would drop the angle brackets but keep the tag names, so "<b>Al</b>" would
            // become "bAlb".
            var s = RichTagRegex.Replace(raw, "");

            var sb = new StringBuilder(s.Length);
            for (var i = 0; i < s.Length; i++)
            {
                var ch = s[i];

                // Control characters and the pipe become spaces instead of vanishing, so "Al|Bo"
                // reads "Al Bo". Any other character outside the allowed set is dropped.
                if (char.IsControl(ch) || ch == '|')
                {
                    sb.Append(' ');
                    continue;
                }

                if (char.IsLetterOrDigit(ch) ||
                    ch == ' ' || ch == '_' || ch == '-' || ch == '.' || ch == '·')
                {
                    sb.Append(ch);
                }
            }

            s = MultiSpaceRegex.Replace(sb.ToString().Trim(), " ");
            if (s.Length > MaxLen) s = s.Substring(0, MaxLen).Trim();
            // A one-character result such as "A" is rejected as too short, while an empty result
            // stays empty. This check runs after truncation and trimming.
            if (s.Length > 0 && s.Length < MinLen) return "";
            return s;
        }
    }
}
