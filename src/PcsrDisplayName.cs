/*
 * Turns a SteamID into a cleaned nickname using only data already cached by the ladder sync
 * service. Lookup tries the cached account profile, then scans the cached ladder entries. Resolve
 * adds a caller fallback, and ForLog adds placeholders so log columns are never blank.
 */
using RankedPeak.Services;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// Resolves SteamIDs to nicknames from cached cloud ladder data.
    /// <c>""</c> means no cached profile knows this player; callers
    /// should use SteamID form as the last resort.
    /// </summary>
    public static class PcsrDisplayName
    {
        public static string Resolve(string steamId, string fallback)
        {
            var cached = Lookup(steamId);
            // The fallback is used only when the lookup found nothing, and a null fallback becomes
            // the empty string.
            return cached.Length > 0 ? cached : (fallback ?? "");
        }

        public static string Lookup(string steamId)
        {
            if (string.IsNullOrEmpty(steamId)) return "";

            try
            {
                var svc = LadderSyncService.Instance;
                if (svc == null) return "";

                // Account profile cache first.
                var profile = svc.CachedProfile(steamId);
                if (profile != null)
                {
                    // If the profile nickname cleans to empty, the search does not end here; the
                    // ladder entries are tried next.
                    var fromProfile = PlayerNameSanitizer.Clean(profile.Nickname);
                    if (!string.IsNullOrEmpty(fromProfile)) return fromProfile;
                }

                // Fall back to the cached ladder entries' own Nickname field.
                var entries = svc.Entries;
                if (entries != null)
                {
                    for (var i = 0; i < entries.Count; i++)
                    {
                        var e = entries[i];
                        if (e == null) continue;
                        // IDs must match exactly, with no case folding or trimming.
                        if (!string.Equals(e.SteamId, steamId, System.StringComparison.Ordinal)) continue;

                        var clean = PlayerNameSanitizer.Clean(e.Nickname);
                        // The first matching entry ends the search even when its nickname cleans
                        // to empty, so later entries for the same ID are never consulted.
                        return !string.IsNullOrEmpty(clean) ? clean : "";
                    }
                }
            }
            catch
            {
                // A display-name helper must never fail the caller.
            }

            return "";
        }

        /// <summary>Name for log columns: resolved nickname, else "unknown" for
        /// a real (non-empty) SteamID we don't have cached, else "?" when the
        /// caller has no player at all.</summary>
        public static string ForLog(string steamId, string fallback)
        {
            var name = Resolve(steamId, fallback);
            if (name.Length > 0) return name;
            // Example: an ID with no cached name and no fallback logs as "unknown", while an empty
            // ID logs as "?".
            return !string.IsNullOrEmpty(steamId) ? "unknown" : "?";
        }
    }
}
