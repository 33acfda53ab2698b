// Jobs of the map reroll played by two hosts in one recorded flow: a reroll asked too early, a vote Bob
// accepts (rematch on another map), then in the rematch a vote Alice declines and one nobody answers.
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PeakCSR.Tests
{
    /// <summary>
    /// Runs the four reroll steps in order on one pair of hosts. Before each step it stores Mark
    /// values, so later waits and line searches only look at lines written from that point on.
    /// </summary>
    public sealed class RerollFixture : Duel
    {
        const string Asked = "收到对手的换图投票请求";
        /// <summary>
        /// Group 1 takes the level name and its seed up to the number. Two loads therefore count as
        /// different maps if either the level or the seed differs.
        /// </summary>
        const string Loading = @"loading race level (Level_\d+ \(seed \d+)";

        public string[] EarlyBox;
        public string EarlyClick;
        public int RequestsBeforeAccept;
        public string[] AskerBox, VoteBox, RematchA, RematchB;
        public string FirstMap, SecondMap, FirstRoom, SecondRoomA, SecondRoomB;
        public string[] DeclinedA, DeclinedB, TimedOutA, TimedOutB;
        public double TimeoutSeconds;

        public RerollFixture()
        {
            Meet();
            WaitRunning();
            // Starting from 0 searches A's whole log, so the first loading line found is the first
            // match's map.
            FirstMap = Map(A, 0);
            FirstRoom = LastRoom(A, 0);
            OpenWindow(A);
            OpenWindow(B);

            // Too early: the pill counts down and a press does nothing.
            EarlyBox = A.Dump();
            // Keeps the last [host] reply to the early press; the refusal test expects it to start
            // with an error.
            EarlyClick = A.Do("click BtnReroll").Last(l => l.StartsWith("[host]"));

            // Alice asks once it unlocks; Bob accepts.
            WaitUnlocked(A);
            int a = A.Mark, b = B.Mark;
            A.Do("click BtnReroll");
            B.WaitFor(Asked, 20, b);
            A.Do("wait 0.3");
            AskerBox = A.Dump();
            VoteBox = B.Dump();
            // Counts over B's whole log, early press included. The test expects 1, which means the
            // refused press sent no request.
            RequestsBeforeAccept = B.Lines.Count(l => l.Contains(Asked));
            B.Do("click BtnRerollAccept");
            // Accepting the vote voids the match and starts a rematch. Both sides get up to 90 s
            // to log a running timer again.
            A.WaitFor("started: timer running", 90, a);
            B.WaitFor("started: timer running", 90, b);
            // The first loading line that B logs after its mark is the rematch map.
            SecondMap = Map(B, b);
            SecondRoomA = LastRoom(A, a);
            SecondRoomB = LastRoom(B, b);
            OpenWindow(A);
            OpenWindow(B);
            RematchA = A.Dump();
            RematchB = B.Dump();

            // In the rematch Bob asks and Alice declines.
            WaitUnlocked(B);
            a = A.Mark;
            b = B.Mark;
            B.Do("click BtnReroll");
            A.WaitFor(Asked, 20, a);
            A.Do("wait 0.3");
            A.Do("click BtnRerollDecline");
            B.WaitFor("对手拒绝了换图投票", 20, b);
            B.Do("wait 0.3");
            DeclinedA = A.Dump();
            DeclinedB = B.Dump();

            // Then Alice asks and nobody answers.
            a = A.Mark;
            b = B.Mark;
            A.Do("click BtnReroll");
            // Measures the time from A's click to A's timeout line; the test accepts 29 to 34 s.
            var clock = Stopwatch.StartNew();
            B.WaitFor(Asked, 20, b);
            A.WaitFor("换图投票超时", 45, a);
            TimeoutSeconds = clock.Elapsed.TotalSeconds;
            // B then has up to 10 more seconds to log the timeout as well.
            B.WaitFor("换图投票超时", 10, b);
            A.Do("wait 0.3");
            TimedOutA = A.Dump();
            TimedOutB = B.Dump();
        }

        private static string Map(HostProcess p, int from)
        {
            // The line that WaitFor returns is matched again to pull out group 1. If it did not
            // match, Value would be an empty string.
            return Regex.Match(p.WaitFor(Loading, 5, from), Loading).Groups[1].Value;
        }

        private static string LastRoom(HostProcess p, int from)
        {
            // Last throws when no line after from mentions a room. The code inside the brackets is
            // captured with \w+.
            string line = p.Lines.Skip(from).Last(l => l.Contains("已进入排位房间 ["));
            return Regex.Match(line, @"排位房间 \[(\w+)\]").Groups[1].Value;
        }

        /// <summary>The plug-in's window closes when the level loads; F10 opens it again.</summary>
        private static void OpenWindow(HostProcess p)
        {
            if (p.Dump().Any(l => l.Contains("PcsrWindow/Body"))) return;
            p.Do("key F10");
            p.Do("wait 0.3");
        }

        /// <summary>Waits until the reroll pill becomes clickable (15 s into the race).</summary>
        private static void WaitUnlocked(HostProcess p)
        {
            // Polls up to 40 times with a 0.5 s wait after each try, so it gives up after about 20
            // s plus dump time. EndsWith rules out the "[button disabled]" form.
            for (int i = 0; i < 40; i++)
            {
                if (p.Dump().Any(l => l.EndsWith("/BtnReroll [button]"))) return;
                p.Do("wait 0.5");
            }
            throw new System.TimeoutException(p.Name + ": the reroll pill never unlocked");
        }
    }

    [CollectionDefinition("reroll")]
    public class RerollCollection : ICollectionFixture<RerollFixture> { }

    [Collection("reroll")]
    public class RerollTests
    {
        private readonly RerollFixture _m;
        public RerollTests(RerollFixture m) { _m = m; }

        private static string Ui(string[] dump, string name) { return MatchmakingFixture.Ui(dump, name); }
        /// <summary>
        /// Chat text comes from the LiveChatLines element of a dump.
        /// </summary>
        private static string Chat(string[] dump) { return Ui(dump, "LiveChatLines"); }

        [Fact]
        public void RerollInTheFirst15SecondsIsRefused()
        {
            Assert.Contains(_m.EarlyBox, l => l.EndsWith("/BtnReroll [button disabled]"));
            // (1[0-5]|[1-9]) accepts a countdown of 1 to 15: 12 matches the first branch and 7 the
            // second, while 16 or 0 fails.
            Assert.Matches(@"换图将在 (1[0-5]|[1-9])s 后解锁", Ui(_m.EarlyBox, "BtnReroll"));
            Assert.StartsWith("[host] error", _m.EarlyClick);
            Assert.Equal(1, _m.RequestsBeforeAccept);   // only the request made after the unlock arrived
        }

        [Fact]
        public void VoteShowsAcceptAndDeclineToTheOpponentAndACountdownToTheAsker()
        {
            Assert.Contains(_m.VoteBox, l => l.EndsWith("/BtnRerollAccept [button]"));
            Assert.Contains(_m.VoteBox, l => l.EndsWith("/BtnRerollDecline [button]"));
            Assert.Contains("对手 [Alice] 请求重新随机换图", Chat(_m.VoteBox));
            // (2\d|30) allows 20 to 30 seconds left on the asker's countdown.
            Assert.Matches(@"等待对手同意换图 \((2\d|30)s\)", Ui(_m.AskerBox, "BtnReroll"));
        }

        [Fact]
        public void AcceptedVoteVoidsTheMatchAndRematchesTheSamePairOnAnotherMap()
        {
            Assert.True(_m.A.Has("对局结算完成: 双方约定换图重开"));
            Assert.True(_m.A.Has("换图重开成功: 已重新匹配到原对手"));
            Assert.True(_m.B.Has("换图重开成功: 已重新匹配到原对手"));
            // Both sides must be in the same new room, which differs from the first room, on a
            // different map. Each side logs two handshakes, one per match.
            Assert.Equal(_m.SecondRoomA, _m.SecondRoomB);
            Assert.NotEqual(_m.FirstRoom, _m.SecondRoomA);
            Assert.NotEqual(_m.FirstMap, _m.SecondMap);
            Assert.Equal(2, _m.A.Lines.Count(l => l.Contains("对手握手校验成功: Bob")));
            Assert.Equal(2, _m.B.Lines.Count(l => l.Contains("对手握手校验成功: Alice")));
            Assert.Contains("房间: " + _m.SecondRoomA, Ui(_m.RematchA, "LblRoom"));
            Assert.Contains("对手: Bob", Ui(_m.RematchA, "LblOpponent"));
            Assert.Contains("[PCSR 已校验]", Ui(_m.RematchB, "LblOpponent"));
        }

        [Fact]
        public void DeclinedVoteIsAnnouncedToBothAndTheMatchGoesOn()
        {
            Assert.Contains("换图投票被拒绝，继续当前比赛！", Chat(_m.DeclinedA));
            Assert.Contains("换图投票被拒绝，继续当前比赛！", Chat(_m.DeclinedB));
            // After a decline, B (the asker) can ask again and can still forfeit.
            Assert.Contains(_m.DeclinedB, l => l.EndsWith("/BtnReroll [button]"));   // the asker may ask again
            Assert.Contains(_m.DeclinedB, l => l.EndsWith("/BtnForfeit [button]"));
        }

        [Fact]
        public void UnansweredVoteEndsAfter30Seconds()
        {
            // 29 to 34 s brackets the 30 s vote timeout, with room for polling delay.
            Assert.InRange(_m.TimeoutSeconds, 29.0, 34.0);
            Assert.Contains("换图投票超时（30秒），继续当前比赛！", Chat(_m.TimedOutA));
            Assert.Contains("换图投票超时（30秒），继续当前比赛！", Chat(_m.TimedOutB));
            // After the timeout, B no longer shows vote buttons and A's pill is clickable again.
            Assert.DoesNotContain(_m.TimedOutB, l => l.Contains("/BtnRerollAccept"));
            Assert.Contains(_m.TimedOutA, l => l.EndsWith("/BtnReroll [button]"));
        }
    }
}
