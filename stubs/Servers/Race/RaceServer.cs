// Stand-in for the race add-on's race server (the race add-on the plug-in builds on): an ASP.NET minimal
// API on 127.0.0.1 serving /rp/api/... (the path the plug-in's relay maps the add-on's base URL to).
// Rooms by invite code, the public lobby list, join/leave/kick/config/public flag, host start ->
// loading -> countdown -> running -> finished, live frames, finishes, chat relay with increasing seq,
// bans, run uploads and the mod allowlist. All in memory; one console line per request.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers.Race
{
    public static class RaceServer
    {
        public static readonly string[] DefaultAllowedMods = { "com.rankedpeak.mod", "com.peakcsr.ranked1v1" };

        public static WebApplication Create(int port)
        {
            return Create(port, DefaultAllowedMods);
        }

        /// <summary>Configured, not started; port 0 picks a free port.</summary>
        public static WebApplication Create(int port, IEnumerable<string> allowedMods)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = new string[0] });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            WebApplication app = builder.Build();
            RaceStore store = new RaceStore(allowedMods ?? DefaultAllowedMods);

            app.Use(async (ctx, next) =>
            {
                Stopwatch sw = Stopwatch.StartNew();
                await next();
                Console.WriteLine("[race] " + ctx.Request.Method + " " + ctx.Request.Path + ctx.Request.QueryString
                    + " -> " + ctx.Response.StatusCode + " (" + sw.ElapsedMilliseconds + " ms)");
            });

            app.MapGet("/rp/api/health", () => Json(new JObject { ["ok"] = true }));

            app.MapGet("/rp/api/mods/allowlist", () => Json(new JObject { ["mods"] = new JArray(store.AllowedMods.ToArray()) }));

            app.MapGet("/rp/api/races", () =>
            {
                lock (store.Gate)
                {
                    JArray list = new JArray();
                    foreach (RaceRoom room in store.Rooms.Values.ToList())
                    {
                        store.Tick(room);
                        if (room.IsPublic && room.Status != "finished") list.Add(store.LobbyEntry(room));
                    }
                    return Json(new JObject { ["races"] = list, ["total"] = list.Count });
                }
            });

            app.MapPost("/rp/api/races", async (HttpRequest req) =>
            {
                JObject b = await Body(req);
                string steamId = Str(b, "steamId");
                if (steamId.Length == 0) return Error(400, "steamId missing");
                lock (store.Gate)
                {
                    LeaveOtherRooms(store, steamId, null);
                    RaceRoom room = new RaceRoom { Code = store.NewCode(), HostSteamId = steamId };
                    string err = ApplyConfig(room, b, 0);
                    if (err != null) return Error(400, err);
                    room.GameVersion = Str(b, "gameVersion");
                    room.MapSetHash = Str(b, "mapSetHash");
                    if (b["bans"] is JArray bans) foreach (JToken t in bans) if (!string.IsNullOrEmpty((string)t)) room.Bans.Add((string)t);
                    room.Participants.Add(new RaceParticipantState { SteamId = steamId, Name = Str(b, "name"), Slot = room.NextSlot++ });
                    store.Rooms[room.Code] = room;
                    store.System(room, Str(b, "name") + " created the room.");
                    return Json(new JObject { ["race"] = store.Snapshot(room) });
                }
            });

            app.MapPost("/rp/api/races/{code}/join", async (string code, HttpRequest req) =>
            {
                JObject b = await Body(req);
                string steamId = Str(b, "steamId");
                if (steamId.Length == 0) return Error(400, "steamId missing");
                lock (store.Gate)
                {
                    RaceRoom room = FindRoom(store, code);
                    if (room == null) return Error(404, "no race with code " + code);
                    store.Tick(room);
                    if (room.Bans.Contains(steamId)) return Error(403, "you are banned from this room");
                    RaceParticipantState p = room.Find(steamId);
                    if (p != null && !p.Removed) return Json(new JObject { ["race"] = store.Snapshot(room) });
                    if (p != null && p.PendingKick != null) return Error(403, "you were removed from this room");
                    if (room.Status == "finished") return Error(409, "the race is over");
                    bool spectator = room.Status != "lobby";
                    if (!spectator && room.Runners.Count() >= room.MaxPlayers) return Error(409, "the room is full");
                    LeaveOtherRooms(store, steamId, room.Code);
                    if (p == null)
                    {
                        p = new RaceParticipantState { SteamId = steamId, Slot = room.NextSlot++ };
                        room.Participants.Add(p);
                    }
                    p.Name = Str(b, "name");
                    p.Removed = false;
                    p.IsSpectator = spectator;
                    p.State = "lobby";
                    store.System(room, p.Name + (spectator ? " is watching." : " joined."));
                    if (!spectator && room.AutoStart && room.Runners.Count() >= room.MaxPlayers) BeginStart(store, room);
                    return Json(new JObject { ["race"] = store.Snapshot(room) });
                }
            });

            app.MapPost("/rp/api/races/{code}/leave", async (string code, HttpRequest req) =>
            {
                JObject b = await Body(req);
                lock (store.Gate)
                {
                    RaceRoom room = FindRoom(store, code);
                    if (room == null) return Error(404, "no race with code " + code);
                    RaceParticipantState p = room.Find(Str(b, "steamId"));
                    if (p == null || p.Removed) return Error(404, "not in this race");
                    Leave(store, room, p);
                    return Json(new JObject { ["ok"] = true });
                }
            });

            app.MapPost("/rp/api/races/{code}/start", async (string code, HttpRequest req) =>
                HostAction(store, code, await Body(req), (room, b) =>
                {
                    if (room.Status != "lobby") return Error(409, "the race has already started");
                    if (!room.Runners.Any()) return Error(409, "nobody to race");
                    BeginStart(store, room);
                    return null;
                }));

            app.MapPost("/rp/api/races/{code}/config", async (string code, HttpRequest req) =>
                HostAction(store, code, await Body(req), (room, b) =>
                {
                    if (room.Status != "lobby") return Error(409, "the race has already started");
                    string err = ApplyConfig(room, b, room.Runners.Count());
                    return err != null ? Error(409, err) : null;
                }));

            app.MapPost("/rp/api/races/{code}/public", async (string code, HttpRequest req) =>
                HostAction(store, code, await Body(req), (room, b) =>
                {
                    room.IsPublic = (bool?)b["isPublic"] ?? false;
                    return null;
                }));

            app.MapPost("/rp/api/races/{code}/kick", async (string code, HttpRequest req) =>
                HostAction(store, code, await Body(req), (room, b) =>
                {
                    string target = Str(b, "target");
                    bool ban = (bool?)b["ban"] ?? false;
                    RaceParticipantState t = room.Find(target);
                    if (t == null || t.Removed) return Error(404, "no such participant");
                    if (target == room.HostSteamId) return Error(409, "the host cannot remove itself");
                    if (ban) room.Bans.Add(target);
                    t.PendingKick = ban ? "ban" : "kick";
                    MarkGone(room, t);
                    store.System(room, t.Name + (ban ? " was banned." : " was removed."));
                    return null;
                }));

            app.MapPost("/rp/api/races/{code}/bans", async (string code, HttpRequest req) =>
                HostAction(store, code, await Body(req), (room, b) =>
                {
                    if (b["bans"] is JArray bans)
                        foreach (JToken t in bans)
                            if (!string.IsNullOrEmpty((string)t) && (string)t != room.HostSteamId) room.Bans.Add((string)t);
                    return null;
                }));

            app.MapPost("/rp/api/races/{code}/forfeit", async (string code, HttpRequest req) =>
                MemberAction(store, code, await Body(req), (room, p, b) =>
                {
                    if (p.IsSpectator) return Error(409, "spectators do not race");
                    if (p.State == "finished" || p.State == "dnf") return Error(409, "already out of the race");
                    if (room.Status == "lobby") return Error(409, "the race has not started");
                    p.State = "dnf";
                    store.System(room, p.Name + " forfeited.");
                    return null;
                }));

            app.MapPost("/rp/api/races/{code}/finish", async (string code, HttpRequest req) =>
                MemberAction(store, code, await Body(req), (room, p, b) =>
                {
                    long total = (long?)b["totalMs"] ?? 0L;
                    if (p.IsSpectator) return Error(409, "spectators do not race");
                    if (room.Status != "running") return Error(409, "the race is not running");
                    if (total <= 0) return Error(400, "totalMs missing");
                    if (p.State == "finished") return null;
                    if (p.State != "running") return Error(409, "already out of the race");
                    Finish(store, room, p, total);
                    return null;
                }));

            app.MapPost("/rp/api/races/{code}/chat", async (string code, HttpRequest req) =>
            {
                JObject b = await Body(req);
                lock (store.Gate)
                {
                    RaceRoom room = FindRoom(store, code);
                    if (room == null) return Error(404, "no race with code " + code);
                    RaceParticipantState p = room.Find(Str(b, "steamId"));
                    if (p == null || p.Removed) return Error(403, "not in this race");
                    string body = Str(b, "body");
                    if (body.Length == 0) return Error(400, "empty line");
                    if (body.Length > 2000) body = body.Substring(0, 2000);
                    ChatLine line = new ChatLine { Seq = room.NextSeq++, SteamId = p.SteamId, Name = p.Name, Body = body };
                    room.Chat.Add(line);
                    return Json(new JObject { ["seq"] = line.Seq });
                }
            });

            app.MapPost("/rp/api/races/{code}/live", async (string code, HttpRequest req) =>
            {
                JObject b = await Body(req);
                lock (store.Gate)
                {
                    RaceRoom room = FindRoom(store, code);
                    if (room == null) return Error(404, "no race with code " + code);
                    RaceParticipantState p = room.Find(Str(b, "steamId"));
                    if (p == null) return Error(404, "not in this race");
                    string kicked = null;
                    if (p.Removed)
                    {
                        if (p.PendingKick == null) return Error(404, "not in this race");
                        kicked = p.PendingKick;
                        p.PendingKick = null;
                    }
                    else if (b["frame"] is JObject f) TakeFrame(store, room, p, f);
                    store.Tick(room);
                    long since = (long?)b["since"] ?? 0L;
                    JArray chat = new JArray();
                    foreach (ChatLine l in room.Chat)
                        if (l.Seq > since)
                            chat.Add(new JObject { ["seq"] = l.Seq, ["steamId"] = l.SteamId, ["name"] = l.Name, ["body"] = l.Body, ["kind"] = l.Kind });
                    JObject res = new JObject { ["race"] = store.Snapshot(room), ["chat"] = chat };
                    if (kicked != null) res["kicked"] = kicked;
                    return Json(res);
                }
            });

            app.MapPost("/rp/api/runs", async (HttpRequest req) =>
            {
                JObject b = await Body(req);
                string id = Str(b, "id");
                if (id.Length == 0 || Str(b, "steamId").Length == 0) return Error(400, "id and steamId required");
                if (((long?)b["totalMs"] ?? 0L) <= 0) return Error(400, "totalMs must be positive");
                lock (store.Gate)
                {
                    if (store.Runs.ContainsKey(id)) return Json(new JObject { ["id"] = id, ["status"] = "duplicate" });
                    store.Runs[id] = b;
                    return Json(new JObject { ["id"] = id, ["status"] = "accepted" });
                }
            });

            return app;
        }

        // ───────────── actions ─────────────

        private static void BeginStart(RaceStore store, RaceRoom room)
        {
            room.Status = "loading";
            room.LoadingSince = store.Now;
            foreach (RaceParticipantState p in room.Participants) p.Loaded = false;
            store.System(room, "The race is starting: loading the level.");
        }

        private static void Finish(RaceStore store, RaceRoom room, RaceParticipantState p, long totalMs)
        {
            p.State = "finished";
            p.TotalMs = totalMs;
            p.Progress = 1f;
            if (room.FirstFinishAt < 0) room.FirstFinishAt = store.Now;
            store.System(room, p.Name + " finished in " + FormatMs(totalMs) + ".");
        }

        private static void TakeFrame(RaceStore store, RaceRoom room, RaceParticipantState p, JObject f)
        {
            p.FrameSeq++;
            p.Loaded = (bool?)f["loaded"] ?? false;
            if (p.IsSpectator) return;
            p.Progress = Math.Clamp((float?)f["progress"] ?? 0f, 0f, 1f);
            p.Stamina = (float?)f["stamina"];
            p.Health = (float?)f["health"];
            p.Down = (bool?)f["down"] ?? false;
            p.Deaths = Math.Max(p.Deaths, (int?)f["deaths"] ?? 0);
            p.Flags = (int?)f["flags"] ?? 0;
            long t = (long?)f["timeMs"] ?? 0L;
            p.LiveTimeMs = t > 0 ? t : (long?)null;
            p.X = (float?)f["x"];
            p.Y = (float?)f["y"];
            p.Z = (float?)f["z"];
            p.Item = (string)f["item"] ?? "";
            p.Placed = Math.Max(p.Placed, (int?)f["placed"] ?? 0);
            if (room.Status != "running" || p.State != "running") return;
            bool dead = (bool?)f["dead"] ?? false;
            bool won = (bool?)f["won"] ?? false;
            long total = (long?)f["totalMs"] ?? 0L;
            if (won && total > 0) Finish(store, room, p, total);
            else if (dead && !room.ReviveDead)
            {
                p.State = "dnf";
                store.System(room, p.Name + " is out.");
            }
        }

        private static void Leave(RaceStore store, RaceRoom room, RaceParticipantState p)
        {
            store.Tick(room);
            if (room.Status == "lobby" && p.PendingKick == null) room.Participants.Remove(p);
            else MarkGone(room, p);
            store.System(room, p.Name + " left.");
            store.EnsureHost(room);
            store.Tick(room);
            store.DropIfEmpty(room);
        }

        private static void MarkGone(RaceRoom room, RaceParticipantState p)
        {
            p.Removed = true;
            if (p.State == "running" || (p.State == "lobby" && room.Status != "lobby" && !p.IsSpectator)) p.State = "dnf";
        }

        private static void LeaveOtherRooms(RaceStore store, string steamId, string exceptCode)
        {
            foreach (RaceRoom other in store.Rooms.Values.ToList())
            {
                if (other.Code == exceptCode) continue;
                RaceParticipantState p = other.Find(steamId);
                if (p != null && !p.Removed) Leave(store, other, p);
            }
        }

        /// <summary>Reads the room settings (the body of create and config); null when they are acceptable.</summary>
        private static string ApplyConfig(RaceRoom room, JObject b, int runners)
        {
            int level = (int?)b["level"] ?? 0;
            if (level < 0) return "bad level";
            int max = (int?)b["maxPlayers"] ?? 2;
            if (max <= 0) max = 2;
            if (max > 16) return "at most 16 players";
            if (max < runners) return "the room already holds " + runners + " runners";
            room.Seed = (int?)b["seed"] ?? 0;
            room.Level = level;
            room.Ascent = (int?)b["ascent"] ?? 0;
            room.Route = (int?)b["route"] ?? 0;
            room.IsPublic = (bool?)b["isPublic"] ?? false;
            room.AutoStart = (bool?)b["autoStart"] ?? false;
            room.MaxPlayers = max;
            room.ReviveDead = (bool?)b["reviveDead"] ?? false;
            room.SecretSeed = (bool?)b["secretSeed"] ?? false;
            room.AutoEndMs = Math.Max(0, (int?)b["autoEndMs"] ?? 0);
            room.GhostsVisible = (bool?)b["ghostsVisible"] ?? false;
            room.VoiceChat = (bool?)b["voiceChat"] ?? false;
            room.CustomRules = b["customRules"] is JArray rules
                ? rules.Select(t => (string)t).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList()
                : new List<string>();
            return null;
        }

        private static IResult HostAction(RaceStore store, string code, JObject b, Func<RaceRoom, JObject, IResult> act)
        {
            lock (store.Gate)
            {
                RaceRoom room = FindRoom(store, code);
                if (room == null) return Error(404, "no race with code " + code);
                store.Tick(room);
                if (Str(b, "steamId") != room.HostSteamId) return Error(403, "only the host can do that");
                IResult refused = act(room, b);
                if (refused != null) return refused;
                store.Tick(room);
                return Json(new JObject { ["race"] = store.Snapshot(room) });
            }
        }

        private static IResult MemberAction(RaceStore store, string code, JObject b, Func<RaceRoom, RaceParticipantState, JObject, IResult> act)
        {
            lock (store.Gate)
            {
                RaceRoom room = FindRoom(store, code);
                if (room == null) return Error(404, "no race with code " + code);
                store.Tick(room);
                RaceParticipantState p = room.Find(Str(b, "steamId"));
                if (p == null || p.Removed) return Error(403, "not in this race");
                IResult refused = act(room, p, b);
                if (refused != null) return refused;
                store.Tick(room);
                return Json(new JObject { ["race"] = store.Snapshot(room) });
            }
        }

        private static RaceRoom FindRoom(RaceStore store, string code)
        {
            RaceRoom room;
            return store.Rooms.TryGetValue((code ?? "").Trim().ToUpperInvariant(), out room) ? room : null;
        }

        // ───────────── JSON ─────────────

        private static async Task<JObject> Body(HttpRequest req)
        {
            using (StreamReader r = new StreamReader(req.Body))
            {
                string text = await r.ReadToEndAsync();
                if (string.IsNullOrWhiteSpace(text)) return new JObject();
                try { return JObject.Parse(text); }
                catch (JsonException) { return new JObject(); }
            }
        }

        private static string Str(JObject b, string key)
        {
            JToken t = b[key];
            return t == null || t.Type == JTokenType.Null ? "" : ((string)t ?? "").Trim();
        }

        private static IResult Json(JObject o)
        {
            return Results.Text(o.ToString(Formatting.None), "application/json");
        }

        private static IResult Error(int status, string message)
        {
            return Results.Text(new JObject { ["error"] = message }.ToString(Formatting.None), "application/json", null, status);
        }

        private static string FormatMs(long ms)
        {
            TimeSpan t = TimeSpan.FromMilliseconds(ms);
            return ((int)t.TotalMinutes).ToString("00") + ":" + t.Seconds.ToString("00") + "." + (t.Milliseconds / 10).ToString("00");
        }
    }
}
