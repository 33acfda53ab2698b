// Test helpers: the stand-in servers in this process, host processes (one player each) driven through
// their standard input, and one in-process player on the stepped engine clock.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Host;
using Servers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakCSR.Tests
{
    /// <summary>Both stand-in servers on free loopback ports.</summary>
    public sealed class ServersFixture : IDisposable
    {
        public ServerHost Servers { get; private set; }
        public string LadderUrl { get { return Servers.LadderUrl; } }
        public string RaceUrl { get { return Servers.RaceUrl; } }

        public ServersFixture() : this("0.6.30") { }

        public ServersFixture(string minVersion)
        {
            Servers = ServerHost.StartAsync(0, 0, minVersion, minVersion).GetAwaiter().GetResult();
        }

        public void Dispose() { Servers.Dispose(); }
    }

    /// <summary>One player: the host program in its own process, with its output kept line by line.</summary>
    public sealed class HostProcess : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        public string Dir { get; private set; }
        public string Name { get; private set; }

        public HostProcess(string name, string steamId, ServersFixture servers, string dir = null, params string[] extra)
        {
            Name = name;
            Dir = dir ?? TempDir(name);
            var args = new List<string> { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--dir", Dir, "--steam-id", steamId, "--name", name };
            if (servers != null) args.AddRange(new[] { "--cloud", servers.LadderUrl, "--relay", servers.RaceUrl });
            args.AddRange(extra);
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string a in args) info.ArgumentList.Add(a);
            _process = Process.Start(info);
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add("[stderr] " + e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            WaitFor(@"^\[host\] ready", 60);
        }

        public static string TempDir(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "pcsr-test-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }
        public int Mark { get { lock (_lines) return _lines.Count; } }
        public string ConfigDir { get { return Path.Combine(Dir, "BepInEx", "config"); } }
        public string DataDir { get { return Path.Combine(ConfigDir, "PeakCSR"); } }

        public void Send(string command)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits for a line matching the pattern after line index <paramref name="from"/>.</summary>
        public string WaitFor(string pattern, double seconds, int from = 0)
        {
            var regex = new Regex(pattern);
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                string[] lines = Lines;
                for (int i = from; i < lines.Length; i++)
                    if (regex.IsMatch(lines[i])) return lines[i];
                if (_process.HasExited) break;
                Thread.Sleep(50);
            }
            throw new TimeoutException(Name + ": no line /" + pattern + "/ within " + seconds + " s. Last lines:\n" + string.Join("\n", Lines.Skip(Math.Max(0, Lines.Length - 40))));
        }

        /// <summary>Runs a command and waits for its answer line; returns every line it printed.</summary>
        public string[] Do(string command, double seconds = 20)
        {
            int mark = Mark;
            Send(command);
            WaitFor(@"^\[host\] (ok|error)", seconds, mark);
            return Lines.Skip(mark).ToArray();
        }

        /// <summary>The active UI, as the host's dump prints it.</summary>
        public string[] Dump()
        {
            int mark = Mark;
            Send("dump");
            WaitFor(@"^\[host\] ok dump", 20, mark);
            return Lines.Skip(mark).Where(l => l.StartsWith("[ui] ")).ToArray();
        }

        public bool Has(string pattern, int from = 0)
        {
            var regex = new Regex(pattern);
            return Lines.Skip(from).Any(l => regex.IsMatch(l));
        }

        public void Quit()
        {
            if (_process.HasExited) return;
            Send("quit");
            _process.WaitForExit(20000);
        }

        public int ExitCode { get { return _process.HasExited ? _process.ExitCode : -1; } }

        public void Dispose()
        {
            try { Quit(); } catch { }
            try { if (!_process.HasExited) _process.Kill(true); } catch { }
        }
    }

    /// <summary>Two players (Alice and Bob, two Steam ids) against the stand-in servers.</summary>
    public class Duel : IDisposable
    {
        public const string AliceId = "76561190000000001";
        public const string BobId = "76561190000000002";
        public ServersFixture Servers { get; private set; }
        public HostProcess A { get; private set; }
        public HostProcess B { get; private set; }

        public Duel() : this(new ServersFixture()) { }

        public Duel(ServersFixture servers)
        {
            Servers = servers;
            A = new HostProcess("Alice", AliceId, servers);
            B = new HostProcess("Bob", BobId, servers);
            foreach (HostProcess p in new[] { A, B })
            {
                p.WaitFor(@"音效预热完成", 30);
                int mark = p.Mark;
                p.Do("key F10");
                p.WaitFor(@"ui_open", 10, mark);
            }
        }

        /// <summary>A queues first (and creates the room), then B queues and joins it; returns when both verified the handshake.</summary>
        public void Meet(string formatButton = "BtnStandard")
        {
            int a = A.Mark, b = B.Mark;
            A.Do("click " + formatButton);
            A.Do("click BtnAction");
            A.WaitFor(@"已进入排位房间", 30, a);
            B.Do("click " + formatButton);
            B.Do("click BtnAction");
            A.WaitFor(@"对手握手校验成功", 40, a);
            B.WaitFor(@"对手握手校验成功", 40, b);
        }

        /// <summary>Waits until both race timers run (after the countdown).</summary>
        public void WaitRunning()
        {
            A.WaitFor(@"started: timer running", 60);
            B.WaitFor(@"started: timer running", 60);
        }

        public virtual void Dispose()
        {
            A.Dispose();
            B.Dispose();
            Servers.Dispose();
        }
    }

    /// <summary>One player in this process on the engine's stepped clock (for single-player jobs).</summary>
    public static class Game
    {
        public static GameHost Boot(string name = "Solo", ServersFixture servers = null, string dir = null)
        {
            Photon.Pun.PhotonNetwork.StandInReset();
            ForgetCutOffRequests();
            var options = new HostOptions { Dir = dir ?? HostProcess.TempDir(name), SteamId = "76561190000009999", Name = name };
            if (servers != null)
            {
                options.CloudUrl = servers.LadderUrl;
                options.RelayUrl = servers.RaceUrl;
            }
            GameHost host = GameHost.Boot(options);
            Run(0.5f);
            return host;
        }

        /// <summary>
        /// A request that an earlier in-process game had in flight was cut off by the engine reset and
        /// never gives back the plug-in's process-wide request slot; a real game process starts once.
        /// </summary>
        private static void ForgetCutOffRequests()
        {
            typeof(CloudLadderClient).GetField("_inFlightRequests", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
        }

        /// <summary>Steps the engine clock by the given seconds (30 frames a second).</summary>
        public static void Run(float seconds)
        {
            StandInPlayerLoop.RunSeconds(seconds, 1f / 30f);
        }

        /// <summary>Runs frames on the real clock until the condition holds (web requests finish in real time).</summary>
        public static bool RunUntil(Func<bool> condition, double realSeconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < realSeconds)
            {
                StandInPlayerLoop.Frame(1f / 30f);
                if (condition()) return true;
                Thread.Sleep(10);
            }
            return condition();
        }

        public static string[] Dump(GameHost host)
        {
            return host.Execute("dump").Where(l => l.StartsWith("[ui] ")).ToArray();
        }

        public static string Do(GameHost host, string command)
        {
            string answer = string.Join("\n", host.Execute(command));
            Run(0.1f);
            return answer;
        }

        public static void Shutdown()
        {
            StandInPlayerLoop.Quit();
            StandInPlayerLoop.Reset();
        }
    }
}
