// Guards around a match: the local profile's signature check, the move
// of data files out of the old plug-in folder, the relay for the race add-on, live-race isolation, the
// item database check, the item spawn audit, the summit height gate, the play-dead block and a third
// player in the match room.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using PeakCSR.Practice;
using UnityEngine;
using Xunit;

namespace PeakCSR.Tests
{
    /// <summary>
    /// Gwen plays twice in one game folder. First start: she practises once (item check on the shipped
    /// item list). Between the starts she edits her rating in elo_profile.json, an old install leaves a
    /// data file in BepInEx/plugins/PeakCSR, and an item list that lacks "Flare" lies beside the plug-in.
    /// Second start: she practises (item check, play dead while climbing and at a campfire), stops, then
    /// opens the race add-on's custom-race window and creates a race right after she queued.
    /// </summary>
    public sealed class GuardFixture : IDisposable
    {
        public const string GwenId = "76561190000000021";
        public const string MovedFile = "cloud-endpoints.cache.json";
        public ServersFixture Servers { get; private set; }
        public HostProcess Gwen { get; private set; }
        public string[] FirstLines, IsolationUi;
        public string[] PlayDeadClimbing, PlayDeadAtCampfire;
        public int PracticeFrom, IsolationFrom;

        public GuardFixture()
        {
            Servers = new ServersFixture();
            string dir = HostProcess.TempDir("Gwen");
            // The first start sits in a using block, so that host is gone before files in its
            // folder are edited.
            using (var first = new HostProcess("Gwen", GwenId, Servers, dir))
            {
                first.WaitFor(@"云端接入点已更新", 30);
                first.WaitFor(@"音效预热完成", 30);
                StartPractice(first);
                first.WaitFor(@"道具数据库快照", 30);
                // Keeps the first start's log for the clean item-check test.
                FirstLines = first.Lines;
                first.Quit();
            }

            string data = Path.Combine(dir, "BepInEx", "config", "PeakCSR");
            string profile = Path.Combine(data, "elo_profile.json");
            JObject json = JObject.Parse(File.ReadAllText(profile));
            // The rating is edited without touching anything else; the tests expect the start to
            // reset it to 1000 and keep a backup holding 2400.
            json["elo"] = 2400;
            File.WriteAllText(profile, json.ToString());
            string legacy = Path.Combine(dir, "BepInEx", "plugins", "PeakCSR");
            Directory.CreateDirectory(legacy);
            // Moves the endpoint cache from config into the old plug-in folder, which the second
            // start should move back.
            File.Move(Path.Combine(data, MovedFile), Path.Combine(legacy, MovedFile));
            // An item list with every known name but "Flare", in one bucket "1.0.0" whose count
            // matches its names.
            var names = new JArray(StandInGame.ItemNames.Where(n => n != "Flare"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "plugins", Host.GameHost.PluginFolder, "vanilla-items.json"),
                new JObject { ["buckets"] = new JObject { ["1.0.0"] = new JObject { ["count"] = names.Count, ["names"] = names } } }.ToString());

            Gwen = new HostProcess("Gwen", GwenId, Servers, dir);
            Gwen.WaitFor(@"音效预热完成", 30);
            // Later item-check assertions search from this mark so they see only the second start.
            PracticeFrom = Gwen.Mark;
            StartPractice(Gwen);
            Gwen.WaitFor(@"道具数据库快照", 30, PracticeFrom);
            Gwen.Do("climb 100");
            // Play dead while climbing, then again after the campfire command.
            PlayDeadClimbing = Gwen.Do("playdead");
            Gwen.Do("campfire");
            PlayDeadAtCampfire = Gwen.Do("playdead");
            OpenMenu(Gwen);
            int stop = Gwen.Mark;
            // Clicking practice again while it runs stops it; the wait is for online play being
            // restored.
            Gwen.Do("click BtnPractice");
            Gwen.WaitFor(@"在线连接已恢复, 可以正常匹配", 40, stop);

            IsolationFrom = Gwen.Mark;
            Gwen.Do("click RankedSign_Settings");
            OpenMenu(Gwen);
            // The queue click and the race window's confirm are sent back to back, so the race is
            // created while the match search runs.
            Gwen.Send("click BtnAction");
            Gwen.Send("click RunConfirm");
            Gwen.WaitFor(@"已进入排位房间", 30, IsolationFrom);
            IsolationUi = Gwen.Dump();
        }

        /// <summary>Practice with unrated selected (the rated preference may carry over from the last start).</summary>
        private static void StartPractice(HostProcess p)
        {
            OpenMenu(p);
            // When no practice button shows, the rated toggle is clicked to switch to unrated.
            if (!p.Dump().Any(l => l.Contains("BtnPractice"))) p.Do("click BtnRated");
            int m = p.Mark;
            p.Do("click BtnPractice");
            p.WaitFor(@"练习局开始", 40, m);
        }

        private static void OpenMenu(HostProcess p)
        {
            // An open menu is left alone; otherwise F10 is pressed and "ui_open" awaited from the
            // mark.
            if (p.Dump().Any(l => l.Contains("PcsrWindow/Body"))) return;
            int m = p.Mark;
            p.Do("key F10");
            p.WaitFor(@"ui_open", 10, m);
        }

        public void Dispose()
        {
            Gwen.Dispose();
            Servers.Dispose();
        }
    }

    [CollectionDefinition("guards")]
    public class GuardCollection : ICollectionFixture<GuardFixture> { }

    [Collection("guards")]
    public class GuardTests
    {
        private readonly GuardFixture _f;
        public GuardTests(GuardFixture f) { _f = f; }

        [Fact]
        public void EditedProfileIsBackedUpAndResetOnStart()
        {
            Assert.True(_f.Gwen.Has(@"签名校验不通过，已重置为初始分数"));
            // Exactly one backup is made, and it keeps the edited 2400.
            string[] backups = Directory.GetFiles(_f.Gwen.DataDir, "elo_profile.json.bak_*");
            Assert.Single(backups);
            Assert.Equal(2400, (int)JObject.Parse(File.ReadAllText(backups[0]))["elo"]);
            Assert.Equal(1000, (int)JObject.Parse(File.ReadAllText(Path.Combine(_f.Gwen.DataDir, "elo_profile.json")))["elo"]);
        }

        [Fact]
        public void DataFileLeftInTheOldPluginFolderMovesToTheConfigFolder()
        {
            Assert.True(_f.Gwen.Has(@"数据文件已迁到 config 目录: " + GuardFixture.MovedFile));
            Assert.False(File.Exists(Path.Combine(_f.Gwen.Dir, "BepInEx", "plugins", "PeakCSR", GuardFixture.MovedFile)));
            Assert.True(File.Exists(Path.Combine(_f.Gwen.DataDir, GuardFixture.MovedFile)));
        }

        [Fact]
        public void RaceAddOnRequestsReachTheRaceServerOnlyThroughTheRelay()
        {
            // The race add-on's allowlist request is redirected to the race server's "/rp" path,
            // and that list loads two entries.
            Assert.True(_f.Gwen.Has(@"RANKED 后端改道: https://relay-origin\.example/api/mods/allowlist -> "
                + System.Text.RegularExpressions.Regex.Escape(_f.Servers.RaceUrl) + "/rp/api/mods/allowlist"));
            Assert.True(_f.Gwen.Has(@"mod allowlist loaded: 2 entries"));

            // A second host with the relay turned off never loads the allowlist and logs no
            // redirect.
            using (var off = new HostProcess("Relayless", "76561190000000022", _f.Servers, null, "--relay-enabled", "false"))
            {
                off.WaitFor(@"mod allowlist not loaded", 30);
                Assert.False(off.Has(@"RANKED 后端改道|mod allowlist loaded"));
            }
        }

        [Fact]
        public void RaceAddOnCreateRaceIsRefusedWithTheIsolationStatusDuringAMatch()
        {
            // Searched from IsolationFrom, so only the create attempt made during matchmaking
            // counts.
            Assert.True(_f.Gwen.Has(@"匹配期间已拦截原版实时竞速动作: 创建普通实时竞速房间 \(会话状态=SearchingLobby\)", _f.IsolationFrom));
            Assert.Contains(_f.IsolationUi, l => l.Contains("CustomRunWindow/Body/RunStatus")
                && l.Contains("Could not create the race: 无法开始：PCSR 匹配正在进行中"));
            // The only race created is the plug-in's own room.
            Assert.Single(_f.Gwen.Lines.Skip(_f.IsolationFrom), l => l.Contains("RankedPeak] created race"));
        }

        [Fact]
        public void ItemDatabaseCheckIsCleanOnTheShippedListAndFlagsAnItemTheListLacks()
        {
            // The first start's check, on the shipped list: all 12 items found in the baseline.
            Assert.Contains(_f.FirstLines, l => l.Contains("道具数据库快照: 12 个道具全部命中基线"));
            Assert.True(_f.Gwen.Has(@"原版道具基线已加载: 1 个版本桶 \[1\.0\.0\] 来源=.*vanilla-items\.json"));
            // The "$" anchor makes "Flare" the whole list of missing names.
            Assert.True(_f.Gwen.Has(@"道具数据库快照: 有 1 个名字不在基线中 \(L0 观察, 不判定\): Flare$", _f.PracticeFrom));
        }

        [Fact]
        public void PlayDeadIsRefusedWhileClimbingAndAllowedAtACampfire()
        {
            Assert.DoesNotContain(_f.PlayDeadClimbing, l => l.Contains("plays emote"));
            Assert.Contains(_f.PlayDeadClimbing, l => l.Contains("检测到漏洞利用 (硬证据, 本局将作废): playdead_while_climbing"));
            Assert.Contains(_f.PlayDeadAtCampfire, l => l.Contains("plays emote A_Scout_Emote_PlayDead"));
        }
    }

    /// <summary>Guards exercised by one player inside the test process.</summary>
    public class GuardInProcessTests : IDisposable
    {
        /// <summary>
        /// Collects everything written to the console; both the copying writer and Log lock on it.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// Saved so Dispose can put the console back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly ServersFixture _servers = new ServersFixture();

        /// <summary>
        /// Synchronized serializes writes from any thread; Tee sends each one to the real console
        /// and to _log.
        /// </summary>
        public GuardInProcessTests() { Console.SetOut(TextWriter.Synchronized(new Tee(_console, _log))); }

        public void Dispose()
        {
            // Shutdown comes before the console is restored, so shutdown output still reaches the
            // copy.
            Game.Shutdown();
            Console.SetOut(_console);
            _servers.Dispose();
        }

        private string Log { get { lock (_log) return _log.ToString(); } }

        /// <summary>Opens the plug-in's window (a game booted earlier in this process may have left it marked open).</summary>
        private static void OpenMenu(Host.GameHost host)
        {
            // At most two F10 presses: if the first closes a window left marked open, the second
            // opens it.
            for (int i = 0; i < 2 && !Game.Dump(host).Any(l => l.Contains("PcsrWindow/Body")); i++) Game.Do(host, "key F10");
        }

        private static void Click(Host.GameHost host, string button)
        {
            // Each click must be answered with the host's ok text.
            Assert.Contains("[host] ok clicked", Game.Do(host, "click " + button));
        }

        private static void Practise(Host.GameHost host)
        {
            OpenMenu(host);
            if (!Game.Dump(host).Any(l => l.Contains("BtnPractice"))) Click(host, "BtnRated");
            Click(host, "BtnPractice");
            // Practice counts as started once the phase is Running and no loading screen shows;
            // the failure message carries the status text.
            Assert.True(Game.RunUntil(() => PracticeCoordinator.Instance.Phase == PracticePhase.Running
                && !Peak.Network.LoadingScreenHandler.loading, 30), "practice did not start: " + PracticeCoordinator.Instance.StatusMessage);
        }

        [Fact]
        public void SummitReachedBelowThePeakHeightIsNotCountedAndIsReported()
        {
            Host.GameHost host = Game.Boot("Sam", _servers);
            Practise(host);
            Character me = Character.localCharacter;
            MountainProgressHandler route = MountainProgressHandler.Instance;
            // The last progress point is taken as the peak.
            Vector3 peak = route.progressPoints.Last().transform.position;

            // On the summit line (its z) but far below the peak.
            me.transform.position = new Vector3(0f, peak.y - 600f, peak.z);
            // Half a second of game time lets the guard see the position.
            Game.Run(0.5f);
            Assert.False(me.refs.stats.won);
            // The summit counts as a hard kind and the match is voided; the timer must not have
            // finished.
            Assert.Contains("peak_below_summit_height", ExploitGuard.HardKinds);
            Assert.Contains("检测到漏洞利用 (硬证据, 本局将作废): peak_below_summit_height", Log);
            Assert.NotEqual(RankedPeak.Timer.TimerState.Finished, RankedPeak.Timer.RaceTimer.Instance.State);

            // A normal summit afterwards still wins.
            Assert.Contains("won=True", Game.Do(host, "summit"));
            Assert.True(me.refs.stats.won);
        }

        [Fact]
        public void SpawnStartedFromOtherCodeIsLoggedAsForeign()
        {
            // The race add-on's stand-in spawns no items, so this test's own assembly is the other code.
            using (var servers = new ServersFixture())
            {
                Host.GameHost host = Game.Boot("Finn", servers);
                OpenMenu(host);
                Click(host, "BtnAction");
                // On failure, the message holds the last 3000 characters of log; Math.Max keeps
                // short logs whole.
                Assert.True(Game.RunUntil(() => PcsrLiveRaceGate.IsRacerView(), 30), Log.Substring(Math.Max(0, Log.Length - 3000)));

                // The spawner is made from this test's code, so its caller comes from the test
                // assembly.
                Spawner spawner = new GameObject("OtherCodeSpawner").AddComponent<Spawner>();
                spawner.items.Add("Jetpack");
                // One Jetpack spawns.
                Assert.Single(spawner.TrySpawnItems());

                Assert.True(ItemSpawnAudit.ForeignInjected);
                Assert.Contains("Jetpack", ItemSpawnAudit.GetSamples());
                // The log names this test method and assembly as the caller.
                Assert.Contains("检测到外来程序集生成的原版清单外道具: Jetpack (调用方: GuardInProcessTests."
                    + nameof(SpawnStartedFromOtherCodeIsLoggedAsForeign) + " [PeakCSR.Tests])", Log);
                // Shuts the game down inside the using, before this test's own servers are
                // disposed.
                Game.Shutdown();
            }
        }

        /// <summary>Writes to the console and keeps a copy.</summary>
        private sealed class Tee : TextWriter
        {
            /// <summary>
            /// _a is the console, _b the copy; only _b is locked.
            /// </summary>
            private readonly TextWriter _a, _b;
            public Tee(TextWriter a, TextWriter b) { _a = a; _b = b; }
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            /// <summary>
            /// The base TextWriter routes its other Write overloads through Write(char), so these
            /// three cover all output.
            /// </summary>
            public override void Write(char value) { _a.Write(value); lock (_b) _b.Write(value); }
            public override void Write(string value) { _a.Write(value); lock (_b) _b.Write(value); }
            public override void WriteLine(string value) { _a.WriteLine(value); lock (_b) _b.WriteLine(value); }
        }
    }

    /// <summary>A third player in the Photon room of a running match voids it (Alice in this process, Bob a host).</summary>
    public class GuardIntruderTests
    {
        [Fact]
        public void ThirdPlayerInTheMatchRoomVoidsTheMatchAndLeavesTheRoom()
        {
            using (var servers = new ServersFixture())
            using (var bob = new HostProcess("Bob", Duel.BobId, servers))
            {
                try
                {
                    // Alice joins Bob's race in this process; the room then holds the two of them.
                    MatchSession s = MatchFlowLeaveMapTests.RaceAgainst(bob, servers);
                    Assert.Equal(2, Photon.Pun.PhotonNetwork.PlayerList.Length);

                    // The room's remote players become Bob plus a third account.
                    Photon.Pun.PhotonNetwork.CurrentRoom.StandInSetRemotePlayers(new[]
                    {
                        new System.Collections.Generic.KeyValuePair<string, string>(Duel.BobId, "Bob"),
                        new System.Collections.Generic.KeyValuePair<string, string>("76561190000000666", "Mallory"),
                    });
                    // One frame of 1.1 seconds lets the room check run.
                    StandInPlayerLoop.Frame(1.1f);
                    Assert.True(s.MatchVoided);
                    Assert.Equal(CsMatchState.Finished, s.State);
                    // The match is voided as an intruder hijack, finished, and Alice has left the
                    // room.
                    Assert.Equal("photon_room_hijack:IntruderPresent", s.VoidReason);
                    Assert.False(Photon.Pun.PhotonNetwork.InRoom);
                }
                finally
                {
                    // Stops the in-process game even when an assertion fails.
                    Game.Shutdown();
                }
            }
        }
    }
}
