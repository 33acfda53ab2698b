/*
 * Two static markers of a practice run. PracticeRunFlag says a practice run is active: while it is
 * set, the storage, report and leave prefixes keep the run out of the race add-on's records, and
 * ranked checks (room ownership, Photon disconnect voiding, live-race isolation) stand aside.
 * PracticeRunGate is the latch that binds the practice run to the level scene being launched; the
 * launcher waits for exactly that scene and gives up if the gate is disarmed meanwhile. The
 * launcher arms both; the orchestrator and the coordinator release them when practice ends, fails
 * or hands over to a ranked match.
 */
using UnityEngine;

namespace PeakCSR.Practice
{
    /// <summary>练习进行中标志 (静态, 跨场景)。</summary>
    public static class PracticeRunFlag
    {
        private static bool _active;
        private static float _armedAt = -1f;

        /// <summary>练习局进行中。</summary>
        public static bool IsActive { get { return _active; } }

        /// <summary>启动练习局时置位 (重复置位无效果)。</summary>
        public static void Arm()
        {
            if (_active) return;
            _active = true;
            _armedAt = Time.realtimeSinceStartup;
            PcsrLog.LogInfo("[PeakCSR] 练习标志已置位: 本局成绩不写入存档、不上报。");
        }

        /// <summary>练习结束 / 失败 / 交棒时释放 (重复释放无效果)。</summary>
        public static void Release()
        {
            if (!_active) return;
            _active = false;
            float held = _armedAt >= 0f ? Time.realtimeSinceStartup - _armedAt : 0f;
            _armedAt = -1f;
            PcsrLog.LogInfo("[PeakCSR] 练习标志已释放 (持续 " + held.ToString("F1") + "s)。");
        }
    }

    /// <summary>练习门闩: 把练习局绑定到正在启动的关卡场景。</summary>
    public static class PracticeRunGate
    {
        /// <summary>Empty while disarmed.</summary>
        private static string _sceneName = "";

        /// <summary>绑定到练习关卡场景。</summary>
        public static void Arm(string sceneName)
        {
            _sceneName = sceneName ?? "";
            PcsrLog.LogInfo("[PeakCSR] 练习门闩已挂上: " + _sceneName);
        }

        /// <summary>门闩仍挂在该场景上。</summary>
        public static bool IsArmedFor(string sceneName)
        {
            return _sceneName.Length > 0 && string.Equals(_sceneName, sceneName, System.StringComparison.Ordinal);
        }

        /// <summary>解除门闩 (重复解除无效果)。</summary>
        public static void Disarm()
        {
            if (_sceneName.Length == 0) return;
            PcsrLog.LogInfo("[PeakCSR] 练习门闩已解除: " + _sceneName);
            _sceneName = "";
        }
    }
}
