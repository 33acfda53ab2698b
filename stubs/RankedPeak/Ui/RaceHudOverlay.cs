// Stand-in for the race add-on's RaceHudOverlay (in-race progress HUD): a card at
// the left edge of the shared canvas ("RankedPeak_RaceHud") with one progress bar per racer,
// labelled through ShortName, while a race is past its lobby.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RankedPeak.Services;
using RankedPeak.Ui.Native;
using RankedPeak.Ui.Overlay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui
{
    public sealed class RaceHudOverlay : MonoBehaviour
    {
        public const string PanelName = "RankedPeak_RaceHud";
        private const float Width = 300f;
        private const float RowH = 34f;
        private const float BarW = Width - 24f;
        private const int MaxNameLength = 14;
        private const float RefreshInterval = 0.2f;

        private sealed class HudRow
        {
            public RectTransform Root;
            public TextMeshProUGUI Label;
            public Image Bar;
        }

        private RectTransform _root;
        private readonly List<HudRow> _rows = new List<HudRow>();
        private float _nextRefresh;

        private void Update()
        {
            RaceService svc = RaceService.Instance;
            RaceInfo race = svc != null && svc.InRace ? svc.CurrentRace : null;
            if (race == null || race.Status == "lobby")
            {
                HudCard.SetVisible(_root, false);
                return;
            }
            if (_root == null)
            {
                _rows.Clear();
                _root = HudCard.Create(PanelName, new Vector2(0f, 0.5f), new Vector2(10f, 0f), new Vector2(Width, RowH));
            }
            HudCard.SetVisible(_root, true);
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + RefreshInterval;
            Redraw(race);
        }

        private void OnDestroy()
        {
            if (_root != null) Destroy(_root.gameObject);
        }

        private void Redraw(RaceInfo race)
        {
            var racers = new List<RaceParticipant>();
            if (race.Participants != null)
                foreach (RaceParticipant p in race.Participants)
                    if (p != null && !p.Removed && !p.IsSpectator) racers.Add(p);
            racers.Sort((a, b) => b.Progress.CompareTo(a.Progress));

            while (_rows.Count < racers.Count) _rows.Add(NewRow(_rows.Count));
            for (int i = 0; i < _rows.Count; i++)
            {
                HudRow row = _rows[i];
                bool used = i < racers.Count;
                if (row.Root.gameObject.activeSelf != used) row.Root.gameObject.SetActive(used);
                if (!used) continue;
                RaceParticipant p = racers[i];
                float progress = Mathf.Clamp01(p.Progress);
                string tail = p.State == "finished" && p.TotalMs.HasValue ? HudCard.FormatMs(p.TotalMs.Value)
                    : p.State == "dnf" ? "DNF"
                    : Mathf.RoundToInt(progress * 100f) + "%";
                row.Label.text = ShortName(p.PlayerName) + "  " + tail;
                row.Bar.rectTransform.sizeDelta = new Vector2(BarW * progress, 4f);
            }
            _root.sizeDelta = new Vector2(Width, 12f + RowH * Mathf.Max(1, racers.Count));
        }

        private HudRow NewRow(int index)
        {
            var row = new HudRow();
            row.Root = NativeUiFactory.NewRect(_root, "HudRow" + index);
            NativeUiFactory.Place(row.Root, 12f, 6f + index * RowH, BarW, RowH);
            row.Label = HudCard.Label(row.Root, "HudName", 0f, 0f, BarW, RowH - 8f, 17f, HudCard.Text);
            Image track = PeakWindowStyle.CreateSurface(row.Root, "HudTrack", new Color(1f, 1f, 1f, 0.12f), 2);
            NativeUiFactory.Place(track.rectTransform, 0f, RowH - 7f, BarW, 4f);
            row.Bar = PeakWindowStyle.CreateSurface(row.Root, "HudBar", HudCard.Accent, 2);
            NativeUiFactory.Place(row.Bar.rectTransform, 0f, RowH - 7f, 0f, 4f);
            return row;
        }

        /// <summary>The label a racer gets on the HUD: trimmed, at most 14 characters (longer names end in "…").</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ShortName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "?";
            string n = name.Trim();
            if (n.Length <= MaxNameLength) return n;
            return n.Substring(0, MaxNameLength - 1) + "…";
        }
    }
}
