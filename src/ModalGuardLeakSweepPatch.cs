/*
 * Clears stuck modal state that would keep chat keys locked. When no modal is open, a light sweep
 * resets the text-input flag, and a full sweep also resets the key-capture flag. Full sweeps run
 * when spectating stops or is left. A light sweep runs from the chat overlay's Update at most once
 * per second, and only while racing in a PCSR room. The first clearing logs a single warning. The
 * modal open count is also read by reflection, and changes are logged between spectator events.
 */
using System;
using HarmonyLib;
using RankedPeak.Ui;
using RankedPeak.Ui.Native;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// 对话框状态残留兜底: 没有模态打开时, 清掉残留的文本输入 / 按键捕获旗标,
    /// 避免聊天按键被一直锁死。
    /// </summary>
    internal static class ModalGuardLeak
    {
        /// <summary>
        /// A realtimeSinceStartup timestamp. Tick skips work until this time is reached.
        /// </summary>
        static float _nextCheck;
        /// <summary>
        /// Set by the first Warn and never cleared, not even by Reset, so the warning appears once
        /// per process.
        /// </summary>
        static bool _warned;

        static bool ClearTextInput(string why)
        {
            if (!ModalGuard.TextInputActive) return false;
            // The flag is left set while the live chat overlay reports typing, so an active chat
            // entry is not cut off.
            if (LiveChatOverlay.TypingActive) return false;
            ModalGuard.TextInputActive = false;
            Warn(why + "/文本输入");
            return true;
        }

        static bool ClearKeyCapture(string why)
        {
            if (!ModalGuard.CapturingKey) return false;
            ModalGuard.CapturingKey = false;
            Warn(why + "/按键捕获");
            return true;
        }

        static void Warn(string why)
        {
            if (_warned) return;
            _warned = true;
            PcsrLog.LogWarning("[PeakCSR] 对话框状态残留已清理 (" + why + "), 聊天按键恢复正常。");
        }

        public static void SweepLight(string why)
        {
            try
            {
                // Both sweeps do nothing while any modal is open, because the flags may then be in
                // real use.
                if (ModalGuard.AnyOpen) return;
                ClearTextInput(why);
            }
            catch (Exception e) { if (DiagOnce.First("modalg.leak")) PcsrLog.LogWarning("[PeakCSR] 对话框状态清理异常: " + DiagOnce.Describe(e, "modalg.leak")); }
        }

        public static void SweepFull(string why)
        {
            try
            {
                if (ModalGuard.AnyOpen) return;
                ClearTextInput(why);
                ClearKeyCapture(why);
            }
            catch (Exception e) { if (DiagOnce.First("modalg.leak.full")) PcsrLog.LogWarning("[PeakCSR] 对话框状态彻底清理异常: " + DiagOnce.Describe(e, "modalg.leak.full")); }
        }

        /// <summary>
        /// -1 means there is no baseline yet. The first reading after start or Reset only records
        /// the count and logs nothing.
        /// </summary>
        static int _lastOpenCount = -1;

        public static void NoteOpenCount(string where)
        {
            try
            {
                // _openCount is a private field of ModalGuard read by reflection. If the read
                // fails, the catch leaves the baseline unchanged.
                int now = Traverse.Create(typeof(ModalGuard)).Field("_openCount").GetValue<int>();
                if (_lastOpenCount >= 0 && now != _lastOpenCount)
                    PcsrLog.LogInfo("[PeakCSR] 模态计数 " + _lastOpenCount + " -> " + now + " (" + where + ")。");
                _lastOpenCount = now;
            }
            catch { }
        }

        public static void Reset()
        {
            _lastOpenCount = -1;
            _nextCheck = 0f;
        }

        public static void Tick(string why)
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextCheck) return;
            // For example, a call at 10.3 s sets the next check to 11.3 s. Sweeps therefore run at
            // most once a second, however often Update fires.
            _nextCheck = now + 1f;
            SweepLight(why);
        }
    }

    /// <summary>观战结束: 彻底清理对话框状态残留并记录模态计数。</summary>
    [HarmonyPatch(typeof(RankedPeak.Live.SpectatorService), "StopWatching")]
    public static class ModalGuardSpectatorStopPatch
    {
        public static void Postfix()
        {
            ModalGuardLeak.SweepFull("观战结束");
            ModalGuardLeak.NoteOpenCount("观战结束");
        }
    }

    /// <summary>离开观战回主菜单: 彻底清理对话框状态残留并重置跟踪。</summary>
    [HarmonyPatch(typeof(RankedPeak.Live.SpectatorService), "LeaveToMainMenu")]
    public static class ModalGuardSpectatorLeavePatch
    {
        public static void Postfix()
        {
            ModalGuardLeak.SweepFull("离开观战");
            // Reset clears the count baseline and the throttle, so the next open count only starts
            // a new baseline.
            ModalGuardLeak.Reset();
        }
    }

    /// <summary>
    /// 局内巡检: PCSR 房间里、自己在比赛(不是旁观)时, 每秒至多一次轻量清理残留的文本输入旗标。
    /// </summary>
    [HarmonyPatch(typeof(LiveChatOverlay), "Update")]
    public static class ModalGuardChatTickPatch
    {
        public static void Postfix()
        {
            try
            {
                if (!PcsrLiveRaceGate.IsPcsrRoom()) return;
                if (!PcsrLiveRaceGate.IsRacerView()) return;
                ModalGuardLeak.Tick("局内巡检");
            }
            catch (Exception e)
            {
                if (DiagOnce.First("modalg.tick")) PcsrLog.LogWarning("[PeakCSR] 对话框巡检异常: " + DiagOnce.Describe(e, "modalg.tick"));
            }
        }
    }
}
