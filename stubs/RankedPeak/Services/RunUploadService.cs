// Stand-in for the race add-on's run upload (the race add-on the plug-in builds on): sends a finished
// run to the race server's /api/runs, retrying failed attempts, and reports when a run is settled.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using RankedPeak.Models;
using UnityEngine;

namespace RankedPeak.Services
{
    public class RunUploadService : MonoBehaviour
    {
        public class RunUploadDto
        {
            public string id = "";
            public string steamId = "";
            public string playerName = "";
            public string inviteCode = "";
            public int seed;
            public int level;
            public int ascent;
            public int route;
            public long totalMs;
            public string gameVersion = "";
            public List<RankedSplitRaw> splits = new List<RankedSplitRaw>();
        }

        private const int MaxAttempts = 5;
        private const float RetrySeconds = 5f;

        public static RunUploadService Instance { get; private set; }

        /// <summary>Raised once per run: (run id, "accepted" | "duplicate" | "rejected" | "failed").</summary>
        public static event Action<string, string> UploadSettled;

        private void Awake()
        {
            Instance = this;
        }

        public static RunUploadDto ToDto(RunRecord r)
        {
            return new RunUploadDto
            {
                id = r.Id, steamId = r.SteamId, playerName = r.PlayerName, inviteCode = r.InviteCode,
                seed = r.Seed, level = r.LevelIndex, ascent = r.Ascent, route = r.Route, totalMs = r.TotalMs,
                gameVersion = r.GameVersion, splits = new List<RankedSplitRaw>(r.Splits),
            };
        }

        public void Upload(RunRecord record)
        {
            if (record == null || string.IsNullOrEmpty(record.Id)) return;
            StartCoroutine(UploadWithRetries(ToDto(record)));
        }

        private IEnumerator UploadWithRetries(RunUploadDto dto)
        {
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                _lastStatus = null;
                yield return UploadOnce(dto);
                if (_lastStatus != null && _lastStatus != "failed")
                {
                    Settle(dto.id, _lastStatus);
                    yield break;
                }
                yield return new WaitForSecondsRealtime(RetrySeconds);
            }
            Settle(dto.id, "failed");
        }

        // Outcome of the last UploadOnce (null when it did not send, "failed" on a transport error).
        private string _lastStatus;

        /// <summary>One upload attempt of the run.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator UploadOnce(RunUploadDto dto)
        {
            yield return RaceBackend.Post("/api/runs", dto,
                json => { _lastStatus = (string)json["status"] ?? "accepted"; },
                err =>
                {
                    _lastStatus = err != null && err.Contains("HTTP 4") ? "rejected" : "failed";
                    RankedPeakPlugin.Log?.LogWarning("run upload " + dto.id + " failed: " + err);
                });
        }

        private static void Settle(string runId, string status)
        {
            RankedPeakPlugin.Log?.LogInfo("run upload " + runId + " settled: " + status);
            try { UploadSettled?.Invoke(runId, status); }
            catch (Exception e) { RankedPeakPlugin.Log?.LogError("upload listener failed: " + e); }
        }
    }
}
