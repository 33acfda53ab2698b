// Stand-in for the race add-on's run gate (the race add-on the plug-in builds on): tells whether the
// add-on's own run handling may act on the current game room.
namespace RankedPeak.Services
{
    public static class RankedRunGate
    {
        /// <summary>
        /// True while the add-on forces a level for a run that is not part of a race it is in (a solo run
        /// it times alone): then the Photon room must hold this player only.
        /// </summary>
        public static bool MayInterfere
        {
            get
            {
                if (!RankedGameLauncher.HasForcedLevel) return false;
                RaceService svc = RaceService.Instance;
                return svc == null || !svc.InRace;
            }
        }
    }
}
