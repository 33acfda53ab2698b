// Jobs of the plug-in's own windows: the menu by hotkey and sign, closing when a game begins,
// the language pill, the handbook and its tabs, the settings page writing the .cfg, rebinding the menu
// key, the endpoint choice, the developer lock and the practice queue card.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace PeakCSR.Tests
{
    /// <summary>One in-process player (stepped clock) whose console output is kept while it runs.</summary>
    internal sealed class Solo : IDisposable
    {
        /// <summary>
        /// Every console line written while this player runs collects here. Lines always reads it
        /// under the same lock object that writers go through.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// _out is the console writer in place before the constructor, which Dispose puts back.
        /// _synced is the synchronized wrapper installed as Console.Out.
        /// </summary>
        private readonly TextWriter _out, _synced;
        public GameHost Host { get; private set; }
        public string Cfg { get; private set; }

        /// <param name="cfg">written as the plug-in's .cfg before the game starts, when given</param>
        public Solo(ServersFixture servers, string cfg = null)
        {
            string dir = HostProcess.TempDir("Solo");
            // This one path serves two jobs: seeding the file before boot, and every later Setting
            // read.
            Cfg = Path.Combine(dir, "BepInEx", "config", GameHost.PluginGuid + ".cfg");
            // With no cfg argument nothing is written, and later Setting calls read whatever the
            // game writes at this path.
            if (cfg != null)
            {
                // File.WriteAllText does not create missing directories, so the config folder is
                // made first.
                Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
                File.WriteAllText(Cfg, cfg);
            }
            // The console is redirected before Game.Boot, so boot-time lines land in _log and the
            // wait below can see them.
            _out = Console.Out;
            _synced = TextWriter.Synchronized(_log);
            Console.SetOut(_synced);
            Host = Game.Boot("Solo", servers, dir);
            // The constructor returns only after the sound warm-up line is logged; otherwise it
            // fails with the message given.
            Assert.True(Game.RunUntil(() => Has("音效预热完成"), 30), "sounds never finished loading");
        }

        /// <summary>
        /// The split is on '\n' alone, so the element after the final newline is usually empty.
        /// </summary>
        public string[] Lines { get { lock (_synced) return _log.ToString().Split('\n'); } }
        /// <summary>
        /// Mark is the index of the last, often empty, element. Has(pattern, Mark) therefore sees
        /// only that line and whatever is logged later. For example, "a\nb\n" splits into three
        /// elements, so Mark is 2.
        /// </summary>
        public int Mark { get { return Lines.Length - 1; } }
        public bool Has(string pattern, int from = 0) { return Lines.Skip(from).Any(l => Regex.IsMatch(l, pattern)); }
        public int Count(string pattern, int from = 0) { return Lines.Skip(from).Count(l => Regex.IsMatch(l, pattern)); }

        /// <summary>Runs a host command (then a tenth of a second); fails the test when the host answers an error.</summary>
        public void Do(string command)
        {
            // Game.Do returns the host's answer text, which must not contain the host's error
            // marker.
            string answer = Game.Do(Host, command);
            Assert.DoesNotContain("[host] error", answer);
        }

        public string[] Dump() { return Game.Dump(Host); }
        public bool Shows(string pathPart) { return Dump().Any(l => l.Contains(pathPart)); }
        /// <summary>
        /// The path end must be followed directly by " text=". The whole dump line comes back, not
        /// just the text, so callers test it with Contains. First throws when no line matches,
        /// which fails the test.
        /// </summary>
        public string Text(string pathEnd) { return Dump().First(l => Regex.IsMatch(l, Regex.Escape(pathEnd) + " text=")); }
        /// <summary>
        /// The menu counts as open exactly when its title bar appears in a fresh dump.
        /// </summary>
        public bool MenuOpen { get { return Shows("PcsrMenuRoot/PcsrWindow/TitleBar"); } }

        /// <summary>The control named <paramref name="prefix"/>N on the row whose title text is <paramref name="title"/>.</summary>
        public string RowControl(string title, string prefix)
        {
            // The title must match in full, since it sits between the quotes of the text= value.
            string line = Dump().First(l => Regex.IsMatch(l, @"/FlowTitle\d+ text=""" + Regex.Escape(title) + @""""));
            // The number after FlowTitle is appended to the prefix. For example, a line
            // ".../FlowTitle7 text=\"...\"" with prefix FlowOn gives FlowOn7.
            return prefix + Regex.Match(line, @"/FlowTitle(\d+) ").Groups[1].Value;
        }

        /// <summary>The first group of <paramref name="pattern"/> in the first dumped line it matches.</summary>
        public string Name(string pattern)
        {
            // First throws when no dumped line matches, so a missing control fails the test.
            return Dump().Select(l => Regex.Match(l, pattern)).First(m => m.Success).Groups[1].Value;
        }

        public string Setting(string key)
        {
            // The file is read fresh on every call, so the result shows what the plug-in last
            // wrote. A missing key gives an empty string. Trim removes a trailing \r, which . can
            // capture before $ matches at \n.
            return Regex.Match(File.ReadAllText(Cfg), "(?m)^" + key + @" = (.*)$").Groups[1].Value.Trim();
        }

        public void OpenSettings()
        {
            // F10 toggles the menu, so this assumes the menu is closed on entry. Help opens the
            // handbook, and the tab then switches it to its settings page.
            Do("key F10");
            Do("click BtnHelp");
            Do("click TabSettings");
        }

        public void Dispose()
        {
            // Shutdown runs inside try, so the console writer is restored even when shutdown
            // throws.
            try { Game.Shutdown(); }
            finally { Console.SetOut(_out); }
        }
    }

    /// <summary>Both stand-in servers, shared by the in-process tests of one class.</summary>
    public sealed class SoloServers : IDisposable
    {
        /// <summary>
        /// xUnit creates this once per test class through IClassFixture and disposes it after the
        /// class's last test.
        /// </summary>
        public ServersFixture Servers { get; } = new ServersFixture();
        public void Dispose() { Servers.Dispose(); }
    }

    /// <summary>
    /// Each test boots its own Solo player, so window state never carries over between tests, while
    /// the servers are shared.
    /// </summary>
    public class WindowTests : IClassFixture<SoloServers>
    {
        private readonly ServersFixture _servers;
        public WindowTests(SoloServers fixture) { _servers = fixture.Servers; }

        [Fact]
        public void HotkeyShowsTitleBarAndFivePanelsAndF10EscapeOrXHideIt()
        {
            using (var g = new Solo(_servers))
            {
                // The menu is shut by a second F10, by Escape and by the close button, and it is
                // reopened with F10 before each of the latter two.
                Assert.False(g.MenuOpen);
                g.Do("key F10");
                string[] ui = g.Dump();
                Assert.Contains(ui, l => l.Contains("PcsrWindow/TitleBar/Title text=\"PeakCSR\""));
                foreach (string box in new[] { "BoxRules", "BoxQueue", "BoxBoard", "BoxMatch", "BoxHistory" })
                    Assert.Contains(ui, l => l.Contains("PcsrWindow/Body/" + box + "/Heading"));
                g.Do("key F10");
                Assert.False(g.MenuOpen);
                g.Do("key F10");
                g.Do("key Escape");
                Assert.False(g.MenuOpen);
                g.Do("key F10");
                g.Do("click BtnClose");
                Assert.False(g.MenuOpen);
            }
        }

        [Fact]
        public void MainMenuSignOpensTheMenu()
        {
            using (var g = new Solo(_servers))
            {
                Assert.True(g.Has("已在主菜单右侧路牌柱追加原生 PCSR 1v1 木牌"));
                Assert.Contains("PCSR 1v1", g.Text("RankedSign_PeakCSR1v1/Hinge/Label"));
                g.Do("click RankedSign_PeakCSR1v1");
                Assert.True(g.MenuOpen);
            }
        }

        /// <summary>Starts an unrated practice run from the menu.</summary>
        private static void StartPractice(Solo g)
        {
            g.Do("key F10");
            g.Do("click BtnRated");
            g.Do("click BtnPractice");
            // The game clock runs on after the clicks, so the practice start line can be logged
            // before it is checked.
            Game.Run(3f);
            Assert.True(g.Has("练习局开始"));
        }

        [Fact]
        public void PracticeStartClosesTheMenuWhichCanBeReopened()
        {
            using (var g = new Solo(_servers))
            {
                // The mark is taken before practice starts, so the close sound found later must
                // come from this run.
                int mark = g.Mark;
                StartPractice(g);
                Assert.False(g.MenuOpen);
                Assert.True(g.Has("PcsrSfx_ui_close", mark), "closed by the plug-in, not lost with a scene");
                g.Do("key F10");
                // Time is run before checking, so the reopen has a chance to show.
                Game.Run(1f);
                Assert.True(g.MenuOpen);
            }
        }

        [Fact]
        public void PracticeQueueCardShowsDuringPracticeAndGoesWhenItStops()
        {
            using (var g = new Solo(_servers))
            {
                StartPractice(g);
                Assert.Contains("练习模式", g.Text("PracticeHudRoot/Edge/LblTitle"));
                Assert.Contains("全山标准局", g.Text("PracticeHudRoot/Edge/LblRuleset"));
                // The clock text is sampled before and after running the game, so a change proves
                // the card keeps updating.
                string before = g.Text("PracticeHudRoot/Edge/LblClock");
                Game.Run(2f);
                Assert.NotEqual(before, g.Text("PracticeHudRoot/Edge/LblClock"));
                g.Do("key F10");
                // Clicking the practice button again while practising ends the run and removes the
                // card.
                g.Do("click BtnPractice");
                Game.Run(1f);
                Assert.True(g.Has("主动结束练习"));
                Assert.False(g.Shows("PracticeHudRoot"));
            }
        }

        [Fact]
        public void LanguagePillTurnsTheTextsEnglishAndBack()
        {
            using (var g = new Solo(_servers))
            {
                g.Do("key F10");
                Assert.Contains("实时排位中心", g.Text("TitleBar/Subtitle"));
                g.Do("click BtnLang");
                // The quotes belong to the dump's text= value, so this checks the label's exact
                // text.
                Assert.Contains("\"EN / 中文\"", g.Text("BtnLang/Label"));
                foreach (string label in new[] { "TitleBar/Subtitle", "BtnHelp/Label", "BoxRules/Heading", "BoxMatch/BtnAction/Label" })
                    Assert.DoesNotMatch(@"\p{IsCJKUnifiedIdeographs}", g.Text(label));
                // The pill persists its choice to the .cfg as well as relabelling the window.
                Assert.Equal("false", g.Setting("PreferChineseUi"));
                g.Do("click BtnLang");
                Assert.Contains("实时排位中心", g.Text("TitleBar/Subtitle"));
                Assert.Contains("赛制与房间", g.Text("BoxRules/Heading"));
            }
        }

        [Fact]
        public void AfterARestartInEnglishThePillReadsEnglishFirst()
        {
            // Seeding the .cfg with the setting under [General] makes the plug-in start in English
            // without any click.
            using (var g = new Solo(_servers, "[General]\nPreferChineseUi = false\n"))
            {
                g.Do("key F10");
                Assert.DoesNotMatch(@"\p{IsCJKUnifiedIdeographs}", g.Text("TitleBar/Subtitle"));
                Assert.Contains("\"EN / 中文\"", g.Text("BtnLang/Label"));
            }
        }

        [Fact]
        public void HelpOpensTheHandbookEachTabShowsItsPageAndEscapeClosesOnlyIt()
        {
            using (var g = new Solo(_servers))
            {
                g.Do("key F10");
                g.Do("click BtnHelp");
                Assert.True(g.Shows("PcsrHandbook/Body/PageQuick/"));
                foreach (string tab in new[] { "Rules", "Settings", "About", "Quick" })
                {
                    g.Do("click Tab" + tab);
                    string[] ui = g.Dump();
                    Assert.Contains(ui, l => l.Contains("PcsrHandbook/Body/Page" + tab + "/"));
                    // Lines without a page give an empty string and are dropped. Single then
                    // requires exactly one distinct page on screen after each tab click.
                    Assert.Single(ui.Select(l => Regex.Match(l, @"PcsrHandbook/Body/(Page\w+)/").Groups[1].Value).Where(p => p != "").Distinct());
                }
                Assert.Contains("PeakCSR v0.6.30", g.Text("PcsrHandbook/Body/VersionLabel"));
                // Escape closes the handbook alone, leaving the menu open underneath.
                g.Do("key Escape");
                Assert.False(g.Shows("PcsrHandbook"));
                Assert.True(g.MenuOpen);
            }
        }

        [Fact]
        public void SettingsWriteStreamerModeAndLanguageToTheCfg()
        {
            using (var g = new Solo(_servers))
            {
                g.OpenSettings();
                Assert.Equal("false", g.Setting("StreamerMode"));
                // FlowOn plus the row's number names that row's on button.
                g.Do("click " + g.RowControl("主播模式", "FlowOn"));
                Assert.Equal("true", g.Setting("StreamerMode"));
                // The FlowOpt control of the language row with suffix _1 is the option that stores
                // false for PreferChineseUi.
                g.Do("click " + g.RowControl("界面语言", "FlowOpt") + "_1");
                Assert.Equal("false", g.Setting("PreferChineseUi"));
                Assert.DoesNotMatch(@"\p{IsCJKUnifiedIdeographs}", g.Text("PcsrHandbook/TitleBar/TabSettings/Label"));
            }
        }

        [Fact]
        public void RebindingTheMenuKeyToF9MakesF9OpenTheMenuAndF10NotAnyMore()
        {
            using (var g = new Solo(_servers))
            {
                g.OpenSettings();
                string keyButton = g.RowControl("排位中心快捷键", "FlowKeyBtn");
                g.Do("click " + keyButton);
                // While the button waits for a key its label changes, and the stored key stays as
                // it was.
                Assert.Contains("请按键", g.Text(keyButton + "/Label"));
                g.Do("key F10");
                Assert.True(g.MenuOpen, "the bound key pressed during a rebind belongs to the rebind only");
                // A second click starts a fresh capture, in which F9 is pressed.
                g.Do("click " + keyButton);
                g.Do("key F9");
                Assert.Contains("\"F9\"", g.Text(keyButton + "/Label"));
                Assert.Equal("F9", g.Setting("ToggleMenuKey"));
                // The first Escape closes the handbook and the second closes the menu, as the
                // handbook test shows.
                g.Do("key Escape");
                g.Do("key Escape");
                Assert.False(g.MenuOpen);
                g.Do("key F10");
                Assert.False(g.MenuOpen);
                g.Do("key F9");
                Assert.True(g.MenuOpen);
            }
        }

        [Fact]
        public void EscapeCancelsARebindAndDeleteClearsTheKey()
        {
            using (var g = new Solo(_servers))
            {
                g.OpenSettings();
                string keyButton = g.RowControl("排位中心快捷键", "FlowKeyBtn");
                g.Do("click " + keyButton);
                g.Do("key Escape");
                Assert.True(g.Shows("PcsrHandbook/TitleBar"), "Escape during a rebind must not close the handbook");
                Assert.Contains("\"F10\"", g.Text(keyButton + "/Label"));
                Assert.Equal("F10", g.Setting("ToggleMenuKey"));
                g.Do("click " + keyButton);
                g.Do("key Delete");
                // Delete stores None rather than a key, after which F10 no longer opens the menu.
                Assert.Equal("None", g.Setting("ToggleMenuKey"));
                g.Do("key Escape");
                g.Do("key Escape");
                g.Do("key F10");
                Assert.False(g.MenuOpen);
            }
        }

        [Fact]
        public void EndpointChoiceIsWrittenAndTheClientSwitches()
        {
            using (var g = new Solo(_servers))
            {
                g.OpenSettings();
                // The mark confines the switch-log checks below to lines written by these clicks.
                int mark = g.Mark;
                g.Do("click " + g.RowControl("接入点", "FlowOpt") + "_2");
                Assert.Equal("2", g.Setting("EndpointMode"));
                Assert.True(g.Has("云端接入点已切换", mark));
                // After the click on option _1, the stored mode is still 2 and no second switch
                // line is logged since the mark.
                g.Do("click " + g.RowControl("接入点", "FlowOpt") + "_1");
                Assert.Equal("2", g.Setting("EndpointMode"));
                Assert.Equal(1, g.Count("云端接入点已切换", mark));
            }
        }

        [Fact]
        public void WrongDeveloperPasswordIsRefusedAndTheRightOneShowsThePbToastPreview()
        {
            using (var g = new Solo(_servers))
            {
                g.OpenSettings();
                EnterDeveloperPassword(g, "letmein");
                string[] locked = g.Dump();
                // After a refusal the page shows the error text and keeps the password input, and
                // the PB preview action stays hidden.
                Assert.Contains(locked, l => l.Contains("PageSettings/") && l.Contains("text=\"密码不正确\""));
                Assert.Contains(locked, l => l.Contains("PageSettings/") && l.Contains("[input]"));
                Assert.DoesNotContain(locked, l => l.Contains("全山标准 PB"));
                EnterDeveloperPassword(g, "<dev-password>");
                // Once the input field is gone, the unlocked developer actions are shown.
                Assert.DoesNotContain(g.Dump(), l => l.Contains("PageSettings/") && l.Contains("[input]"));
                // Name finds the FlowAct control whose label is the PB preview action.
                g.Do("click " + g.Name(@"/(FlowAct\d+)/Label text=""全山标准 PB"""));
                Assert.Contains("全山标准 PB", g.Text("PcsrPbToastRoot/Edge/Fill/Name"));
            }
        }

        private static void EnterDeveloperPassword(Solo g, string password)
        {
            // The number of the first text input on screen also names its submit button, FlowTfBtn
            // plus that number.
            string n = g.Name(@"/FlowTf(\d+) \[input\]");
            g.Do("type FlowTf" + n + " " + password);
            g.Do("click FlowTfBtn" + n);
        }
    }

    /// <summary>The match side of closing the window, on the chat duel of SoundTests.</summary>
    [Collection("chat duel")]
    public class WindowMatchTests
    {
        /// <summary>
        /// The fixture comes from the "chat duel" collection and is shared by every test class in
        /// it. It captures the dumps and the mark that these assertions read.
        /// </summary>
        private readonly ChatDuelFixture _f;
        public WindowMatchTests(ChatDuelFixture f) { _f = f; }

        [Fact]
        public void MatchStartClosesTheMenuWhichCanBeReopened()
        {
            // The fixture's captured dumps are compared: the menu is open before the match, gone
            // while it runs, and back after reopening. The close sound must be logged after the
            // MeetFromA mark.
            Assert.Contains(_f.BeforeStartA, l => l.Contains("PcsrWindow/TitleBar"));
            Assert.DoesNotContain(_f.RunningA, l => l.Contains("PcsrWindow/TitleBar"));
            Assert.True(_f.A.Has("PcsrSfx_ui_close", _f.MeetFromA));
            Assert.Contains(_f.ReopenedA, l => l.Contains("PcsrWindow/TitleBar"));
        }
    }
}
