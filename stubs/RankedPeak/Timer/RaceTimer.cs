// Stand-in for the race add-on's race timer (the race add-on the plug-in builds on): times the local
// climber's run in a level. In a race it follows the race server's clock (countdown, then running from
// the start); a solo run runs from the moment the level is ready. It records a split whenever the climber
// completes a biome, counts what it sees about the run, and on the win stores the finished run
// (RunStorageService.AddRun) and hands it to RaceService.ReportFinish.
using System;
using System.Collections.Generic;
using RankedPeak.Models;
using RankedPeak.Seeds;
using RankedPeak.Services;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace RankedPeak.Timer
{
    public enum TimerState
    {
        /// <summary>No run (not in a level).</summary>
        Idle,
        /// <summary>In the race level, waiting for the race to start.</summary>
        Countdown,
        Running,
        Finished,
        /// <summary>The climber died.</summary>
        Dnf,
        /// <summary>The run was given up (AbortRun) or its race went away.</summary>
        Aborted,
    }

    public class RaceTimer : MonoBehaviour
    {
        public static RaceTimer Instance { get; private set; }

        public TimerState State { get; private set; } = TimerState.Idle;
        public string CurrentMapName { get; private set; } = "";
        public int CurrentSeed { get; private set; }
        public int CurrentLevel { get; private set; } = -1;
        public int CurrentRoute { get; private set; }
        /// <summary>Invite code of the race this run belongs to ("" for a solo run).</summary>
        public string RaceCode { get; private set; } = "";
        public IReadOnlyList<RankedSplitRaw> Splits => _splits;
        /// <summary>Deaths of the climber in this run.</summary>
        public int Deaths => _integrity.Deaths;
        /// <summary>The last run this timer finished.</summary>
        public RunRecord LastRun { get; private set; }

        private readonly List<RankedSplitRaw> _splits = new List<RankedSplitRaw>();
        private RunIntegrity _integrity = new RunIntegrity();
        private int _runScene = int.MinValue;
        private float _soloStartAt;
        private float _realStartAt = -1f;
        private long _frozenMs;
        private int _lastReached;
        private bool _wasDead;

        private void Awake()
        {
            Instance = this;
        }

        public long CurrentElapsedMs
        {
            get
            {
                switch (State)
                {
                    case TimerState.Running: return LiveElapsedMs();
                    case TimerState.Finished:
                    case TimerState.Dnf:
                    case TimerState.Aborted: return _frozenMs;
                    default: return 0L;
                }
            }
        }

        private long LiveElapsedMs()
        {
            if (RaceCode.Length > 0)
            {
                RaceService svc = RaceService.Instance;
                long? ms = svc != null ? svc.RaceElapsedMs : null;
                return ms.HasValue ? Math.Max(0L, ms.Value) : 0L;
            }
            return Math.Max(0L, (long)((Time.realtimeSinceStartup - _soloStartAt) * 1000f));
        }

        /// <summary>Gives up the current run; the time stops where it is.</summary>
        public void AbortRun()
        {
            if (State != TimerState.Running && State != TimerState.Countdown) return;
            _frozenMs = CurrentElapsedMs;
            State = TimerState.Aborted;
            RankedPeakPlugin.Log?.LogInfo("run aborted at " + _frozenMs + " ms");
        }

        /// <summary>Forgets the splits of a run that is no longer running.</summary>
        public void ClearSplits()
        {
            if (State == TimerState.Running || State == TimerState.Countdown) return;
            _splits.Clear();
        }

        private void Update()
        {
            Scene active = SceneManager.GetActiveScene();
            string scene = active.name ?? "";
            if (!scene.StartsWith("Level_", StringComparison.Ordinal))
            {
                if (State != TimerState.Idle && State != TimerState.Finished) State = TimerState.Idle;
                _runScene = int.MinValue;
                return;
            }
            Character ch = Character.localCharacter;
            MountainProgressHandler handler = Singleton<MountainProgressHandler>.Instance;
            if (ch == null || handler == null || handler.progressPoints == null || handler.progressPoints.Length == 0) return;
            // A level scene loaded anew (even the same level again) starts a new run.
            if (_runScene != active.handle) BeginRun(scene, active.handle);
            if (State == TimerState.Idle) return;

            if (RaceCode.Length > 0) FollowRace();
            if (State != TimerState.Running) return;

            Sample(ch, handler);
            if (ch.data.dead)
            {
                _frozenMs = LiveElapsedMs();
                State = TimerState.Dnf;
                RankedPeakPlugin.Log?.LogInfo("run over: climber died at " + _frozenMs + " ms");
                return;
            }
            if (ch.refs.stats != null && ch.refs.stats.won) Finish(ch, handler);
        }

        private void BeginRun(string scene, int handle)
        {
            _runScene = handle;
            _splits.Clear();
            _integrity = new RunIntegrity();
            _lastReached = 0;
            _wasDead = false;
            _frozenMs = 0L;
            _realStartAt = -1f;
            int level;
            if (!int.TryParse(scene.Substring("Level_".Length), out level)) level = 0;
            CurrentLevel = level;
            CurrentMapName = MapCatalog.GetBiomeLabel(level);

            RaceService svc = RaceService.Instance;
            RaceInfo race = svc != null ? svc.CurrentRace : null;
            if (race != null && race.LevelIndex == level)
            {
                if (svc.IsSpectator)
                {
                    // A spectator watches; it has no run of its own.
                    RaceCode = "";
                    State = TimerState.Idle;
                    CurrentSeed = race.Seed;
                    CurrentRoute = race.Route;
                    return;
                }
                RaceCode = race.InviteCode;
                CurrentSeed = race.Seed;
                CurrentRoute = race.Route;
                State = TimerState.Countdown;
            }
            else
            {
                RaceCode = "";
                int seed;
                CurrentSeed = SeedService.Instance != null && SeedService.Instance.TryGetSeed(out seed) ? seed : 0;
                CurrentRoute = RankedGameLauncher.HasForcedLevel ? RankedGameLauncher.ForcedRoute : (RunSettings.isMiniRun ? RunSettings.GetValue(RunSettings.SETTINGTYPE.MiniRunRoute, false) + 1 : 0);
                _soloStartAt = Time.realtimeSinceStartup;
                _realStartAt = _soloStartAt;
                State = TimerState.Running;
            }
            RankedPeakPlugin.Log?.LogInfo("run begins on " + scene + " (" + (RaceCode.Length > 0 ? "race " + RaceCode : "solo") + ", " + State + ")");
        }

        private void FollowRace()
        {
            RaceService svc = RaceService.Instance;
            RaceInfo race = svc != null ? svc.CurrentRace : null;
            if (race == null || race.InviteCode != RaceCode)
            {
                if (State == TimerState.Running || State == TimerState.Countdown) AbortRun();
                return;
            }
            if (State == TimerState.Countdown && (race.Status == "running" || race.Status == "finished"))
            {
                State = TimerState.Running;
                _realStartAt = Time.realtimeSinceStartup - LiveElapsedMs() / 1000f;
                RankedPeakPlugin.Log?.LogInfo("race " + RaceCode + " started: timer running");
            }
            else if (State == TimerState.Running && race.Find(SteamIdentity.GetSteamId64()) is RaceParticipant me && me.State == "dnf" && !me.Removed)
            {
                // The race server put this runner out (forfeit, or the room closed on it).
                _frozenMs = LiveElapsedMs();
                State = TimerState.Dnf;
            }
        }

        private void Sample(Character ch, MountainProgressHandler handler)
        {
            RunIntegrity g = _integrity;
            g.Ticks++;
            g.GameElapsedMs += (long)(Time.deltaTime * 1000f);
            if (_realStartAt >= 0f) g.RealElapsedMs = (long)((Time.realtimeSinceStartup - _realStartAt) * 1000f);
            float ts = Time.timeScale;
            if (ts < g.MinTimeScale) g.MinTimeScale = ts;
            if (ts > g.MaxTimeScale) g.MaxTimeScale = ts;
            if (!Mathf.Approximately(ts, 1f)) g.TimeScaleFrames++;
            if (ts <= 0f) g.PausedFrames++;

            bool dead = ch.data.dead;
            if (dead && !_wasDead) g.Deaths++;
            if (!dead && _wasDead) g.ReviveEvents++;
            _wasDead = dead;

            CatchUpSplits(handler, handler.maxProgressPointReached, LiveElapsedMs());
        }

        /// <summary>Records a split for every biome completed up to progress point `reached`.</summary>
        private void CatchUpSplits(MountainProgressHandler handler, int reached, long ms)
        {
            if (reached <= _lastReached) return;
            for (int k = _lastReached; k < reached && k < handler.progressPoints.Length; k++)
                AddSplit(handler.progressPoints[k] != null ? handler.progressPoints[k].title : "", ms);
            _lastReached = reached;
        }

        /// <summary>The highest progress point at or below the height (the handler may not have looked yet this frame).</summary>
        private static int ReachedAt(MountainProgressHandler handler, float y)
        {
            int reached = handler.maxProgressPointReached;
            for (int i = handler.progressPoints.Length - 1; i > reached; i--)
            {
                var pt = handler.progressPoints[i];
                if (pt != null && pt.transform != null && y >= pt.transform.position.y - 0.01f) return i;
            }
            return reached;
        }

        private void AddSplit(string title, long ms)
        {
            string t = (title ?? "").Trim().ToUpperInvariant();
            if (t.Length == 0 || t == "PEAK") return;
            for (int i = 0; i < _splits.Count; i++) if (_splits[i].SegmentName == t) return;
            _splits.Add(new RankedSplitRaw(t, ms));
        }

        private void Finish(Character ch, MountainProgressHandler handler)
        {
            _frozenMs = LiveElapsedMs();
            // A win below the end of the route was not earned by climbing.
            float endY;
            if (TryRouteEndHeight(handler, CurrentRoute, out endY) && ch.Center.y < endY - 1f) _integrity.ForceWinEvents++;
            int reached = ReachedAt(handler, ch.Center.y);
            CatchUpSplits(handler, reached, _frozenMs);
            // The route's last biome ends with the finish (a mini run r ends after biome r-1).
            int routeLast = handler.progressPoints.Length - 2;
            if (RunConfigService.IsMiniRun(CurrentRoute) && CurrentRoute - 1 < routeLast) routeLast = CurrentRoute - 1;
            int last = Mathf.Min(reached, routeLast);
            if (last >= 0 && handler.progressPoints[last] != null) AddSplit(handler.progressPoints[last].title, _frozenMs);
            State = TimerState.Finished;

            RunRecord record = new RunRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                SteamId = SteamIdentity.GetSteamId64(),
                PlayerName = PlayerNameSanitizer.Current("Player"),
                InviteCode = RaceCode,
                Seed = CurrentSeed,
                LevelIndex = CurrentLevel,
                Ascent = RaceService.Instance != null && RaceService.Instance.CurrentRace != null ? RaceService.Instance.CurrentRace.Ascent : 0,
                Route = CurrentRoute,
                TotalMs = _frozenMs,
                GameVersion = MapCatalog.GameVersion,
                FinishedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Splits = new List<RankedSplitRaw>(_splits),
                Integrity = _integrity,
            };
            LastRun = record;
            RankedPeakPlugin.Log?.LogInfo("run finished in " + _frozenMs + " ms (" + _splits.Count + " splits)");
            // The run is stored (and its PB delta known) before it is uploaded and reported.
            long pbDelta;
            RunStorageService.AddRun(record, out pbDelta);
            RaceService.Instance?.ReportFinish(record);
        }

        /// <summary>Height of the route's end: the PEAK point, or for a mini run the start of biome `route`.</summary>
        public static bool TryRouteEndHeight(MountainProgressHandler handler, int route, out float y)
        {
            y = 0f;
            if (handler == null || handler.progressPoints == null || handler.progressPoints.Length == 0) return false;
            int idx = handler.progressPoints.Length - 1;
            if (RunConfigService.IsMiniRun(route) && route < idx) idx = route;
            var pt = handler.progressPoints[idx];
            if (pt == null || pt.transform == null) return false;
            y = pt.transform.position.y;
            return true;
        }
    }
}
