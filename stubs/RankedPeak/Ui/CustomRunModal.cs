// Stand-in for the race add-on's CustomRunModal (race set-up modal, opened from the
// main menu's settings sign or the live race browser): picks level, route, ascent, seed and
// visibility, shows them through RefreshLevelDisplay / RefreshSummary, and creates a race
// (RaceService.CreateRace) or, for the host of a race still in its lobby, re-configures it
// (RaceService.UpdateRaceConfig). Opened while in a race, it shows that race's settings.
using System.Runtime.CompilerServices;
using RankedPeak.Models;
using RankedPeak.Services;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui
{
    public sealed class CustomRunModal : NativeModal
    {
        public const string RootName = "RankedPeak_CustomRunModal";
        private const float WinW = 900f;
        private const float WinH = 640f;
        private const float TitleH = 72f;
        private const int MinAscent = -1;
        private const int MaxAscent = 8;
        private const int MaxPlayers = 8;
        /// <summary>A new race closes two minutes after its first finisher.</summary>
        private const int DefaultAutoEndMs = 120000;

        private static CustomRunModal _instance;
        private static readonly System.Random Rng = new System.Random();

        /// <summary>Level index (0 .. MapCatalog.LevelCount-1).</summary>
        private int _levelSlot;
        /// <summary>Route: 0 full climb, 1..RunConfigService.MiniRunBiomeCount mini runs.</summary>
        private int _routeIndex;
        private int _seed;
        private int _ascent;
        private bool _isPublic = true;

        private TextMeshProUGUI _levelLabel;
        private TextMeshProUGUI _levelDescriptionLabel;
        private TextMeshProUGUI _summaryLabel;
        private TextMeshProUGUI _routeLabel;
        private TextMeshProUGUI _ascentLabel;
        private TextMeshProUGUI _statusLabel;
        private Button _publicButton;
        private Button _confirmButton;
        private bool _busy;

        public static void Open()
        {
            if (_instance == null)
            {
                _instance = CreateRoot<CustomRunModal>(RootName);
                _instance.Build();
            }
            _instance.Show();
        }

        private void Build()
        {
            BuildFrame("CustomRunWindow", WinW, WinH, TitleH, "Custom race", "Set up a race for your friends", "RunClose");
            RectTransform body = Window.Body;

            Caption(body, "RunLevelCaption", "Level", 24f, 20f);
            Stepper(body, "RunLevel", 24f, 52f, () => StepLevel(-1), () => StepLevel(1));
            _levelLabel = Value(body, "RunLevelValue", 140f, 52f, 360f);
            _levelDescriptionLabel = PeakWindowStyle.CreateText(body, "RunLevelDescription", "", 17f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left);
            NativeUiFactory.Place(_levelDescriptionLabel.rectTransform, 24f, 100f, WinW - 48f, 28f);

            Caption(body, "RunRouteCaption", "Route", 24f, 140f);
            Stepper(body, "RunRoute", 24f, 172f, () => StepRoute(-1), () => StepRoute(1));
            _routeLabel = Value(body, "RunRouteValue", 140f, 172f, WinW - 164f);

            Caption(body, "RunAscentCaption", "Ascent", 24f, 226f);
            Stepper(body, "RunAscent", 24f, 258f, () => StepAscent(-1), () => StepAscent(1));
            _ascentLabel = Value(body, "RunAscentValue", 140f, 258f, 200f);

            Button seed = PeakWindowStyle.CreatePill(body, "RunSeedNew", "New seed", 460f, 258f, 170f, 40f, 17f);
            seed.onClick.AddListener(() => { _seed = NewSeed(); RefreshSummary(); });
            _publicButton = PeakWindowStyle.CreatePill(body, "RunPublic", "Public", 642f, 258f, 234f, 40f, 17f);
            _publicButton.onClick.AddListener(() => { _isPublic = !_isPublic; RefreshSummary(); });

            PeakWindowStyle.CreateSeparator(body, "RunSep", 24f, 320f, WinW - 48f);
            _summaryLabel = PeakWindowStyle.CreateText(body, "RunSummary", "", 18f, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Left);
            NativeUiFactory.Place(_summaryLabel.rectTransform, 24f, 334f, WinW - 48f, 90f);
            _statusLabel = PeakWindowStyle.CreateText(body, "RunStatus", "", 17f, PeakWindowStyle.TextMuted, TextAlignmentOptions.Left);
            NativeUiFactory.Place(_statusLabel.rectTransform, 24f, 430f, WinW - 48f, 30f);
            _confirmButton = PeakWindowStyle.CreatePill(body, "RunConfirm", "Create race", WinW - 24f - 260f, 480f, 260f, 46f, 19f);
            _confirmButton.onClick.AddListener(OnConfirm);
        }

        private static void Caption(RectTransform body, string name, string text, float x, float y)
        {
            TextMeshProUGUI t = PeakWindowStyle.CreateText(body, name, text, 20f, PeakWindowStyle.Heading, TextAlignmentOptions.Left);
            t.fontStyle = FontStyles.Bold;
            NativeUiFactory.Place(t.rectTransform, x, y, 300f, 28f);
        }

        private static void Stepper(RectTransform body, string name, float x, float y, UnityEngine.Events.UnityAction prev,
            UnityEngine.Events.UnityAction next)
        {
            PeakWindowStyle.CreatePill(body, name + "Prev", "<", x, y, 46f, 40f, 22f).onClick.AddListener(prev);
            PeakWindowStyle.CreatePill(body, name + "Next", ">", x + 56f, y, 46f, 40f, 22f).onClick.AddListener(next);
        }

        private static TextMeshProUGUI Value(RectTransform body, string name, float x, float y, float w)
        {
            TextMeshProUGUI t = PeakWindowStyle.CreateText(body, name, "", 20f, PeakWindowStyle.TextPrimary, TextAlignmentOptions.Left);
            NativeUiFactory.Place(t.rectTransform, x, y, w, 40f);
            return t;
        }

        protected override void OnShown()
        {
            _statusLabel.text = "";
            RaceService svc = RaceService.Instance;
            RaceInfo race = svc != null && svc.InRace ? svc.CurrentRace : null;
            if (race != null)
            {
                _levelSlot = race.LevelIndex;
                _routeIndex = race.Route;
                _seed = race.Seed;
                _ascent = race.Ascent;
                _isPublic = race.IsPublic;
            }
            else if (_seed == 0)
            {
                _seed = NewSeed();
            }
            RefreshAll();
        }

        private void RefreshAll()
        {
            RefreshLevelDisplay();
            RefreshSummary();
        }

        private static int NewSeed()
        {
            lock (Rng) return Rng.Next(1, 1000000);
        }

        private void StepLevel(int delta)
        {
            _levelSlot = ((_levelSlot + delta) % MapCatalog.LevelCount + MapCatalog.LevelCount) % MapCatalog.LevelCount;
            RefreshAll();
        }

        private void StepRoute(int delta)
        {
            int count = RunConfigService.MiniRunBiomeCount + 1;
            _routeIndex = ((_routeIndex + delta) % count + count) % count;
            RefreshSummary();
        }

        private void StepAscent(int delta)
        {
            _ascent = Mathf.Clamp(_ascent + delta, MinAscent, MaxAscent);
            RefreshSummary();
        }

        /// <summary>Level name (the level's scene) and the description (its biomes in climbing order).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshLevelDisplay()
        {
            if (_levelLabel == null) return;
            _levelLabel.text = MapCatalog.GetSceneName(_levelSlot);
            string biomes = MapCatalog.GetBiomeLabel(_levelSlot);
            _levelDescriptionLabel.text = string.IsNullOrEmpty(biomes) ? "" : "Biomes: " + biomes;
        }

        /// <summary>Route and ascent values, visibility pill, and the one-line summary of the whole set-up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshSummary()
        {
            if (_summaryLabel == null) return;
            string route = RunConfigService.GetRouteName(_routeIndex, _levelSlot);
            _routeLabel.text = route;
            _ascentLabel.text = _ascent.ToString();
            PeakWindowStyle.SetPillText(_publicButton, _isPublic ? "Public" : "Private (invite only)");
            PeakWindowStyle.SetPillSelected(_publicButton, _isPublic);

            RaceService svc = RaceService.Instance;
            bool inRace = svc != null && svc.InRace && svc.CurrentRace != null;
            PeakWindowStyle.SetPillText(_confirmButton, inRace ? "Apply to race" : "Create race");
            _confirmButton.interactable = !_busy && (!inRace || (svc.IsHost && svc.CurrentRace.Status == "lobby"));

            _summaryLabel.text = MapCatalog.GetSceneName(_levelSlot) + " · " + MapCatalog.GetBiomeLabel(_levelSlot)
                + "\n" + route + " · Ascent " + _ascent + " · Seed " + _seed + " · " + (_isPublic ? "public" : "private");
        }

        private void OnConfirm()
        {
            RaceService svc = RaceService.Instance;
            if (svc == null || _busy) return;
            if (svc.InRace && svc.CurrentRace != null)
            {
                if (!svc.IsHost || svc.CurrentRace.Status != "lobby")
                {
                    _statusLabel.text = "Only the host can change a race, and only in its lobby.";
                    return;
                }
                ApplyToRace(svc, svc.CurrentRace);
            }
            else
            {
                CreateRace(svc);
            }
        }

        private void CreateRace(RaceService svc)
        {
            _busy = true;
            _statusLabel.text = "Creating race…";
            RefreshSummary();
            svc.CreateRace(_seed, _levelSlot, _ascent, _routeIndex, _isPublic, false, MaxPlayers, false, false,
                DefaultAutoEndMs, true, false, new RaceRules(),
                race =>
                {
                    if (this == null) return;
                    _busy = false;
                    _statusLabel.text = race != null ? "Race " + race.InviteCode + " created." : "The race was not created.";
                    RefreshSummary();
                    if (race != null) Hide();
                },
                err =>
                {
                    if (this == null) return;
                    _busy = false;
                    _statusLabel.text = "Could not create the race: " + (err ?? "unknown error");
                    RefreshSummary();
                });
        }

        private void ApplyToRace(RaceService svc, RaceInfo race)
        {
            _busy = true;
            _statusLabel.text = "Updating race…";
            RefreshSummary();
            // Only the set-up this modal edits changes; the room's other settings are sent back as they are.
            svc.UpdateRaceConfig(_seed, _levelSlot, _ascent, _routeIndex, _isPublic, race.AutoStart,
                race.MaxPlayers > 0 ? race.MaxPlayers : MaxPlayers, race.ReviveDead, race.SecretSeed, race.AutoEndMs,
                race.GhostsVisible, race.VoiceChat, race.CustomRules ?? new RaceRules(),
                err =>
                {
                    if (this == null) return;
                    _busy = false;
                    _statusLabel.text = string.IsNullOrEmpty(err) ? "Race updated." : "Could not update the race: " + err;
                    RefreshSummary();
                });
        }
    }
}
