// Stand-in for the race add-on's run storage (the race add-on the plug-in builds on): every finished
// run in <config>/RankedPeak/runs.json, with the personal best per level and route.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using RankedPeak.Models;

namespace RankedPeak.Services
{
    public static class RunStorageService
    {
        private static List<RunRecord> _runs;

        private static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath ?? ".", "RankedPeak", "runs.json");

        public static IReadOnlyList<RunRecord> Runs
        {
            get { EnsureLoaded(); return _runs; }
        }

        /// <summary>
        /// Stores the run; deltaToPreviousPbMs is its time minus the previous best on the same level and
        /// route (0 when there was none). Returns whether it was stored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AddRun(RunRecord record, out long deltaToPreviousPbMs)
        {
            deltaToPreviousPbMs = 0L;
            if (record == null || record.TotalMs <= 0) return false;
            EnsureLoaded();
            RunRecord best = BestFor(record.LevelIndex, record.Route);
            if (best != null) deltaToPreviousPbMs = record.TotalMs - best.TotalMs;
            _runs.Add(record);
            Save();
            RankedPeakPlugin.Log?.LogInfo("run stored: " + record.TotalMs + " ms on level " + record.LevelIndex
                + " route " + record.Route + (best != null ? " (PB delta " + deltaToPreviousPbMs + " ms)" : " (first run)"));
            return true;
        }

        /// <summary>The most recent stored run with this seed and level, or null.</summary>
        public static RunRecord FindLatest(int seed, int levelIndex)
        {
            EnsureLoaded();
            for (int i = _runs.Count - 1; i >= 0; i--)
            {
                RunRecord r = _runs[i];
                if (r != null && r.Seed == seed && r.LevelIndex == levelIndex) return r;
            }
            return null;
        }

        public static RunRecord BestFor(int levelIndex, int route)
        {
            EnsureLoaded();
            RunRecord best = null;
            foreach (RunRecord r in _runs)
            {
                if (r == null || r.LevelIndex != levelIndex || r.Route != route || r.TotalMs <= 0) continue;
                if (best == null || r.TotalMs < best.TotalMs) best = r;
            }
            return best;
        }

        private static void EnsureLoaded()
        {
            if (_runs != null) return;
            _runs = new List<RunRecord>();
            try
            {
                if (File.Exists(FilePath))
                    _runs = JsonConvert.DeserializeObject<List<RunRecord>>(File.ReadAllText(FilePath)) ?? new List<RunRecord>();
            }
            catch (Exception e) { RankedPeakPlugin.Log?.LogWarning("runs file unreadable: " + e.Message); }
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(_runs, Formatting.Indented));
            }
            catch (Exception e) { RankedPeakPlugin.Log?.LogWarning("runs file not saved: " + e.Message); }
        }

        /// <summary>Forgets the cached list so the next read goes to disk (the host's config folder may change).</summary>
        public static void Reload()
        {
            _runs = null;
        }
    }
}
