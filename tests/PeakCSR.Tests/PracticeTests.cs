// Jobs of practice mode, played by two hosts: with unrated selected Alice
// practises offline; the finished practice run is kept out of the race add-on's records; stopping
// practice brings her back online; a rated sprint room that Bob opens is found while she practises and
// she is handed into it as a rated match.
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PeakCSR.Tests
{
    /// <summary>Alice practises three times (finish, stop, hand-off); Bob queues for a rated sprint match.</summary>
    public sealed class PracticeFixture : Duel
    {
        public string[] RatedMenuA, UnratedMenuA, CardA, ReadyMenuA, FoundCardA;
        public string StateA;
        public int FinishFrom, StopFrom, HandoffFrom, HandoffFromB;

        public PracticeFixture()
        {
            RatedMenuA = A.Dump();
            A.Do("click BtnRated");
            UnratedMenuA = A.Dump();

            // 1) practise, look at the card, then finish the run at the summit
            int m = A.Mark;
            A.Do("click BtnPractice");
            A.WaitFor(@"练习局开始", 40, m);
            Thread.Sleep(1500);
            CardA = A.Dump();
            StateA = A.Do("state").Last();
            FinishFrom = A.Mark;
            A.Do("summit");
            A.WaitFor(@"在线连接已恢复, 可以正常匹配", 40, FinishFrom);

            // 2) another try: start, then stop from the menu
            StopFrom = A.Mark;
            OpenMenu();
            A.Do("click BtnPractice");
            A.WaitFor(@"练习局开始", 40, StopFrom);
            OpenMenu();
            A.Do("click BtnPractice");
            A.WaitFor(@"在线连接已恢复, 可以正常匹配", 40, StopFrom);
            Thread.Sleep(500);
            OpenMenu();
            ReadyMenuA = A.Dump();

            // 3) practise sprint while Bob queues for a rated sprint match
            HandoffFrom = A.Mark;
            HandoffFromB = B.Mark;
            A.Do("click BtnSprint");
            A.Do("click BtnPractice");
            A.WaitFor(@"练习局开始", 40, HandoffFrom);
            B.Do("click BtnSprint");
            B.Do("click BtnAction");
            A.WaitFor(@"匹配成功 \[", 40, HandoffFrom);
            Thread.Sleep(400);
            FoundCardA = A.Dump();
            A.WaitFor(@"对手握手校验成功", 60, HandoffFrom);
            B.WaitFor(@"对手握手校验成功", 60, HandoffFromB);
        }

        /// <summary>Opens the plug-in's window unless it is open.</summary>
        private void OpenMenu()
        {
            if (A.Dump().Any(l => l.Contains("PcsrWindow/Body"))) return;
            int m = A.Mark;
            A.Do("key F10");
            A.WaitFor(@"ui_open", 10, m);
        }
    }

    [CollectionDefinition("practice")]
    public class PracticeCollection : ICollectionFixture<PracticeFixture> { }

    [Collection("practice")]
    public class PracticeTests
    {
        private readonly PracticeFixture _f;
        public PracticeTests(PracticeFixture f) { _f = f; }

        private static string Ui(string[] dump, string pathEnd)
        {
            return dump.FirstOrDefault(l => l.Contains(pathEnd + " ")) ?? "";
        }

        [Fact]
        public void PracticeButtonIsOfferedOnlyWhileUnratedIsSelected()
        {
            Assert.Contains(_f.RatedMenuA, l => l.Contains("BtnRated/Label text=\"● "));
            Assert.DoesNotContain(_f.RatedMenuA, l => l.Contains("BtnPractice"));
            Assert.Contains(_f.UnratedMenuA, l => l.Contains("BtnRated/Label text=\"○ "));
            Assert.Contains(_f.UnratedMenuA, l => l.Contains("BtnPractice/Label text=\"开始练习\""));
        }

        [Fact]
        public void PracticeLoadsAnOfflineLevelAndTheCardShowsRulesetClockAndStatus()
        {
            Assert.Matches(@"scene=Level_\d+ loading=False", _f.StateA);
            Assert.True(_f.A.Has(@"练习: 断开在线连接以进入离线模式"));
            Assert.True(_f.A.Has(@"练习: 离线房间已创建, 加载地图 Level_\d+"));
            Assert.Contains("text=\"全山标准局 (顶峰)\"", Ui(_f.CardA, "PracticeHudRoot/Edge/LblRuleset"));
            Assert.Matches("text=\"\\d\\d:\\d\\d\"", Ui(_f.CardA, "PracticeHudRoot/Edge/LblClock"));
            Assert.DoesNotContain("00:00", Ui(_f.CardA, "PracticeHudRoot/Edge/LblClock"));
            Assert.Contains("text=\"练习中 [全山标准局 (顶峰)]", Ui(_f.CardA, "PracticeHudRoot/Edge/LblStatus"));
            Assert.Contains("text=\"离线单人 · 不计分\"", Ui(_f.CardA, "PracticeHudRoot/Edge/LblCaption"));
        }

        [Fact]
        public void FinishedPracticeRunIsNeitherStoredNorReported()
        {
            Assert.True(_f.A.Has(@"run finished in \d+ ms", _f.FinishFrom));
            Assert.True(_f.A.Has(@"练习局成绩不写入本地 PB / 历史", _f.FinishFrom));
            Assert.True(_f.A.Has(@"练习局成绩不上报云端", _f.FinishFrom));
            Assert.False(_f.A.Has(@"run stored|run upload"));
            Assert.False(File.Exists(Path.Combine(_f.A.ConfigDir, "RankedPeak", "runs.json")));
        }

        [Fact]
        public void StoppingPracticeBringsThePlayerBackOnlineAndReady()
        {
            Assert.True(_f.A.Has(@"主动结束练习 \(Running\)", _f.StopFrom));
            Assert.True(_f.A.Has(@"练习已结束, 返回主菜单以恢复在线连接", _f.StopFrom));
            Assert.Contains("准备就绪", Ui(_f.ReadyMenuA, "BoxMatch/LblStatus"));
            Assert.Contains(_f.ReadyMenuA, l => l.Contains("BoxMatch/BtnAction [button]"));
            Assert.Contains(_f.ReadyMenuA, l => l.Contains("BtnPractice/Label text=\"开始练习\""));
        }

        [Fact]
        public void RatedRoomFoundWhilePractisingTurnsTheCardGoldAndHandsOffAsARatedMatch()
        {
            // The card's gold highlight and its "opponent found" caption come from the same phase check.
            Assert.Contains("text=\"已找到对手\"", Ui(_f.FoundCardA, "PracticeHudRoot/Edge/LblCaption"));
            Assert.Matches("text=\"匹配到 \\[Bob\\]！[1-3] 秒后返回主菜单接续排位", Ui(_f.FoundCardA, "PracticeHudRoot/Edge/LblStatus"));

            string room = System.Text.RegularExpressions.Regex.Match(
                _f.B.WaitFor(@"已进入排位房间 \[", 1, _f.HandoffFromB), @"房间 \[(\w+)\]").Groups[1].Value;
            Assert.NotEqual("", room);
            Assert.True(_f.A.Has(@"练习模式交棒: 接续加入房间 \[" + room + @"\]", _f.HandoffFrom));
            Assert.True(_f.A.Has(@"交棒成功, 排位对局已接管", _f.HandoffFrom));
            Assert.True(_f.A.Has(@"对手握手校验成功: Bob", _f.HandoffFrom));
            Assert.True(_f.B.Has(@"对手握手校验成功: Alice", _f.HandoffFromB));
            Assert.False(_f.A.Has(@"计分设置不一致", _f.HandoffFrom));
            Assert.False(_f.B.Has(@"计分设置不一致", _f.HandoffFromB));
        }
    }
}
