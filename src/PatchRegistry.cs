/*
 * Patches every class in this assembly that carries a HarmonyPatch attribute. Each class is
 * patched separately, so one failure does not stop the others. A self-check line then reports how
 * many classes succeeded and failed, with failed names and messages listed in a warning. The same
 * file holds PcsrLiveRaceGate. It is a read-only gate over the race service that tells whether the
 * current room is a PCSR room, whether the local player is spectating, and whether a participant
 * is the local player. The gate turns any exception into a negative answer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace PeakCSR
{
    /// <summary>
    /// 补丁登记册:扫描本程序集里带 [HarmonyPatch] 的类并逐个手动挂载,
    /// 单个补丁失败不影响其余补丁, 最后输出自检结果。
    /// </summary>
    public static class PatchRegistry
    {
        private static Harmony _harmony;

        public static void PatchAll(Harmony harmony)
        {
            // The instance is kept so that UnpatchSelf can later remove exactly these patches.
            _harmony = harmony;
            var ok = new List<string>();
            var fail = new List<string>();

            var assembly = typeof(PatchRegistry).Assembly;
            foreach (var type in assembly.GetTypes())
            {
                if (!HasHarmonyPatch(type)) continue;
                try
                {
                    // Patched inside its own try, so the failing class is recorded with its
                    // exception message and the loop continues.
                    harmony.CreateClassProcessor(type).Patch();
                    ok.Add(type.Name);
                }
                catch (Exception e)
                {
                    fail.Add(type.Name + " (" + e.Message + ")");
                }
            }

            PcsrLog.LogInfo("[PeakCSR] 补丁自检: 成功挂载 " + ok.Count + " 个, 失败 " + fail.Count + " 个。");
            if (fail.Count > 0)
                PcsrLog.LogWarning("[PeakCSR] 失效补丁 " + fail.Count + " 个 [" + string.Join(", ", fail.ToArray()) + "]");
        }

        public static void UnpatchSelf()
        {
            // Does nothing if PatchAll was never called.
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        private static bool HasHarmonyPatch(Type type)
        {
            // Only attributes declared on the type itself count (inherit is false). Any
            // HarmonyPatch attribute qualifies, whatever its arguments.
            foreach (var attr in type.GetCustomAttributes(false))
                if (attr is HarmonyPatch) return true;
            return false;
        }
    }

    /// <summary>
    /// 实时竞速房间判定门: 读当前房间, 判断是否为 PCSR 房、是否在旁观、参赛者是否为本机玩家。
    /// 只读, 无副作用。
    /// </summary>
    public static class PcsrLiveRaceGate
    {
        /// <summary>当前房间(没在房间里为 null)。访问异常一律按「不是」处理——读门,无副作用。</summary>
        public static RankedPeak.Services.RaceInfo CurrentRace
        {
            get
            {
                try
                {
                    var rs = RankedPeak.Services.RaceService.Instance;
                    // Null means there is no race service or no current race.
                    return rs != null ? rs.CurrentRace : null;
                }
                catch { return null; }
            }
        }

        /// <summary>当前房间是 PCSR 房: AutoEnd 字段带 CSR 魔数。</summary>
        public static bool IsPcsrRoom()
        {
            try
            {
                var rm = CurrentRace;
                // A room is PCSR when its AutoEndMs value passes the RoomMagicCodec check. No
                // race, or an exception, reads as not PCSR.
                return rm != null && RoomMagicCodec.IsCurrentCsrMagicMs(rm.AutoEndMs);
            }
            catch { return false; }
        }

        /// <summary>当前是在旁观别人的实时竞速。</summary>
        public static bool IsWatchingOthers()
        {
            try
            {
                var rs = RankedPeak.Services.RaceService.Instance;
                // Spectating counts if either the race service marks the player as a spectator or
                // the spectator service is active.
                if (rs != null && rs.IsSpectator) return true;

                var sp = RankedPeak.Live.SpectatorService.Instance;
                return sp != null && sp.Active;
            }
            catch { return false; }
        }

        /// <summary>PCSR 房间里自己在比赛(不是旁观)时为 true。</summary>
        public static bool IsRacerView()
        {
            return IsPcsrRoom() && !IsWatchingOthers();
        }

        /// <summary>是否是我自己 —— 按 SteamId 比较, 本机 SteamId 取到后缓存。</summary>
        public static bool IsSelf(RankedPeak.Services.RaceParticipant p)
        {
            try
            {
                if (p == null) return false;
                var mine = _cachedSteamId;
                // The ID is cached only once it is non-empty, so an empty result is retried on the
                // next call. Until an ID is found, no participant is treated as self.
                if (string.IsNullOrEmpty(mine)) { mine = RankedPeak.Services.SteamIdentity.GetSteamId64(); _cachedSteamId = mine; }
                if (string.IsNullOrEmpty(mine)) return false;
                return p.SteamId == mine;
            }
            catch { return false; }
        }

        private static string _cachedSteamId = "";
    }
}
