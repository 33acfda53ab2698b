// Stand-in for the race add-on's RaceLobbyBrowser (live race browser, opened
// from the main menu's live-race sign): lists the race server's lobbies (RaceService.FetchLobbies),
// one row per lobby filled by FillRow (Title, Detail from DescribeEntry, Join button), joins by row
// or by invite code (RaceService.JoinRace) and opens the custom run modal to create a race.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RankedPeak.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Native
{
    public sealed class RaceLobbyBrowser : NativeModal
    {
        public const string RootName = "RankedPeak_LobbyBrowser";
        private const float WinW = 1100f;
        private const float WinH = 800f;
        private const float TitleH = 72f;
        private const float ListX = 24f;
        private const float ListY = 110f;
        private const float ListW = WinW - 48f;
        private const float ListH = WinH - TitleH - ListY - 24f;
        private const float RowH = 84f;

        /// <summary>One lobby line in the list.</summary>
        private sealed class LobbyRow
        {
            public RectTransform Root;
            public TextMeshProUGUI Title;
            public TextMeshProUGUI Detail;
            public Button Join;
            public RaceLobbyEntry Entry;
        }

        private static RaceLobbyBrowser _instance;

        private readonly List<LobbyRow> _rows = new List<LobbyRow>();
        private PeakWindowStyle.ScrollArea _list;
        private TextMeshProUGUI _status;
        private TMP_InputField _inviteInput;
        private int _fetchGeneration;
        private bool _busy;

        /// <summary>Opens the browser (building it on first use) and fetches the lobby list.</summary>
        public static void Open()
        {
            if (_instance == null)
            {
                _instance = CreateRoot<RaceLobbyBrowser>(RootName);
                _instance.Build();
            }
            _instance.Show();
        }

        private void Build()
        {
            BuildFrame("LobbyWindow", WinW, WinH, TitleH, "Live races", "Join an open race or create your own", "LobbyClose");
            RectTransform body = Window.Body;
            Button refresh = PeakWindowStyle.CreatePill(body, "LobbyRefresh", "Refresh", 24f, 16f, 150f, 42f, 18f);
            refresh.onClick.AddListener(Refresh);
            Button create = PeakWindowStyle.CreatePill(body, "LobbyCreate", "Create race", 186f, 16f, 190f, 42f, 18f);
            create.onClick.AddListener(OnCreateClicked);
            _inviteInput = PeakWindowStyle.CreateInputField(body, "LobbyInviteInput", "Invite code", 560f, 16f, 330f, 42f, 18f);
            Button joinCode = PeakWindowStyle.CreatePill(body, "LobbyJoinCode", "Join code", 902f, 16f, 174f, 42f, 18f);
            joinCode.onClick.AddListener(OnJoinCodeClicked);
            _status = PeakWindowStyle.CreateText(body, "LobbyStatus", "", 17f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left);
            NativeUiFactory.Place(_status.rectTransform, 24f, 68f, WinW - 48f, 30f);
            _list = PeakWindowStyle.CreateScrollArea(body, "LobbyList", ListX, ListY, ListW, ListH, 10f);
        }

        protected override void OnShown()
        {
            Refresh();
        }

        /// <summary>Asks the race server for its lobbies and rebuilds the rows from the answer.</summary>
        private void Refresh()
        {
            RaceService svc = RaceService.Instance;
            if (svc == null) { SetStatus("Race service unavailable."); return; }
            int generation = ++_fetchGeneration;
            SetStatus("Loading races…");
            svc.FetchLobbies(
                entries =>
                {
                    if (this == null || generation != _fetchGeneration) return;
                    ShowEntries(entries);
                },
                err =>
                {
                    if (this == null || generation != _fetchGeneration) return;
                    ShowEntries(null);
                    SetStatus("Could not load races: " + (err ?? "unknown error"));
                });
        }

        private void ShowEntries(List<RaceLobbyEntry> entries)
        {
            foreach (LobbyRow old in _rows)
                if (old.Root != null) { old.Root.gameObject.SetActive(false); Destroy(old.Root.gameObject); }
            _rows.Clear();

            int count = entries != null ? entries.Count : 0;
            for (int i = 0; i < count; i++)
            {
                RaceLobbyEntry entry = entries[i];
                if (entry == null) continue;
                LobbyRow row = NewRow(_rows.Count);
                row.Entry = entry;
                _rows.Add(row);
                FillRow(row);
            }
            _list.Content.sizeDelta = new Vector2(0f, Mathf.Max(ListH, _rows.Count * RowH));
            SetStatus(_rows.Count == 0 ? "No open races right now." : _rows.Count + (_rows.Count == 1 ? " race" : " races") + " found.");
        }

        private LobbyRow NewRow(int index)
        {
            float w = _list.ContentWidth;
            var row = new LobbyRow();
            Image bg = PeakWindowStyle.CreateSurface(_list.Content, "LobbyRow" + index,
                index % 2 == 0 ? new Color(0.97f, 0.96f, 0.92f, 1f) : new Color(0.90f, 0.89f, 0.84f, 1f), 6);
            row.Root = bg.rectTransform;
            NativeUiFactory.Place(row.Root, 0f, index * RowH, w, RowH - 6f);
            row.Title = PeakWindowStyle.CreateText(row.Root, "Title", "", 21f, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Left);
            NativeUiFactory.Place(row.Title.rectTransform, 16f, 8f, w - 200f, 32f);
            row.Detail = PeakWindowStyle.CreateText(row.Root, "Detail", "", 16f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left);
            NativeUiFactory.Place(row.Detail.rectTransform, 16f, 42f, w - 200f, 30f);
            row.Join = PeakWindowStyle.CreatePill(row.Root, "LobbyJoin" + index, "Join", w - 16f - 150f, 17f, 150f, 44f, 18f);
            row.Join.onClick.AddListener(() => Join(row.Entry != null ? row.Entry.InviteCode : null));
            return row;
        }

        /// <summary>Writes one row from its entry: title (host and invite code), detail line, Join state.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FillRow(object row)
        {
            var r = row as LobbyRow;
            if (r == null || r.Entry == null) return;
            RaceLobbyEntry e = r.Entry;
            string host = string.IsNullOrEmpty(e.HostName) ? "?" : e.HostName;
            r.Title.text = host + "'s race · " + (e.InviteCode ?? "?");
            r.Detail.text = DescribeEntry(e);
            r.Join.interactable = e.Compatible && !e.IsFull && e.IsLobby && !string.IsNullOrEmpty(e.InviteCode);
        }

        /// <summary>The detail line of a lobby: map, route, ascent, players, status, flags.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string DescribeEntry(RaceLobbyEntry entry)
        {
            if (entry == null) return "";
            var parts = new List<string>(8);
            if (entry.LevelIndex.HasValue)
            {
                string biome = MapCatalog.GetBiomeLabel(entry.LevelIndex.Value);
                parts.Add(string.IsNullOrEmpty(biome) ? "Level " + entry.LevelIndex.Value : biome);
            }
            else
            {
                parts.Add("Secret map");
            }
            if (entry.Route > 0)
            {
                string route = null;
                try { route = RunConfigService.GetRouteName(entry.Route, entry.LevelIndex.GetValueOrDefault(-1)); } catch { }
                if (!string.IsNullOrEmpty(route)) parts.Add(route);
            }
            parts.Add("Ascent " + entry.Ascent);
            parts.Add(entry.Players + "/" + entry.MaxPlayers + " players");
            if (!string.IsNullOrEmpty(entry.Status)) parts.Add(entry.Status);
            if (entry.SecretSeed) parts.Add("secret seed");
            if (entry.ReviveDead) parts.Add("revive");
            if (!entry.Compatible) parts.Add("needs game " + entry.GameVersion);
            return string.Join(" · ", parts);
        }

        private void OnJoinCodeClicked()
        {
            string code = _inviteInput != null ? (_inviteInput.text ?? "").Trim() : "";
            if (code.Length == 0) { SetStatus("Type an invite code first."); return; }
            Join(code);
        }

        private void Join(string inviteCode)
        {
            if (_busy || string.IsNullOrEmpty(inviteCode)) return;
            RaceService svc = RaceService.Instance;
            if (svc == null) { SetStatus("Race service unavailable."); return; }
            _busy = true;
            SetStatus("Joining " + inviteCode + "…");
            svc.JoinRace(inviteCode,
                race =>
                {
                    if (this == null) return;
                    _busy = false;
                    if (race == null) { SetStatus("Could not join " + inviteCode + "."); return; }
                    SetStatus("Joined race " + race.InviteCode + ".");
                    Hide();
                },
                err =>
                {
                    if (this == null) return;
                    _busy = false;
                    SetStatus("Could not join " + inviteCode + ": " + (err ?? "unknown error"));
                });
        }

        private void OnCreateClicked()
        {
            Hide();
            CustomRunModal.Open();
        }

        private void SetStatus(string text)
        {
            if (_status != null) _status.text = text ?? "";
        }
    }
}
