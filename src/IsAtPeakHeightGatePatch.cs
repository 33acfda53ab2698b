/*
 * Rechecks the game's peak test during CSR runs. Characters already latched as summited always
 * count as at the peak. A positive result elsewhere is kept only when the height gate passes: on a
 * summit-finish route outside Nadir, the position must reach the peak height within the tolerance.
 * Failures are turned false and reported as a hard exploit. Helper state lives in
 * SummitHeightGuard, and any exception leaves the original result.
 */
using HarmonyLib;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// CSR 跑局里的登顶高度门: 已锁存登顶的角色保持登顶;
    /// 其余命中 IsAtPeak 的位置须达到峰顶高度, 否则改判未登顶并上报。
    /// </summary>
    [HarmonyPatch(typeof(MountainProgressHandler), "IsAtPeak", typeof(Vector3))]
    public static class IsAtPeakHeightGatePatch
    {
        public static void Postfix(Vector3 position, ref bool __result)
        {
            try
            {
                if (!MatchCoordinator.IsCurrentCsrRun()) return;
                SummitHeightGuard.MarkGateAlive();
                // The owner is null when no character lies within 2 m. The result is then still
                // height-checked, but nothing is latched.
                var mover = SummitHeightGuard.FindOwner(position);
                if (mover != null && SummitHeightGuard.IsSummited(mover)) { __result = true; return; } // 已锁存登顶
                if (!__result) return;
                if (!SummitHeightGuard.HeightGateApplies()) return; // Nadir / 非登顶终点路线放行
                float peakY;
                bool pass = SummitHeightGuard.PassesHeight(position, out peakY);
                SummitHeightGuard.ProbeOnce(position, peakY, pass);
                // A passing height latches the owner, so later calls from that character return
                // true before any height check.
                if (pass) { if (mover != null) SummitHeightGuard.MarkSummited(mover, "is_at_peak_height_ok"); return; }
                __result = false;
                ExploitGuard.ReportHard("peak_below_summit_height", position,
                    "z 已越过峰顶线但高度不足, 峰顶Y=" + peakY.ToString("F0") + " 当前Y=" + position.y.ToString("F0"));
            }
            catch { /* 门异常时保持原版结果 */ }
        }
    }
}
