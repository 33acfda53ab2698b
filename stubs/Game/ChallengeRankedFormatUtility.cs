// Stand-in for the game's Zorro.PeakPhotonCustoms.Settings.ChallengeRankedFormatUtility (climbing game):
// only the ranked format enum the plug-in reads (mode indices 0 all-biomes, 1 hardcore, 2 sprint).
namespace Zorro.PeakPhotonCustoms.Settings
{
    public static class ChallengeRankedFormatUtility
    {
        public enum PeakRankedFormat
        {
            AllPeak = 0,
            Hardcore = 1,
            Sprint = 2,
        }
    }
}
