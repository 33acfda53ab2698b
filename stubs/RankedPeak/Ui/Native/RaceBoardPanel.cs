// Stand-in for the race add-on's RaceBoardPanel (race board): a card at the
// top-right of the shared canvas ("RankedPeak_RaceBoard") while the player is in a race, with a
// header (RefreshHeader: invite code, status, map, route, seed) and one row per participant
// (RefreshRows: raw player name first, then progress/time), plus Start (host, lobby) and Leave.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RankedPeak.Services;
using RankedPeak.Ui.Overlay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Native
{
    public sealed class RaceBoardPanel : MonoBehaviour
    {
        public const string PanelName = "RankedPeak_RaceBoard";
        private const float Width = 420f;
        private const float HeaderH = 70f;
        private const float RowH = 28f;
        private const float FooterH = 84f;
        private const float RefreshInterval = 0.5f;

        private sealed class BoardRow
        {
            public string SteamId;
            public TextMeshProUGUI Name;
            public RectTransform Root;
        }

        private readonly List<BoardRow> _rows = new List<BoardRow>();
        /// <summary>Header text (invite code, status, map, route, seed); rewritten by the plug-in after RefreshHeader.</summary>
        private TextMeshProUGUI _infoLabel;
        private TextMeshProUGUI _statusLabel;
        private RectTransform _root;
        private RectTransform _rowHost;
        private Button _startButton;
        private Button _leaveButton;
        private bool _dirty = true;
        private float _nextRefresh;
        private string _lastError = "";

        private void OnEnable()
        {
            RaceService.RaceUpdated += OnRaceUpdated;
        }

        private void OnDisable()
        {
            RaceService.RaceUpdated -= OnRaceUpdated;
        }

        private void OnDestroy()
        {
            if (_root != null) Destroy(_root.gameObject);
        }

        private void OnRaceUpdated(RaceInfo race)
        {
            _dirty = true;
        }

        private void Update()
        {
            RaceService svc = RaceService.Instance;
            RaceInfo race = svc != null && svc.InRace ? svc.CurrentRace : null;
            if (race == null)
            {
                HudCard.SetVisible(_root, false);
                _lastError = "";
                return;
            }
            if (_root == null) Build();
            HudCard.SetVisible(_root, true);
            if (!_dirty && Time.unscaledTime < _nextRefresh) return;
            _dirty = false;
            _nextRefresh = Time.unscaledTime + RefreshInterval;
            RefreshHeader(race);
            RefreshRows();
            RefreshFooter(svc, race);
        }

        private void Build()
        {
            _rows.Clear();
            _root = HudCard.Create(PanelName, new Vector2(1f, 1f), new Vector2(10f, 10f), new Vector2(Width, HeaderH + FooterH));
            _infoLabel = HudCard.Label(_root, "RaceBoardInfo", 14f, 8f, Width - 28f, HeaderH - 12f, 17f, HudCard.Text);
            _rowHost = NativeUiFactory.NewRect(_root, "RaceBoardRows");
            NativeUiFactory.Place(_rowHost, 14f, HeaderH, Width - 28f, RowH);
            _statusLabel = HudCard.Label(_root, "RaceBoardStatus", 14f, HeaderH, Width - 28f, 26f, 15f, HudCard.Muted);
            _startButton = PeakWindowStyle.CreatePill(_root, "RaceBoardStart", "Start race", 14f, HeaderH + 32f, 190f, 40f, 17f);
            _startButton.onClick.AddListener(OnStartClicked);
            _leaveButton = PeakWindowStyle.CreatePill(_root, "RaceBoardLeave", "Leave race", Width - 14f - 190f, HeaderH + 32f, 190f, 40f, 17f);
            _leaveButton.onClick.AddListener(OnLeaveClicked);
        }

        /// <summary>Writes the header: "Race CODE · status" and "map · route · Seed N".</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshHeader(RaceInfo race)
        {
            if (_infoLabel == null || race == null) return;
            string status = race.Status ?? "";
            RaceService svc = RaceService.Instance;
            if (status == "countdown" && svc != null && svc.MsUntilStart.HasValue)
                status += " " + Mathf.CeilToInt(Mathf.Max(0f, svc.MsUntilStart.Value) / 1000f) + "s";
            var map = new List<string>(3);
            string biome = MapCatalog.GetBiomeLabel(race.LevelIndex);
            if (!string.IsNullOrEmpty(biome)) map.Add(biome);
            if (race.Route > 0)
            {
                string route = RunConfigService.GetRouteName(race.Route, race.LevelIndex);
                if (!string.IsNullOrEmpty(route)) map.Add(route);
            }
            map.Add("Seed " + race.Seed);
            _infoLabel.text = "Race " + (race.InviteCode ?? "?") + " · " + status + "\n" + string.Join(" · ", map);
        }

        /// <summary>One row per racer (then spectators), each starting with the racer's raw name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshRows()
        {
            RaceService svc = RaceService.Instance;
            RaceInfo race = svc != null ? svc.CurrentRace : null;
            var shown = new List<RaceParticipant>();
            if (race != null && race.Participants != null)
                foreach (RaceParticipant p in race.Participants)
                    if (p != null && !p.Removed) shown.Add(p);
            shown.Sort(CompareForBoard);

            while (_rows.Count < shown.Count)
            {
                var row = new BoardRow();
                row.Root = NativeUiFactory.NewRect(_rowHost, "RaceBoardRow" + _rows.Count);
                NativeUiFactory.Place(row.Root, 0f, _rows.Count * RowH, Width - 28f, RowH);
                row.Name = HudCard.Label(row.Root, "Name", 0f, 0f, Width - 28f, RowH, 17f, HudCard.Text);
                _rows.Add(row);
            }
            for (int i = 0; i < _rows.Count; i++)
            {
                BoardRow row = _rows[i];
                bool used = i < shown.Count;
                if (row.Root.gameObject.activeSelf != used) row.Root.gameObject.SetActive(used);
                if (!used) { row.SteamId = null; continue; }
                RaceParticipant p = shown[i];
                row.SteamId = p.SteamId;
                row.Name.text = (p.PlayerName ?? "?") + "  " + Describe(p);
            }

            float rowsH = RowH * shown.Count;
            _rowHost.sizeDelta = new Vector2(Width - 28f, rowsH);
            NativeUiFactory.Place(_statusLabel.rectTransform, 14f, HeaderH + rowsH + 4f, Width - 28f, 26f);
            NativeUiFactory.Place((RectTransform)_startButton.transform, 14f, HeaderH + rowsH + 34f, 190f, 40f);
            NativeUiFactory.Place((RectTransform)_leaveButton.transform, Width - 14f - 190f, HeaderH + rowsH + 34f, 190f, 40f);
            _root.sizeDelta = new Vector2(Width, HeaderH + rowsH + FooterH);
        }

        private void RefreshFooter(RaceService svc, RaceInfo race)
        {
            bool canStart = svc.IsHost && race.Status == "lobby";
            if (_startButton.gameObject.activeSelf != canStart) _startButton.gameObject.SetActive(canStart);
            string you = svc.IsSpectator ? "You are spectating." : svc.IsHost ? "You host this race." : "";
            _statusLabel.text = _lastError.Length > 0 ? _lastError : you;
        }

        private static int CompareForBoard(RaceParticipant a, RaceParticipant b)
        {
            int ka = Rank(a), kb = Rank(b);
            if (ka != kb) return ka.CompareTo(kb);
            if (ka == 0) return (a.TotalMs ?? long.MaxValue).CompareTo(b.TotalMs ?? long.MaxValue);
            return b.Progress.CompareTo(a.Progress);
        }

        /// <summary>0 finished, 1 racing/waiting, 2 out of the race, 3 spectator.</summary>
        private static int Rank(RaceParticipant p)
        {
            if (p.IsSpectator) return 3;
            if (p.State == "finished") return 0;
            if (p.State == "dnf") return 2;
            return 1;
        }

        private static string Describe(RaceParticipant p)
        {
            if (p.IsSpectator) return "spectating";
            if (p.State == "finished") return p.TotalMs.HasValue ? HudCard.FormatMs(p.TotalMs.Value) : "finished";
            if (p.State == "dnf") return "DNF";
            if (p.State == "running") return Mathf.RoundToInt(Mathf.Clamp01(p.Progress) * 100f) + "%";
            return string.IsNullOrEmpty(p.State) ? "waiting" : p.State;
        }

        private void OnStartClicked()
        {
            RaceService svc = RaceService.Instance;
            if (svc == null) return;
            _lastError = "";
            svc.StartRace(err =>
            {
                _lastError = string.IsNullOrEmpty(err) ? "Could not start the race." : err;
                _dirty = true;
            });
            _dirty = true;
        }

        private void OnLeaveClicked()
        {
            RaceService svc = RaceService.Instance;
            if (svc == null) return;
            _lastError = "";
            svc.LeaveRace();
            _dirty = true;
        }
    }
}
