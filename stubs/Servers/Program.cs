// Stand-in servers on 127.0.0.1: the cloud ladder (Ladder/) and the race add-on's race server (Race/),
// each on its own port. Usage: Servers [--ladder-port 5080] [--race-port 5081] [--min-version 0.6.30] [--latest 0.6.30]
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Servers
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            int ladderPort = int.Parse(Arg(args, "--ladder-port", "5080"));
            int racePort = int.Parse(Arg(args, "--race-port", "5081"));
            string minVersion = Arg(args, "--min-version", "0.6.30");
            string latest = Arg(args, "--latest", minVersion);
            using (var running = await ServerHost.StartAsync(ladderPort, racePort, minVersion, latest))
            {
                Console.WriteLine("[servers] ladder on " + running.LadderUrl + ", race server on " + running.RaceUrl);
                await running.WaitForShutdownAsync();
            }
        }

        private static string Arg(string[] args, string name, string fallback)
        {
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }
    }

    /// <summary>Both servers started together; port 0 picks a free port (for tests).</summary>
    public sealed class ServerHost : IDisposable
    {
        private readonly WebApplication _ladder;
        private readonly WebApplication _race;
        public string LadderUrl { get; private set; }
        public string RaceUrl { get; private set; }

        private ServerHost(WebApplication ladder, WebApplication race)
        {
            _ladder = ladder;
            _race = race;
        }

        public static async Task<ServerHost> StartAsync(int ladderPort, int racePort, string minVersion, string latest)
        {
            var host = new ServerHost(Ladder.LadderServer.Create(ladderPort, minVersion, latest), Race.RaceServer.Create(racePort));
            await host._ladder.StartAsync();
            await host._race.StartAsync();
            host.LadderUrl = BoundUrl(host._ladder);
            host.RaceUrl = BoundUrl(host._race);
            return host;
        }

        private static string BoundUrl(WebApplication app)
        {
            var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>();
            return addresses.Addresses.First().Replace("localhost", "127.0.0.1").TrimEnd('/');
        }

        public Task WaitForShutdownAsync()
        {
            return Task.WhenAny(_ladder.WaitForShutdownAsync(), _race.WaitForShutdownAsync());
        }

        public void Dispose()
        {
            _ladder.StopAsync().GetAwaiter().GetResult();
            _race.StopAsync().GetAwaiter().GetResult();
        }
    }
}
