// Jobs of personal bests, with the Bests tab of the profile card. The ledger rejects a full-peak
// time under 5 minutes and a segment under 1 minute, so a played race would have to last that long in
// real time. Alice therefore plays in this process, and her settled results are handed to the two
// calls settlement makes with its report data (MatchSettlementService.PersistPostMatch, then
// TryShowPbToast); everything after that (ledger, toast, file, archive, upload, Bests tab) is the
// plug-in's own. Bob and Alice's restart are real host processes. The toast card is for a beaten best
// (a first-ever time is no improvement, PbBreakage.IsImprovement), so it is looked for on the second win.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PeakCSR.Tests
{
    public sealed class PersonalBestFixture : IDisposable
    {
        public const string AliceId = "76561190000009999";   // the in-process player's Steam id
        public ServersFixture Servers { get; private set; }
        public string DirA { get; private set; }
        public string[] BeatToast, SlowToast, BestsTab, BobCard, BobSees, AfterRestart;
        public JObject FirstFile, SlowFile, FastFile, RebuiltFile;
        public JArray OnLadder;

        private static readonly string[] Route = { "SHORE", "TROPICS", "ALPINE", "CALDERA", "THE KILN" };

        public PersonalBestFixture()
        {
            Servers = new ServersFixture();
            DirA = HostProcess.TempDir("PbAlice");
            ForgetProcessSingletons();
            var a = Game.Boot("Alice", Servers, DirA);
            try
            {
                Game.RunUntil(() => false, 2);
                Settle(Win("PBONE", 11, 70, 75, 80, 85, 90));          // 6:40.000, the first best
                FirstFile = PbFile();
                Settle(Win("PBTWO", 12, 66, 71, 76, 81, 86));          // 6:20.000, faster everywhere
                Game.Run(1f);
                BeatToast = Game.Dump(a);
                Game.Run(45f);                                           // the toast cards run out
                Settle(Win("PBTHREE", 13, 80, 85, 90, 95, 100));       // 7:30.000, slower everywhere
                Game.Run(1f);
                SlowToast = Game.Dump(a);
                SlowFile = PbFile();
                Settle(Win("PBFAST", 14, 50, 50, 50, 50, 50));         // 4:10.000, under the floor
                FastFile = PbFile();

                Game.Do(a, "key F10");
                Game.Run(1f);
                Game.Do(a, "click BtnProfile");
                Game.RunUntil(Every(() => LadderPbs().Any(e => (long)e["timeMs"] == 380000L)), 20);
                OnLadder = LadderPbs();
                Game.Do(a, "click TabBests");
                BestsTab = Game.Dump(a);
                // Her results here never went through a match report, so Alice has no ladder row yet; her
                // own favourite-biome push gives her one, and Bob finds her on the board.
                LadderSyncService.Instance.PushFavoriteProfile(0, 0, 0);
                Game.RunUntil(Every(() => LadderProfile()["profile"] != null), 20);
            }
            finally
            {
                Game.Shutdown();
                ForgetProcessSingletons();
            }

            using (var bob = new HostProcess("Bob", "76561190000000032", Servers))
            {
                OpenMenu(bob);
                bob.Do("click BtnFullBoard");
                string[] board = CloudSteps.DumpUntil(bob, @"BoardList/Row\d+/Name text=.*Alice");
                CloudSteps.ClickRowOf(bob, board, "BoardList", "Alice");
                BobCard = CloudSteps.DumpUntil(bob, @"ProfName text=.*Alice");
                bob.Do("click TabBests");
                BobSees = CloudSteps.DumpUntil(bob, @"PbSource text=""数据来自云同步""");
            }

            File.Delete(Path.Combine(DirA, "BepInEx", "config", "PeakCSR", "personal_best.json"));
            using (var again = new HostProcess("Alice", AliceId, Servers, DirA))
            {
                OpenMenu(again);
                again.Do("click BtnProfile");
                again.Do("click TabBests");
                AfterRestart = CloudSteps.DumpUntil(again, @"AllPeakVal text=.*06:20");
                RebuiltFile = PbFile();
            }
        }

        private static void OpenMenu(HostProcess p)
        {
            p.WaitFor(@"音效预热完成", 30);
            p.Do("key F10");
            p.Do("wait 1");
            p.Do("wait 0.1");
        }

        /// <summary>A won, summited, rated full-peak result on level 0 with the given segment times (seconds).</summary>
        private static CsrPostMatchData Win(string code, int seed, params long[] segSeconds)
        {
            var d = new CsrPostMatchData
            {
                IWon = true, SelfSummited = true, IsRatedMatch = true, Format = PcsrRuleFormat.StandardAllPeak,
                InviteCode = code, Seed = seed, OpponentName = "Bob", Reason = "summit", OldElo = 1000, NewElo = 1032,
                TotalDelta = 32, MyProgress = 1f, CreatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            long cum = 0;
            for (int i = 0; i < segSeconds.Length; i++)
            {
                cum += segSeconds[i] * 1000;
                d.Splits.Add(new CsrSplitRow { Key = Route[i], Label = Route[i], MyMs = cum, MySegMs = segSeconds[i] * 1000, MyReached = true, IsFinal = i == segSeconds.Length - 1 });
            }
            d.MyTotalMs = cum;
            return d;
        }

        /// <summary>What settlement does with its report data: persist it (PBs, archive), then show the PB toast.</summary>
        private static void Settle(CsrPostMatchData data)
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
            typeof(MatchSettlementService).GetMethod("PersistPostMatch", Private).Invoke(null, new object[] { data });
            typeof(MatchSettlementService).GetMethod("TryShowPbToast", Private).Invoke(null, new object[] { false });
        }

        /// <summary>
        /// The ledger and the archive are once-per-process singletons; in-process boots share this
        /// process, so each boot starts them afresh for its own game folder.
        /// </summary>
        private static void ForgetProcessSingletons()
        {
            typeof(PersonalBestService).GetProperty("Instance").SetValue(null, null);
            typeof(LocalReportArchive).GetProperty("Instance").SetValue(null, null);
        }

        /// <summary>A condition checked at most twice a second (it asks the ladder over HTTP).</summary>
        private static Func<bool> Every(Func<bool> check)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            return () =>
            {
                if (clock.ElapsedMilliseconds < 500) return false;
                clock.Restart();
                return check();
            };
        }

        private JObject PbFile()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(DirA, "BepInEx", "config", "PeakCSR", "personal_best.json")));
        }

        private JArray LadderPbs()
        {
            return (JArray)CloudSteps.GetJson(Servers.LadderUrl + "/api/pbs?steamId=" + AliceId)["pbs"];
        }

        private JObject LadderProfile()
        {
            return CloudSteps.GetJson(Servers.LadderUrl + "/api/profile?steamId=" + AliceId);
        }

        public void Dispose() { Servers.Dispose(); }
    }

    public class PersonalBestTests : IClassFixture<PersonalBestFixture>
    {
        private readonly PersonalBestFixture _f;
        public PersonalBestTests(PersonalBestFixture f) { _f = f; }

        private static JToken Entry(JObject file, int category, int subKey = 0)
        {
            return file["entries"].First(e => (int)e["c"] == category && (int)e["k"] == subKey);
        }

        private static bool ToastShown(string[] dump)
        {
            return dump.Any(l => l.Contains("PcsrPbToastRoot") && l.Contains("新纪录"));
        }

        [Fact]
        public void RatedWinsAreKeptOnDiskOnTheLadderAndInTheBestsTabWithBestPossibleTime()
        {
            Assert.Equal(400000L, (long)Entry(_f.FirstFile, 0)["ms"]);
            Assert.Equal(70000L, (long)Entry(_f.FirstFile, 3, 0)["ms"]);     // SHORE segment
            Assert.Contains(_f.OnLadder, e => (int)e["category"] == 0 && (long)e["timeMs"] == 380000L);
            Assert.Contains("06:20.000", CloudSteps.Line(_f.BestsTab, "AllPeakBox/AllPeakVal"));
            Assert.Contains("06:20.000", CloudSteps.Line(_f.BestsTab, "BptBox/BptBoxVal"));
            Assert.Contains("01:06.000", CloudSteps.Line(_f.BestsTab, "PageBests/PbRow0"));
        }

        [Fact]
        public void BeatenBestShowsAToastCard()
        {
            Assert.True(ToastShown(_f.BeatToast));
            Assert.Contains("全山标准 PB", CloudSteps.Line(_f.BeatToast, "PcsrPbToastRoot/Edge/Fill/Name"));
            Assert.Contains("06:20.000", CloudSteps.Line(_f.BeatToast, "PcsrPbToastRoot/Edge/Fill/Value"));
        }

        [Fact]
        public void SlowerWinShowsNoToastAndKeepsTheBest()
        {
            Assert.False(ToastShown(_f.SlowToast));
            JToken best = Entry(_f.SlowFile, 0);
            Assert.Equal(380000L, (long)best["ms"]);
            Assert.Equal(3, (int)best["n"]);
            Assert.Equal(1230000L, (long)best["tm"]);
        }

        [Fact]
        public void WinUnderTheFullPeakFloorAddsNothingNotEvenItsSegments()
        {
            Assert.Equal(_f.SlowFile.ToString(), _f.FastFile.ToString());
        }

        [Fact]
        public void AnotherPlayerSeesTheBestPulledFromTheLadder()
        {
            Assert.Contains("Alice", CloudSteps.Line(_f.BobCard, "PageOverview/ProfName"));
            Assert.Contains("06:20.000", CloudSteps.Line(_f.BobSees, "AllPeakBox/AllPeakVal"));
            Assert.Contains("06:20.000", CloudSteps.Line(_f.BobSees, "BptBox/BptBoxVal"));
        }

        [Fact]
        public void BestsComeBackAfterARestartRebuiltFromTheArchive()
        {
            Assert.Contains("06:20.000", CloudSteps.Line(_f.AfterRestart, "AllPeakBox/AllPeakVal"));
            Assert.Contains("06:20.000", CloudSteps.Line(_f.AfterRestart, "BptBox/BptBoxVal"));
            Assert.Equal(380000L, (long)Entry(_f.RebuiltFile, 0)["ms"]);
            Assert.Equal(3, (int)Entry(_f.RebuiltFile, 0)["n"]);
        }
    }
}
