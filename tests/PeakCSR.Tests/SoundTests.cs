// Jobs of the plug-in's sounds: loading and counting the files, the window open/close and
// button click sounds, the chat notification for another player's line, the on/off switch and the
// volume, and a missing file. Countdown, go and result sounds are covered by RatedMatchTests.
using System.IO;
using System.Linq;
using Xunit;

namespace PeakCSR.Tests
{
    /// <summary>Alice and Bob meet in a room, Bob types a chat line, then the match starts.</summary>
    public sealed class ChatDuelFixture : Duel
    {
        /// <summary>
        /// Log marks split A's log into the part before the chat line and the part after it, which
        /// the notification test relies on.
        /// </summary>
        public int ChatFromA, ChatFromB, MeetFromA;
        public string[] BeforeStartA, RunningA, ReopenedA, ChatB;

        public ChatDuelFixture()
        {
            MeetFromA = A.Mark;
            Meet();
            BeforeStartA = A.Dump();
            ChatFromA = A.Mark;
            ChatFromB = B.Mark;
            // B sends the only typed chat line in this fixture.
            B.Do("type LiveChatInput hello there");
            // The wait starts at ChatFromA, so it matches only a notification played after B's
            // line.
            A.WaitFor(@"PcsrSfx_chat_notify", 30, ChatFromA);
            // B waits 2.1 s in total before the dump, so the chat panel already shows his line.
            B.Do("wait 2");
            B.Do("wait 0.1");
            ChatB = B.Dump();
            WaitRunning();
            A.Do("wait 1");
            A.Do("wait 0.1");
            RunningA = A.Dump();
            // The mark is taken after the race is running, so the wait that follows matches only
            // the menu reopened by the next F10.
            int m = A.Mark;
            A.Do("key F10");
            A.WaitFor(@"ui_open", 10, m);
            A.Do("wait 1");
            A.Do("wait 0.1");
            ReopenedA = A.Dump();
        }
    }

    /// <summary>
    /// One meeting, chat and match is shared by every test in SoundChatTests.
    /// </summary>
    [CollectionDefinition("chat duel")]
    public class ChatDuelCollection : ICollectionFixture<ChatDuelFixture> { }

    [Collection("chat duel")]
    public class SoundChatTests
    {
        private readonly ChatDuelFixture _f;
        public SoundChatTests(ChatDuelFixture f) { _f = f; }

        [Fact]
        public void OtherPlayersChatLinePlaysTheNotificationButOwnLinesAndPacketsDoNot()
        {
            // Exactly one notification follows B's line; a second one would fail Single.
            Assert.Single(_f.A.Lines.Skip(_f.ChatFromA), l => l.Contains("play PcsrSfx_chat_notify"));
            // the handshake before it went through the same chat as internal packets
            Assert.True(_f.A.Has(@"对手握手校验成功"));
            // The handshake earlier used the same chat channel but must not have triggered a
            // notification.
            Assert.DoesNotContain(_f.A.Lines.Take(_f.ChatFromA), l => l.Contains("chat_notify"));
            Assert.Contains(_f.ChatB, l => l.Contains("LiveChatLines") && l.Contains("Bob: hello there"));
            // The sender never hears a notification for his own line.
            Assert.DoesNotContain(_f.B.Lines, l => l.Contains("chat_notify"));
        }
    }

    public class SoundTests : IClassFixture<SoloServers>
    {
        private readonly ServersFixture _servers;
        public SoundTests(SoloServers fixture) { _servers = fixture.Servers; }

        /// <summary>
        /// The bracket is escaped because this prefix is used as a regular expression.
        /// </summary>
        private const string Play = @"\[Audio\] play PcsrSfx_";

        [Fact]
        public void EverySoundFileIsLoadedOnceAndCounted()
        {
            using (var g = new Solo(_servers))
            {
                // The loaded-sounds line must appear exactly once, and it must report 12 files
                // from a directory ending in "audio".
                Assert.Equal(1, g.Count("音效预热完成"));
                Assert.True(g.Has(@"音效预热完成: 12 个已加载，目录: .*audio$"));
            }
        }

        [Fact]
        public void OpeningAndClosingTheMenuPlaysOpenAndCloseOnceEach()
        {
            using (var g = new Solo(_servers))
            {
                int mark = g.Mark;
                g.Do("key F10");
                // The default volume and pitch are logged with two decimals, 0.80 and 1.00.
                Assert.True(g.Has(Play + @"ui_open volume=0\.80 pitch=1\.00", mark));
                g.Do("click RankedSign_PeakCSR1v1");
                // Clicking the sign inside the open menu must not play the open sound again.
                Assert.Equal(1, g.Count(Play + "ui_open", mark));
                g.Do("key F10");
                Assert.Equal(1, g.Count(Play + "ui_close", mark));
            }
        }

        [Fact]
        public void PluginButtonsClickButOtherButtonsDoNot()
        {
            using (var g = new Solo(_servers))
            {
                int mark = g.Mark;
                g.Do("click RankedSign_PeakCSR1v1");
                Assert.True(g.Has(Play + "ui_open", mark));
                // The sign opens a window and plays only the open sound, not a click.
                Assert.False(g.Has(Play + "ui_click", mark));
                g.Do("click BtnHelp");
                // BtnHelp is a plug-in button, so it plays one click.
                Assert.Equal(1, g.Count(Play + "ui_click", mark));
            }
        }

        [Fact]
        public void SoundOffInTheCfgPlaysNothing()
        {
            using (var g = new Solo(_servers, "[Audio]\nEnableSfx = false\n"))
            {
                int mark = g.Mark;
                g.Do("key F10");
                g.Do("click BtnHelp");
                // The handbook still opens, so the UI works even though no sound line is logged.
                Assert.True(g.Shows("PcsrHandbook/TitleBar"));
                Assert.False(g.Has(@"\[Audio\] play", mark));
            }
        }

        [Fact]
        public void VolumeOfHalfInTheCfgPlaysAtHalfVolume()
        {
            using (var g = new Solo(_servers, "[Audio]\nSfxVolume = 0.5\n"))
            {
                int mark = g.Mark;
                g.Do("key F10");
                // The trailing space stops a longer number such as 0.505 from matching.
                Assert.True(g.Has(Play + @"ui_open volume=0\.50 ", mark));
            }
        }

        [Fact]
        public void MissingSoundFileIsCountedAndSkippedTheOthersStillPlay()
        {
            // Both processes use the same directory, so the first one installs the files and the
            // deletion survives into the second run.
            string dir = HostProcess.TempDir("NoOpen");
            using (var servers = new ServersFixture())
            {
                using (var first = new HostProcess("NoOpen", "76561190000000021", servers, dir))
                    first.WaitFor(@"音效预热完成: 12 个已加载", 30);
                File.Delete(Path.Combine(dir, "BepInEx", "plugins", "ALDERA-CR-PeakCSR", "audio", "ui_open.wav"));
                using (var host = new HostProcess("NoOpen", "76561190000000021", servers, dir))
                {
                    // With one file gone, 11 are loaded and 1 is reported missing.
                    host.WaitFor(@"音效预热完成: 11 个已加载, 1 个缺失", 30);
                    int mark = host.Mark;
                    host.Do("key F10");
                    host.Do("click BtnHelp");
                    // The click sound still plays and the handbook opens even though the open
                    // sound is absent.
                    host.WaitFor(@"play PcsrSfx_ui_click", 10, mark);
                    Assert.Contains(host.Dump(), l => l.Contains("PcsrHandbook/TitleBar"));
                    Assert.False(host.Has("ui_open", mark));
                }
            }
        }
    }
}
