/*
 * Turns version verdicts into player-facing status text by passing a fixed key and arguments to
 * CsrLoc.T, kept apart from the verdict logic. The overloads chain down to the one taking
 * effectiveMin, which returns null for Ok, Bypassed and any other verdict without a blocking
 * message, so a null result means there is nothing to show.
 */
namespace PeakCSR
{
    /// <summary>
    /// 判定文案：与 Verdict 枚举分离，避免 SemVer / 门禁纯逻辑被 CsrLoc、Plugin 静态字段拖进测试链。
    /// </summary>
    public static class PcsrVersionVerdictExtensions
    {
        /// <summary>
        /// Passes an empty minimum, so a BelowMinimum message shows "?" as the minimum.
        /// </summary>
        public static string ToStatusText(
            this PcsrVersionVerdict verdict,
            string myVersion,
            string oppVersion)
        {
            return verdict.ToStatusText(myVersion, oppVersion, "");
        }

        public static string ToStatusText(
            this PcsrVersionVerdict verdict,
            string myVersion,
            string oppVersion,
            string effectiveMin,
            int myProtocol,
            int oppProtocol)
        {
            // Protocol numbers that are zero or negative print as "?"; only ProtocolMismatch uses
            // them, and every other verdict falls through to the version-string overload.
            string oppProtoText = oppProtocol > 0 ? oppProtocol.ToString() : "?";
            string myProtoText = myProtocol > 0 ? myProtocol.ToString() : "?";
            if (verdict == PcsrVersionVerdict.ProtocolMismatch)
            {
                return CsrLoc.T("status.version_protocol_block",
                    new object[] { oppProtoText, myProtoText });
            }
            return verdict.ToStatusText(myVersion, oppVersion, effectiveMin);
        }

        public static string ToStatusText(
            this PcsrVersionVerdict verdict,
            string myVersion,
            string oppVersion,
            string effectiveMin)
        {
            // Empty values print as "?"; here ProtocolMismatch is filled with version strings
            // instead of protocol numbers.
            string opp = string.IsNullOrEmpty(oppVersion) ? "?" : oppVersion;
            string mine = string.IsNullOrEmpty(myVersion) ? "?" : myVersion;
            string min = string.IsNullOrEmpty(effectiveMin) ? "?" : effectiveMin;

            switch (verdict)
            {
                case PcsrVersionVerdict.ProtocolMismatch:
                    return CsrLoc.T("status.version_protocol_block", new object[] { opp, mine });
                case PcsrVersionVerdict.PluginMismatch:
                    return CsrLoc.T("status.version_plugin_block", new object[] { opp, mine });
                case PcsrVersionVerdict.BelowMinimum:
                    return CsrLoc.T("status.version_below_min_block", new object[] { min, mine });
                case PcsrVersionVerdict.Unknown:
                    return CsrLoc.T("status.version_unknown_block", new object[] { mine });
                default:
                    return null;
            }
        }
    }
}
