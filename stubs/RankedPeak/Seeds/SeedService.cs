// Stand-in for the race add-on's seed service (the race add-on the plug-in builds on): the seed of the
// run in progress: the race's seed while a race level is loaded for one, else none.
using RankedPeak.Services;
using UnityEngine;

namespace RankedPeak.Seeds
{
    public class SeedService : MonoBehaviour
    {
        public static SeedService Instance { get; private set; }

        private int _seed;

        private void Awake()
        {
            Instance = this;
        }

        internal void SetRaceSeed(int seed)
        {
            _seed = seed;
        }

        /// <summary>The current run's seed; false when no seeded run is in progress.</summary>
        public bool TryGetSeed(out int seed)
        {
            seed = RankedGameLauncher.HasForcedLevel ? _seed : 0;
            return seed != 0;
        }
    }
}
