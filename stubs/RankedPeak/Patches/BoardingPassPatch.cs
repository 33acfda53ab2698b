// Stand-in for the race add-on's BoardingPassPatch (hook on the game's
// BoardingPass): when a race level is about to start (race status "loading"/"countdown", or a
// level scene loading while in a race) ShowRaceInfo writes the race's set-up into every boarding
// pass's ascent description. If the scene has no boarding pass, the add-on shows its own pass card
// ("RankedPeak_BoardingPass") on the shared canvas until the race runs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RankedPeak.Services;
using RankedPeak.Ui.Native;
using RankedPeak.Ui.Overlay;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RankedPeak.Patches
{
    public static class BoardingPassPatch
    {
        public const string OwnPassName = "RankedPeak_BoardingPass";

        /// <summary>Race set-up (code|level|route|seed|ascent) last shown, so each start is announced once.</summary>
        private static string _shownFor;
        private static BoardingPass _ownPass;

        /// <summary>Subscribes (once) to race snapshots and scene loads.</summary>
        public static void Hook()
        {
            RaceService.RaceUpdated -= OnRaceUpdated;
            RaceService.RaceUpdated += OnRaceUpdated;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static bool IsStarting(RaceInfo race)
        {
            return race != null && (race.Status == "loading" || race.Status == "countdown");
        }

        private static void OnRaceUpdated(RaceInfo race)
        {
            if (race == null || race.Status == "lobby")
            {
                _shownFor = null;
                HideOwnPass();
                return;
            }
            if (!IsStarting(race))
            {
                HideOwnPass();
                return;
            }
            string key = race.InviteCode + "|" + race.LevelIndex + "|" + race.Route + "|" + race.Seed + "|" + race.Ascent;
            if (key == _shownFor) return;
            _shownFor = key;
            ShowAll();
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == null || !scene.name.StartsWith("Level_")) return;
            RaceService svc = RaceService.Instance;
            if (svc == null || !svc.InRace || !IsStarting(svc.CurrentRace)) return;
            ShowAll();
        }

        private static void ShowAll()
        {
            var passes = new List<BoardingPass>();
            foreach (BoardingPass bp in Object.FindObjectsOfType<BoardingPass>(true))
                if (bp != null && bp != _ownPass) passes.Add(bp);
            if (passes.Count == 0) passes.Add(OwnPass());
            foreach (BoardingPass bp in passes) ShowRaceInfo(bp);
        }

        /// <summary>Writes the current race's level, route, ascent and seed into the pass's ascent description.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowRaceInfo(BoardingPass boardingPass)
        {
            if (boardingPass == null || boardingPass.ascentDesc == null) return;
            RaceService svc = RaceService.Instance;
            RaceInfo race = svc != null ? svc.CurrentRace : null;
            if (race == null) return;
            string route = RunConfigService.GetRouteName(race.Route, race.LevelIndex);
            boardingPass.ascentDesc.text = "Race " + (race.InviteCode ?? "?") + "\n"
                + MapCatalog.GetBiomeLabel(race.LevelIndex) + "\n"
                + route + " · Ascent " + race.Ascent + " · Seed " + race.Seed;
            if (boardingPass == _ownPass && !boardingPass.gameObject.activeSelf) boardingPass.gameObject.SetActive(true);
        }

        private static BoardingPass OwnPass()
        {
            if (_ownPass != null) return _ownPass;
            RectTransform card = HudCard.Create(OwnPassName, new Vector2(0.5f, 1f), new Vector2(0f, 220f), new Vector2(640f, 130f));
            TextMeshProUGUI desc = HudCard.Label(card, "AscentDesc", 20f, 12f, 600f, 106f, 20f, HudCard.Text, TextAlignmentOptions.Center);
            _ownPass = card.gameObject.AddComponent<BoardingPass>();
            _ownPass.ascentDesc = desc;
            return _ownPass;
        }

        private static void HideOwnPass()
        {
            if (_ownPass != null && _ownPass.gameObject.activeSelf) _ownPass.gameObject.SetActive(false);
        }
    }
}
