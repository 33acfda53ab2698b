/*
 * Holds the result of one version check as a state string plus the reported latest and minimum
 * versions, with flags derived only from State.
 */
namespace PeakCSR
{
    public sealed class VersionCheckInfo
    {
        public const string StateUnknown = "unknown";
        public const string StateOk = "ok";
        public const string StateBlocked = "blocked";
        public const string StateOutdated = "outdated";

        public string Latest = "";
        public string MinSupported = "";
        public string WebsiteUrl = "";
        public string State = StateUnknown;
        public int ProtocolVersion;
        public long CheckedAtMs;

        public bool IsBlocked { get { return State == StateBlocked; } }

        public bool HasUpdate { get { return State == StateOutdated; } }

        /// <summary>
        /// True for any State other than "unknown", including strings outside the four constants.
        /// </summary>
        public bool Known { get { return State != StateUnknown; } }
    }
}
