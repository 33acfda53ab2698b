// Stand-in for the race add-on's mod inventory and mod allowlist (the race add-on the plug-in builds
// on): the plug-ins the mod loader loaded, and the list of plug-in GUIDs the race server allows,
// fetched from the server once.
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RankedPeak.Services
{
    public class ModEntry
    {
        public string guid = "";
        public string name = "";
        public string version = "";
    }

    public static class ModInventory
    {
        /// <summary>Every loaded BepInEx plug-in, by GUID.</summary>
        public static List<ModEntry> GetMods()
        {
            List<ModEntry> mods = new List<ModEntry>();
            foreach (KeyValuePair<string, BepInEx.PluginInfo> kv in Chainloader.PluginInfos)
            {
                BepInEx.PluginInfo info = kv.Value;
                mods.Add(new ModEntry
                {
                    guid = kv.Key ?? "",
                    name = info != null && info.Metadata != null ? info.Metadata.Name ?? "" : "",
                    version = info != null && info.Metadata != null && info.Metadata.Version != null ? info.Metadata.Version.ToString() : "",
                });
            }
            return mods;
        }
    }

    public enum ModAllowlistState
    {
        NotReady,
        Loaded,
    }

    /// <summary>Fetches the allowlist from the race server once, retrying every 30 s until it arrives.</summary>
    public class ModAllowlistService : MonoBehaviour
    {
        private const float RetrySeconds = 30f;

        private static readonly HashSet<string> _allowed = new HashSet<string>(StringComparer.Ordinal);
        private static ModAllowlistState _state = ModAllowlistState.NotReady;

        private bool _inFlight;
        private float _nextAttempt;

        public static ModAllowlistState State => _state;

        public static List<string> AllowedSnapshot()
        {
            return new List<string>(_allowed);
        }

        public static bool IsAllowed(string guid)
        {
            return !string.IsNullOrEmpty(guid) && _allowed.Contains(guid);
        }

        private void Update()
        {
            if (_state == ModAllowlistState.Loaded || _inFlight) return;
            if (Time.realtimeSinceStartup < _nextAttempt) return;
            _inFlight = true;
            _nextAttempt = Time.realtimeSinceStartup + RetrySeconds;
            StartCoroutine(RaceBackend.Get("/api/mods/allowlist", OnList, OnError));
        }

        private void OnList(JObject json)
        {
            _inFlight = false;
            JArray mods = json["mods"] as JArray;
            if (mods == null) { OnError("allowlist reply without mods"); return; }
            _allowed.Clear();
            foreach (JToken t in mods)
            {
                string g = (string)t;
                if (!string.IsNullOrEmpty(g)) _allowed.Add(g);
            }
            _state = ModAllowlistState.Loaded;
            RankedPeakPlugin.Log?.LogInfo("mod allowlist loaded: " + _allowed.Count + " entries");
        }

        private void OnError(string err)
        {
            _inFlight = false;
            RankedPeakPlugin.Log?.LogWarning("mod allowlist not loaded: " + err);
        }
    }
}
