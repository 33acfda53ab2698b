// Job: the plug-in starts in the host as the mod loader starts it.
using System.IO;
using System.Linq;
using Xunit;

namespace PeakCSR.Tests
{
    public class StartupTests
    {
        [Fact]
        public void HostLoadsPluginAppliesEveryPatchWritesConfigAndQuitsCleanly()
        {
            // The servers fixture is created first and, because the usings are nested, disposed
            // after the host, so the servers stay up for the host's whole life, including its
            // quit.
            using (var servers = new ServersFixture())
            using (var host = new HostProcess("Start", "76561190000000011", servers))
            {
                host.WaitFor(@"\[PeakCSR\] PeakCSR 0\.6\.30 已启动", 30);
                string selfCheck = host.WaitFor(@"\[PeakCSR\] 补丁自检", 5);
                // The self-check line may report any count of patches hooked, but it must report
                // zero failures.
                Assert.Matches(@"成功挂载 \d+ 个, 失败 0 个", selfCheck);
                Assert.DoesNotContain(host.Lines, l => l.Contains("失效补丁"));

                // The .cfg is read from disk after startup, so it must already have been written
                // by then. The (?m) flag lets each key match at the start of any line, followed by
                // " = ".
                string cfg = File.ReadAllText(Path.Combine(host.ConfigDir, "com.peakcsr.ranked1v1.cfg"));
                foreach (string key in new[] { "ToggleMenuKey", "PreferChineseUi", "CloudApiUrl", "VerboseHttpLog", "EndpointMode",
                    "RelayEnabled", "RelayUrl", "EnableSfx", "SfxVolume", "EnablePbToast", "EnableTips", "StreamerMode" })
                    Assert.Matches("(?m)^" + key + " = ", cfg);

                // Quitting is checked three ways: the host must exit with code 0, and its farewell
                // line must be in the output.
                host.Quit();
                Assert.Equal(0, host.ExitCode);
                Assert.Contains("[host] bye", host.Lines);
            }
        }
    }
}
