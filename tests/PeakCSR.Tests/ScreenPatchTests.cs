// What the plug-in changes in the race add-on's and the game's screens, seen by
// two racers (Alice, Bob with streamer mode on in his .cfg) and a spectator (Carol, in this process).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Host;
using RankedPeak.Live;
using RankedPeak.Services;
using RankedPeak.Ui.Native;
using UnityEngine;
using Xunit;

namespace PeakCSR.Tests
{
    public sealed class ScreenPatchFixture : IDisposable
    {
        /// <summary>
        /// The shared server fixture is used by both racer processes and by the in-process
        /// spectator game, so Dispose tears it down only after all of them are gone.
        /// </summary>
        public readonly ServersFixture Servers = new ServersFixture();
        /// <summary>
        /// Each racer runs in its own host process; B is started with a config directory prepared
        /// in the constructor, while A uses the default one.
        /// </summary>
        public readonly HostProcess A, B;
        /// <summary>
        /// The spectator game runs inside the test process and is set only once both racers are in
        /// a running race, which is why Dispose checks it for null.
        /// </summary>
        public GameHost C;
        /// <summary>
        /// The lobby browser dump is re-read every 0.2 s until it holds a LobbyRow0/Detail line,
        /// for at most 50 tries, so after a timeout it may still lack that row.
        /// </summary>
        public string[] LobbyB;                                  // Bob's lobby browser while Alice waits
        /// <summary>
        /// One filtered dump is added per 0.3 s wait, from a successful handshake until the log
        /// reports the timer running, capped at 120, plus one final dump, so the last entry is
        /// taken after the start unless the cap was hit first.
        /// </summary>
        public readonly List<string[]> RaceB = new List<string[]>();   // Bob's race cards, handshake to start
        public string[] SpectatorView;                           // Carol's cards once both climbed
        public int Seed, Level;
        /// <summary>
        /// RaceSeconds comes from RaceElapsedMs divided by 1000 and becomes -1 when no elapsed time
        /// exists; ClockSeconds comes from the weather clock read right after it.
        /// </summary>
        public float ClockSeconds, RaceSeconds;
        public int ClockSeed;

        /// <summary>
        /// Only the timer panel, the race board info and rows, and the race HUD lines are kept, so
        /// racer and spectator dumps are compared over the same set of cards.
        /// </summary>
        public static string[] Cards(IEnumerable<string> dump)
        {
            return dump.Where(l => Regex.IsMatch(l, "RankedPeak_(TimerPanel/|RaceBoard/RaceBoard(Info|Rows)|RaceHud/)")).ToArray();
        }

        public ScreenPatchFixture()
        {
            // The config file is written before B's process is created, so the plug-in reads
            // streamer mode as on from its first load.
            string dirB = HostProcess.TempDir("Bob");
            Directory.CreateDirectory(Path.Combine(dirB, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dirB, "BepInEx", "config", "com.peakcsr.ranked1v1.cfg"), "[Privacy]\nStreamerMode = true\n");
            A = new HostProcess("Alice", Duel.AliceId, Servers);
            // A constructor that throws leaves no object to dispose, so the catch disposes A and
            // the servers itself before rethrowing.
            try { B = new HostProcess("Bob", Duel.BobId, Servers, dirB); Play(); }
            catch { Dispose(); throw; }
        }

        private void Play()
        {
            // Each racer first waits for the log line that reports its sounds loaded, then presses
            // F10 to open the plug-in menu.
            foreach (HostProcess p in new[] { A, B }) { p.WaitFor(@"音效预热完成", 30); p.Do("key F10"); }

            // Alice takes the ladder nickname "Ace" in her profile card.
            foreach (string step in new[] { "click BtnProfile", "click TabPrefs", "type ProfNickInput Ace", "click ProfNickSave", "click PcsrPromptOk", "click ProfCloseX" })
                Retry(A, step);

            // The seed and level are parsed from the log line that A writes once these two clicks
            // have made the room; the tests later check that neither shows during the countdown.
            A.Do("click BtnStandard"); A.Do("click BtnAction");
            Match made = Regex.Match(A.WaitFor(@"建房: seed=\d+ level=\d+", 30), @"seed=(\d+) level=(\d+)");
            Seed = int.Parse(made.Groups[1].Value); Level = int.Parse(made.Groups[2].Value);
            // The race code is kept so the spectator can join later by invite code.
            string code = Regex.Match(A.WaitFor(@"created race \w+", 30), @"created race (\w+)").Groups[1].Value;
            A.WaitFor(@"已进入排位房间", 30);

            // Retry is used because the lobby browser window opens on a later frame and a click
            // before that would not land.
            Retry(B, "click RankedSign_LiveRace");
            for (int i = 0; i < 50 && (LobbyB == null || !LobbyB.Any(l => l.Contains("LobbyRow0/Detail"))); i++) { B.Do("wait 0.2"); LobbyB = B.Dump(); }
            B.Do("click LobbyClose");

            // Waits from here on pass b0, so they match only log lines written after B starts
            // matchmaking.
            int b0 = B.Mark;
            B.Do("click BtnStandard"); B.Do("click BtnAction");
            B.WaitFor(@"对手握手校验成功", 40, b0);
            while (!B.Has(@"started: timer running", b0) && RaceB.Count < 120) { RaceB.Add(Cards(B.Dump())); B.Do("wait 0.3"); }
            RaceB.Add(Cards(B.Dump()));

            // Carol joins the running race by its invite code from the lobby browser: she watches it.
            C = Game.Boot("Carol", Servers);
            // The condition never becomes true, so this only advances the game for 2 s.
            Game.RunUntil(() => false, 2);
            Game.Do(C, "click RankedSign_LiveRace");
            Game.Do(C, "type LobbyInviteInput " + code);
            Game.Do(C, "click LobbyJoinCode");
            // Joining by code counts as done only once the spectator service exists and reports
            // itself attached.
            Game.RunUntil(() => SpectatorService.Instance != null && SpectatorService.Instance.Attached, 40);
            // Both racers must have a ghost ball before they climb, so the later comparison of the
            // first ball sees the spawn that happens before any climbing.
            Game.RunUntil(() => A.Has(@"ghost ball spawned at") && B.Has(@"ghost ball spawned at"), 70);
            A.Do("climb 500"); B.Do("climb 500");
            // This waits until the followed racer's ghost is above a height of 400 and every
            // participant who is not a spectator has progress above zero, so the spectator's
            // screens show a race in motion.
            Game.RunUntil(() => FollowedGhost().HasValue && FollowedGhost().Value.y > 400f && RaceService.Instance.CurrentRace.Participants.All(p => p.IsSpectator || p.Progress > 0f), 20);
            // The HUD row shows a name followed by two spaces; this waits until the nickname
            // appears in that form before the final 1 s settle and the spectator's dump.
            Game.RunUntil(() => Cards(Game.Dump(C)).Any(l => l.Contains("RaceHud") && l.Contains("Ace  ")), 20);
            Game.RunUntil(() => false, 1);
            SpectatorView = Cards(Game.Dump(C));
            RaceSeconds = RaceService.Instance.RaceElapsedMs.GetValueOrDefault(-1000) / 1000f;
            // The weather clock's seed and seconds are read at almost the same moment as
            // RaceSeconds, so the H5 test can compare them within a small margin.
            RankedPeak.Seeds.WeatherSync.TryGetClock(out ClockSeed, out ClockSeconds);
        }

        /// <summary>Runs a UI step once its target is on screen (windows open on a later frame).</summary>
        private static void Retry(HostProcess p, string step)
        {
            // A step is repeated after 0.2 s waits until the host answers a line starting with
            // "[host] ok", for at most 50 attempts.
            for (int i = 0; i < 50 && !p.Do(step).Any(l => l.StartsWith("[host] ok")); i++) p.Do("wait 0.2");
        }

        /// <summary>Where the racer Carol follows is in her level (that racer's ghost).</summary>
        public static Vector3? FollowedGhost()
        {
            SpectatorService spec = SpectatorService.Instance;
            RaceLiveConnection conn = RaceLiveConnection.Instance;
            // Any missing singleton gives null rather than a position.
            if (spec == null || conn == null || LiveGhostManager.Instance == null) return null;
            // The live connection maps each peer's byte id to a Steam id; the peer whose id equals
            // the followed id supplies the ghost position, and if none matches the result is null.
            foreach (KeyValuePair<byte, string> kv in conn.PeerSteamIds)
                if (kv.Value == spec.FollowSteamId) return LiveGhostManager.Instance.PositionOf(kv.Key);
            return null;
        }

        public void Dispose()
        {
            // Errors from shutting down the spectator game are swallowed, so the racer processes
            // and servers are still disposed.
            try { if (C != null) Game.Shutdown(); } catch { }
            A?.Dispose();
            B?.Dispose();
            Servers.Dispose();
        }
    }

    /// <summary>
    /// Through the collection fixture one ScreenPatchFixture instance is shared by every test in
    /// ScreenPatchTests, so the race is played once and the tests that change state restore it.
    /// </summary>
    [CollectionDefinition("screen patches")]
    public class ScreenPatchCollection : ICollectionFixture<ScreenPatchFixture> { }

    [Collection("screen patches")]
    public class ScreenPatchTests
    {
        private readonly ScreenPatchFixture _f;
        public ScreenPatchTests(ScreenPatchFixture f) { _f = f; }

        /// <summary>
        /// The text is everything after " text=" on the first line for that path, quotes included
        /// as the dump prints them; if no line matches, the result is null.
        /// </summary>
        private static string Text(IEnumerable<string> lines, string path)
        {
            string line = lines.FirstOrDefault(l => l.Contains(path + " text="));
            return line == null ? null : line.Substring(line.IndexOf(" text=", StringComparison.Ordinal) + 6);
        }

        [Fact]
        public void H1_LobbyBrowserRowOfAWaitingPluginRoomShowsFormatAscentHostAndRated()
        {
            // The expected title includes the quote marks because Text returns the raw text after
            // "text=".
            Assert.Equal("\"全山标准 · 顶峰 · Alice\"", Text(_f.LobbyB, "LobbyRow0/Title"));
            string detail = Text(_f.LobbyB, "LobbyRow0/Detail");
            Assert.Contains("PCSR 1v1", detail);
            Assert.Contains("计分", detail);
            Assert.DoesNotContain("Ascent", detail);
        }

        [Fact]
        public void H2_TimerCardAndRaceBoardHideMapAndSeedDuringTheCountdown()
        {
            // The first dump whose board info mentions the countdown is taken; First throws if the
            // race never showed it.
            string[] countdown = _f.RaceB.First(d => (Text(d, "RaceBoardInfo") ?? "").Contains("countdown"));
            string biome = MapCatalog.GetBiomeLabel(_f.Level);
            // Both the timer card and the race board must show the hidden-map and blind markers
            // and neither the seed digits nor the biome label of the level that was made.
            foreach (string path in new[] { "RankedPeak_TimerPanel/TimerMeta", "RankedPeak_RaceBoard/RaceBoardInfo" })
            {
                string text = Text(countdown, path);
                Assert.Contains("已隐藏地图", text);
                Assert.Contains("已隐藏 (盲打)", text);
                Assert.DoesNotContain(_f.Seed.ToString(), text);
                Assert.DoesNotContain(biome, text);
            }
            // the spectator is let through: her board names the map
            Assert.Contains(biome, Text(_f.SpectatorView, "RaceBoardInfo"));
        }

        [Fact]
        public void H3_StreamerModeShowsTheOpponentUnderAnAliasAndNeverByName()
        {
            // All of B's dumps from handshake to start are flattened, so neither the opponent's
            // account name nor her nickname may appear in any of them.
            string[] lines = _f.RaceB.SelectMany(d => d).ToArray();
            Assert.DoesNotContain(lines, l => l.Contains("Alice") || l.Contains("Ace"));
            string[] last = _f.RaceB.Last();
            foreach (string path in new[] { "RankedPeak_RaceHud/HudRow", "RankedPeak_RaceBoard/RaceBoardRows/RaceBoardRow" })
            {
                // An alias is the fixed prefix with four digits followed by the two spaces that
                // end the name, while B's own row keeps his real name.
                Assert.Contains(last, l => l.Contains(path) && Regex.IsMatch(l, "text=\"童子军#\\d{4}  "));
                Assert.Contains(last, l => l.Contains(path) && l.Contains("text=\"Bob  "));
            }
            Assert.Matches("vs 童子军#\\d{4}", Text(last, "TimerMeta"));
        }

        [Fact]
        public void H3_WithoutStreamerModeTheOpponentShowsUnderHisLadderNickname()
        {
            // The spectator has streamer mode off, so the opponent's rows show the ladder nickname
            // and never the account name.
            foreach (string path in new[] { "RankedPeak_RaceHud/HudRow", "RankedPeak_RaceBoard/RaceBoardRows/RaceBoardRow" })
                Assert.Contains(_f.SpectatorView, l => l.Contains(path) && l.Contains("text=\"Ace  "));
            Assert.DoesNotContain(_f.SpectatorView, l => l.Contains("Alice"));
        }

        [Fact]
        public void H3_StreamerModeToggledOnAliasesEveryRacerAlsoOneWithoutNickname()
        {
            // Streamer mode is switched on at run time, and 0.6 s of game time lets the cards
            // redraw before they are dumped.
            Plugin.Instance.StreamerMode.Value = true;
            try
            {
                Game.Run(0.6f);
                string[] cards = ScreenPatchFixture.Cards(Game.Dump(_f.C));
                foreach (string path in new[] { "RankedPeak_RaceHud/HudRow", "RankedPeak_RaceBoard/RaceBoardRows/RaceBoardRow" })
                    Assert.Equal(2, cards.Count(l => l.Contains(path) && Regex.IsMatch(l, "text=\"童子军#\\d{4}  ")));
                Assert.DoesNotContain(cards, l => l.Contains("Ace") || l.Contains("Bob"));
                // The spectator's own row keeps her real name with the spectating tag.
                Assert.Contains(cards, l => l.Contains("text=\"Carol  spectating"));
            }
            finally { Plugin.Instance.StreamerMode.Value = false; Game.Run(0.6f); }
        }

        [Fact]
        public void H5_SpectatorWeatherRunsOnTheRaceClock()
        {
            // The weather clock must be seeded with the race seed.
            Assert.Equal(_f.Seed, _f.ClockSeed);
            Assert.True(_f.RaceSeconds > 5f, "race running");
            // The weather clock must stay within 2 s of the race's elapsed time, both read at the
            // end of Play.
            Assert.InRange(_f.ClockSeconds, _f.RaceSeconds - 2f, _f.RaceSeconds + 2f);
        }

        [Fact]
        public void H7_BothRacersGetTheSameFirstGhostBall()
        {
            // The whole log lines are compared, so both the position and the text of the first
            // spawn must match.
            string a = _f.A.Lines.First(l => l.Contains("ghost ball spawned at"));
            string b = _f.B.Lines.First(l => l.Contains("ghost ball spawned at"));
            Assert.Equal(a, b);
        }

        [Fact]
        public void H8_IdleSpectatorIsNeitherWarnedNorRemoved()
        {
            RaceService svc = RaceService.Instance;
            // The game runs 10 s past the ready timeout without any input from the spectator.
            Game.Run(RaceService.ReadyTimeoutSeconds + 10f);
            Assert.True(svc.InRace && svc.IsSpectator);
            Assert.DoesNotContain(Game.Dump(_f.C), l => l.Contains("No input for"));
            // This gives the live connection up to 10 s to report itself connected before
            // membership is checked again.
            Game.RunUntil(() => RaceLiveConnection.Instance.IsConnected, 10);
            Assert.True(svc.InRace);
        }

        // Effects that can only be read in code here: each is called on the stand-in and what it changed is checked.

        [Fact]
        public void H4_SpectatorFollowCameraZoomsWithTheWheelAndFogAndFarClipAreCapped()
        {
            // A wheel scroll of 10 is fed in and one 0.1 s step lets the follow camera react.
            Input.StandInScroll(10f);
            Game.Run(0.1f);
            // The camera rig is a private field, read through Harmony's Traverse.
            Transform rig = Traverse.Create(SpectatorService.Instance).Field("_rig").GetValue<Transform>();
            Vector3 ghost = ScreenPatchFixture.FollowedGhost().Value;
            Assert.InRange(Vector3.Distance(rig.position, ghost), 8.9f, 9.2f);   // (0, 4, -8.1): the wheel brought it closer than 9

            Camera cam = MainCamera.instance.GetComponent<Camera>();
            AmbienceManager ambience = UnityEngine.Object.FindObjectsOfType<AmbienceManager>()[0];
            // Both values are set above their caps; after 1.2 s the far clip must be 5200 and the
            // fog limit 2600, and the global MAXFOG shader value must match it.
            cam.farClipPlane = 9000f;
            ambience.maxFog = 5000f;
            Game.Run(1.2f);
            Assert.Equal(5200f, cam.farClipPlane);
            Assert.Equal(2600f, ambience.maxFog);
            Assert.Equal(2600f, Shader.GetGlobalFloat("MAXFOG"));
        }

        [Fact]
        public void H4_SpectatorSeesGhostsAndParticlesAroundTheFollowedRacer()
        {
            // The race's own ghost flag stays false while the connection shows ghosts to the
            // spectator.
            Assert.False(RaceService.Instance.CurrentRace.GhostsVisible);
            Assert.True(RaceLiveConnection.Instance.GhostsVisible);

            ParticleCuller culler = UnityEngine.Object.FindObjectsOfType<ParticleCuller>()[0];
            // The culler is placed 20 units from the followed ghost with its systems stopped; the
            // assert on cullDistance shows it is too far from the camera for distance to the
            // camera to explain the particles playing after the private Scan call.
            culler.transform.position = ScreenPatchFixture.FollowedGhost().Value + new Vector3(0f, 0f, 20f);
            foreach (ParticleSystem ps in culler.systems) ps.Stop();
            Assert.True(Vector3.Distance(MainCamera.instance.transform.position, culler.transform.position) > culler.cullDistance);
            AccessTools.Method(typeof(ParticleCuller), "Scan").Invoke(culler, null);
            Assert.All(culler.systems, ps => Assert.True(ps.isPlaying));
        }

        [Fact]
        public void H9_StuckTextInputFlagIsFreedWhileNoModalIsOpen()
        {
            // The flag is cleared only while no modal is open, so this precondition is checked
            // before the flag is forced on.
            Assert.False(ModalGuard.AnyOpen);
            ModalGuard.TextInputActive = true;
            Game.Run(1.2f);
            Assert.False(ModalGuard.TextInputActive);
        }
    }
}
