// Stand-in for the race add-on's UI start-up: what the add-on's plugin calls from
// its Awake to put its race UI in place: the in-race panels and overlays as components on the
// plugin's object, the main-menu signpost and the boarding pass hook.
using RankedPeak.Patches;
using RankedPeak.Ui.Menu;
using RankedPeak.Ui.Native;
using UnityEngine;

namespace RankedPeak.Ui
{
    public static class RankedUi
    {
        public static void Install(GameObject host)
        {
            if (host == null) return;
            Ensure<NativeTimerPanel>(host);
            Ensure<RaceHudOverlay>(host);
            Ensure<RaceBoardPanel>(host);
            Ensure<TimerOverlay>(host);
            Ensure<LiveChatOverlay>(host);
            RankedSignpost.Hook();
            BoardingPassPatch.Hook();
        }

        private static void Ensure<T>(GameObject host) where T : Component
        {
            if (host.GetComponent<T>() == null) host.AddComponent<T>();
        }
    }
}
