/*
 * Keeps the game from reacting to the disconnects practice mode causes on purpose. Going offline
 * for a practice run and coming back online both end the Photon connection, and the game's network
 * connector would treat that as a lost connection and show its disconnect modal. While at least
 * one suppression is held, a Harmony prefix skips the game's NetworkConnector.OnDisconnected.
 * SuppressDisconnectModal takes a hold and returns true only when the prefix is really installed,
 * so callers know whether the suppression took effect; ReleaseDisconnectModal gives back a hold
 * that was taken.
 */
using HarmonyLib;
using Peak.Network;
using Photon.Realtime;

namespace PeakCSR.Practice
{
    /// <summary>练习模式期间拦截游戏的断开弹窗。</summary>
    public static class PracticePhotonGuard
    {
        /// <summary>Number of suppressions currently held (navigator and launcher each hold one).</summary>
        private static int _holds;
        private static bool _missingPatchLogged;

        internal static bool Suppressing { get { return _holds > 0; } }

        /// <summary>
        /// 拦截断开弹窗。返回 true 表示拦截生效 (调用方需在结束时以 true 调用 ReleaseDisconnectModal)。
        /// </summary>
        public static bool SuppressDisconnectModal()
        {
            if (!IsPatchInstalled())
            {
                if (!_missingPatchLogged)
                {
                    _missingPatchLogged = true;
                    PcsrLog.LogWarning("[PeakCSR] 断开弹窗拦截补丁未挂载, 练习切换期间游戏可能弹出断开提示。");
                }
                return false;
            }
            _holds++;
            if (_holds == 1) PcsrLog.LogInfo("[PeakCSR] 已拦截游戏的断开弹窗 (练习模式切换网络)。");
            return true;
        }

        /// <summary>
        /// 撤掉一次拦截。heldByCaller 为调用方当初 SuppressDisconnectModal 的返回值; false 时什么也不做。
        /// </summary>
        public static void ReleaseDisconnectModal(bool heldByCaller)
        {
            if (!heldByCaller) return;
            if (_holds <= 0) return;
            _holds--;
            if (_holds == 0) PcsrLog.LogInfo("[PeakCSR] 已恢复游戏的断开弹窗。");
        }

        /// <summary>
        /// True when this file's prefix is among the patches on NetworkConnector.OnDisconnected.
        /// </summary>
        private static bool IsPatchInstalled()
        {
            try
            {
                var target = AccessTools.Method(typeof(NetworkConnector), "OnDisconnected");
                if (target == null) return false;
                Patches info = Harmony.GetPatchInfo(target);
                if (info == null) return false;
                foreach (Patch p in info.Prefixes)
                {
                    if (p.PatchMethod != null && p.PatchMethod.DeclaringType == typeof(PracticeDisconnectModalPatch)) return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(NetworkConnector), "OnDisconnected")]
    public static class PracticeDisconnectModalPatch
    {
        /// <summary>
        /// Returning false skips the game's disconnect handling (and its modal) while a
        /// suppression is held; otherwise the original runs.
        /// </summary>
        public static bool Prefix(DisconnectCause cause)
        {
            if (!PracticePhotonGuard.Suppressing) return true;
            PcsrLog.LogInfo("[PeakCSR] 练习模式切换网络, 已跳过游戏的断开处理 (" + cause + ")。");
            return false;
        }
    }
}
