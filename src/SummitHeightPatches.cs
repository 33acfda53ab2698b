/*
 * Rejects mini-run summit finishes reached well below the peak, and remembers characters that
 * finished at a valid height. For the local character on the summit finish route outside Nadir,
 * the CheckWinCondition prefix forces a false result when the character is more than 250 units
 * below the peak Y. Both the prefix and the postfix mark the character as summited once the height
 * holds, so later calls skip the check. After CharacterStats.Win, a fallback reports a win by a
 * local character that was never marked. The marks are cleared when a MountainProgressHandler
 * initialises its progress points for the first time.
 */
using HarmonyLib;
using UnityEngine;

namespace PeakCSR
{
    // 迷你跑顶峰完赛的高度闸门。
    //
    // SummitLatchPatch.Prefix — 迷你跑顶峰完赛路线上, 本机高度低于峰顶 Y 减 250m 时
    //   让 CheckWinCondition 返回 false 并上报; 达标则记下已通过高度判定。
    // SummitLatchPatch.Postfix — 原判完赛且高度达标时记下已通过高度判定。
    [HarmonyPatch(typeof(Character), "CheckWinCondition", new[] { typeof(Character) })]
    public static class SummitLatchPatch
    {
        // Returning false skips the original CheckWinCondition with __result forced to false.
        // Returning true lets the original decide.
        public static bool Prefix(Character c, ref bool __result)
        {
            try
            {
                if (!MatchCoordinator.IsCurrentCsrRun()) return true;   // 非排位: 不动
                if (c == null || c.data == null) return true;
                if (!c.IsLocal) return true;                            // 只管本机
                if (SummitHeightGuard.IsSummited(c)) return true;       // 已通过: 原判不动
                if (!RunSettings.isMiniRun) return true;                // 非迷你跑: 不动
                if (SummitHeightGuard.IsInNadir()) return true;         // Nadir 内的完赛路线: 不动
                if (!SummitHeightGuard.IsSummitFinishRoute()) return true; // 非顶峰完赛路线: 不动
                if (c.data.dead) return true;                           // 已死亡: 不在此处理

                // With no peak reference the character is marked summited. Neither this check nor
                // the Win fallback will then report it.
                if (!SummitHeightGuard.TryGetPeakY(out float peakY))
                {
                    // 拿不到峰顶参考高度: 放行, 不作废
                    SummitHeightGuard.MarkSummited(c, "minirun_no_peak_reference");
                    return true;
                }

                // Example: peakY = 1200 gives a threshold of 950. Center.y = 960 passes, and 940
                // fails.
                bool heightOk = c.Center.y >= peakY - SummitHeightGuard.HeightTolerance;
                SummitHeightGuard.ProbeOnce(c.Center, peakY, heightOk);
                if (heightOk)
                {
                    SummitHeightGuard.MarkSummited(c, "minirun_summit_height_ok");
                    return true;
                }

                __result = false; // 高度不足: 完赛判定不成立
                ExploitGuard.ReportHard("peak_below_summit_height", c.Center,
                    $"迷你跑顶峰路线: 高度不足, 峰顶Y={peakY:F0} 当前Y={c.Center.y:F0}");
                return false;
            }
            catch { return true; }
        }

        // Acts only when the original reported a win. It uses HeightGateApplies in place of the
        // prefix's mini-run, Nadir and route checks. It only marks the character and never changes
        // __result.
        public static void Postfix(Character c, ref bool __result)
        {
            try
            {
                if (!__result) return;
                if (!MatchCoordinator.IsCurrentCsrRun()) return;
                if (c == null || c.data == null) return;
                if (!c.IsLocal) return;
                if (SummitHeightGuard.IsSummited(c)) return;
                if (!SummitHeightGuard.HeightGateApplies()) return;

                if (!SummitHeightGuard.TryGetPeakY(out float peakY))
                {
                    SummitHeightGuard.MarkSummited(c, "no_peak_reference");
                    return;
                }
                // A win below the threshold leaves the character unmarked, so the Win fallback
                // reports it.
                if (c.Center.y >= peakY - SummitHeightGuard.HeightTolerance)
                    SummitHeightGuard.MarkSummited(c, "height_ok");
            }
            catch { }
        }
    }

    // 登顶完赛兜底: CharacterStats.Win 之后, 若本机从未在合法高度通过判定且高度闸门适用, 上报并作废本局。
    [HarmonyPatch(typeof(CharacterStats), "Win")]
    public static class SummitWinHeightFallbackPatch
    {
        private static AccessTools.FieldRef<CharacterStats, Character> _character;
        private static bool _fieldFailed = false;

        /// <summary>
        /// Only reports; the win itself is not changed here.
        /// </summary>
        public static void Postfix(CharacterStats __instance)
        {
            try
            {
                if (!MatchCoordinator.IsCurrentCsrRun()) return;
                if (!SummitHeightGuard.GateAlive) return;
                if (__instance == null) return;
                var ch = ResolveCharacter(__instance);
                if (ch == null || !ch.IsLocal) return;
                if (SummitHeightGuard.IsSummited(ch)) return;
                if (!SummitHeightGuard.HeightGateApplies()) return;
                ExploitGuard.ReportHard("peak_summit_height_unlatch", ch.Center,
                    "登顶完赛但从未在合法高度通过判定, 已作废本局");
            }
            catch { }
        }

        private static Character ResolveCharacter(CharacterStats instance)
        {
            // Same lazy accessor as the play-dead patch. The first failure disables this fallback
            // for the rest of the process.
            if (_fieldFailed) return null;
            try
            {
                if (_character == null)
                    _character = AccessTools.FieldRefAccess<CharacterStats, Character>("character");
                return _character?.Invoke(instance);
            }
            catch (System.Exception e)
            {
                _fieldFailed = true;
                PcsrLog.LogWarning($"[PeakCSR] 登顶兜底补丁取不到角色字段, 已停用: {e.Message}");
                return null;
            }
        }
    }

    // 单局重置: MountainProgressHandler 首次初始化进度点时重置高度闸门状态。
    [HarmonyPatch(typeof(MountainProgressHandler), "InitProgressPoints")]
    public static class SummitHeightGuardResetPatch
    {
        private static AccessTools.FieldRef<MountainProgressHandler, bool> _initialized;
        private static bool _fieldFailed = false;

        /// <summary>
        /// __state carries the initialised flag from prefix to postfix. It is read before the
        /// original can set the flag.
        /// </summary>
        public static void Prefix(MountainProgressHandler __instance, out bool __state)
        {
            __state = true; // 取不到字段 → 按 "已初始化" 论, 不重置
            if (_fieldFailed) return;
            try
            {
                if (_initialized == null)
                    _initialized = AccessTools.FieldRefAccess<MountainProgressHandler, bool>("_isInitialized");
                if (_initialized != null) __state = _initialized(__instance);
            }
            catch (System.Exception e)
            {
                _fieldFailed = true;
                PcsrLog.LogWarning($"[PeakCSR] 登顶闸门重置钩子取不到初始化字段, 已停用: {e.Message}");
            }
        }

        public static void Postfix(bool __state)
        {
            // Reset runs only when the flag was false before this call. So only the first
            // InitProgressPoints call on each handler clears the marks.
            if (__state) return; // 已初始化过 (重复调用), 不重置
            SummitHeightGuard.Reset();
        }
    }
}
