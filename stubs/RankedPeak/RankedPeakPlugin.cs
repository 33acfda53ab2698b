// Stand-in for the race add-on's plugin class (the race add-on the plug-in builds on): the BepInEx
// entry point. Awake puts the add-on's services on one persistent object and installs its race UI.
using BepInEx;
using RankedPeak.Live;
using RankedPeak.Seeds;
using RankedPeak.Services;
using RankedPeak.Timer;
using UnityEngine;

namespace RankedPeak
{
    [BepInPlugin(Guid, "RankedPeak", Version)]
    public class RankedPeakPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.rankedpeak.mod";
        public const string Version = "1.0.0";

        public static RankedPeakPlugin Instance { get; private set; }

        /// <summary>The add-on's log, used by every service.</summary>
        internal static BepInEx.Logging.ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            DontDestroyOnLoad(gameObject);

            // One persistent object carries every service; they find each other through Instance.
            GameObject host = new GameObject("RankedPeak_Services");
            DontDestroyOnLoad(host);
            host.AddComponent<RaceService>();
            host.AddComponent<RaceLiveConnection>();
            host.AddComponent<RaceTimer>();
            host.AddComponent<RunUploadService>();
            host.AddComponent<ModAllowlistService>();
            host.AddComponent<SeedService>();
            host.AddComponent<WeatherSync>();
            host.AddComponent<LiveGhostManager>();
            host.AddComponent<GhostPlacements>();
            host.AddComponent<SpectatorService>();

            RankedPeak.Ui.RankedUi.Install(gameObject);
            Log.LogInfo("RankedPeak " + Version + " ready (race server " + RaceBackend.BaseUrl + ")");
        }
    }
}
