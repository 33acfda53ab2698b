/*
 * Compares dotted version strings numerically by major, minor and patch, with a release ranking
 * above a pre-release of the same numbers; any input that fails to parse makes Compare return null
 * and makes IsLower and IsSame return false.
 */
using System;

namespace PeakCSR
{
    public static class PcsrSemVer
    {
        public static int? Compare(string a, string b)
        {
            Parsed pa, pb;
            if (!TryParse(a, out pa)) return null;
            if (!TryParse(b, out pb)) return null;

            if (pa.Major != pb.Major) return pa.Major < pb.Major ? -1 : 1;
            if (pa.Minor != pb.Minor) return pa.Minor < pb.Minor ? -1 : 1;
            if (pa.Patch != pb.Patch) return pa.Patch < pb.Patch ? -1 : 1;
            // Pre-release identifiers themselves are not compared: "1.2.0-beta" and "1.2.0-alpha"
            // are equal, while "1.2.0-rc" is lower than "1.2.0".
            if (pa.HasPreRelease != pb.HasPreRelease)
                return pa.HasPreRelease ? -1 : 1;
            return 0;
        }

        public static bool IsLower(string a, string b)
        {
            int? r = Compare(a, b);
            return r.HasValue && r.Value < 0;
        }

        public static bool IsSame(string a, string b)
        {
            int? r = Compare(a, b);
            return r.HasValue && r.Value == 0;
        }

        public static bool IsParsable(string raw)
        {
            Parsed p;
            return TryParse(raw, out p);
        }

        private struct Parsed
        {
            public int Major;
            public int Minor;
            public int Patch;
            public bool HasPreRelease;
            public bool Ok;
        }

        private static bool TryParse(string raw, out Parsed result)
        {
            result = default(Parsed);
            if (string.IsNullOrEmpty(raw)) return false;

            string s = raw.Trim();
            s = PcsrVersionGate.Sanitize(s);
            if (s.Length == 0) return false;

            // Build metadata after '+' is dropped before the dash check, so "1.2.3+b-4" has no
            // pre-release.
            int plus = s.IndexOf('+');
            if (plus >= 0) s = s.Substring(0, plus);

            int dash = s.IndexOf('-');
            if (dash >= 0)
            {
                // A trailing dash with nothing after it, as in "1.2.3-", is not a pre-release.
                result.HasPreRelease = dash + 1 < s.Length;
                s = s.Substring(0, dash);
            }

            string[] parts = s.Split('.');
            if (parts.Length == 0) return false;

            int major, minor = 0, patch = 0;
            if (!TryParsePart(parts[0], out major)) return false;
            if (parts.Length > 1 && !TryParsePart(parts[1], out minor)) return false;
            if (parts.Length > 2 && !TryParsePart(parts[2], out patch)) return false;

            result.Major = major;
            result.Minor = minor;
            result.Patch = patch;
            result.Ok = true;
            return true;
        }

        private static bool TryParsePart(string s, out int value)
        {
            value = 0;
            if (string.IsNullOrEmpty(s)) return false;
            // 拒绝含正负号或 16 进制前缀的格式，强制纯十进制。
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c < '0' || c > '9') return false;
            }
            // Only digits get this far, but int.TryParse still fails on values too large for an
            // int, such as "99999999999".
            return int.TryParse(s, out value);
        }
    }
}
