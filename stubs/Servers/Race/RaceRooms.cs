// Stand-in for the race add-on's race server state (the race add-on the plug-in builds on): the race
// rooms held in memory by invite code, with their participants, chat and race clock. Nothing is kept
// but what clients posted. Every method runs under the store's lock.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Servers.Race
{
    public sealed class RaceParticipantState
    {
        public string SteamId = "";
        public string Name = "";
        /// <summary>lobby, running, finished or dnf.</summary>
        public string State = "lobby";
        public int Slot;
        public bool IsSpectator;
        public bool Removed;
        /// <summary>"kick" or "ban" until the removed client has been told.</summary>
        public string PendingKick;
        public bool Loaded;
        public float Progress;
        public float? Stamina;
        public float? Health;
        public bool Down;
        public int Deaths;
        public long? TotalMs;
        public long? LiveTimeMs;
        public int Flags;
        public long FrameSeq;
        public float? X, Y, Z;
        public string Item = "";
        public int Placed;

        public bool IsRunner => !IsSpectator && !Removed;
    }

    public sealed class ChatLine
    {
        public long Seq;
        public string SteamId = "";
        public string Name = "";
        public string Body = "";
        public string Kind = "chat";
    }

    public sealed class RaceRoom
    {
        public string Code = "";
        public string HostSteamId = "";
        public string Status = "lobby";
        public int Seed, Level, Ascent, Route, MaxPlayers, AutoEndMs;
        public bool IsPublic, AutoStart, ReviveDead, SecretSeed, GhostsVisible, VoiceChat;
        public List<string> CustomRules = new List<string>();
        public string GameVersion = "", MapSetHash = "";
        public HashSet<string> Bans = new HashSet<string>(StringComparer.Ordinal);
        public List<RaceParticipantState> Participants = new List<RaceParticipantState>();
        public List<ChatLine> Chat = new List<ChatLine>();
        public long NextSeq = 1;
        public int NextSlot;
        public long LoadingSince = -1, StartAt = -1, FirstFinishAt = -1, FinishedAt = -1;

        public RaceParticipantState Find(string steamId)
        {
            return Participants.FirstOrDefault(p => p.SteamId == steamId);
        }

        public IEnumerable<RaceParticipantState> Runners => Participants.Where(p => p.IsRunner);

        public string HostName
        {
            get
            {
                RaceParticipantState h = Find(HostSteamId);
                return h != null ? h.Name : "";
            }
        }
    }

    /// <summary>All rooms, the uploaded runs and the mod allowlist.</summary>
    public sealed class RaceStore
    {
        /// <summary>Longest wait in "loading" for every runner's level before the countdown begins anyway.</summary>
        public const long LoadingTimeoutMs = 15000;
        public const long CountdownMs = 5000;
        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public readonly object Gate = new object();
        public readonly Dictionary<string, RaceRoom> Rooms = new Dictionary<string, RaceRoom>(StringComparer.Ordinal);
        public readonly Dictionary<string, JObject> Runs = new Dictionary<string, JObject>(StringComparer.Ordinal);
        public readonly List<string> AllowedMods;

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Random _rng = new Random();

        public RaceStore(IEnumerable<string> allowedMods)
        {
            AllowedMods = allowedMods.Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim()).Distinct().ToList();
        }

        public long Now => _clock.ElapsedMilliseconds;

        public string NewCode()
        {
            while (true)
            {
                char[] c = new char[6];
                for (int i = 0; i < c.Length; i++) c[i] = CodeAlphabet[_rng.Next(CodeAlphabet.Length)];
                string code = new string(c);
                if (!Rooms.ContainsKey(code)) return code;
            }
        }

        public void System(RaceRoom room, string text)
        {
            room.Chat.Add(new ChatLine { Seq = room.NextSeq++, Body = text, Kind = "system" });
        }

        /// <summary>Moves the room's clock on: loading, countdown, running, auto end, finished.</summary>
        public void Tick(RaceRoom room)
        {
            long now = Now;
            if (room.Status == "loading")
            {
                bool allLoaded = room.Runners.All(p => p.Loaded);
                if (allLoaded || now - room.LoadingSince >= LoadingTimeoutMs)
                {
                    room.Status = "countdown";
                    room.StartAt = now + CountdownMs;
                    System(room, "Countdown started.");
                }
            }
            if (room.Status == "countdown" && now >= room.StartAt)
            {
                room.Status = "running";
                foreach (RaceParticipantState p in room.Runners)
                    if (p.State == "lobby") p.State = "running";
                System(room, "The race is on!");
            }
            if (room.Status == "running")
            {
                if (room.FirstFinishAt >= 0 && room.AutoEndMs > 0 && now >= room.FirstFinishAt + room.AutoEndMs)
                {
                    foreach (RaceParticipantState p in room.Runners)
                        if (p.State == "running") p.State = "dnf";
                }
                if (!room.Runners.Any(p => p.State == "running" || p.State == "lobby"))
                {
                    room.Status = "finished";
                    room.FinishedAt = now;
                    System(room, "The race is over.");
                }
            }
        }

        /// <summary>A room everyone has left is dropped.</summary>
        public void DropIfEmpty(RaceRoom room)
        {
            if (!room.Participants.Any(p => !p.Removed)) Rooms.Remove(room.Code);
        }

        /// <summary>Hands the host role to the next runner when the host is gone.</summary>
        public void EnsureHost(RaceRoom room)
        {
            RaceParticipantState host = room.Find(room.HostSteamId);
            if (host != null && !host.Removed) return;
            RaceParticipantState next = room.Participants.FirstOrDefault(p => !p.Removed && !p.IsSpectator)
                                        ?? room.Participants.FirstOrDefault(p => !p.Removed);
            if (next == null) return;
            room.HostSteamId = next.SteamId;
            System(room, next.Name + " is now the host.");
        }

        public JObject Snapshot(RaceRoom room)
        {
            long now = Now;
            JObject o = new JObject
            {
                ["inviteCode"] = room.Code,
                ["status"] = room.Status,
                ["hostSteamId"] = room.HostSteamId,
                ["hostName"] = room.HostName,
                ["seed"] = room.Seed,
                ["levelIndex"] = room.Level,
                ["ascent"] = room.Ascent,
                ["route"] = room.Route,
                ["isPublic"] = room.IsPublic,
                ["autoStart"] = room.AutoStart,
                ["maxPlayers"] = room.MaxPlayers,
                ["reviveDead"] = room.ReviveDead,
                ["secretSeed"] = room.SecretSeed,
                ["autoEndMs"] = room.AutoEndMs,
                ["ghostsVisible"] = room.GhostsVisible,
                ["voiceChat"] = room.VoiceChat,
                ["customRules"] = new JArray(room.CustomRules.ToArray()),
                ["gameVersion"] = room.GameVersion,
                ["mapSetHash"] = room.MapSetHash,
            };
            if (room.Status == "countdown") o["msUntilStart"] = Math.Max(0L, room.StartAt - now);
            if (room.Status == "running") o["elapsedMs"] = Math.Max(0L, now - room.StartAt);
            if (room.Status == "finished" && room.StartAt >= 0) o["elapsedMs"] = Math.Max(0L, room.FinishedAt - room.StartAt);
            if (room.Status == "running" && room.FirstFinishAt >= 0 && room.AutoEndMs > 0)
                o["msUntilAutoEnd"] = Math.Max(0L, room.FirstFinishAt + room.AutoEndMs - now);
            JArray parts = new JArray();
            foreach (RaceParticipantState p in room.Participants)
            {
                parts.Add(new JObject
                {
                    ["steamId"] = p.SteamId, ["playerName"] = p.Name, ["state"] = p.State, ["slot"] = p.Slot,
                    ["progress"] = p.Progress, ["stamina"] = p.Stamina, ["health"] = p.Health, ["down"] = p.Down,
                    ["deaths"] = p.Deaths, ["totalMs"] = p.TotalMs, ["liveTimeMs"] = p.LiveTimeMs, ["flags"] = p.Flags,
                    ["isSpectator"] = p.IsSpectator, ["removed"] = p.Removed, ["frameSeq"] = p.FrameSeq,
                    ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z, ["item"] = p.Item, ["placed"] = p.Placed,
                });
            }
            o["participants"] = parts;
            return o;
        }

        public JObject LobbyEntry(RaceRoom room)
        {
            return new JObject
            {
                ["inviteCode"] = room.Code,
                ["hostName"] = room.HostName,
                ["status"] = room.Status,
                ["players"] = room.Runners.Count(),
                ["maxPlayers"] = room.MaxPlayers,
                ["levelIndex"] = room.SecretSeed ? null : (JToken)room.Level,
                ["ascent"] = room.Ascent,
                ["route"] = room.Route,
                ["autoEndMs"] = room.AutoEndMs,
                ["reviveDead"] = room.ReviveDead,
                ["secretSeed"] = room.SecretSeed,
                ["ghostsVisible"] = room.GhostsVisible,
                ["voiceChat"] = room.VoiceChat,
                ["customRules"] = room.CustomRules.Count,
                ["gameVersion"] = room.GameVersion,
                ["mapSetHash"] = room.MapSetHash,
            };
        }
    }
}
