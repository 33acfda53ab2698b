/*
 * Harmony patches that change a ranked race client while the local player watches other racers,
 * and that record split times for the local run. Spectator patches check PcsrLiveRaceGate.
 * Lighting caps fog and far clip after each spectator LateUpdate. SpectatorClock builds a race
 * time from the furthest peer TimeMs, so WeatherSync's clock, wind zones and storm visuals follow
 * that timeline, while wind force and tornado syncing are skipped. Ghost patches show ghosts to
 * spectators and hide competitor ghosts in racer view, and SplitCapturePatch records segment times
 * after CheckProgress, resetting when progress points are rebuilt.
 */
using System;
using HarmonyLib;
using UnityEngine;
using RankedPeak.Live;
using RankedPeak.Timer;

namespace PeakCSR;

/// <summary>
/// Postfix on TimerOverlay.Update that runs ModalGuardLeak.Tick only inside a PCSR room. Any
/// exception is caught here, so the overlay frame always finishes.
/// </summary>
[HarmonyPatch(typeof(RankedPeak.Ui.TimerOverlay), "Update")]
public static class SpectatorStaleModalGuardPatch
{
    public static void Postfix()
    {
        try
        {
            if (!PcsrLiveRaceGate.IsPcsrRoom())
            {
                return;
            }
            // TimerOverlay.Update 是 RankedPeak 每帧必跑的方法, 顺搭一次低功耗巡检, 不引入新的 Update
            ModalGuardLeak.Tick("计时器巡检");
        }
        catch (Exception ex)
        {
            // A warning is written only when DiagOnce.First returns true for this key, so a
            // failure that repeats every frame does not fill the log.
            if (DiagOnce.First("spectator.leak.modal")) PcsrLog.LogWarning("[PeakCSR] 对话框兜底巡检异常: " + DiagOnce.Describe(ex, "spectator.leak.modal"));
        }
    }
}

/// <summary>
/// Caps the global fog shader values, the far clip of perspective cameras and the fog ceiling of
/// AmbienceManager. It is called from the spectator LateUpdate postfix, so the caps are applied
/// again every frame after anything else raises them.
/// </summary>
internal static class SpectatorLighting
{
    /// <summary>
    /// Upper bound written to MAXFOG and AmbienceManager.maxFog; values at or below it are left as
    /// they are.
    /// </summary>
    public const float SoftMaxFog = 2600f;
    /// <summary>
    /// Far clip ceiling; a camera with a shorter far plane keeps its own.
    /// </summary>
    public const float SoftFarClip = 5200f;

    /// <summary>
    /// Both start so the first ClampAmbience call always scans: _nextAmbienceScan is 0 and realtime
    /// is never below it.
    /// </summary>
    private static float _nextAmbienceScan;
    private static int _ambienceScene = int.MinValue;

    public static void Apply()
    {
        try
        {
            // EXTRAFOG is raised to 0.12 only when a DayNightManager exists and the value is
            // effectively zero; a non-zero value set elsewhere is kept.
            if (DayNightManager.instance != null && Shader.GetGlobalFloat("EXTRAFOG") <= 0.001f)
            {
                Shader.SetGlobalFloat("EXTRAFOG", 0.12f);
            }

            float maxFog = Shader.GetGlobalFloat("MAXFOG");
            // A value of zero or less is treated as unset and is replaced as well: 4000 and 0 both
            // become 2600, while 1800 stays.
            if (maxFog > SoftMaxFog || maxFog <= 0f)
            {
                Shader.SetGlobalFloat("MAXFOG", SoftMaxFog);
            }

            if (Shader.GetGlobalFloat("FogHeight") < -2000f)
            {
                // 自由只读相机在海平面下时，避免离开自己的 MountainProgress 剖面；全局高度只夹底，不抬起真实天气。
                Shader.SetGlobalFloat("FogHeight", -200f);
            }

            ClampCameras();
            ClampAmbience();
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("spectator.light")) PcsrLog.LogWarning("[PeakCSR] 观战光照修正异常: " + DiagOnce.Describe(ex, "spectator.light"));
        }
    }

    private static void ClampCameras()
    {
        Camera[] cameras = Camera.allCameras;
        for (int i = 0; i < cameras.Length; i++)
        {
            Camera camera = cameras[i];
            // Orthographic cameras are skipped, and perspective far planes are only ever lowered,
            // never raised.
            if (camera == null || camera.orthographic)
            {
                continue;
            }

            if (camera.farClipPlane > SoftFarClip)
            {
                camera.farClipPlane = SoftFarClip;
            }
        }
    }

    private static void ClampAmbience()
    {
        float now = Time.realtimeSinceStartup;
        // A change of scene handle bypasses the one-second throttle, so the managers of a newly
        // loaded scene are clamped at once.
        int scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        if (scene == _ambienceScene && now < _nextAmbienceScan)
        {
            return;
        }

        _ambienceScene = scene;
        // FindObjectsByType walks the whole scene, so it runs at most once per real second per
        // scene. Inactive managers are included so they are already clamped when they are enabled.
        _nextAmbienceScan = now + 1f;

        AmbienceManager[] managers = UnityEngine.Object.FindObjectsByType<AmbienceManager>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < managers.Length; i++)
        {
            AmbienceManager manager = managers[i];
            if (manager == null)
            {
                continue;
            }

            // 不改暗度, 只夹住山雾上限。
            if (manager.maxFog > SoftMaxFog)
            {
                manager.maxFog = SoftMaxFog;
            }
        }
    }
}

/// <summary>
/// Applies the lighting caps only while the spectator service is active and the gate reports that
/// the player is watching others.
/// </summary>
[HarmonyPatch(typeof(RankedPeak.Live.SpectatorService), "LateUpdate")]
public static class SpectatorLightingPatch
{
    public static void Postfix(RankedPeak.Live.SpectatorService __instance)
    {
        try
        {
            if (__instance == null || !__instance.Active)
            {
                return;
            }
            if (!PcsrLiveRaceGate.IsWatchingOthers())
            {
                return;
            }
            SpectatorLighting.Apply();
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("spectator.light.patch")) PcsrLog.LogWarning("[PeakCSR] 观战光照补丁异常: " + DiagOnce.Describe(ex, "spectator.light.patch"));
        }
    }
}

/// <summary>
/// PCSR 房间内: 观战者不上报位置/动画字段, 参赛者强制上报。
/// </summary>
[HarmonyPatch(typeof(LiveFrame), "SampleLocal")]
public static class SpectatorGhostFieldsPatch
{
    /// <summary>
    /// Set after the first forced report is logged, so the info line appears once per run.
    /// </summary>
    private static bool _logged;

    /// <summary>
    /// In a PCSR room, spectators never send ghost fields and racers always do. Outside those rooms
    /// the caller's value passes through unchanged.
    /// </summary>
    public static void Prefix(ref bool withGhostFields)
    {
        try
        {
            if (!PcsrLiveRaceGate.IsPcsrRoom())
            {
                return;
            }
            if (PcsrLiveRaceGate.IsWatchingOthers())
            {
                withGhostFields = false;
                return;
            }
            // The value is already true, so there is nothing to change or log.
            if (withGhostFields)
            {
                return;
            }
            withGhostFields = true;
            if (!_logged)
            {
                _logged = true;
                PcsrLog.LogInfo("[PeakCSR] 观战可见性: 已在 PCSR 房内强制上报位置/动画字段。");
            }
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("spectator.vis.a1")) PcsrLog.LogWarning("[PeakCSR] 观战可见性补丁 A1 异常: " + DiagOnce.Describe(ex, "spectator.vis.a1"));
        }
    }
}

/// <summary>
/// Postfix on the GhostsVisible getter. It only turns a false result into true, and only for a
/// spectator in a PCSR room; a true result is never lowered.
/// </summary>
[HarmonyPatch(typeof(RaceLiveConnection), "get_GhostsVisible")]
public static class SpectatorGhostsVisiblePatch
{
    private static bool _logged;

    public static void Postfix(ref bool __result)
    {
        try
        {
            if (__result)
            {
                return;
            }
            if (!PcsrLiveRaceGate.IsPcsrRoom())
            {
                return;
            }
            if (!PcsrLiveRaceGate.IsWatchingOthers())
            {
                return;
            }
            __result = true;
            if (!_logged)
            {
                _logged = true;
                PcsrLog.LogInfo("[PeakCSR] 观战可见性: 观战视角已抬升对手可见标志。");
            }
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("spectator.vis.a2")) PcsrLog.LogWarning("[PeakCSR] 观战可见性补丁 A2 异常: " + DiagOnce.Describe(ex, "spectator.vis.a2"));
        }
    }
}

/// <summary>
/// Forces MaxVisible to 0 in racer view so competitor ghosts are hidden. In other views, or when
/// the count is already 0, the computed value is kept.
/// </summary>
[HarmonyPatch(typeof(LiveGhostManager), "get_MaxVisible")]
public static class SpectatorCompetitorGhostSuppressionPatch
{
    public static void Postfix(ref int __result)
    {
        try
        {
            if (__result == 0)
            {
                return;
            }
            if (!PcsrLiveRaceGate.IsRacerView())
            {
                return;
            }
            __result = 0;
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("spectator.vis.a3")) PcsrLog.LogWarning("[PeakCSR] 观战可见性补丁 A3 异常: " + DiagOnce.Describe(ex, "spectator.vis.a3"));
        }
    }
}

[HarmonyPatch(typeof(LiveGhostManager), "Render")]
public static class SpectatorCompetitorGhostRenderSkipPatch
{
    /// <summary>
    /// True while the previous call was in racer view; cleared as soon as racer view ends.
    /// </summary>
    private static bool _wasSkipping;

    public static bool Prefix()
    {
        try
        {
            if (!PcsrLiveRaceGate.IsRacerView())
            {
                _wasSkipping = false;
                return true;
            }

            // The first Render after entering racer view still runs the original. Every later call
            // returns false and skips it until racer view ends.
            if (!_wasSkipping)
            {
                _wasSkipping = true;
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("spectator.vis.a4")) PcsrLog.LogWarning("[PeakCSR] 观战可见性补丁 A4 异常: " + DiagOnce.Describe(ex, "spectator.vis.a4"));
            // On error the original Render runs.
            return true;
        }
    }
}

/// <summary>
/// Gives spectators a race time anchored to the furthest TimeMs reported by any peer and advanced
/// by local real time between anchors, so weather can run on the race clock.
/// </summary>
internal static class SpectatorClock
{
    /// <summary>
    /// The anchor holds the peer time in ms, the realtime when it was taken, and the seed and
    /// invite code it belongs to. An _anchorMs of -1 means there is no anchor yet.
    /// </summary>
    private static float _anchorAt;
    private static int _anchorSeed;
    private static string? _anchorRoom;
    private static long _anchorMs = -1L;

    public static bool TryGet(out int seed, out float seconds)
    {
        // Outputs are zeroed first, so every false return leaves seed 0 and seconds 0.
        seed = 0;
        seconds = 0f;

        if (!PcsrLiveRaceGate.IsWatchingOthers())
        {
            return false;
        }

        RankedPeak.Services.RaceInfo? race = PcsrLiveRaceGate.CurrentRace;
        if (race == null)
        {
            return false;
        }

        // A seed of zero or less counts as no seed, and no clock is given.
        if (race.Seed <= 0)
        {
            return false;
        }

        long leadingMs = LeadingTimeMs();
        if (leadingMs < 0)
        {
            return false;
        }

        string room = race.InviteCode ?? "";
        // Re-anchor fully when there is no anchor, the seed or invite code changed, or the peer
        // time went backwards.
        if (_anchorMs < 0
            || race.Seed != _anchorSeed
            || !string.Equals(room, _anchorRoom, StringComparison.Ordinal)
            || leadingMs < _anchorMs)
        {
            _anchorMs = leadingMs;
            _anchorAt = Time.realtimeSinceStartup;
            _anchorSeed = race.Seed;
            _anchorRoom = room;
        }
        else if (leadingMs - _anchorMs > 600)
        {
            // Otherwise the anchor only moves once peers are more than 600 ms ahead of it, and
            // local real time carries the clock in between. Example: anchor 10000 ms at realtime
            // 50.0. At 50.4, peers report 10500 (500 ahead), so there is no move and seconds is
            // 10.4. At 50.8, peers report 10700 (700 ahead), so the anchor moves to 10700 and
            // seconds is 10.7.
            _anchorMs = leadingMs;
            _anchorAt = Time.realtimeSinceStartup;
        }

        float local = Time.realtimeSinceStartup - _anchorAt;
        // Clamped at zero. With an anchor of 2000 ms taken 0.25 s ago, seconds is 2.25.
        seconds = Mathf.Max(0f, _anchorMs / 1000f + local);
        seed = race.Seed;
        return true;
    }

    /// <summary>
    /// Highest TimeMs among non-null peers. It is -1 when there is no connection, no peer table, or
    /// no peer time above -1, and -1 makes TryGet fail.
    /// </summary>
    private static long LeadingTimeMs()
    {
        RaceLiveConnection? live = RaceLiveConnection.Instance;
        if (live == null)
        {
            return -1;
        }

        System.Collections.Generic.IReadOnlyDictionary<byte, LiveState>? peers = live.Peers;
        if (peers == null)
        {
            return -1;
        }

        long max = -1;
        foreach (System.Collections.Generic.KeyValuePair<byte, LiveState> entry in peers)
        {
            LiveState state = entry.Value;
            if (state == null)
            {
                continue;
            }

            long time = state.TimeMs;
            if (time > max)
            {
                max = time;
            }
        }

        return max;
    }
}

/// <summary>
/// While a spectator clock is available, TryGetClock returns its seed and time instead of running
/// the original. Otherwise, and on error, the original runs.
/// </summary>
[HarmonyPatch(typeof(RankedPeak.Seeds.WeatherSync), "TryGetClock")]
public static class SpectatorWeatherClockPatch
{
    public static bool Prefix(ref int seed, ref float seconds, ref bool __result)
    {
        try
        {
            if (!PcsrLiveRaceGate.IsWatchingOthers())
            {
                return true;
            }

            if (!SpectatorClock.TryGet(out int clockSeed, out float clockSeconds))
            {
                return true;
            }

            seed = clockSeed;
            seconds = clockSeconds;
            __result = true;
            return false;
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("spectator.clock")) PcsrLog.LogWarning("[PeakCSR] 观战时钟覆盖异常: " + DiagOnce.Describe(ex, "spectator.clock"));
            return true;
        }
    }
}

/// <summary>
/// While watching others, DriveSpawner is skipped and reports success. Otherwise, and on error, the
/// original runs.
/// </summary>
[HarmonyPatch(typeof(RankedPeak.Seeds.WeatherSync), "DriveSpawner")]
public static class SpectatorTornadoSuppressPatch
{
    public static bool Prefix(ref bool __result)
    {
        try
        {
            if (!PcsrLiveRaceGate.IsWatchingOthers())
            {
                return true;
            }

            // 观战没有本地碰撞承受体；跳过龙卷同步，直接返回 true。
            __result = true;
            return false;
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("spectator.tornado")) PcsrLog.LogWarning("[PeakCSR] 观战龙卷抑制异常: " + DiagOnce.Describe(ex, "spectator.tornado"));
            return true;
        }
    }
}

/// <summary>
/// For spectators, replaces DriveZone with an on/off wind schedule for each zone. The schedule is
/// built from the race seed and the zone's name and position, read at SpectatorClock time, and
/// written into the zone's private fields.
/// </summary>
[HarmonyPatch(typeof(RankedPeak.Seeds.WeatherSync), "DriveZone")]
public static class SpectatorWindZonePatch
{
    /// <summary>
    /// Schedules for each zone, all discarded when the seed changes or a scene loads.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<WindChillZone, ZonePlan> Plans = new System.Collections.Generic.Dictionary<WindChillZone, ZonePlan>();
    private static int _planSeed = int.MinValue;

    /// <summary>
    /// References to private WindChillZone fields, bound lazily by EnsureRefs.
    /// </summary>
    private static HarmonyLib.AccessTools.FieldRef<WindChillZone, bool>? _windActive;
    private static HarmonyLib.AccessTools.FieldRef<WindChillZone, Vector3>? _windDirection;
    private static HarmonyLib.AccessTools.FieldRef<WindChillZone, float>? _untilSwitch;
    private static HarmonyLib.AccessTools.FieldRef<WindChillZone, float>? _timeUntilNextWind;

    // 绑定一次失败就不再重试, 避免在紧循环里反复抛异常/刷日志。
    private static bool _refsBroken;

    public static bool Prefix(WindChillZone __instance, ref bool __result)
    {
        try
        {
            if (!PcsrLiveRaceGate.IsWatchingOthers())
            {
                return true;
            }

            // Success is reported from here on, including the early exits that skip the original.
            // Only a null zone, unbound fields or an error let the original run.
            __result = true;
            if (__instance == null)
            {
                return true;
            }

            // Once binding has failed, the original DriveZone runs for the rest of the session.
            if (!EnsureRefs())
            {
                return true;
            }

            // With no clock yet, both the original and the local schedule are skipped, and the
            // zone fields keep their last values.
            if (!SpectatorClock.TryGet(out int seed, out float t))
            {
                return false;
            }

            ZonePlan? plan = Plan(__instance, seed);
            if (plan == null)
            {
                return false;
            }

            Extend(__instance, plan, t);

            if (plan.Phases.Count == 0)
            {
                return false;
            }

            // Picks the first phase whose End is after t. Extend leaves the last phase ending
            // after t, so falling back to the last phase only matters if its guard stopped it.
            Phase active = plan.Phases[plan.Phases.Count - 1];
            for (int i = 0; i < plan.Phases.Count; i++)
            {
                if (t < plan.Phases[i].End)
                {
                    active = plan.Phases[i];
                    break;
                }
            }

            WindActive(__instance) = active.Active;
            WindDirection(__instance) = active.Direction;
            // Writes the time left in the current phase and the phase's full length, each at least
            // 0.01 s. A phase from 30 to 45 at t = 40 gives untilSwitch 5 and timeUntilNextWind
            // 15.
            UntilSwitch(__instance) = Mathf.Max(0.01f, active.End - t);
            TimeUntilNextWind(__instance) = Mathf.Max(0.01f, active.End - active.Start);
            return false;
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("spectator.wind")) PcsrLog.LogWarning("[PeakCSR] 观战风区驱动异常: " + DiagOnce.Describe(ex, "spectator.wind"));
            return true;
        }
    }

    /// <summary>
    /// Returns true only when all four fields are bound, binding any missing ones on first use.
    /// </summary>
    private static bool EnsureRefs()
    {
        if (_refsBroken)
        {
            return false;
        }

        if (_windActive != null && _windDirection != null && _untilSwitch != null && _timeUntilNextWind != null)
        {
            return true;
        }

        try
        {
            // ??= keeps the fields that are already bound; after any failure, _refsBroken stops
            // all further attempts.
            _windActive ??= HarmonyLib.AccessTools.FieldRefAccess<WindChillZone, bool>("windActive");
            _windDirection ??= HarmonyLib.AccessTools.FieldRefAccess<WindChillZone, Vector3>("currentWindDirection");
            _untilSwitch ??= HarmonyLib.AccessTools.FieldRefAccess<WindChillZone, float>("untilSwitch");
            _timeUntilNextWind ??= HarmonyLib.AccessTools.FieldRefAccess<WindChillZone, float>("timeUntilNextWind");
        }
        catch (Exception ex)
        {
            MarkRefsBroken(ex);
            return false;
        }

        if (_windActive == null || _windDirection == null || _untilSwitch == null || _timeUntilNextWind == null)
        {
            MarkRefsBroken(null);
            return false;
        }

        return true;
    }

    // 一次性告警 + 标记不可用, 让本区段走 RANKED 原实现 (return true)。
    private static void MarkRefsBroken(Exception? ex)
    {
        if (_refsBroken)
        {
            return;
        }
        _refsBroken = true;
        string detail = ex != null ? " " + DiagOnce.Describe(ex, "spectator.wind.refs") : "";
        PcsrLog.LogWarning("[PeakCSR] 观战风区字段绑定失败, 本次运行不再本地驱动风区 (已回退给 RANKED 原实现)" + detail);
    }

    /// <summary>
    /// Returns the cached plan for this zone and seed, or creates one. A new seed clears every plan
    /// first, so plans from two seeds never mix.
    /// </summary>
    private static ZonePlan? Plan(WindChillZone zone, int seed)
    {
        if (seed != _planSeed)
        {
            _planSeed = seed;
            Plans.Clear();
        }

        if (Plans.TryGetValue(zone, out ZonePlan? existing) && existing != null && existing.Seed == seed)
        {
            return existing;
        }

        ZonePlan created = new ZonePlan
        {
            Seed = seed,
            // 每个区按场景名 + 位置取独立子种子。
            Random = new System.Random(RankedPeak.Seeds.WeatherSync.Hash(seed, "wind|" + SceneKey(zone), 0, 0))
        };
        Plans[zone] = created;
        return created;
    }

    /// <summary>
    /// Appends alternating phases, starting at 0 with an on phase, until the last phase ends after
    /// t. Phases depend only on the order of random draws, so the same seed, zone key and ranges
    /// give the same list whatever t is asked. Example: windTimeRangeOn (10, 20) with a draw of 0.5
    /// gives an on phase from 0 to 15, and the next draw comes from windTimeRangeOff. Durations are
    /// at least 1 s, and the guard caps one call at 10000 new phases.
    /// </summary>
    private static void Extend(WindChillZone zone, ZonePlan plan, float t)
    {
        int guard = 0;
        while ((plan.Phases.Count == 0 || plan.Phases[plan.Phases.Count - 1].End <= t) && guard++ < 10000)
        {
            Phase? last = plan.Phases.Count > 0 ? plan.Phases[plan.Phases.Count - 1] : null;
            bool nextActive = last == null || !last.Active;
            Vector2 range = nextActive ? zone.windTimeRangeOn : zone.windTimeRangeOff;
            float duration = Mathf.Max(1f, Mathf.Lerp(range.x, range.y, (float)plan.Random.NextDouble()));
            // Direction is ±x tilted 20% toward +z, which is about (±0.970, 0, 0.243) after
            // normalizing.
            Vector3 dir = Vector3.Lerp(Vector3.right * (plan.Random.NextDouble() > 0.5 ? 1f : -1f), Vector3.forward, 0.2f).normalized;
            float start = last != null ? last.End : 0f;
            plan.Phases.Add(new Phase
            {
                Start = start,
                End = start + duration,
                Active = nextActive,
                Direction = dir
            });
        }
    }

    /// <summary>
    /// The key is the object name plus its position rounded to whole units; a zone named Z at
    /// (12.4, 340.6, -5.2) gives Z@12,341,-5. Zones sharing a name and rounded position share a
    /// sub-seed.
    /// </summary>
    private static string SceneKey(Component zone)
    {
        Vector3 p = zone.transform.position;
        return zone.gameObject.name + "@" + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.y) + "," + Mathf.RoundToInt(p.z);
    }

    /// <summary>
    /// One schedule interval in race seconds, covering Start up to but not including End, with its
    /// wind state and direction.
    /// </summary>
    private sealed class Phase
    {
        public float Start;
        public float End;
        public bool Active;
        public Vector3 Direction;
    }

    /// <summary>
    /// Schedule for one zone: its seed, the random stream that generated it, and its phases in time
    /// order. Only Extend draws from the stream.
    /// </summary>
    private sealed class ZonePlan
    {
        public int Seed;
        public System.Random Random = null!;
        public readonly System.Collections.Generic.List<Phase> Phases = new System.Collections.Generic.List<Phase>();
    }

    /// <summary>
    /// Clears all plans on every scene load, so zones in a new scene never reuse entries from
    /// objects of the previous one.
    /// </summary>
    [HarmonyPatch(typeof(UnityEngine.SceneManagement.SceneManager), "Internal_SceneLoaded")]
    public static class SceneResetPatch
    {
        public static void Postfix()
        {
            Forget();
        }
    }

    public static void Forget()
    {
        Plans.Clear();
        _planSeed = int.MinValue;
    }

    /// <summary>
    /// These write through the bound fields and are only reached after EnsureRefs has succeeded.
    /// </summary>
    private static ref bool WindActive(WindChillZone zone) => ref _windActive!(zone);
    private static ref Vector3 WindDirection(WindChillZone zone) => ref _windDirection!(zone);
    private static ref float UntilSwitch(WindChillZone zone) => ref _untilSwitch!(zone);
    private static ref float TimeUntilNextWind(WindChillZone zone) => ref _timeUntilNextWind!(zone);
}

/// <summary>
/// Re-centres a StormVisual on the spectated point instead of the local player. It places the
/// visual at the focus point inside the zone, then drives the wind factor, particles, global wind
/// and overlay alpha from the zone's state.
/// </summary>
internal static class SpectatorStormVisual
{
    private static HarmonyLib.AccessTools.FieldRef<StormVisual, float>? _windIntensity;
    private static HarmonyLib.AccessTools.FieldRef<StormVisual, float>? _windFactor;
    private static HarmonyLib.AccessTools.FieldRef<StormVisual, WindChillZone>? _zone;
    private static HarmonyLib.AccessTools.FieldRef<WindChillZone, Vector3>? _direction;
    private static HarmonyLib.AccessTools.FieldRef<WindChillZone, float>? _activeFor;

    /// <summary>
    /// Shared by all five fields: one failed bind stops every later bind, and Apply returns at
    /// once.
    /// </summary>
    private static bool _refsBroken;

    private static HarmonyLib.AccessTools.FieldRef<T, F>? Bind<T, F>(string name)
    {
        if (_refsBroken) return null;
        try
        {
            var r = HarmonyLib.AccessTools.FieldRefAccess<T, F>(name);
            // A null result or any exception counts as failure, and the warning names the first
            // field that failed.
            if (r != null) return r;
        }
        catch { }
        if (!_refsBroken)
        {
            _refsBroken = true;
            PcsrLog.LogWarning("[PeakCSR] 观战风暴视觉字段绑定失败 (" + name + "), 本次运行不再修正风暴视觉。");
        }
        return null;
    }

    public static void Apply(StormVisual sv)
    {
        if (_refsBroken) return;
        // Binds in dependency order: the zone field first, then the StormVisual floats, then the
        // zone's own fields once a zone is present.
        if (_zone == null) _zone = Bind<StormVisual, WindChillZone>("zone");
        if (_zone == null) return;
        if (_windIntensity == null) _windIntensity = Bind<StormVisual, float>("windIntensity");
        if (_windFactor == null) _windFactor = Bind<StormVisual, float>("windFactor");
        if (_windIntensity == null || _windFactor == null) return;

        WindChillZone zone = _zone(sv);
        if (zone == null)
        {
            return;
        }

        if (_direction == null) _direction = Bind<WindChillZone, Vector3>("currentWindDirection");
        if (_activeFor == null) _activeFor = Bind<WindChillZone, float>("hasBeenActiveFor");
        if (_direction == null || _activeFor == null) return;

        bool inside = SpectatorFocus.IsInside(zone, out Vector3 point);
        // Set before the inside check returns, so leaving the zone clears the flag.
        sv.observedPlayerInWindZone = inside && zone.windActive;
        if (!inside)
        {
            return;
        }

        Vector3 direction = _direction(zone);
        if (direction != Vector3.zero)
        {
            sv.transform.SetPositionAndRotation(point, Quaternion.LookRotation(direction));
        }
        else
        {
            sv.transform.position = point;
        }

        float intensity = Mathf.Clamp01(_windIntensity(sv));
        // The factor is zero when the wind is off. Otherwise it is the larger of intensity and 0.2
        // per unit of hasBeenActiveFor, capped at 1. Intensity 0.3 with an active value of 2 gives
        // max(0.3, 0.4) = 0.4; at 6 the ramp caps at 1.
        float factor = Mathf.Clamp01(zone.windActive ? Mathf.Max(intensity, Mathf.Clamp01(_activeFor(zone) * 0.2f)) : 0f);
        _windFactor(sv) = factor;

        if (sv.part != null)
        {
            // Particles start only when the wind is on and intensity is above 0.1, and stop only
            // when the wind is off. With the wind on but weak, systems that are already playing
            // keep playing.
            bool shouldPlay = zone.windActive && intensity > 0.1f;
            for (int i = 0; i < sv.part.Length; i++)
            {
                if (sv.part[i] == null)
                {
                    continue;
                }

                if (shouldPlay && !sv.part[i].isPlaying)
                {
                    sv.part[i].Play();
                }

                if (!zone.windActive && sv.part[i].isPlaying)
                {
                    sv.part[i].Stop();
                }
            }
        }

        // Global shader wind follows this zone: its intensity when active, 0 otherwise.
        Shader.SetGlobalFloat("GlobalWind", zone.windActive ? intensity : 0f);

        if (sv.quadRend != null)
        {
            bool visible = zone.windActive && factor > 0.01f;
            if (sv.quadRend.enabled != visible)
            {
                sv.quadRend.enabled = visible;
            }

            if (visible)
            {
                // Alpha equals the wind factor, so the overlay fades in along the ramp above.
                Material? material = sv.quadRend.sharedMaterial;
                if (material != null)
                {
                    material.SetFloat("_Alpha", factor);
                }
            }
        }
    }
}

/// <summary>
/// For spectators, after every Update the zone's observed-inside flag follows the spectated point
/// and its local-inside flag is forced false.
/// </summary>
[HarmonyPatch(typeof(WindChillZone), "Update")]
public static class SpectatorWindZoneBoundsPatch
{
    public static void Postfix(WindChillZone __instance)
    {
        try
        {
            if (__instance == null)
            {
                return;
            }

            if (!PcsrLiveRaceGate.IsWatchingOthers())
            {
                return;
            }

            bool inside = SpectatorFocus.IsInside(__instance, out _);
            __instance.observedCharacterInsideBounds = inside;
            __instance.localCharacterInsideBounds = false;
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("spectator.storm.zone")) PcsrLog.LogWarning("[PeakCSR] 观战风区范围修正异常: " + DiagOnce.Describe(ex, "spectator.storm.zone"));
        }
    }
}

/// <summary>
/// Skips FixedUpdate entirely while watching others. Otherwise, and on error, the original runs.
/// </summary>
[HarmonyPatch(typeof(WindChillZone), "FixedUpdate")]
public static class SpectatorWindZoneForcePatch
{
    public static bool Prefix()
    {
        try
        {
            return !PcsrLiveRaceGate.IsWatchingOthers();
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("spectator.storm.force")) PcsrLog.LogWarning("[PeakCSR] 观战风区受力屏蔽异常: " + DiagOnce.Describe(ex, "spectator.storm.force"));
            return true;
        }
    }
}

[HarmonyPatch(typeof(StormVisual), "LateUpdate")]
public static class SpectatorStormVisualPatch
{
    public static void Postfix(StormVisual __instance)
    {
        try
        {
            if (__instance == null)
            {
                return;
            }

            if (!PcsrLiveRaceGate.IsWatchingOthers())
            {
                return;
            }

            SpectatorStormVisual.Apply(__instance);
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("spectator.storm.visual")) PcsrLog.LogWarning("[PeakCSR] 观战风暴视觉修正异常: " + DiagOnce.Describe(ex, "spectator.storm.visual"));
        }
    }
}

/// <summary>
/// Whenever a focus point exists, replaces the culler scan. Systems closer to the focus than
/// cullDistance play and the rest stop: with cullDistance 50, a focus 30 units away plays them and
/// one 60 away stops them. Without a focus point the original scan runs.
/// </summary>
[HarmonyPatch(typeof(ParticleCuller), "Scan")]
public static class SpectatorParticleCullerPatch
{
    public static bool Prefix(ParticleCuller __instance)
    {
        try
        {
            if (__instance == null || __instance.systems == null)
            {
                return true;
            }

            if (!SpectatorFocus.TryGet(out Vector3 point))
            {
                return true;
            }

            bool near = Vector3.Distance(point, __instance.transform.position) < __instance.cullDistance;
            for (int i = 0; i < __instance.systems.Length; i++)
            {
                ParticleSystem ps = __instance.systems[i];
                if (ps == null)
                {
                    continue;
                }

                if (near && !ps.isPlaying)
                {
                    ps.Play();
                }
                else if (!near && ps.isPlaying)
                {
                    ps.Stop();
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("spectator.storm.culler")) PcsrLog.LogWarning("[PeakCSR] 观战粒子裁剪修正异常: " + DiagOnce.Describe(ex, "spectator.storm.culler"));
            return true;
        }
    }
}

/// <summary>
/// 分段打卡采集: MountainProgressHandler.CheckProgress 之后, 按新到达的进度节点记录本地分段用时。
/// 首次进入时只记基线, 之后只对严格新到达的节点打卡。
/// </summary>
[HarmonyPatch(typeof(MountainProgressHandler), "CheckProgress")]
public static class SplitCapturePatch
{
    /// <summary>
    /// Whether this run's first progress value has been taken as the baseline, and the highest
    /// progress index already recorded (-1 if none).
    /// </summary>
    private static bool _baselineCaptured;
    private static int _lastRecorded = -1;

    /// <summary>
    /// Called when progress points are rebuilt, so the next CheckProgress takes a fresh baseline.
    /// </summary>
    public static void ResetTracking()
    {
        _lastRecorded = -1;
        _baselineCaptured = false;
    }

    public static void Postfix()
    {
        try
        {
            if (!MatchCoordinator.IsCurrentCsrRun())
            {
                return;
            }

            MountainProgressHandler handler = Zorro.Core.Singleton<MountainProgressHandler>.Instance;
            if (handler == null)
            {
                return;
            }

            int reached = handler.maxProgressPointReached;
            if (reached < 0)
            {
                return;
            }

            MatchCoordinator? coordinator = MatchCoordinator.Instance;
            MatchSession? session = coordinator?.CurrentSession;
            if (session == null)
            {
                return;
            }

            RaceTimer? timer = RaceTimer.Instance;
            if (timer == null)
            {
                return;
            }

            // Only a running or finished timer gives a usable elapsed time.
            if (timer.State != TimerState.Running && timer.State != TimerState.Finished)
            {
                return;
            }

            // The first valid observation is only a baseline, so points already reached on entry
            // get no split.
            if (!_baselineCaptured)
            {
                _baselineCaptured = true;
                _lastRecorded = reached;
                return;
            }

            if (reached <= _lastRecorded)
            {
                return;
            }

            long elapsedMs = timer.CurrentElapsedMs;
            if (elapsedMs <= 0)
            {
                return;
            }

            string steamId = coordinator!.Gateway.MySteamId;
            if (string.IsNullOrEmpty(steamId))
            {
                return;
            }

            // The boundary is reached - 1 as clamped by the split table. If it cannot be clamped,
            // nothing is recorded and _lastRecorded stays, so the same points are tried again on
            // the next call.
            if (!session.Splits.TryClampProgressBoundary(reached - 1, out int boundary))
            {
                return;
            }

            int from = _lastRecorded;
            if (from < 0)
            {
                from = 0;
            }

            // Covers segments from the last recorded point up to the boundary, all with the same
            // elapsed ms. Points that were skipped over get estimated times and the boundary gets
            // the observed time. Example: last 2 and reached 5 give boundary 4 if unclamped, so
            // indices 2 and 3 are estimated and 4 is observed. With last 2 and reached 3, only
            // index 2 is observed.
            for (int index = from; index <= boundary; index++)
            {
                string key = ResolveSegmentKey(coordinator, index);
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                if (index != boundary)
                {
                    session.Splits.ObserveLocalSegmentEstimated(steamId, index, key, elapsedMs);
                }
                else
                {
                    session.Splits.ObserveLocalSegment(steamId, index, key, elapsedMs);
                }
            }

            // Updated even when every key was empty, so those points are never recorded later.
            _lastRecorded = reached;
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("split.capture")) PcsrLog.LogWarning("[PeakCSR] 分段打卡采集异常: " + DiagOnce.Describe(ex, "split.capture"));
        }
    }

    /// <summary>把进度节点绝对下标解析为专属分段键; 无可用星标则返回空串 (诚实缺口)。</summary>
    internal static string ResolveSegmentKey(MatchCoordinator? coordinator, int absoluteIndex)
    {
        try
        {
            IRankedPeakGateway? gateway = coordinator?.Gateway;
            if (gateway == null)
            {
                return "";
            }

            // A missing gateway, an index out of range or any exception gives an empty key, which
            // the caller skips.
            ProgressPointInfo[] points = gateway.GetProgressPoints();
            if (points == null || absoluteIndex < 0 || absoluteIndex >= points.Length)
            {
                return "";
            }

            return ResolveCaptureKey(points[absoluteIndex].Title);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// 打卡标题 → 分段键: 标准星标走 Normalize; 标题 "Nadir" 归入固定分段 "NADIR"。
    /// 空标题/噪点标题返回空串 (诚实缺口)。
    /// </summary>
    internal static string ResolveCaptureKey(string? raw)
    {
        // The normalized title wins. The Nadir check is only a fallback on the trimmed,
        // case-insensitive raw title, so " nadir " maps to NADIR.
        string normalized = BiomeSegmenter.NormalizeTitle(raw);
        if (!string.IsNullOrEmpty(normalized))
        {
            return normalized;
        }

        if (!string.IsNullOrEmpty(raw) && raw!.Trim().ToUpperInvariant() == "NADIR")
        {
            return "NADIR";
        }

        return "";
    }

    /// <summary>终点终止判定用的节点总数。</summary>
    internal static int ProgressPointCount(MatchCoordinator? coordinator)
    {
        // Zero when the handler or its points are missing, or when reading them throws.
        try
        {
            MountainProgressHandler? handler = Zorro.Core.Singleton<MountainProgressHandler>.Instance;
            if (handler == null || handler.progressPoints == null)
            {
                return 0;
            }

            return handler.progressPoints.Length;
        }
        catch
        {
            return 0;
        }
    }
}

/// <summary>序号跟踪复位: 配置/路线重建时丢弃打卡基线与路线跨度缓存。</summary>
[HarmonyPatch(typeof(MountainProgressHandler), "InitProgressPoints")]
public static class SplitCaptureResetPatch
{
    public static void Postfix()
    {
        // The reset runs first and outside the try, so tracking is cleared even if the session or
        // gateway calls fail.
        SplitCapturePatch.ResetTracking();
        try
        {
            MatchCoordinator? coordinator = MatchCoordinator.Instance;
            MatchSession? session = coordinator?.CurrentSession;
            session?.InvalidateRouteSpan();
            IRankedPeakGateway? gateway = coordinator?.Gateway;
            gateway?.InvalidateAnchorCache(); // 配置/路线重建即新山, 慢扫描锚点缓存随之作废重扫
        }
        catch
        {
        }
    }
}
