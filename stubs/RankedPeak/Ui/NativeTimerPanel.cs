// Stand-in for the race add-on's NativeTimerPanel (in-race timer card): a card at
// the top-left of the shared canvas ("RankedPeak_TimerPanel") showing the race timer and a meta
// line (map, route, seed, rivals), redrawn by RefreshContent every frame while a race or a timed
// run is on.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Ui.Overlay;
using TMPro;
using UnityEngine;

namespace RankedPeak.Ui
{
    public sealed class NativeTimerPanel : MonoBehaviour
    {
        public const string PanelName = "RankedPeak_TimerPanel";
        private const float Width = 440f;
        private const float Height = 112f;

        /// <summary>The timer this panel reads (refreshed from RaceTimer.Instance every frame).</summary>
        private RaceTimer _timer;
        private RectTransform _root;
        private TextMeshProUGUI _timeLabel;
        /// <summary>Map name, route, seed and rivals; the plug-in rewrites it after RefreshContent.</summary>
        private TextMeshProUGUI _metaLabel;

        private void Update()
        {
            _timer = RaceTimer.Instance;
            if (!ShouldShow())
            {
                HudCard.SetVisible(_root, false);
                return;
            }
            if (_root == null) Build();
            HudCard.SetVisible(_root, true);
            RefreshContent();
        }

        private void OnDestroy()
        {
            if (_root != null) Destroy(_root.gameObject);
        }

        private bool ShouldShow()
        {
            RaceService svc = RaceService.Instance;
            if (svc != null && svc.InRace && svc.CurrentRace != null) return true;
            RaceTimer t = _timer;
            return t != null && (t.State == TimerState.Running || t.State == TimerState.Finished);
        }

        private void Build()
        {
            _root = HudCard.Create(PanelName, new Vector2(0f, 1f), new Vector2(10f, 10f), new Vector2(Width, Height));
            _timeLabel = HudCard.Label(_root, "TimerTime", 16f, 8f, Width - 32f, 48f, 40f, HudCard.Text);
            _timeLabel.fontStyle = FontStyles.Bold;
            _metaLabel = HudCard.Label(_root, "TimerMeta", 16f, 58f, Width - 32f, 48f, 17f, HudCard.Muted);
        }

        /// <summary>Writes the elapsed time and the meta line from the timer and the current race.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshContent()
        {
            if (_timeLabel == null || _metaLabel == null) return;
            RaceTimer timer = _timer;
            RaceService svc = RaceService.Instance;
            RaceInfo race = svc != null ? svc.CurrentRace : null;

            long elapsed = timer != null ? timer.CurrentElapsedMs : 0L;
            string time = HudCard.FormatMs(elapsed);
            if (timer != null && timer.State == TimerState.Finished) time += "  FINISHED";
            _timeLabel.text = time;
            _metaLabel.text = BuildMeta(timer, race);
        }

        private static string BuildMeta(RaceTimer timer, RaceInfo race)
        {
            var parts = new List<string>(4);
            string map = timer != null ? timer.CurrentMapName : null;
            if (string.IsNullOrEmpty(map) && race != null) map = MapCatalog.GetBiomeLabel(race.LevelIndex);
            if (!string.IsNullOrEmpty(map)) parts.Add(map);
            if (race != null && race.Route > 0)
            {
                string route = RunConfigService.GetRouteName(race.Route, race.LevelIndex);
                if (!string.IsNullOrEmpty(route)) parts.Add(route);
            }
            int seed = timer != null ? timer.CurrentSeed : 0;
            if (seed == 0 && race != null) seed = race.Seed;
            if (seed != 0) parts.Add("Seed " + seed);
            string line = string.Join(" · ", parts);

            string rivals = RivalNames(race);
            return rivals.Length > 0 ? line + "\nvs " + rivals : line;
        }

        private static string RivalNames(RaceInfo race)
        {
            if (race == null || race.Participants == null) return "";
            string self = SteamIdentity.GetSteamId64() ?? "";
            var names = new List<string>();
            foreach (RaceParticipant p in race.Participants)
            {
                if (p == null || p.Removed || p.IsSpectator) continue;
                if (string.Equals(p.SteamId, self, System.StringComparison.Ordinal)) continue;
                if (!string.IsNullOrEmpty(p.PlayerName)) names.Add(p.PlayerName);
            }
            return string.Join(", ", names);
        }
    }
}
