// Stand-in for the race add-on's ban list (the race add-on the plug-in builds on): players this host
// banned from its races, kept in <config>/RankedPeak/bans.json; a host's race carries the list so the
// race server refuses those players.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace RankedPeak.Services
{
    public static class RaceBanStore
    {
        public class Entry
        {
            public string SteamId = "";
            public string Name = "";
            public long BannedAtUnixMs;
        }

        private static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath ?? ".", "RankedPeak", "bans.json");

        /// <summary>Adds (or renames) a ban; returns false when nothing was stored.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Add(string steamId, string name)
        {
            if (string.IsNullOrEmpty(steamId)) return false;
            List<Entry> list = ReadFile();
            Entry e = list.Find(x => x.SteamId == steamId);
            if (e == null)
            {
                e = new Entry { SteamId = steamId };
                list.Add(e);
            }
            e.Name = name ?? "";
            e.BannedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            WriteFile(list);
            RankedPeakPlugin.Log?.LogInfo("banned " + steamId + " (" + e.Name + ")");
            return true;
        }

        public static bool Remove(string steamId)
        {
            List<Entry> list = ReadFile();
            int n = list.RemoveAll(x => x.SteamId == steamId);
            if (n > 0) WriteFile(list);
            return n > 0;
        }

        /// <summary>The stored bans (a fresh list each call).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Entry> Load()
        {
            return ReadFile();
        }

        private static List<Entry> ReadFile()
        {
            try
            {
                if (!File.Exists(FilePath)) return new List<Entry>();
                return JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(FilePath)) ?? new List<Entry>();
            }
            catch (Exception ex)
            {
                RankedPeakPlugin.Log?.LogWarning("ban list unreadable: " + ex.Message);
                return new List<Entry>();
            }
        }

        private static void WriteFile(List<Entry> list)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(list, Formatting.Indented));
            }
            catch (Exception ex) { RankedPeakPlugin.Log?.LogWarning("ban list not saved: " + ex.Message); }
        }
    }
}
