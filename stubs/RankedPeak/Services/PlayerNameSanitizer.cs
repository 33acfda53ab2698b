// Stand-in for the race add-on's player-name cleaner (the race add-on the plug-in builds on): strips
// rich-text tags and control characters from a name, trims it and clamps its length.
using System.Text;
using System.Text.RegularExpressions;

namespace RankedPeak.Services
{
    public static class PlayerNameSanitizer
    {
        public const int MaxLength = 24;

        private static readonly Regex Tags = new Regex("<[^<>]*>", RegexOptions.CultureInvariant);

        public static string Clean(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            string noTags = Tags.Replace(raw, "");
            StringBuilder sb = new StringBuilder(noTags.Length);
            foreach (char c in noTags)
            {
                if (char.IsControl(c)) continue;
                if (c == '\u200B' || c == '\u200C' || c == '\u200D' || c == '\uFEFF') continue;
                sb.Append(c);
            }
            string s = sb.ToString().Trim();
            if (s.Length > MaxLength) s = s.Substring(0, MaxLength).TrimEnd();
            return s;
        }

        /// <summary>The local persona name cleaned, or fallback when that leaves nothing.</summary>
        public static string Current(string fallback)
        {
            string n = Clean(SteamIdentity.GetPersonaName());
            return n.Length > 0 ? n : fallback;
        }
    }
}
