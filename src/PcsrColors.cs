/*
 * Holds the shared palette as six-digit hex strings and wraps text in TextMeshPro rich-text colour
 * tags built from them. The Wrap helpers add the '#' themselves, so a value that already starts
 * with '#' would produce "##" in the tag.
 */
using UnityEngine;

namespace PeakCSR
{
    public static class PcsrColors
    {
        public const string Positive = "1E7E45";
        public const string Danger = "C62828";
        public const string Warning = "FFD933";
        public const string GoldNum = "B8860B";
        public const string VoidTone = "5A6270";
        public const string Muted = "8A93A5";
        public const string AccentBlue = "0B5FA5";
        public const string VoidAmber = "FFCC66";
        public const string PositiveBright = "55E673";
        public const string DangerBright = "FF6666";
        public const string NeutralGray = "AAAAAA";
        public const string Orange = "FF6B2B";
        public const string DownRed = "FF4444";

        /// <summary>
        /// Per-mode colours; ModeStd holds the same value as AccentBlue.
        /// </summary>
        public const string ModeStd = "0B5FA5";
        public const string ModeAsc = "7B4BC4";
        public const string ModeSpr = "C06A00";

        public const string StreakNeutral = "5A6270";

        public const string BarTrackHex = "D1D9D4";
        public const string BarFillHex = "296BE6";

        public const string BoardHeaderBgHex = "D1DCDE";
        public const string BoardStripeHex = "DBE2E0";

        /// <summary>
        /// Example: Wrap(Danger, "5") gives "&lt;color=#C62828&gt;5&lt;/color&gt;". The content is
        /// inserted as is, so any tags inside it stay active.
        /// </summary>
        public static string Wrap(string hex, string content)
        {
            return "<color=#" + hex + ">" + content + "</color>";
        }

        public static string WrapBold(string hex, string content)
        {
            // The bold tag sits inside the colour tag, so both close in matching order.
            return "<color=#" + hex + "><b>" + content + "</b></color>";
        }

        public static string WrapNum(string hex, string content)
        {
            // Emits the same plain colour tag as Wrap, with no bold.
            return "<color=#" + hex + ">" + content + "</color>";
        }
    }
}
