// Stand-in for the race add-on's weather sync (the race add-on the plug-in builds on): during a race it
// drives every wind zone of the level from the race seed and the race clock, so all racers get the same
// wind at the same race time.
using System.Runtime.CompilerServices;
using HarmonyLib;
using RankedPeak.Services;
using RankedPeak.Timer;
using UnityEngine;

namespace RankedPeak.Seeds
{
    public class WeatherSync : MonoBehaviour
    {
        /// <summary>Length of one wind phase in race seconds.</summary>
        public const float PhaseSeconds = 20f;

        private static AccessTools.FieldRef<WindChillZone, float> _untilSwitch;
        private static AccessTools.FieldRef<WindChillZone, Vector3> _windDirection;

        /// <summary>Deterministic 32-bit hash of a seed, a key and two salts (FNV-1a).</summary>
        public static int Hash(int seed, string key, int salt, int salt2)
        {
            unchecked
            {
                uint h = 2166136261;
                h = Mix(h, seed);
                string k = key ?? "";
                for (int i = 0; i < k.Length; i++) { h ^= k[i]; h *= 16777619; }
                h = Mix(h, salt);
                h = Mix(h, salt2);
                return (int)h;
            }
        }

        private static uint Mix(uint h, int v)
        {
            unchecked
            {
                for (int i = 0; i < 4; i++) { h ^= (uint)((v >> (8 * i)) & 0xFF); h *= 16777619; }
                return h;
            }
        }

        /// <summary>The race seed and race time in seconds; false outside a running race.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryGetClock(out int seed, out float seconds)
        {
            seed = 0;
            seconds = 0f;
            RaceService svc = RaceService.Instance;
            RaceInfo race = svc != null ? svc.CurrentRace : null;
            long? ms = svc != null ? svc.RaceElapsedMs : null;
            if (race == null || !ms.HasValue) return false;
            seed = race.Seed;
            seconds = ms.Value / 1000f;
            return true;
        }

        /// <summary>
        /// Keeps the level's storm spawner on the race clock; the stand-in level has no storm spawner, so
        /// there is nothing to drive beyond the clock being there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool DriveSpawner()
        {
            int seed;
            float seconds;
            return TryGetClock(out seed, out seconds);
        }

        /// <summary>
        /// Sets the zone's wind for the current race time: each phase is windy or calm by the seeded hash
        /// of the zone and the phase number, and the zone's own switch timer is held off until the phase ends.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool DriveZone(WindChillZone zone)
        {
            int seed;
            float seconds;
            if (zone == null || !TryGetClock(out seed, out seconds)) return false;
            if (_untilSwitch == null) _untilSwitch = AccessTools.FieldRefAccess<WindChillZone, float>("untilSwitch");
            if (_windDirection == null) _windDirection = AccessTools.FieldRefAccess<WindChillZone, Vector3>("currentWindDirection");
            int phase = Mathf.FloorToInt(seconds / PhaseSeconds);
            Vector3 p = zone.transform.position;
            string key = zone.gameObject.name + "@" + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.y) + "," + Mathf.RoundToInt(p.z);
            int h = Hash(seed, "wind|" + key, phase, 0);
            zone.windActive = (h & 1) == 1;
            _windDirection(zone) = new Vector3((h & 2) == 0 ? 1f : -1f, 0f, 0f);
            _untilSwitch(zone) = (phase + 1) * PhaseSeconds - seconds + 1f;
            return true;
        }

        private void Update()
        {
            RaceTimer timer = RaceTimer.Instance;
            RaceService svc = RaceService.Instance;
            if (svc == null || svc.CurrentRace == null || svc.CurrentRace.Status != "running") return;
            if (timer == null || timer.CurrentLevel != svc.CurrentRace.LevelIndex) return;
            DriveSpawner();
            WindChillZone[] zones = FindObjectsOfType<WindChillZone>();
            for (int i = 0; i < zones.Length; i++) DriveZone(zones[i]);
        }
    }
}
