// Jobs of matchmaking played by two hosts in one recorded flow: pick format, ascent and rated; queue
// (searching, then waiting in a new room with a code); the second player joins; leave back to ready;
// a mistyped invite code; a private room joined by its typed code; two waiting rooms converging;
// queueing while still in a race made in the race add-on.
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PeakCSR.Tests
{
    public sealed class MatchmakingFixture : Duel
    {
        public const string Verified = "[PCSR 已校验]";
        public const string Ready = "准备就绪（选择赛制并开始匹配，或使用房间码约战）";
        public const string Left = "已离开排位房间并返回待机状态";
        const string Entered = @"已进入排位房间 \[(\w+)\]";
        const string Handshake = "对手握手校验成功";

        public string[] Hardcore, AscentUp, Unrated;   // A's rules box after each pick
        public string[] Searching, Waiting, MetA, MetB, AfterLeave;
        public string RoomA;
        public string[] PunctCode, EmptyCode, CodeLines, UnknownCode, UnknownCodeLines, ForeignRoom, ForeignRoomLines;
        public string PrivateCode;
        public string[] PrivateWaiting, PrivateA, PrivateB;
        public string ConvergeLine;
        public string[] ConvergedA, ConvergedB;

        public MatchmakingFixture()
        {
            // Alice tries hardcore, one ascent up and unrated, then settles on rated sprint.
            Hardcore = Dumped(A, "click BtnHardcore");
            AscentUp = Dumped(A, "click BtnAscentPlus");
            Unrated = Dumped(A, "click BtnRated");
            A.Do("click BtnRated");
            A.Do("click BtnSprint");

            // She queues and presses a format pill in the same frame; the box is dumped at once.
            int a = A.Mark;
            Searching = Dumped(A, "click BtnAction", "click BtnStandard");
            RoomA = Code(A.WaitFor(Entered, 30, a));
            A.Do("wait 0.5");
            Waiting = A.Dump();

            // Bob queues for sprint and lands in her room.
            a = A.Mark;
            int b = B.Mark;
            B.Do("click BtnSprint");
            B.Do("click BtnAction");
            A.WaitFor(Handshake, 40, a);
            B.WaitFor(Handshake, 40, b);
            A.Do("wait 0.3");
            MetA = A.Dump();
            MetB = B.Dump();

            // Alice leaves during the pre-start countdown; Bob, left alone, cancels too.
            a = A.Mark;
            AfterLeave = Dumped(A, "click BtnAction");
            A.WaitFor(Left, 10, a);
            LeaveAfter(B, 1);

            // Mistakes: a code of punctuation only, then (after the private room) an empty one.
            b = B.Mark;
            PunctCode = Dumped(B, "type InputInvite -#!?.", "click BtnJoin");

            // Alice opens a private room, Bob types its code in lower case with a dash.
            a = A.Mark;
            A.Do("click BtnHost");
            PrivateCode = Code(A.WaitFor(Entered, 30, a));
            A.Do("wait 0.5");
            PrivateWaiting = A.Dump();
            int b2 = B.Mark;
            B.Do("type InputInvite " + PrivateCode.Substring(0, 3).ToLowerInvariant() + "-" + PrivateCode.Substring(3).ToLowerInvariant());
            B.Do("click BtnJoin");
            A.WaitFor(Handshake, 40, a);
            B.WaitFor(Handshake, 40, b2);
            A.Do("wait 0.3");
            PrivateA = A.Dump();
            PrivateB = B.Dump();
            int leaveA = A.Mark;
            A.Do("click BtnAction");
            A.WaitFor(Left, 10, leaveA);
            LeaveAfter(B, 1);
            EmptyCode = Dumped(B, "type InputInvite", "click BtnJoin");
            B.Do("wait 0.5");
            CodeLines = B.Lines.Skip(b).ToArray();
            // A code that no room has: the join fails as a room operation and no room is made.
            b = B.Mark;
            B.Do("type InputInvite ZZZZZ9");
            B.Do("click BtnJoin");
            B.WaitFor(@"房间操作失败 \(join\)", 20, b);
            B.Do("wait 4");   // past the 2.5 s a failed lobby poll waits
            UnknownCode = B.Dump();
            UnknownCodeLines = B.Lines.Skip(b).ToArray();

            // Both queue in the same moment, each creates a room, and one moves into the other's.
            // When one happens to find the other's room first, both leave and try again.
            for (int attempt = 0; attempt < 3 && ConvergeLine == null; attempt++)
            {
                Thread.Sleep(1600);   // the action button's click guard
                a = A.Mark;
                b = B.Mark;
                A.Send("click BtnAction");
                B.Send("click BtnAction");
                A.WaitFor(Handshake, 40, a);
                B.WaitFor(Handshake, 40, b);
                ConvergeLine = A.Lines.Skip(a).Concat(B.Lines.Skip(b)).FirstOrDefault(l => l.Contains("收敛: 放弃自建房"));
                if (ConvergeLine != null) break;
                int la = A.Mark;
                A.Do("click BtnAction");
                A.WaitFor(Left, 10, la);
                LeaveAfter(B, 1);
            }
            A.Do("wait 0.3");
            ConvergedA = A.Dump();
            ConvergedB = B.Dump();

            // Both leave; Bob queues while he still sits in a race he made in the race add-on's own window.
            a = A.Mark;
            A.Do("click BtnAction");
            A.WaitFor(Left, 10, a);
            LeaveAfter(B, 0);
            b = B.Mark;
            B.Do("click RankedSign_Settings");
            B.Do("click RunConfirm");
            B.WaitFor(@"created race", 20, b);
            MatchFlowSteps.OpenMenu(B);
            Thread.Sleep(1600);   // the action button's click guard
            B.Do("click BtnAction");
            B.WaitFor(@"已发现本机停留在外部房间", 20, b);
            B.Do("wait 4");
            ForeignRoom = B.Dump();
            ForeignRoomLines = B.Lines.Skip(b).ToArray();
        }

        /// <summary>Runs the commands and a dump in one frame; returns that dump.</summary>
        public static string[] Dumped(HostProcess p, params string[] commands)
        {
            int mark = p.Mark;
            p.Send(string.Join("\n", commands.Concat(new[] { "dump" })));
            p.WaitFor(@"^\[host\] ok dump", 20, mark);
            return p.Lines.Skip(mark).Where(l => l.StartsWith("[ui] ")).ToArray();
        }

        /// <summary>The text of the UI element whose path ends with the given name.</summary>
        public static string Ui(string[] dump, string name)
        {
            return dump.FirstOrDefault(l => Regex.IsMatch(l, "/" + name + @"(/Label)? text=")) ?? "";
        }

        private static void LeaveAfter(HostProcess p, double seconds)
        {
            p.Do("wait " + seconds);
            int mark = p.Mark;
            p.Do("click BtnAction");
            p.WaitFor(Left, 10, mark);
        }

        private static string Code(string line) { return Regex.Match(line, Entered).Groups[1].Value; }
    }

    [CollectionDefinition("matchmaking")]
    public class MatchmakingCollection : ICollectionFixture<MatchmakingFixture> { }

    [Collection("matchmaking")]
    public class MatchmakingTests
    {
        private readonly MatchmakingFixture _m;
        public MatchmakingTests(MatchmakingFixture m) { _m = m; }

        private static string Ui(string[] dump, string name) { return MatchmakingFixture.Ui(dump, name); }

        [Fact]
        public void PickingFormatAscentAndRatedUpdatesTheRulesBox()
        {
            Assert.Contains("天阶 4", Ui(_m.Hardcore, "LblAscent"));
            Assert.Contains("1.40x", Ui(_m.Hardcore, "LblMult"));
            Assert.Contains("天阶 5", Ui(_m.AscentUp, "LblAscent"));
            Assert.Contains("1.50x", Ui(_m.AscentUp, "LblMult"));
            Assert.Contains("○ 练习模式(不计分)", Ui(_m.Unrated, "BtnRated"));
        }

        [Fact]
        public void QueueShowsSearchingThenWaitingInANewRoomWithItsCode()
        {
            Assert.Contains("正在搜索 [单群系冲刺局 (顶峰)] 1v1 排位房间", Ui(_m.Searching, "LblStatus"));
            Assert.Contains("取消匹配 / 离开房间", Ui(_m.Searching, "BtnAction"));
            Assert.Contains("房间 [" + _m.RoomA + "] 等待对手加入 (1/2)", Ui(_m.Waiting, "LblStatus"));
            Assert.Contains("房间: " + _m.RoomA, Ui(_m.Waiting, "LblRoom"));
        }

        [Fact]
        public void FormatPillPressedWhileSearchingChangesNothing()
        {
            Assert.Contains(_m.Searching, l => l.EndsWith("/BtnStandard [button disabled]"));
            Assert.Contains("0.22x", Ui(_m.Searching, "LblMult"));
            Assert.Contains("单群系冲刺局", Ui(_m.Searching, "LblStatus"));
            Assert.Contains("房间: " + _m.RoomA, Ui(_m.MetB, "LblRoom"));   // Bob queued for sprint and joined it
        }

        [Fact]
        public void SecondPlayerJoinsTheWaitingRoomAndBothShowTheOpponent()
        {
            Assert.Contains("对手: Bob", Ui(_m.MetA, "LblOpponent"));
            Assert.Contains(MatchmakingFixture.Verified, Ui(_m.MetA, "LblOpponent"));
            Assert.Contains("对手: Alice", Ui(_m.MetB, "LblOpponent"));
            Assert.Contains(MatchmakingFixture.Verified, Ui(_m.MetB, "LblOpponent"));
        }

        [Fact]
        public void LeavingTheRoomGoesBackToReady()
        {
            Assert.Contains(MatchmakingFixture.Ready, Ui(_m.AfterLeave, "LblStatus"));
            Assert.Contains("开始匹配 PCSR 1v1 排位", Ui(_m.AfterLeave, "BtnAction"));
            Assert.Contains("当前未在房间中", Ui(_m.AfterLeave, "LblRoom"));
            Assert.True(_m.A.Has(@"out of race " + _m.RoomA + @" \(left\)"));
        }

        [Fact]
        public void PrivateRoomIsUnlistedAndShowsItsInviteCode()
        {
            Assert.True(_m.A.Has(@"正在创建 PCSR 1v1 房间 \(公开=False"));
            Assert.Contains("房间: " + _m.PrivateCode, Ui(_m.PrivateWaiting, "LblRoom"));
            Assert.Contains("房间 [" + _m.PrivateCode + "] 等待对手加入", Ui(_m.PrivateWaiting, "LblStatus"));
        }

        [Fact]
        public void FriendJoinsThePrivateRoomByTypingItsCode()
        {
            Assert.True(_m.B.Has("正在通过邀请码加入 1v1 房间: " + _m.PrivateCode + "$"));   // typed lower case with a dash
            Assert.Contains("房间: " + _m.PrivateCode, Ui(_m.PrivateB, "LblRoom"));
            Assert.Contains("对手: Alice", Ui(_m.PrivateB, "LblOpponent"));
            Assert.Contains(MatchmakingFixture.Verified, Ui(_m.PrivateB, "LblOpponent"));
            Assert.Contains("对手: Bob", Ui(_m.PrivateA, "LblOpponent"));
        }

        [Fact]
        public void EmptyOrPunctuationCodeIsRefusedAndStartsNothing()
        {
            foreach (string[] dump in new[] { _m.PunctCode, _m.EmptyCode })
            {
                Assert.Contains("请先输入有效的房间邀请码！", Ui(dump, "LblStatus"));
                Assert.Contains("开始匹配 PCSR 1v1 排位", Ui(dump, "BtnAction"));
            }
            // Between the two mistakes only the private room (joined by its real code) was entered.
            Assert.Single(_m.CodeLines, l => l.Contains("joined race"));
            Assert.Single(_m.CodeLines, l => l.Contains("正在通过邀请码加入") || l.Contains("开始搜索"));
        }

        [Fact]
        public void UnknownCodeShowsTheErrorAndCreatesNoRoom()
        {
            Assert.Contains("匹配出错: no race with code ZZZZZ9", Ui(_m.UnknownCode, "LblStatus"));
            Assert.Contains("开始匹配 PCSR 1v1 排位", Ui(_m.UnknownCode, "BtnAction"));
            Assert.DoesNotContain(_m.UnknownCodeLines, l => l.Contains("created race") || l.Contains("已进入排位房间"));
        }

        [Fact]
        public void QueueingFromAnotherRaceRoomLeavesItAndCreatesNoRoom()
        {
            Assert.Contains("检测到本机仍停留在原版实时竞速的房间里", Ui(_m.ForeignRoom, "LblStatus"));
            Assert.Single(_m.ForeignRoomLines, l => l.Contains("created race"));
            Assert.DoesNotContain(_m.ForeignRoomLines, l => l.Contains("创建新的 PCSR 1v1 房间") || l.Contains("已进入排位房间"));
        }

        [Fact]
        public void WaitingRoomConvergesIntoTheOtherCompatibleRoom()
        {
            Assert.NotNull(_m.ConvergeLine);
            string target = Regex.Match(_m.ConvergeLine, @"迁移到 \[(\w+)\]").Groups[1].Value;
            Assert.Contains("房间: " + target, Ui(_m.ConvergedA, "LblRoom"));
            Assert.Contains("房间: " + target, Ui(_m.ConvergedB, "LblRoom"));
            Assert.Contains(MatchmakingFixture.Verified, Ui(_m.ConvergedA, "LblOpponent"));
            Assert.Contains(MatchmakingFixture.Verified, Ui(_m.ConvergedB, "LblOpponent"));
        }
    }
}
