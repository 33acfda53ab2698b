/*
 * Wraps MapCatalog lookups by level index so that a failure, a missing entry or a null result
 * comes back as an empty string instead of an exception or null.
 */
using RankedPeak.Services;

namespace PeakCSR
{
    /// <summary>
    /// Bridge to RankedPeak's offline MapCatalog for biome labels and
    /// biome signatures. Returns an empty string when the catalog has no
    /// entry or the lookup fails; callers should treat an empty string as
    /// "no bucket".
    /// </summary>
    internal static class MapCatalogHelper
    {
        public static string BiomeLabel(int levelIndex)
        {
            try { return MapCatalog.GetBiomeLabel(levelIndex) ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the catalog's biome id rather than its label, with the same empty-string
        /// fallback.
        /// </summary>
        public static string RawBiomeSignature(int levelIndex)
        {
            try { return MapCatalog.GetBiomeId(levelIndex) ?? ""; }
            catch { return ""; }
        }
    }
}
