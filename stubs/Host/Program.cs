// Stand-in for the game process: runs one player's frames at about 30 per second on the real clock and
// reads commands from standard input, one per line (see README). "wait SECONDS" holds the next
// command back while frames keep running; "quit" ends the process cleanly.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = GameHost.Boot(HostOptions.Parse(args));
            Console.WriteLine("[host] ready " + host.Options.Name + " (" + host.Options.SteamId + ") in " + host.Options.Dir);

            var commands = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) commands.Add(line);
                commands.Add("quit");
            }) { IsBackground = true };
            reader.Start();

            var clock = Stopwatch.StartNew();
            double last = 0, waitUntil = 0;
            while (true)
            {
                double now = clock.Elapsed.TotalSeconds;
                StandInPlayerLoop.Frame((float)(now - last));
                last = now;

                string command;
                while (now >= waitUntil && commands.TryTake(out command))
                {
                    string[] parts = command.Trim().Split(' ');
                    string verb = parts[0].ToLowerInvariant();
                    if (verb == "quit")
                    {
                        StandInPlayerLoop.Quit();
                        Console.WriteLine("[host] bye");
                        return 0;
                    }
                    if (verb == "wait")
                    {
                        waitUntil = now + double.Parse(parts.Length > 1 ? parts[1] : "1", CultureInfo.InvariantCulture);
                        Console.WriteLine("[host] ok wait " + (parts.Length > 1 ? parts[1] : "1"));
                        break;
                    }
                    foreach (string answer in host.Execute(command)) Console.WriteLine(answer);
                }
                Console.Out.Flush();
                Thread.Sleep(Math.Max(1, 33 - (int)((clock.Elapsed.TotalSeconds - now) * 1000)));
            }
        }
    }
}
