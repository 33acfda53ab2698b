/*
 * Decides whether two peers' plugin versions allow a race to start. ResolveEffectiveMin merges the
 * locally known minimum with the one the opponent claims, Evaluate turns both versions, both
 * protocol numbers and that minimum into a single verdict, and AllowsStart maps the verdict to yes
 * or no. Sanitize strips separator and control characters and is shared with the semantic-version
 * parser.
 */
using System;

namespace PeakCSR
{
    /// <summary>
    /// 版本门禁的判定结果，UI 与握手共用。
    /// </summary>
    public enum PcsrVersionVerdict
    {
        Ok,

        PluginMismatch,

        ProtocolMismatch,

        BelowMinimum,

        /// <summary>
        /// Returned when the opponent's protocol is not positive or its version is missing.
        /// </summary>
        Unknown,

        /// <summary>
        /// 允许版本偏差（allowSkew）时放行；允许开局。
        /// </summary>
        Bypassed,
    }

    /// <summary>
    /// 版本握手 SSOT。完全无状态，方便单元测试与双端共用。
    /// </summary>
    public static class PcsrVersionGate
    {
        /// <summary>
        /// Removes pipe, CR, LF and tab but keeps spaces, then trims the ends.
        /// </summary>
        public static string Sanitize(string version)
        {
            if (string.IsNullOrEmpty(version)) return "";
            var chars = new char[version.Length];
            int n = 0;
            for (int i = 0; i < version.Length; i++)
            {
                char c = version[i];
                if (c == '|' || c == '\r' || c == '\n' || c == '\t') continue;
                chars[n++] = c;
            }
            return new string(chars, 0, n).Trim();
        }

        /// <summary>
        /// 取云端 min_pluginversion 与对手 SYN 携带 minsup 的较大者作为「有效阻塞线」。
        /// 对手 SYN 携带的 min 仅在对手自报版本 >= 该 min 时采纳（防挟持）。
        /// </summary>
        public static string ResolveEffectiveMin(
            string localCloudMin,
            string opponentVersion,
            string opponentClaimedMin)
        {
            string a = Sanitize(localCloudMin);
            string b = Sanitize(opponentClaimedMin);
            string ov = Sanitize(opponentVersion);
            // The opponent's claim is dropped when it has no version or its own version is lower
            // than the claim; an unparsable pair is not "lower", so the claim is kept. Example:
            // cloud "1.2.0", opponent "1.4.0" claiming "1.3.0" gives "1.3.0"; the same claim from
            // an opponent on "1.1.0" is dropped, giving "1.2.0".
            if (b.Length > 0 &&
                (ov.Length <= 0 || PcsrSemVer.IsLower(ov, b)))
            {
                b = "";
            }
            if (a.Length == 0) return b;
            if (b.Length == 0) return a;
            // When the two cannot be compared, IsLower is false and the local minimum wins.
            return PcsrSemVer.IsLower(a, b) ? b : a;
        }

        public static PcsrVersionVerdict Evaluate(
            string localVersion,
            string opponentVersion,
            bool opponentVersionKnown,
            int localProtocol,
            int opponentProtocol,
            bool allowSkew,
            string effectiveMin)
        {
            // Checks run in a fixed order and the first failure decides: unknown opponent,
            // protocol difference, local version below the minimum, skew allowed, then exact
            // version match.
            if (opponentProtocol <= 0 || !opponentVersionKnown
                || string.IsNullOrEmpty(opponentVersion))
            {
                return PcsrVersionVerdict.Unknown;
            }

            if (opponentProtocol != localProtocol)
                return PcsrVersionVerdict.ProtocolMismatch;

            string eff = Sanitize(effectiveMin);
            if (eff.Length > 0 && IsBelowMinimum(localVersion, eff))
                return PcsrVersionVerdict.BelowMinimum;

            // allowSkew is tested after the minimum check, so it never lets a version below the
            // minimum through.
            if (allowSkew)
                return PcsrVersionVerdict.Bypassed;

            string localV = Sanitize(localVersion);
            string oppV = Sanitize(opponentVersion);
            // Exact ordinal string comparison after sanitizing, not semantic comparison: "1.2" and
            // "1.2.0" count as a mismatch.
            if (!string.Equals(localV, oppV, StringComparison.Ordinal))
                return PcsrVersionVerdict.PluginMismatch;

            return PcsrVersionVerdict.Ok;
        }

        public static PcsrVersionVerdict Evaluate(
            string localVersion,
            string opponentVersion,
            bool opponentVersionKnown,
            int localProtocol,
            int opponentProtocol,
            bool allowSkew)
        {
            return Evaluate(localVersion, opponentVersion, opponentVersionKnown,
                localProtocol, opponentProtocol, allowSkew, "");
        }

        /// <summary>
        /// An unparsable minimum blocks nothing, while an unparsable local version is treated as
        /// below any parsable minimum.
        /// </summary>
        private static bool IsBelowMinimum(string localVersion, string min)
        {
            if (!PcsrSemVer.IsParsable(min)) return false;
            if (!PcsrSemVer.IsParsable(localVersion)) return true;
            return PcsrSemVer.IsLower(localVersion, min);
        }

        public static bool AllowsStart(PcsrVersionVerdict v)
        {
            return v == PcsrVersionVerdict.Ok || v == PcsrVersionVerdict.Bypassed;
        }
    }
}
