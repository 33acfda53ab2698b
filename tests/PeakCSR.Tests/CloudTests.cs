// Jobs of the cloud ladder as two players meet them: live queue numbers, the full board and
// its rows, past reports, profile cards, preferences and nicknames; the retry queue for reports the
// ladder could not take; endpoint resolution with failover; the outdated-version gate. The match
// report upload itself and the menu boxes are in RatedMatchTests.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Servers;
using Xunit;

namespace PeakCSR.Tests
{
    /// <summary>Steps several cloud flows share.</summary>
    internal static class CloudSteps
    {
        /// <summary>Dumps the UI until a line matches (UI waits on HTTP answers); returns the last dump.</summary>
        public static string[] DumpUntil(HostProcess p, string pattern, double seconds = 20)
        {
            var regex = new Regex(pattern);
            var clock = Stopwatch.StartNew();
            string[] dump;
            while (!(dump = p.Dump()).Any(regex.IsMatch) && clock.Elapsed.TotalSeconds < seconds) Thread.Sleep(500);
            // On timeout the last dump is returned even though nothing matched, so callers'
            // assertions fail on the final UI state instead of here.
            return dump;
        }

        /// <summary>
        /// Returns the first dump line that contains the path fragment, or an empty string when
        /// none does, so Assert.Contains on a missing element reports a mismatch and not a null
        /// reference.
        /// </summary>
        public static string Line(string[] dump, string pathPart)
        {
            return dump.FirstOrDefault(l => l.Contains(pathPart)) ?? "";
        }

        /// <summary>Clicks the row of a list whose Name cell shows the given name.</summary>
        public static void ClickRowOf(HostProcess p, string[] dump, string list, string name)
        {
            // Each line is tried against "list/RowN/Name text=...name" and the first success wins.
            // Group 1 captures the row, so "BoardList/Row1/Name text=Bob" yields "Row1" and the
            // click path "BoardList/Row1". The list and name go into the pattern as they stand, so
            // regex characters in them act as pattern syntax.
            Match row = dump.Select(l => Regex.Match(l, list + @"/(Row\d+)/Name text=.*" + name)).FirstOrDefault(m => m.Success);
            // FirstOrDefault gives null only when no line matched; the exception carries the whole
            // dump so the failure shows which rows were on screen.
            if (row == null) throw new InvalidOperationException(p.Name + ": no " + list + " row shows " + name + ":\n" + string.Join("\n", dump));
            p.Do("click " + list + "/" + row.Groups[1].Value);
        }

        /// <summary>After a settled match: the report window closed and the menu open again.</summary>
        public static void BackToMenu(HostProcess p)
        {
            // The close click comes after these waits.
            p.Do("wait 2");
            p.Do("wait 0.1");
            p.Do("click PostClose");
            // F10 is pressed only when no menu body is in the dump after the report closes, so an
            // already open menu is left as it is.
            if (!p.Dump().Any(l => l.Contains("PcsrWindow/Body"))) p.Do("key F10");
            p.Do("wait 2");
            p.Do("wait 0.1");
        }

        /// <summary>Checks twice a second until the condition holds or the time is up.</summary>
        public static void Until(Func<bool> condition, double seconds = 20)
        {
            // Returns silently on timeout, so callers must still assert on the result. The
            // condition is checked once before any sleep, so an already true condition costs no
            // wait.
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed.TotalSeconds < seconds) Thread.Sleep(500);
        }

        /// <summary>
        /// Blocks on the GET and parses the body as a JSON object. GetStringAsync throws on a
        /// non-success status. Each call builds a client and disposes it.
        /// </summary>
        public static JObject GetJson(string url)
        {
            using (var http = new HttpClient())
                return JObject.Parse(http.GetStringAsync(url).GetAwaiter().GetResult());
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused loopback port. The listener is stopped at once, so
            // the port number is free for a server to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>A queues and opens a room, B queues and joins it, the race runs.</summary>
        public static void PlayToStart(HostProcess a, HostProcess b, Action whileAWaits = null)
        {
            // Both marks are taken before A queues and are passed to WaitFor as the starting
            // points for the waits below.
            int ma = a.Mark, mb = b.Mark;
            a.Do("click BtnStandard");
            a.Do("click BtnAction");
            a.WaitFor(@"已进入排位房间", 30, ma);
            // The callback runs after A is in the room and before B queues, so it sees A as the
            // only searching player.
            if (whileAWaits != null) whileAWaits();
            b.Do("click BtnStandard");
            b.Do("click BtnAction");
            // The long timeouts cover matchmaking and loading for both players.
            a.WaitFor(@"started: timer running", 90, ma);
            b.WaitFor(@"started: timer running", 90, mb);
        }
    }

    /// <summary>Alice and Bob play one rated match, then use the board, history, profile cards and nicknames.</summary>
    public sealed class CloudLadderFixture : Duel
    {
        /// <summary>
        /// Captured once by the constructor and read by the tests: the UI dumps seen at each step.
        /// </summary>
        public string[] QueueSeenByB, FullBoardA, BobCardA, ReportA, PrefsA, BoardB;
        /// <summary>
        /// Prompts from the four nickname saves, in the order they were tried.
        /// </summary>
        public string InvalidPrompt, TakenPrompt, SavedPrompt, CooldownPrompt;
        /// <summary>
        /// Alice's "profile" object as the ladder API returned it on the last poll.
        /// </summary>
        public JObject AliceOnLadder;

        public CloudLadderFixture()
        {
            int a = A.Mark, b = B.Mark;
            // B's dump is taken while A alone is searching, waiting up to 30 seconds for the queue
            // total to show one searching player.
            CloudSteps.PlayToStart(A, B, () => QueueSeenByB = CloudSteps.DumpUntil(B, @"QueueTotal text=.*匹配中 1", 30));
            // B climbs higher, but A climbs and summits, so A wins. The tests expect Alice in Row0
            // and Bob with "0W / 1L".
            B.Do("climb 300");
            A.Do("climb 260");
            A.Do("summit");
            A.WaitFor(@"已回到主菜单", 90, a);
            B.WaitFor(@"已回到主菜单", 90, b);
            CloudSteps.BackToMenu(A);
            CloudSteps.BackToMenu(B);

            A.Do("click BtnFullBoard");
            // Waiting for a Row1 name means the board has at least two rows before Bob's row is
            // looked up.
            FullBoardA = CloudSteps.DumpUntil(A, @"BoardList/Row1/Name text=");
            // Bob's row is found by the name it shows, not by a fixed index.
            CloudSteps.ClickRowOf(A, FullBoardA, "BoardList", "Bob");
            // Waits for the card's meta line to show "#2", Bob's board place.
            BobCardA = CloudSteps.DumpUntil(A, @"ProfMeta text=.*#2");
            A.Do("click ProfCloseX");
            A.Do("click BoardClose");

            // Row0 is opened; the test expects it to be this match against Bob.
            A.Do("click HistoryList/Row0");
            ReportA = CloudSteps.DumpUntil(A, @"RepSplitRow0 text=");
            A.Do("click ReportClose");

            // Bob takes "Bobby" first, so Alice's later "bobby" meets a name already in use that
            // differs only in letter case.
            B.Do("click BtnProfile");
            B.Do("click TabPrefs");
            SaveNickname(B, "Bobby");
            B.Do("click ProfCloseX");

            A.Do("click BtnProfile");
            A.Do("click TabPrefs");
            // Row3 of the biome list and Row2 of the country list; the tests expect favourite map
            // 3 and country "JP".
            A.Do("click ProfBiomeDropdownPill");
            A.Do("click ProfBiomeDropdownList/Options/Row3");
            A.Do("click ProfCountryDropdownPill");
            A.Do("click ProfCountryDropdownList/Options/Row2");
            PrefsA = CloudSteps.DumpUntil(A, @"ProfPrefHint text=.+");
            // Polls the ladder's profile until its country is "JP". The assignment inside the
            // lambda keeps the last fetched profile in AliceOnLadder, including on timeout.
            CloudSteps.Until(() => (string)(AliceOnLadder = (JObject)CloudSteps.GetJson(Servers.LadderUrl + "/api/profile?steamId=" + AliceId)["profile"])["country"] == "JP");
            // The order matters: an invalid name, a taken name, then a successful save, after
            // which the fourth change falls inside the cooldown.
            InvalidPrompt = SaveNickname(A, "!?#@");
            TakenPrompt = SaveNickname(A, "bobby");
            SavedPrompt = SaveNickname(A, "Ally");
            CooldownPrompt = SaveNickname(A, "Allie");
            A.Do("click ProfCloseX");

            B.Do("click BtnFullBoard");
            // Bob opens the board only after Alice's rename and waits for any row showing "Ally".
            BoardB = CloudSteps.DumpUntil(B, @"BoardList/Row\d+/Name text=.*Ally");
        }

        /// <summary>Types a nickname on the Preferences tab, saves it and returns the prompt it answers with.</summary>
        private static string SaveNickname(HostProcess p, string nick)
        {
            p.Do("type ProfNickInput " + nick);
            p.Do("click ProfNickSave");
            // Waits for the prompt line and keeps it; clicking OK afterwards closes the prompt
            // before the next save.
            string prompt = CloudSteps.Line(CloudSteps.DumpUntil(p, @"PcsrPromptText text="), "PcsrPromptText");
            p.Do("click PcsrPromptOk");
            return prompt;
        }
    }

    /// <summary>
    /// One CloudLadderFixture is built for the collection and shared by every test class in it, so
    /// the match and flows run once.
    /// </summary>
    [CollectionDefinition("cloud ladder")]
    public class CloudLadderCollection : ICollectionFixture<CloudLadderFixture> { }

    [Collection("cloud ladder")]
    public class CloudLadderTests
    {
        private readonly CloudLadderFixture _f;
        public CloudLadderTests(CloudLadderFixture f) { _f = f; }

        /// <summary>
        /// Reads the rating from the player's local profile file, so expected board numbers come
        /// from the client's own settled value.
        /// </summary>
        private static int LocalElo(HostProcess p)
        {
            return (int)JObject.Parse(File.ReadAllText(Path.Combine(p.DataDir, "elo_profile.json")))["elo"];
        }

        [Fact]
        public void LiveQueuePanelCountsAPlayerWhoIsSearching()
        {
            // The regex allows any number of spaces around the dot.
            Assert.Matches(@"正在玩 PCSR 1 人 +· +匹配中 1", CloudSteps.Line(_f.QueueSeenByB, "QueueSummary/QueueTotal"));
            Assert.Contains("匹配中 1", CloudSteps.Line(_f.QueueSeenByB, "QueueSummary/QueueStd_Val"));
        }

        [Fact]
        public void FullBoardListsBothPlayersWithTheirSettledRatings()
        {
            Assert.Contains("Alice", CloudSteps.Line(_f.FullBoardA, "BoardList/Row0/Name"));
            // Wrapping the rating in ">" and "<" makes it match exactly: 1016 will not match
            // inside 10160.
            Assert.Contains(">" + LocalElo(_f.A) + "<", CloudSteps.Line(_f.FullBoardA, "BoardList/Row0/Elo"));
            Assert.Contains("Bob", CloudSteps.Line(_f.FullBoardA, "BoardList/Row1/Name"));
            Assert.Contains(">" + LocalElo(_f.B) + "<", CloudSteps.Line(_f.FullBoardA, "BoardList/Row1/Elo"));
            Assert.Contains("0W / 1L", CloudSteps.Line(_f.FullBoardA, "BoardList/Row1/Record"));
        }

        [Fact]
        public void BoardRowOpensThatPlayersProfileCard()
        {
            Assert.Contains("Bob 的资料卡", CloudSteps.Line(_f.BobCardA, "PageOverview/ProfName"));
            Assert.Contains(">" + LocalElo(_f.B) + "<", CloudSteps.Line(_f.BobCardA, "PageOverview/ProfMeta"));
            // Another player's card has no Preferences tab.
            Assert.DoesNotContain(_f.BobCardA, l => l.Contains("TitleBar/TabPrefs"));
        }

        [Fact]
        public void HistoryRowOpensThePastReport()
        {
            Assert.Contains("排位胜利", CloudSteps.Line(_f.ReportA, "PcsrReport/Body/RepTitle"));
            Assert.Contains("对手 Bob", CloudSteps.Line(_f.ReportA, "PcsrReport/Body/RepSub"));
            // Rating went from the starting 1000 to Alice's current local rating.
            Assert.Contains("1000 → " + LocalElo(_f.A), CloudSteps.Line(_f.ReportA, "PcsrReport/Body/RepElo"));
        }

        [Fact]
        public void PreferencesAreSavedLocallyAndOnTheLadder()
        {
            Assert.Contains("雪山", CloudSteps.Line(_f.PrefsA, "ProfBiomeDropdownPill/Label"));
            Assert.Contains("JP", CloudSteps.Line(_f.PrefsA, "ProfCountryDropdownPill/Label"));
            var local = JObject.Parse(File.ReadAllText(Path.Combine(_f.A.DataDir, "elo_profile.json")));
            // The local file names the map "favoriteMap"; the ladder uses "favorite_map".
            Assert.Equal(3, (int)local["favoriteMap"]);
            Assert.Equal("JP", (string)local["country"]);
            Assert.Equal(3, (int)_f.AliceOnLadder["favorite_map"]);
            Assert.Equal("JP", (string)_f.AliceOnLadder["country"]);
        }

        [Fact]
        public void NicknameIsSavedAndTheOtherPlayersBoardShowsIt()
        {
            Assert.Contains("昵称已更新", _f.SavedPrompt);
            Assert.Contains(_f.BoardB, l => Regex.IsMatch(l, @"BoardList/Row\d+/Name text=.*Ally"));
        }

        [Fact]
        public void NicknameOfOnlyPunctuationIsRefusedAsInvalid()
        {
            Assert.Contains("昵称保存失败: invalid", _f.InvalidPrompt);
        }

        [Fact]
        public void NicknameAnotherPlayerUsesIsRefusedAsTaken()
        {
            Assert.Contains("昵称保存失败: 该昵称已被占用", _f.TakenPrompt);
        }

        [Fact]
        public void SecondNicknameChangeWithinTheCooldownIsRefusedWithTheHoursLeft()
        {
            Assert.Contains("昵称保存失败: 昵称 24 小时后再试", _f.CooldownPrompt);
        }
    }

    /// <summary>Reports the ladder cannot take wait on disk and go out once it is back.</summary>
    public class CloudPendingReportTests
    {
        [Fact]
        public async Task ReportWaitsInPendingFileWhileLadderIsDownAndIsSentWhenItIsBack()
        {
            // A fixed free port lets the ladder be stopped and started again at the same URL the
            // clients were given.
            int port = CloudSteps.FreePort();
            string ladder = "http://127.0.0.1:" + port;
            ServerHost cloud = await ServerHost.StartAsync(port, 0, "0.6.30", "0.6.30");
            // Tracks whether the ladder is running, so the finally block disposes only a live
            // server.
            bool up = true;
            using (var race = new ServersFixture())
            using (var a = new HostProcess("Alice", Duel.AliceId, race, null, "--cloud", ladder))
            using (var b = new HostProcess("Bob", Duel.BobId, race, null, "--cloud", ladder))
            {
                try
                {
                    foreach (HostProcess p in new[] { a, b })
                    {
                        p.WaitFor(@"音效预热完成", 30);
                        // F10 once sound warm-up is done for each player.
                        p.Do("key F10");
                    }
                    CloudSteps.PlayToStart(a, b);
                    // The ladder is stopped after the race starts and before it ends, so neither
                    // report can be sent.
                    cloud.Dispose();
                    up = false;
                    int ma = a.Mark, mb = b.Mark;
                    b.Do("climb 300");
                    a.Do("climb 260");
                    a.Do("summit");
                    a.WaitFor(@"战报已登记待补传队列", 120, ma);
                    b.WaitFor(@"战报已登记待补传队列", 120, mb);
                    // Alice's queue file holds exactly one report, against Bob.
                    var held = JArray.Parse(File.ReadAllText(Path.Combine(a.DataDir, "pending_reports.json")));
                    Assert.Single(held);
                    Assert.Equal(Duel.BobId, (string)held[0]["OpponentSteamId"]);

                    // Restarting on the same port makes the clients' ladder URL answer again.
                    cloud = await ServerHost.StartAsync(port, 0, "0.6.30", "0.6.30");
                    up = true;
                    a.WaitFor(@"待补传战报补发成功", 180, ma);
                    b.WaitFor(@"待补传战报补发成功", 180, mb);
                    // Once the queue is empty its file is removed.
                    Assert.False(File.Exists(Path.Combine(a.DataDir, "pending_reports.json")), "an empty queue leaves no file");
                    var board = (JArray)CloudSteps.GetJson(ladder + "/api/leaderboard")["entries"];
                    // Both reports reached the ladder: Alice above Bob, with her rating over 1000.
                    Assert.Equal(new[] { "Alice", "Bob" }, board.Select(e => (string)e["player_name"]).ToArray());
                    Assert.True((int)board[0]["elo"] > 1000);
                }
                finally
                {
                    // Runs only when the ladder is up, whether the test passed or threw.
                    if (up) cloud.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// One player against a ladder that requires 0.7.0, whose endpoint cache still names a ladder
    /// address that no longer answers.
    /// </summary>
    public sealed class CloudGateFixture : IDisposable
    {
        public ServersFixture Servers { get; private set; }
        public HostProcess Carol { get; private set; }
        public string DeadUrl { get; private set; }
        public string[] AfterQueue;

        public CloudGateFixture()
        {
            // The servers are started with "0.7.0", which the refusal message later names.
            Servers = new ServersFixture("0.7.0");
            // No server is started on this port, so requests to the address fail.
            DeadUrl = "http://127.0.0.1:" + CloudSteps.FreePort();
            string dir = HostProcess.TempDir("Carol");
            string data = Path.Combine(dir, "BepInEx", "config", "PeakCSR");
            // The cache is written before Carol starts, so her first endpoint read gets the dead
            // address as primary and fallback, with no relays.
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "cloud-endpoints.cache.json"),
                new JObject { ["primary"] = DeadUrl, ["fallback"] = DeadUrl, ["relays"] = new JArray() }.ToString());
            Carol = new HostProcess("Carol", "76561190000000031", Servers, dir);
            // Waits for the version notice, then for fresh endpoints from the ladder.
            Carol.WaitFor(@"低于云端要求", 30);
            Carol.WaitFor(@"云端接入点已更新", 30);
            Carol.Do("key F10");
            Carol.Do("wait 1");
            Carol.Do("click BtnAction");
            // Waits up to 10 seconds for the status line to show the outdated-version text.
            AfterQueue = CloudSteps.DumpUntil(Carol, @"LblStatus text=.*版本过旧", 10);
        }

        public void Dispose()
        {
            Carol.Dispose();
            Servers.Dispose();
        }
    }

    public class CloudGateTests : IClassFixture<CloudGateFixture>
    {
        private readonly CloudGateFixture _f;
        public CloudGateTests(CloudGateFixture f) { _f = f; }

        [Fact]
        public void EndpointsComeFromTheLadderAndADeadChannelFailsOver()
        {
            // The dead address must be logged as failing over to the next channel.
            Assert.True(_f.Carol.Has(Regex.Escape(_f.DeadUrl) + @" -> .*切换到下一条通道"));
            // The fresh primary must be the running ladder.
            Assert.True(_f.Carol.Has(@"云端接入点已更新: primary=" + Regex.Escape(_f.Servers.LadderUrl)));
            var cache = JObject.Parse(File.ReadAllText(Path.Combine(_f.Carol.DataDir, "cloud-endpoints.cache.json")));
            // The cache file now holds the live ladder URL in place of the dead one.
            Assert.Equal(_f.Servers.LadderUrl, (string)cache["primary"]);
        }

        [Fact]
        public void QueueingIsRefusedWhenTheLadderRequiresANewerVersion()
        {
            Assert.Contains("无法联机：本模组版本过旧，请更新到 0.7.0 或更高版本。", CloudSteps.Line(_f.AfterQueue, "BoxMatch/LblStatus"));
            // No queue search was logged, so the refusal came before matchmaking.
            Assert.False(_f.Carol.Has(@"开始搜索 PCSR 1v1 排位队列"));
        }
    }
}
