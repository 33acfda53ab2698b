// Stand-in for the race add-on's live frame (the race add-on the plug-in builds on): what the local
// climber's client tells the race room several times a second: progress along the route, vitals, deaths,
// race time, finish, and (for a shown ghost) position and held item.
using System.Runtime.CompilerServices;
using RankedPeak.Services;
using RankedPeak.Timer;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace RankedPeak.Live
{
    public class LiveFrame
    {
        public float progress;
        public float? stamina;
        public float? health;
        public bool down;
        public bool dead;
        public int deaths;
        public bool won;
        /// <summary>The race level is loaded and the climber is in it.</summary>
        public bool loaded;
        public long timeMs;
        public long? totalMs;
        public int flags;
        public float? x;
        public float? y;
        public float? z;
        public string item = "";
        public int placed;

        /// <summary>Samples the local climber; withGhostFields adds the position and held item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LiveFrame SampleLocal(bool withGhostFields)
        {
            LiveFrame f = new LiveFrame();
            RaceService svc = RaceService.Instance;
            RaceInfo race = svc != null ? svc.CurrentRace : null;
            Character ch = Character.localCharacter;
            MountainProgressHandler handler = Singleton<MountainProgressHandler>.Instance;
            bool inLevel = race != null && ch != null && handler != null
                           && SceneManager.GetActiveScene().name == MapCatalog.GetSceneName(race.LevelIndex);
            f.loaded = inLevel;
            RaceTimer timer = RaceTimer.Instance;
            if (timer != null)
            {
                f.timeMs = timer.CurrentElapsedMs;
                f.deaths = timer.Deaths;
                if (timer.State == TimerState.Finished) f.totalMs = timer.CurrentElapsedMs;
            }
            if (!inLevel) return f;

            f.dead = ch.data.dead;
            f.down = ch.data.passedOut;
            f.won = ch.refs.stats != null && ch.refs.stats.won;
            f.progress = Progress(handler, race.Route, ch.Center.y);
            int reached = Mathf.Max(0, handler.maxProgressPointReached);
            f.flags = (reached << 4) | (f.down ? 1 : 0) | (f.dead ? 2 : 0) | (f.won ? 4 : 0);
            if (withGhostFields)
            {
                Vector3 p = ch.Center;
                f.x = p.x;
                f.y = p.y;
                f.z = p.z;
            }
            return f;
        }

        /// <summary>Height climbed from the route's foot over the height of its end, 0..1.</summary>
        private static float Progress(MountainProgressHandler handler, int route, float y)
        {
            if (handler.progressPoints == null || handler.progressPoints.Length == 0) return 0f;
            var start = handler.progressPoints[0];
            float endY;
            if (start == null || start.transform == null || !RaceTimer.TryRouteEndHeight(handler, route, out endY)) return 0f;
            float span = endY - start.transform.position.y;
            if (span <= 0.01f) return 0f;
            return Mathf.Clamp01((y - start.transform.position.y) / span);
        }
    }
}
