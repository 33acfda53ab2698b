// Jobs of one rated match played by two hosts, start to finish: queue, handshake, countdown, race,
// splits, summit, settlement, report window, archive, cloud report, sounds, return to the menu.
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PeakCSR.Tests
{
    /// <summary>Alice and Bob play one standard match: Bob climbs part way, Alice lights a campfire and summits.</summary>
    public sealed class RatedMatchFixture : Duel
    {
        /// <summary>
        /// Dumped right after both logs show the cloud settlement and before either side returns to
        /// the menu, so these hold the report window that the split and report tests search for
        /// PostSplitsBox, PostEloDetail and PostRematch.
        /// </summary>
        public string[] AfterA, AfterB;     // the UI once both sides settled
        public string[] MenuA;              // Alice's menu once she is back on the main menu
        public string[] StartLines;

        /// <summary>
        /// xUnit builds this fixture once for the "rated match" collection, so the whole match is
        /// played a single time and every test below only reads the logs, dumps and files it left
        /// behind. B climbs 300 before A climbs 260, lights the campfire and summits, so A reaches
        /// the peak first and is expected to win.
        /// </summary>
        public RatedMatchFixture()
        {
            Meet();
            WaitRunning();
            B.Do("climb 300");
            A.Do("climb 260");
            A.Do("campfire");
            A.Do("summit");
            // Both sides must log the cloud settlement before either dump is taken, each within 60
            // seconds.
            A.WaitFor(@"云端天梯权威结算完成", 60);
            B.WaitFor(@"云端天梯权威结算完成", 60);
            AfterA = A.Dump();
            AfterB = B.Dump();
            A.WaitFor(@"已回到主菜单", 60);
            B.WaitFor(@"已回到主菜单", 60);
            // MenuA is taken only after these waits and after the window is shown, because the
            // ladder and history checks read its BoxBoard and HistoryList lines.
            A.Do("wait 2");
            A.Do("wait 0.1");
            // F10 is sent only when the body is missing from the dump, so a window that is already
            // open is left as it is.
            if (!A.Dump().Any(l => l.Contains("PcsrWindow/Body"))) A.Do("key F10");
            A.Do("wait 3");
            A.Do("wait 0.1");
            MenuA = A.Dump();
        }
    }

    [CollectionDefinition("rated match")]
    public class RatedMatchCollection : ICollectionFixture<RatedMatchFixture> { }

    [Collection("rated match")]
    public class RatedMatchTests
    {
        private readonly RatedMatchFixture _m;
        public RatedMatchTests(RatedMatchFixture m) { _m = m; }

        /// <summary>
        /// Reads and parses the whole file. A missing file or bad JSON throws and fails the calling
        /// test.
        /// </summary>
        private static JObject Json(string path) { return JObject.Parse(File.ReadAllText(path)); }

        [Fact]
        public void QueueCreatesARoomThenTheSecondPlayerJoinsIt()
        {
            // The room belongs to A: A's log shows that it created one, and B's log shows that it
            // found one.
            Assert.True(_m.A.Has(@"开始搜索 PCSR 1v1 排位队列"));
            Assert.True(_m.A.Has(@"创建新的 PCSR 1v1 房间"));
            Assert.True(_m.B.Has(@"找到匹配的 PCSR 1v1 房间"));
        }

        [Fact]
        public void HandshakeLocksEachOpponentByName()
        {
            Assert.True(_m.A.Has(@"对手握手校验成功: Bob \(ELO: \d+\)"));
            Assert.True(_m.B.Has(@"对手握手校验成功: Alice \(ELO: \d+\)"));
        }

        [Fact]
        public void HostCountsDownAndStartsTheRaceGuestWaitsForIt()
        {
            Assert.True(_m.A.Has(@"倒计时结束，房主发起同步开赛"));
            Assert.True(_m.B.Has(@"倒计时结束，等待房主开赛"));
            // This Level_\d is not anchored, so a level number of any length matches here. The
            // bracketed form checked at scene entry needs exactly one digit.
            Assert.True(_m.B.Has(@"loading race level Level_\d"));
        }

        [Fact]
        public void MatchSceneEntryIsRecordedForTheSession()
        {
            Assert.True(_m.A.Has(@"已进入对局地图场景 \[Level_\d\]"));
            Assert.True(_m.B.Has(@"已进入对局地图场景 \[Level_\d\]"));
        }

        [Fact]
        public void CampfireSplitIsRecordedAndShownInTheReport()
        {
            Assert.True(_m.A.Has(@"篝火赛段记录: SHORE @ \d+ms"));
            // SplitRow0, the first row of A's report, must carry the label for the SHORE split
            // logged above.
            Assert.Contains(_m.AfterA, l => l.Contains("PostSplitsBox/SplitRow0") && l.Contains("海岸"));
        }

        [Fact]
        public void SummitFirstDecidesTheMatchOnBothSides()
        {
            Assert.True(_m.A.Has(@"对局结算完成: 胜利"));
            Assert.True(_m.B.Has(@"收到对手登顶宣告: Alice"));
            Assert.True(_m.B.Has(@"对局结算完成: 落败"));
        }

        [Fact]
        public void SettlementMovesBothLocalRatingsTheWayTheCloudAgrees()
        {
            // The winner must end above 1000 and the loser below it, and each log line must then
            // quote the rating stored in the file. The pattern is not anchored, so a stored 1012
            // would also match a logged 10123.
            int a = (int)Json(Path.Combine(_m.A.DataDir, "elo_profile.json"))["elo"];
            int b = (int)Json(Path.Combine(_m.B.DataDir, "elo_profile.json"))["elo"];
            Assert.True(a > 1000, "winner gains");
            Assert.True(b < 1000, "loser drops");
            Assert.True(_m.A.Has(@"权威分与本地预估一致: " + a));
            Assert.True(_m.B.Has(@"权威分与本地预估一致: " + b));
        }

        [Fact]
        public void ReportWindowShowsOldAndNewRatingTierAndSplits()
        {
            // First throws when there is no PostEloDetail line. The loser's window must show a
            // pre-match rating of 1000.
            string elo = _m.AfterB.First(l => l.Contains("PostEloDetail"));
            Assert.Contains("赛前 1000", elo);
            Assert.Contains(_m.AfterB, l => l.Contains("PostTier"));
            Assert.Contains(_m.AfterB, l => l.Contains("PostSplitsBox/SplitRow"));
            Assert.Contains(_m.AfterB, l => l.Contains("PostRematch [button]"));
        }

        [Fact]
        public void ReportIsArchivedLocally()
        {
            // A's data folder must hold exactly one archived report, marked as won, with Bob as
            // the opponent.
            var reports = (JArray)Json(Path.Combine(_m.A.DataDir, "report_archive.json"))["reports"];
            Assert.Single(reports);
            Assert.True((bool)reports[0]["won"]);
            Assert.Equal("Bob", (string)reports[0]["oppName"]);
        }

        [Fact]
        public void BothReportsSettleTheMatchInTheCloud()
        {
            // \d allows only a single-digit attempt number. Both sides must report with the
            // dual_client_consensus tag.
            Assert.True(_m.A.Has(@"战报上报成功 \(第 \d 次, dual_client_consensus\)"));
            Assert.True(_m.B.Has(@"战报上报成功 \(第 \d 次, dual_client_consensus\)"));
        }

        [Fact]
        public void SettledPlayersAreSentBackToTheMainMenu()
        {
            Assert.True(_m.A.Has(@"结算完成已 \d+s 仍未退房"));
            Assert.True(_m.A.Has(@"已回到主菜单 \[Title\]"));
        }

        [Fact]
        public void CountdownTicksThenGoAndResultSoundsPlay()
        {
            // Only A's pling plays are counted: three at pitch 1.00 and exactly one at 2.00. Any
            // other count fails the test.
            string[] plings = _m.A.Lines.Where(l => l.Contains("[Audio] play PcsrSfx_note_pling")).ToArray();
            Assert.Equal(3, plings.Count(l => l.Contains("pitch=1.00")));
            Assert.Single(plings, l => l.Contains("pitch=2.00"));
            Assert.True(_m.A.Has(@"play PcsrSfx_match_win"));
            Assert.True(_m.B.Has(@"play PcsrSfx_match_lose"));
        }

        [Fact]
        public void MenuBoxesShowTheLadderAndTheMatchHistory()
        {
            // After the win, A's podium 0 is tagged [我] and podium 1 holds Bob. History row 0 is
            // the match against Bob.
            Assert.Contains(_m.MenuA, l => l.Contains("BoxBoard/Podium0/Name") && l.Contains("[我]"));
            Assert.Contains(_m.MenuA, l => l.Contains("BoxBoard/Podium1/Name") && l.Contains("Bob"));
            Assert.Contains(_m.MenuA, l => l.Contains("HistoryList/Row0/Opp") && l.Contains("vs Bob"));
        }
    }
}
