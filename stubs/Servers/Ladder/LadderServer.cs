// Stand-in for the cloud ladder server: an ASP.NET Core minimal API on 127.0.0.1 serving the
// /api/... routes the plug-in's CloudLadderClient and CloudEndpointResolver call. Routes parse the
// request and hand it to LadderStore; one console line is written per request.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers.Ladder
{
    public static class LadderServer
    {
        public const int ProtocolVersion = 2;
        public const int DefaultLeaderboardLimit = 50;
        public const int MaxLeaderboardLimit = 200;
        public const int DefaultHistoryLimit = 300;
        public const int MaxHistoryLimit = 1000;

        /// <summary>
        /// A configured, not started app listening on http://127.0.0.1:port (0 = any free port;
        /// read the bound address from app.Urls after StartAsync).
        /// </summary>
        public static WebApplication Create(int port, string minVersion, string latestVersion)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
            var app = builder.Build();
            var store = new LadderStore(SharedSalt());
            app.Use(LogRequests);
            Map(app, store, minVersion ?? "", latestVersion ?? "");
            return app;
        }

        /// <summary>The signing salt the client signs with (CloudLadderClient.SharedCloudSalt), read from
        /// the plug-in assembly so the two can never drift apart.</summary>
        private static string SharedSalt()
        {
            var f = typeof(PeakCSR.CloudLadderClient).GetField("SharedCloudSalt", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            if (f == null) throw new InvalidOperationException("PeakCSR.CloudLadderClient.SharedCloudSalt not found");
            return (string)(f.IsLiteral ? f.GetRawConstantValue() : f.GetValue(null));
        }

        private static async Task LogRequests(HttpContext ctx, Func<Task> next)
        {
            try
            {
                await next();
            }
            catch (Exception e)
            {
                if (!ctx.Response.HasStarted)
                {
                    Console.WriteLine("[Ladder] error in " + ctx.Request.Path + ": " + e.Message);
                    await Send(ctx, LadderReply.Error(500, "Internal error"));
                }
            }
            Console.WriteLine("[Ladder] " + ctx.Request.Method + " " + ctx.Request.Path + " -> " + ctx.Response.StatusCode);
        }

        private static void Map(IEndpointRouteBuilder app, LadderStore store, string minVersion, string latestVersion)
        {
            app.MapGet("/api/endpoints", ctx =>
            {
                var self = SelfBase(ctx);
                return Send(ctx, new LadderReply(200, new JObject
                {
                    ["primary"] = self,
                    ["fallback"] = self,
                    ["relays"] = new JArray(),
                }));
            });

            app.MapGet("/api/version", ctx => Send(ctx, new LadderReply(200, new JObject
            {
                ["ok"] = true,
                ["latest"] = latestVersion,
                ["minSupported"] = minVersion,
                ["protocolVersion"] = ProtocolVersion,
                ["websiteUrl"] = SelfBase(ctx),
                ["checkedAt"] = store.NowMs,
            })));

            app.MapGet("/api/leaderboard", ctx =>
                Send(ctx, store.Leaderboard(IntQuery(ctx, "limit", DefaultLeaderboardLimit, 1, MaxLeaderboardLimit))));

            app.MapGet("/api/profile", ctx =>
            {
                var steamId = Query(ctx, "steamId");
                if (steamId.Length == 0) return Send(ctx, LadderReply.Error(400, "Missing steamId"));
                return Send(ctx, store.GetProfile(steamId));
            });
            app.MapPost("/api/profile", ctx => WithBody(ctx, store.PostProfile));

            app.MapPost("/api/report", ctx => WithBody(ctx, store.PostReport));

            app.MapGet("/api/history", ctx =>
            {
                var steamId = Query(ctx, "steamId");
                if (steamId.Length == 0) return Send(ctx, LadderReply.Error(400, "Missing steamId"));
                return Send(ctx, store.History(steamId, IntQuery(ctx, "limit", DefaultHistoryLimit, 1, MaxHistoryLimit)));
            });

            app.MapGet("/api/reportdetail", ctx =>
                Send(ctx, store.ReportDetail(Query(ctx, "matchKey"), Query(ctx, "steamId"))));

            app.MapPost("/api/pbs", ctx => WithBody(ctx, store.PostPbs));
            app.MapGet("/api/pbs", ctx =>
            {
                var steamId = Query(ctx, "steamId");
                if (steamId.Length == 0) return Send(ctx, LadderReply.Error(400, "Missing steamId"));
                return Send(ctx, store.GetPbs(steamId));
            });

            app.MapPost("/api/presence", ctx => WithBody(ctx, store.PostPresence));
            app.MapGet("/api/presence/summary", ctx => Send(ctx, store.PresenceSummary()));
        }

        /// <summary>This server's own base URL, from the port the request came in on.</summary>
        private static string SelfBase(HttpContext ctx)
        {
            return "http://127.0.0.1:" + ctx.Connection.LocalPort;
        }

        private static string Query(HttpContext ctx, string name)
        {
            var v = ctx.Request.Query[name];
            return v.Count > 0 && v[0] != null ? v[0].Trim() : "";
        }

        private static int IntQuery(HttpContext ctx, string name, int fallback, int min, int max)
        {
            int n;
            if (!int.TryParse(Query(ctx, name), out n)) n = fallback;
            return Math.Max(min, Math.Min(max, n));
        }

        private static async Task WithBody(HttpContext ctx, Func<JObject, LadderReply> handler)
        {
            JObject body;
            try
            {
                string text;
                using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
                    text = await reader.ReadToEndAsync();
                // Dates stay strings, so signed text is compared exactly as it was sent.
                using (var json = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                    body = JObject.Load(json);
            }
            catch (Exception)
            {
                await Send(ctx, LadderReply.Error(400, "Body must be a JSON object"));
                return;
            }
            await Send(ctx, handler(body));
        }

        private static Task Send(HttpContext ctx, LadderReply reply)
        {
            ctx.Response.StatusCode = reply.Status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            return ctx.Response.WriteAsync(reply.Body.ToString(Formatting.None), Encoding.UTF8);
        }
    }
}
