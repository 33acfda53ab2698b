// Jobs of a match beyond the plain summit win: version and mod gates, custom rules, deaths, forfeit,
// leaving through the pause menu or the map, anti-boost, exploit voids and a vanished opponent.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PeakCSR.Tests
{
    /// <summary>Small steps the flows below share.</summary>
    internal static class MatchFlowSteps
    {
        /// <summary>
        /// One client serves every post these tests make; it is static, so it stays open for the
        /// whole test run instead of being built per call.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Sends the body as UTF-8 JSON and blocks on the reply. A non-success status throws with
        /// the URL, the status number and the server's text, so a refused server call fails the
        /// current stage or test with the server's own reason. Otherwise the reply body is parsed
        /// as one JSON object.
        /// </summary>
        public static JObject Post(string url, JObject body)
        {
            var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            HttpResponseMessage res = Http.PostAsync(url, content).GetAwaiter().GetResult();
            string text = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!res.IsSuccessStatusCode) throw new InvalidOperationException(url + " -> " + (int)res.StatusCode + " " + text);
            return JObject.Parse(text);
        }

        /// <summary>Opens the plug-in's menu unless it is already open.</summary>
        public static void OpenMenu(HostProcess p)
        {
            // The menu is open when the dump shows PcsrWindow/Body; F10 is pressed only when it is
            // absent. The mark is taken before the key press, so the wait below can only match a
            // ui_open printed after this press, not an older one.
            if (p.Dump().Any(l => l.Contains("PcsrWindow/Body"))) return;
            int mark = p.Mark;
            p.Do("key F10");
            p.WaitFor(@"ui_open", 10, mark);
        }

        /// <summary>Leaves the report window through its Menu button and waits for the title scene.</summary>
        public static void BackToMenu(HostProcess p)
        {
            // Leaves through the report window's PostMenu button, then polls about once a second.
            // It uses the full Do output because the scene name sits on the "[host] ok dump" line,
            // which Dump() filters out. After 40 s it throws.
            p.Do("click PostMenu");
            var clock = Stopwatch.StartNew();
            while (!p.Do("dump").Any(l => l.EndsWith("scene Title")))
            {
                if (clock.Elapsed.TotalSeconds > 40) throw new TimeoutException(p.Name + " did not get back to the title scene");
                p.Do("wait 1");
            }
            // The plug-in's menu is reopened on the title scene so the next Meet finds its format
            // and action buttons.
            OpenMenu(p);
        }

        public static void WaitRunning(HostProcess a, HostProcess b, int fromA, int fromB)
        {
            a.WaitFor(@"started: timer running", 60, fromA);
            b.WaitFor(@"started: timer running", 60, fromB);
        }

        /// <summary>
        /// Waits for the room-entered line after the mark and returns the word inside its brackets;
        /// a line ending "排位房间 [AB12]" gives "AB12". Callers append this code to the race server's
        /// races path.
        /// </summary>
        public static string RoomCode(HostProcess p, int from)
        {
            return Regex.Match(p.WaitFor(@"已进入排位房间 \[\w+\]", 30, from), @"排位房间 \[(\w+)\]").Groups[1].Value;
        }

        /// <summary>The newest report in a player's report_archive.json.</summary>
        public static JObject LastReport(HostProcess p)
        {
            // Index 0 is read as the newest report, so this relies on the archive listing reports
            // newest first.
            var reports = (JArray)ReadJson(Path.Combine(p.DataDir, "report_archive.json"))["reports"];
            return (JObject)reports[0];
        }

        public static int Elo(HostProcess p)
        {
            return (int)ReadJson(Path.Combine(p.DataDir, "elo_profile.json"))["elo"];
        }

        /// <summary>The host writes its files just after it logs the settlement, so a read may come a moment early.</summary>
        private static JObject ReadJson(string path)
        {
            // Retries every 100 ms while reading or parsing throws IOException, which includes a
            // file that does not exist yet. The filter fails at i = 100, so after about 10 s the
            // hundred-and-first failure propagates.
            for (int i = 0; ; i++)
            {
                try { return JObject.Parse(File.ReadAllText(path)); }
                catch (IOException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        /// <summary>Ends the player's process at once, the way a crash or a pulled cable would.</summary>
        public static void Vanish(HostProcess p)
        {
            // HostProcess keeps its process private, so the field is read by reflection.
            // Kill(true) ends the whole process tree at once and no quit command is sent. A later
            // Dispose finds the process exited and skips Quit.
            var field = typeof(HostProcess).GetField("_process", BindingFlags.NonPublic | BindingFlags.Instance);
            ((Process)field.GetValue(p)).Kill(true);
        }
    }

    /// <summary>Runs named stages and keeps each one's failure for the test that asserts on it.</summary>
    public abstract class MatchFlowStagedDuel : Duel
    {
        /// <summary>
        /// Maps a stage name to the exception its body threw. A name that is absent means the stage
        /// ran without throwing.
        /// </summary>
        private readonly Dictionary<string, Exception> _failed = new Dictionary<string, Exception>();
        /// <summary>
        /// Catching here lets the fixture's constructor finish, so each test fails only for its own
        /// stage. Later stages still run after a failed one and start from whatever state it left.
        /// </summary>
        protected void Stage(string name, Action body)
        {
            try { body(); }
            catch (Exception e) { _failed[name] = e; }
        }

        /// <summary>
        /// Throws, with the stage's exception as the inner one, when that stage failed; otherwise
        /// it returns and the test goes on to its asserts.
        /// </summary>
        public void Passed(string name)
        {
            Exception e;
            if (_failed.TryGetValue(name, out e)) throw new Exception("stage '" + name + "' failed", e);
        }
    }

    /// <summary>
    /// Three rated matches between the same two players: Bob dies, Bob forfeits (after cancelling the
    /// prompt once), Alice leaves through the game's pause menu (their third meeting).
    /// </summary>
    public sealed class MatchFlowSeriesFixture : MatchFlowStagedDuel
    {
        /// <summary>
        /// Line marks taken before each match: 1 for death, 2 for forfeit, 3 for pause. The asserts
        /// search from them so one match's lines never satisfy another's checks.
        /// </summary>
        public int A1, B1, A2, B2, A3, B3;
        /// <summary>
        /// The UI dump taken while the forfeit prompt is open.
        /// </summary>
        public string[] Prompt;
        public bool CancelKeptTheMatch;
        /// <summary>
        /// The "[host] ok dump" line from Alice after the pause-menu exit; it ends with the scene
        /// name.
        /// </summary>
        public string SceneAfterPause;
        public JObject ReportA3, ReportB3;

        /// <summary>
        /// As a collection fixture this is built once, so the three matches run once and the four
        /// facts below only read the results. The stages must stay in this order: the pause match
        /// is the pair's third meeting, which the anti-boost fact needs.
        /// </summary>
        public MatchFlowSeriesFixture()
        {
            // Both climb; then Bob dies. Both sides must log a settlement before the stage counts
            // as done.
            Stage("death", () =>
            {
                A1 = A.Mark; B1 = B.Mark;
                Meet();
                MatchFlowSteps.WaitRunning(A, B, A1, B1);
                B.Do("climb 100");
                A.Do("climb 150");
                B.Do("die");
                A.WaitFor(@"对局结算完成", 40, A1);
                B.WaitFor(@"对局结算完成", 40, B1);
            });
            Stage("forfeit", () =>
            {
                // Back to the title scene first; the marks are taken only afterwards, so the
                // settlement line of match 1 cannot satisfy this stage's waits.
                MatchFlowSteps.BackToMenu(A);
                MatchFlowSteps.BackToMenu(B);
                A2 = A.Mark; B2 = B.Mark;
                Meet();
                MatchFlowSteps.WaitRunning(A, B, A2, B2);
                MatchFlowSteps.OpenMenu(B);
                B.Do("click BtnForfeit");
                // Gives the prompt half a second to appear before the dump records it.
                B.Do("wait 0.5");
                Prompt = B.Dump();
                B.Do("click PcsrPromptCancel");
                // Three seconds pass after the cancel, so a settlement wrongly triggered by it
                // would show up in the check below.
                B.Do("wait 3");
                B.Do("state");
                // True only when neither player logged a settlement since this match began.
                CancelKeptTheMatch = !B.Has(@"对局结算完成", B2) && !A.Has(@"对局结算完成", A2);
                // A second forfeit, this time confirmed, which must settle both sides.
                B.Do("click BtnForfeit");
                B.Do("wait 0.5");
                B.Do("click PcsrPromptConfirm");
                A.WaitFor(@"对局结算完成", 40, A2);
                B.WaitFor(@"对局结算完成", 40, B2);
            });
            Stage("pause", () =>
            {
                MatchFlowSteps.BackToMenu(A);
                MatchFlowSteps.BackToMenu(B);
                A3 = A.Mark; B3 = B.Mark;
                Meet();
                MatchFlowSteps.WaitRunning(A, B, A3, B3);
                // Escape opens the game's pause menu; its main-menu button is the exit this stage
                // tests.
                A.Do("key Escape");
                A.Do("wait 0.5");
                A.Do("click PauseMainMenu");
                A.WaitFor(@"对局结算完成", 40, A3);
                B.WaitFor(@"对局结算完成", 40, B3);
                // One more second, so the dump below runs after the scene change to the title.
                A.Do("wait 1");
                SceneAfterPause = A.Do("dump").Last(l => l.StartsWith("[host] ok dump"));
                ReportA3 = MatchFlowSteps.LastReport(A);
                ReportB3 = MatchFlowSteps.LastReport(B);
            });
        }
    }

    /// <summary>
    /// Binds the series fixture to the tests below. The assembly turns off test parallelization, so
    /// no two fixtures' players run at once.
    /// </summary>
    [CollectionDefinition("match flow series")]
    public class MatchFlowSeriesCollection : ICollectionFixture<MatchFlowSeriesFixture> { }

    [Collection("match flow series")]
    public class MatchFlowSeriesTests
    {
        private readonly MatchFlowSeriesFixture _m;
        /// <summary>
        /// xUnit passes in the shared fixture; the test keeps only a reference to it.
        /// </summary>
        public MatchFlowSeriesTests(MatchFlowSeriesFixture m) { _m = m; }

        [Fact]
        public void DeathLosesForTheClimberAndWinsForTheOpponent()
        {
            _m.Passed("death");
            // Bob's own death check must report one death and broadcast it before the settlement.
            Assert.True(_m.B.Has(@"检测到本机阵亡 \(deaths=1\)，广播 DIED 宣告", _m.B1));
            Assert.True(_m.B.Has(@"对局结算完成: 落败！你在攀登途中阵亡", _m.B1));
            Assert.True(_m.A.Has(@"对手阵亡，本局判胜", _m.A1));
            // Alice's settlement must name the dead opponent and show a positive Elo change.
            Assert.True(_m.A.Has(@"对局结算完成: 对手 \[Bob\] 已阵亡，本局判胜 \| ELO: \d+ \(\+\d+\)", _m.A1));
        }

        [Fact]
        public void ForfeitAsksFirstAndOnlyConfirmingLosesTheMatch()
        {
            _m.Passed("forfeit");
            // The dump must show the prompt text asking for confirmation and a confirm button.
            Assert.Contains(_m.Prompt, l => l.Contains("PcsrPromptText") && l.Contains("确认投降"));
            Assert.Contains(_m.Prompt, l => l.EndsWith("PcsrPromptConfirm [button]"));
            Assert.True(_m.CancelKeptTheMatch, "cancelling the prompt must not settle anything");
            // Only the confirmed forfeit settles; Bob's line shows a negative Elo change.
            Assert.True(_m.B.Has(@"对局结算完成: 落败！你主动投降认输。 \| ELO: \d+ \(-\d+\)", _m.B2));
            Assert.True(_m.A.Has(@"收到对手投降协议，本局判胜", _m.A2));
            Assert.True(_m.A.Has(@"对局结算完成: 胜利！对手 \[Bob\]", _m.A2));
        }

        [Fact]
        public void LeavingThroughThePauseMenuLosesAndTheOpponentWins()
        {
            _m.Passed("pause");
            Assert.True(_m.A.Has(@"本机主动退出对局 \(ESC 返回主菜单\)，已向对手广播 LEAVE 宣告: 成功", _m.A3));
            Assert.True(_m.A.Has(@"对局结算完成: 落败！你退出了对局。", _m.A3));
            // Alice ends up on the title scene, not in the level.
            Assert.EndsWith("scene Title", _m.SceneAfterPause);
            Assert.True(_m.B.Has(@"对手主动退出对局 \(LEAVE\)，判定我方胜利", _m.B3));
            // The saved reports agree with the logs: Alice lost, Bob won.
            Assert.False((bool)_m.ReportA3["won"]);
            Assert.True((bool)_m.ReportB3["won"]);
        }

        [Fact]
        public void ThirdMeetingIsWeightedDownAndTheReportSaysWhy()
        {
            _m.Passed("pause");
            const string note = "短时间重复匹配同对手：本局 ELO 权重减半";   // antiboost.half, as the hosts show it
            Assert.True(_m.A.Has(@"对局结算完成: .*\[" + Regex.Escape(note) + @"\]", _m.A3));
            Assert.True(_m.B.Has(@"对局结算完成: .*\[" + Regex.Escape(note) + @"\]", _m.B3));
            foreach (JObject r in new[] { _m.ReportA3, _m.ReportB3 })
            {
                Assert.Equal(note, (string)r["antiBoost"]);
                // The settled delta is EloEngine's at half weight for the report's own figures, not the full one.
                double score = (bool)r["won"] ? 1.0 : 0.0;
                // Both ratings come from the report itself, so the check does not depend on Elo
                // changes from earlier matches.
                int old = (int)r["oldElo"], opp = (int)r["oppElo"];
                var fmt = PcsrRuleFormat.StandardAllPeak;
                // Recomputes the settled delta through EloEngine for weight w, using the same
                // order of calls and arguments as below. The literal 2 and the zeros are passed as
                // they stand, and the recomputation must reproduce the host's own inputs or the
                // equality fails.
                Func<double, int> delta = w =>
                {
                    int k = EloEngine.GetBaseKFactor(2, old);
                    int bonus = EloEngine.ComputeProgressModifier(score, (float)r["myProg"], (float)r["oppProg"], fmt, 0, true, w);
                    // The floor on a loss is scaled by the same weight as the rest.
                    int minLose = EloEngine.ScaleMinLoseDelta(EloEngine.GetMinLoseDelta(fmt), w);
                    int b;
                    // The weight enters twice, in the mode multiplier and as its own argument. The
                    // out value is not used.
                    return EloEngine.ComputeDelta(old, opp, score, k, w * EloEngine.GetModeMultiplier(fmt, 0, 0), w,
                        EloEngine.GetMinWinDelta(fmt, 0, old), minLose, bonus, out b);
                };
                // The delta actually saved must equal the half-weight figure.
                Assert.Equal(delta(0.5), (int)r["newElo"] - old);
                // This guards the check above: if full and half weight gave the same number, the
                // equality would prove nothing.
                Assert.NotEqual(delta(1.0), delta(0.5));
            }
        }
    }

    /// <summary>
    /// Three more matches between Alice and Bob: the host's room gets custom rules during the
    /// countdown; Alice plays dead while climbing and then summits; Bob's game vanishes mid-race.
    /// </summary>
    public sealed class MatchFlowEdgesFixture : MatchFlowStagedDuel
    {
        /// <summary>
        /// Marks per match. Bob's third mark is a local in the vanish stage, because Bob is killed
        /// there and nothing reads his later output.
        /// </summary>
        public int A1, B1, A2, B2, A3;
        /// <summary>
        /// Ratings before any match (index 0) and after the custom-rules match (index 1). The
        /// exploit fact compares Alice with EloA0, so it holds only if the custom match also left
        /// her rating unchanged.
        /// </summary>
        public int EloA0, EloB0, EloA1, EloB1;
        public JObject ReportA1, ReportB1;
        /// <summary>
        /// Real seconds from just before Bob is killed to Alice's void line.
        /// </summary>
        public double VanishSeconds;
        public string VoidLine;

        public MatchFlowEdgesFixture()
        {
            // Read outside any stage: a failing read fails the whole fixture, not one stage.
            EloA0 = MatchFlowSteps.Elo(A);
            EloB0 = MatchFlowSteps.Elo(B);
            Stage("custom", () =>
            {
                A1 = A.Mark; B1 = B.Mark;
                Meet();
                // The host applies custom rules to the room while the start countdown runs.
                string room = Servers.RaceUrl + "/rp/api/races/" + MatchFlowSteps.RoomCode(A, A1);
                // Reads the room's current race object as Alice; it supplies the values copied
                // below.
                var race = (JObject)MatchFlowSteps.Post(room + "/live", new JObject { ["steamId"] = AliceId, ["since"] = long.MaxValue })["race"];
                var config = new JObject { ["steamId"] = AliceId, ["level"] = race["levelIndex"], ["customRules"] = new JArray("no_fall_damage") };
                // Copies the room's own settings unchanged, so the only difference in the config
                // is the one custom rule.
                foreach (string key in new[] { "seed", "ascent", "route", "isPublic", "autoStart", "maxPlayers", "reviveDead", "secretSeed", "autoEndMs", "ghostsVisible", "voiceChat" })
                    config[key] = race[key];
                // Posted as Alice, before the wait for the timer, so it lands during the
                // countdown.
                MatchFlowSteps.Post(room + "/config", config);
                MatchFlowSteps.WaitRunning(A, B, A1, B1);
                B.Do("climb 100");
                // Alice climbs more than Bob and summits, so she wins; the fact checks that the
                // win is worth +0.
                A.Do("climb 300");
                A.Do("summit");
                A.WaitFor(@"对局结算完成", 40, A1);
                B.WaitFor(@"对局结算完成", 40, B1);
                EloA1 = MatchFlowSteps.Elo(A);
                EloB1 = MatchFlowSteps.Elo(B);
                ReportA1 = MatchFlowSteps.LastReport(A);
                ReportB1 = MatchFlowSteps.LastReport(B);
            });
            Stage("exploit", () =>
            {
                MatchFlowSteps.BackToMenu(A);
                MatchFlowSteps.BackToMenu(B);
                A2 = A.Mark; B2 = B.Mark;
                Meet();
                MatchFlowSteps.WaitRunning(A, B, A2, B2);
                A.Do("climb 50");
                // Playing dead between two climbs is the evidence that the host reports as
                // playdead_while_climbing.
                A.Do("playdead");
                A.Do("climb 300");
                A.Do("summit");
                A.WaitFor(@"对局结算完成", 40, A2);
                B.WaitFor(@"对局结算完成", 40, B2);
            });
            Stage("vanish", () =>
            {
                MatchFlowSteps.BackToMenu(A);
                MatchFlowSteps.BackToMenu(B);
                A3 = A.Mark;
                int b3 = B.Mark;
                Meet();
                MatchFlowSteps.WaitRunning(A, B, A3, b3);
                // Alice climbs first, so the race is under way when Bob disappears.
                A.Do("climb 50");
                // The clock starts before the kill, so VanishSeconds counts the kill itself as
                // well.
                var clock = Stopwatch.StartNew();
                MatchFlowSteps.Vanish(B);
                // The 120 s wait exceeds the fact's 90 s bound, so a slow void is still captured
                // and reported with its time, not as a timeout.
                VoidLine = A.WaitFor(@"本局作废: ", 120, A3);
                VanishSeconds = clock.Elapsed.TotalSeconds;
                // After the void, Alice's game must get back to the main menu on its own.
                A.WaitFor(@"已回到主菜单", 40, A3);
            });
        }
    }

    [CollectionDefinition("match flow edges")]
    public class MatchFlowEdgesCollection : ICollectionFixture<MatchFlowEdgesFixture> { }

    [Collection("match flow edges")]
    public class MatchFlowEdgesTests
    {
        private readonly MatchFlowEdgesFixture _m;
        public MatchFlowEdgesTests(MatchFlowEdgesFixture m) { _m = m; }

        [Fact]
        public void CustomRulesMakeTheMatchUnratedOnBothSides()
        {
            _m.Passed("custom");
            // Alice's line counts one custom rule and turns the match unrated; Bob's side must
            // turn it unrated too.
            Assert.True(_m.A.Has(@"非原版规则 \(自定义规则 x1\).*改为不计分", _m.A1));
            Assert.True(_m.B.Has(@"改为不计分", _m.B1));
            // Alice still wins, with a change of +0.
            Assert.True(_m.A.Has(@"对局结算完成: 胜利！.*ELO: \d+ \(\+0\)", _m.A1));
            Assert.Equal(_m.EloA0, _m.EloA1);
            Assert.Equal(_m.EloB0, _m.EloB1);
            Assert.False((bool)_m.ReportA1["rated"]);
            Assert.False((bool)_m.ReportB1["rated"]);
        }

        [Fact]
        public void ExploitEvidenceVoidsTheMatchOnBothSides()
        {
            _m.Passed("exploit");
            Assert.True(_m.A.Has(@"检测到漏洞利用 \(硬证据, 本局将作废\): playdead_while_climbing", _m.A2));
            Assert.True(_m.A.Has(@"对局结算完成: exploit:playdead_while_climbing \| 本局作废，不计分", _m.A2));
            Assert.True(_m.B.Has(@"收到对手的作废协议，本局同步作废", _m.B2));
            // A voided match must not play the win sound even though Alice summited.
            Assert.False(_m.A.Has(@"play PcsrSfx_match_win", _m.A2));
            Assert.Equal(_m.EloA0, MatchFlowSteps.Elo(_m.A));
        }

        [Fact]
        public void VanishedOpponentIsVoidedInsteadOfHangingTheMatch()
        {
            _m.Passed("vanish");
            // The void must come from both of the opponent's channels going quiet.
            Assert.True(_m.A.Has(@"对手实时心跳与 PING 通道同时停滞", _m.A3));
            Assert.Contains("对手心跳长时间停滞", _m.VoidLine);
            Assert.True(_m.VanishSeconds < 90, "settled " + _m.VanishSeconds + " s after the opponent vanished");
            Assert.True(_m.A.Has(@"对局结算完成: .*本局作废，不计分", _m.A3));
        }
    }

    /// <summary>Start gates (the opponent's plug-in version and the local mod set), and an opponent that summits and leaves.</summary>
    public class MatchFlowGateTests
    {
        /// <summary>
        /// The GUID given to the generated plug-in and placed into the scripted SYN. Block messages
        /// are checked for it.
        /// </summary>
        private const string ExtraGuid = "com.example.extramod";

        [Fact]
        public void OpponentOnAnOlderVersionThanTheCloudMinimumIsRefusedTheStart()
        {
            const string oldId = "76561190000000077";
            // The cloud minimum is 0.6.25 for both servers. The assert shows the local plug-in at
            // 0.6.30 and the scripted SYN naming 0.6.20.
            using (var servers = new ServersFixture("0.6.25"))
            using (var a = new HostProcess("Alice", Duel.AliceId, servers))
            {
                int mark = a.Mark;
                // An older plug-in joins the room and greets with its SYN.
                string room = QueueAgainstScripted(a, servers, oldId, "Oldie", "__PCSR1V1|SYN|1000|0.6.20|0|1|p|2|||0");

                string gate = a.WaitFor(@"版本闸门拦截开赛", 30, mark);
                Assert.Contains("无法开赛：双方模组版本不一致 (对手: 0.6.20 / 本机: 0.6.30)", gate);
                Assert.Contains("本机云端=0.6.25", gate);
                // Eight seconds pass before checking, so a countdown that started late would still
                // show up.
                a.Do("wait 8");
                string[] ui = a.Dump();
                Assert.False(a.Has(@"开赛倒计时|发起同步开赛", mark), "the countdown must not start");
                Assert.Contains(ui, l => l.Contains("LblStatus") && l.Contains("无法开赛：双方模组版本不一致"));
                // The server's race is read as the scripted opponent; "lobby" shows the start
                // never reached the server.
                var race = MatchFlowSteps.Post(room + "/live", new JObject { ["steamId"] = oldId, ["since"] = long.MaxValue })["race"];
                Assert.Equal("lobby", (string)race["status"]);
            }
        }

        [Fact]
        public void OpponentModBlockLiftedByACleanHandshakeStartsTheCountdownAgain()
        {
            const string moddedId = "76561190000000078";
            using (var servers = new ServersFixture())
            using (var a = new HostProcess("Alice", Duel.AliceId, servers))
            {
                // The allowlist must be loaded before queueing, or the mod gate could not judge
                // the SYN.
                a.WaitFor(@"mod allowlist loaded", 30);
                int mark = a.Mark;
                // The SYN matches the clean one below except that it carries ExtraGuid in the
                // field left empty there.
                string room = QueueAgainstScripted(a, servers, moddedId, "Modder", "__PCSR1V1|SYN|1000|0.6.30|0|1|p|2||" + ExtraGuid + "|0");
                a.WaitFor(@"模组闸门拦截开赛", 30, mark);
                a.Do("wait 2");
                // A new mark, so the lift and the countdown are looked for only after the clean
                // SYN.
                int lift = a.Mark;
                // The opponent removed the plug-in and greets again, clean.
                MatchFlowSteps.Post(room + "/chat", new JObject { ["steamId"] = moddedId, ["body"] = "__PCSR1V1|SYN|1000|0.6.30|0|1|p|2|||0" });
                a.WaitFor(@"对手端模组已恢复合规", 30, lift);
                a.WaitFor(@"开赛倒计时", 10, lift);
                a.WaitFor(@"房主发起同步开赛", 15, lift);
            }
        }

        [Fact]
        public void OpponentThatSummitsAndLeavesAtOnceStillWinsTheMatch()
        {
            const string quickId = "76561190000000079";
            using (var servers = new ServersFixture())
            using (var a = new HostProcess("Alice", Duel.AliceId, servers))
            {
                int mark = a.Mark;
                string room = QueueAgainstScripted(a, servers, quickId, "Quick", "__PCSR1V1|SYN|1000|0.6.30|0|1|p|2|||0");
                // The clean SYN lets the countdown run, so the timer starts with no other opponent
                // action.
                a.WaitFor(@"started: timer running", 60, mark);
                a.Do("climb 100");
                int peak = a.Mark;
                // The opponent announces its summit and leaves the room before the 1.5 s wait window ends.
                MatchFlowSteps.Post(room + "/chat", new JObject { ["steamId"] = quickId, ["body"] = "__PCSR1V1|PEAK|95000" });
                MatchFlowSteps.Post(room + "/leave", new JObject { ["steamId"] = quickId });
                a.WaitFor(@"收到对手登顶宣告: Quick", 10, peak);
                string result = a.WaitFor(@"对局结算完成", 20, peak);
                // The summit counts: Alice loses, and the opponent's leaving does not void the
                // match.
                Assert.Contains("落败", result);
                Assert.False(a.Has(@"本局作废", peak));
            }
        }

        [Fact]
        public void VersionGateTakesTheHigherMinimumOnlyFromAnOpponentThatMeetsIt()
        {
            // A newer opponent's own minimum binds the local version.
            string min = PcsrVersionGate.ResolveEffectiveMin("0.6.25", "0.7.0", "0.7.0");
            Assert.Equal("0.7.0", min);
            Assert.Equal(PcsrVersionVerdict.BelowMinimum, PcsrVersionGate.Evaluate("0.6.30", "0.7.0", true, 2, 2, false, min));
            // An older opponent cannot raise the bar with a minimum it does not meet itself.
            min = PcsrVersionGate.ResolveEffectiveMin("0.6.25", "0.6.20", "0.9.0");
            Assert.Equal("0.6.25", min);
            Assert.Equal(PcsrVersionVerdict.PluginMismatch, PcsrVersionGate.Evaluate("0.6.30", "0.6.20", true, 2, 2, false, min));
            // A legacy SYN without a protocol field counts as protocol 1, whatever version it names.
            PcsrPacket legacy;
            // This legacy SYN has only four fields, and it still decodes.
            Assert.True(PcsrProtocol.TryDecode("__PCSR1V1|SYN|1000|0.6.30", out legacy));
            Assert.Equal(PcsrVersionVerdict.ProtocolMismatch,
                PcsrVersionGate.Evaluate("0.6.30", legacy.PluginVersion, true, 2, legacy.ProtocolVersion, false, "0.6.25"));
            // With the bypass argument set, the version differences are ignored.
            Assert.Equal(PcsrVersionVerdict.Bypassed, PcsrVersionGate.Evaluate("0.6.30", "0.6.29", true, 2, 2, true, "0.6.25"));
        }

        [Fact]
        public void PluginMissingFromTheAllowlistBlocksARatedQueueButNotAnUnratedOne()
        {
            using (var servers = new ServersFixture())
            {
                // The directory is prepared before the host starts, so the extra plug-in is
                // already present when the allowlist is checked.
                string dir = HostProcess.TempDir("Modded");
                WriteExtraPlugin(Path.Combine(dir, "BepInEx", "plugins", "ExtraMod", "ExtraMod.dll"));
                using (var a = new HostProcess("Modded", "76561190000000021", servers, dir))
                {
                    a.WaitFor(@"mod allowlist loaded", 30);
                    a.WaitFor(@"音效预热完成", 30);
                    a.Do("wait 2");   // the gate polls the allowlist once a second
                    MatchFlowSteps.OpenMenu(a);
                    int mark = a.Mark;
                    a.Do("click BtnAction");
                    // The block line must name the unlisted GUID; the asserts below check that the
                    // status label shows the block and no search began.
                    string block = a.WaitFor(@"模组门禁拦截排队", 10, mark);
                    Assert.Contains(ExtraGuid, block);
                    a.Do("wait 1");
                    Assert.Contains(a.Dump(), l => l.Contains("LblStatus") && l.Contains("无法开始匹配：检测到不在白名单的模组"));
                    Assert.False(a.Has(@"开始搜索 PCSR 1v1", mark));

                    // After BtnRated, the same action button starts a search, so the gate blocked
                    // only the queue chosen first.
                    a.Do("click BtnRated");
                    a.Do("wait 2");   // the action button takes one click per 1.5 s
                    a.Do("click BtnAction");
                    a.WaitFor(@"开始搜索 PCSR 1v1", 10, mark);
                }
            }
        }

        /// <summary>The host queues into a new room; a scripted opponent joins it and greets with the given SYN. Returns the room's URL.</summary>
        private static string QueueAgainstScripted(HostProcess a, ServersFixture servers, string id, string name, string syn)
        {
            // Waits for the same readiness line Duel waits for; then Alice opens a room through
            // the action button. The scripted player joins it, then sends its SYN as a chat body,
            // the way the tests here deliver every scripted packet.
            a.WaitFor(@"音效预热完成", 30);
            MatchFlowSteps.OpenMenu(a);
            int mark = a.Mark;
            a.Do("click BtnAction");
            string room = servers.RaceUrl + "/rp/api/races/" + MatchFlowSteps.RoomCode(a, mark);
            MatchFlowSteps.Post(room + "/join", new JObject { ["steamId"] = id, ["name"] = name });
            MatchFlowSteps.Post(room + "/chat", new JObject { ["steamId"] = id, ["body"] = syn });
            return room;
        }

        /// <summary>A tiny BepInEx plug-in (own GUID, nothing else) written as a .dll.</summary>
        private static void WriteExtraPlugin(string path)
        {
            // Builds a type deriving from BaseUnityPlugin, marked with BepInPlugin(ExtraGuid,
            // name, version). Its public constructor only calls the base class's non-public
            // parameterless constructor. CreateType must run before Save.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var assembly = new PersistedAssemblyBuilder(new AssemblyName("ExtraMod"), typeof(object).Assembly);
            TypeBuilder type = assembly.DefineDynamicModule("ExtraMod").DefineType("ExtraMod.ExtraPlugin",
                TypeAttributes.Public | TypeAttributes.Class, typeof(BaseUnityPlugin));
            type.SetCustomAttribute(new CustomAttributeBuilder(
                typeof(BepInPlugin).GetConstructor(new[] { typeof(string), typeof(string), typeof(string) }),
                new object[] { ExtraGuid, "Extra Mod", "1.0.0" }));
            ILGenerator il = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, Type.EmptyTypes).GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(BaseUnityPlugin).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null));
            il.Emit(OpCodes.Ret);
            type.CreateType();
            assembly.Save(path);
        }
    }

    /// <summary>Alice in this process, Bob in a host: Alice's game leaves the level mid-race without the pause menu.</summary>
    public class MatchFlowLeaveMapTests
    {
        /// <summary>
        /// Alice runs on this process's engine loop, so the finally block shuts it down even when
        /// an assert fails.
        /// </summary>
        [Fact]
        public void LeavingTheMapMidRaceVoidsTheMatchOnBothSides()
        {
            using (var servers = new ServersFixture())
            using (var bob = new HostProcess("Bob", Duel.BobId, servers))
            {
                int mark = bob.Mark;
                try
                {
                    MatchSession s = RaceAgainst(bob, servers);
                    // Two real seconds of frames with the race running before the level is left.
                    RunReal(() => false, 2);

                    // The scene change goes straight to the title, with no pause menu and no
                    // forfeit.
                    SceneManager.LoadScene("Title");
                    Assert.True(RunReal(() => s.State == CsMatchState.Finished, 20), "Alice's match is settled");
                    Assert.True(s.MatchVoided);
                    // The reason must be the localized text for leaving the map.
                    Assert.Equal(CsrLoc.T("status.void_left_map"), s.VoidReason);
                    Assert.True(RunReal(() => bob.Has(@"本局作废: ", mark), 20),
                        "Bob's match is voided too:\n" + string.Join("\n", bob.Lines.Skip(mark).Where(l => l.Contains("[PeakCSR]")).TakeLast(20)));
                }
                finally
                {
                    Game.Shutdown();
                }
            }
        }

        /// <summary>Alice boots in this process, opens a room, Bob (a host) joins it; returns Alice's running session.</summary>
        internal static MatchSession RaceAgainst(HostProcess bob, ServersFixture servers)
        {
            // Bob's menu is opened first, so his action click later joins Alice's room rather than
            // opening another.
            bob.WaitFor(@"音效预热完成", 30);
            MatchFlowSteps.OpenMenu(bob);
            Host.GameHost alice = Game.Boot("Alice", servers);
            RunReal(() => false, 3);
            alice.Execute("key F10");
            RunReal(() => false, 1);
            alice.Execute("click BtnAction");
            MatchSession s = null;
            // The condition stores the session in s as a side effect. It holds only once the room
            // is open and has an invite code; the failure message carries the coordinator's status
            // and the relevant UI lines.
            Assert.True(RunReal(() => (s = MatchCoordinator.Instance.CurrentSession) != null
                && s.State == CsMatchState.WaitingOpponent && !string.IsNullOrEmpty(s.InviteCode), 30),
                "Alice opens a room: " + MatchCoordinator.Instance.StatusMessage + " | " + string.Join(" / ", Game.Dump(alice).Where(l => l.Contains("BtnAction") || l.Contains("LblStatus"))));
            // Send rather than Do: Do would block this thread until Bob answers, and while it
            // waits no frames run for Alice.
            bob.Send("click BtnAction");
            Assert.True(RunReal(() => s.State == CsMatchState.Running && s.EnteredMatchSceneOnce, 60), "the race runs on Alice's map");
            return s;
        }

        /// <summary>Frames on the real clock (the other player runs in real time too) until cond holds.</summary>
        internal static bool RunReal(Func<bool> cond, double seconds)
        {
            // Each frame is stepped by the real time since the previous one, not a fixed 1/30 s; a
            // pass taking 35 ms steps 0.035 s. With a condition that is always false, it simply
            // runs frames for the given seconds. After the time runs out, the condition is checked
            // once more.
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                double now = clock.Elapsed.TotalSeconds;
                StandInPlayerLoop.Frame((float)(now - last));
                last = now;
                if (cond()) return true;
                Thread.Sleep(30);
            }
            return cond();
        }
    }
}
