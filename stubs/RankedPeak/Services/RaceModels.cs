// Stand-in for the race add-on's race models (the race add-on the plug-in builds on): a race room as
// the race server reports it (RaceInfo with its participants), one row of the public lobby list, and
// one split of a timed run.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RankedPeak.Models;

namespace RankedPeak.Services
{
    /// <summary>One race room. Status: lobby, loading, countdown, running, finished.</summary>
    public class RaceInfo
    {
        public string InviteCode = "";
        public string Status = "lobby";
        public string HostSteamId = "";
        public string HostName = "";
        public int Seed;
        public int LevelIndex;
        public int Ascent;
        public int Route;
        public bool IsPublic;
        public bool AutoStart;
        public int MaxPlayers;
        public bool ReviveDead;
        public bool SecretSeed;
        public int AutoEndMs;
        public bool GhostsVisible;
        public bool VoiceChat;
        [JsonIgnore]
        public RaceRules CustomRules = new RaceRules();
        public string GameVersion = "";
        public string MapSetHash = "";
        public List<RaceParticipant> Participants = new List<RaceParticipant>();
        /// <summary>Milliseconds left before the start while counting down (server clock).</summary>
        public long? MsUntilStart;
        /// <summary>Race time since the start while running or finished (server clock).</summary>
        public long? ElapsedMs;
        /// <summary>Milliseconds left before the room closes on its own after the first finish.</summary>
        public long? MsUntilAutoEnd;

        public bool HasCustomRules => CustomRules != null && CustomRules.Count > 0;

        /// <summary>Participants who race (not spectators, not removed).</summary>
        public int RunnerCount
        {
            get
            {
                int n = 0;
                if (Participants == null) return 0;
                for (int i = 0; i < Participants.Count; i++)
                {
                    RaceParticipant p = Participants[i];
                    if (p != null && !p.IsSpectator && !p.Removed) n++;
                }
                return n;
            }
        }

        public RaceParticipant Find(string steamId)
        {
            if (Participants == null || string.IsNullOrEmpty(steamId)) return null;
            for (int i = 0; i < Participants.Count; i++)
                if (Participants[i] != null && Participants[i].SteamId == steamId) return Participants[i];
            return null;
        }

        internal static RaceInfo FromJson(JToken token)
        {
            if (token == null || token.Type != JTokenType.Object) return null;
            RaceInfo race = token.ToObject<RaceInfo>();
            JToken rules = token["customRules"];
            race.CustomRules = new RaceRules(rules is JArray arr ? arr.ToObject<List<string>>() : null);
            if (race.Participants == null) race.Participants = new List<RaceParticipant>();
            return race;
        }
    }

    public class RaceParticipant
    {
        public string SteamId = "";
        public string PlayerName = "";
        /// <summary>lobby, running, finished or dnf.</summary>
        public string State = "lobby";
        /// <summary>Live slot of this participant (0..).</summary>
        public int Slot;
        public float Progress;
        public float? Stamina;
        public float? Health;
        public bool Down;
        public int Deaths;
        public long? TotalMs;
        public long? LiveTimeMs;
        /// <summary>Highest progress point reached in the upper bits (Flags >> 4); 1 down, 2 dead, 4 won.</summary>
        public int Flags;
        public bool IsSpectator;
        public bool Removed;
        /// <summary>Number of live frames this participant has sent (grows while its link is alive).</summary>
        public long FrameSeq;
        /// <summary>Ghost position (only sent by racers whose ghost is shown).</summary>
        public float? X;
        public float? Y;
        public float? Z;
        /// <summary>The item the racer holds ("" for none).</summary>
        public string Item = "";
        /// <summary>How many things the racer has placed in the level.</summary>
        public int Placed;
    }

    /// <summary>One public room as the lobby list shows it.</summary>
    public class RaceLobbyEntry
    {
        public string InviteCode = "";
        public string HostName = "";
        public string Status = "";
        public int Players;
        public int MaxPlayers;
        /// <summary>Hidden (null) while the room keeps its seed secret.</summary>
        public int? LevelIndex;
        public int Ascent;
        public int Route;
        public int AutoEndMs;
        public bool ReviveDead;
        public bool SecretSeed;
        public bool GhostsVisible;
        public bool VoiceChat;
        /// <summary>Number of custom rules in force.</summary>
        public int CustomRules;
        public string GameVersion = "";
        public string MapSetHash = "";

        public bool IsLobby => Status == "lobby";
        public bool IsFull => MaxPlayers > 0 && Players >= MaxPlayers;

        /// <summary>Same game version and map catalog as this client.</summary>
        [JsonIgnore]
        public bool Compatible => string.Equals(GameVersion, MapCatalog.GameVersion, StringComparison.Ordinal)
                                  && string.Equals(MapSetHash, MapCatalog.CatalogHash, StringComparison.Ordinal);
    }

    /// <summary>Cumulative run time when the segment (biome) of that name was completed.</summary>
    public class RankedSplitRaw
    {
        public string SegmentName = "";
        public long ElapsedMs;

        public RankedSplitRaw() { }

        public RankedSplitRaw(string segmentName, long elapsedMs)
        {
            SegmentName = segmentName ?? "";
            ElapsedMs = elapsedMs;
        }
    }
}
