/*
 * Stores the summit height state used by the peak test patch. It finds the peak height once per
 * run, preferring the progress point titled PEAK and otherwise taking the last point, and caches
 * it. A position passes when it is no more than the tolerance below that height. Valid summits are
 * latched per character, keyed by Photon view ID or instance ID. The module also decides whether
 * the gate applies at all: off in Nadir and on routes that do not end at a summit. Reset clears
 * all per-run state and must be called between runs.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakCSR
{
    /// <summary>
    /// 登顶高度自检: IsAtPeak 命中后用峰顶高度复核, 防止低位越过峰顶线被误判登顶。
    /// 合法登顶按角色锁存。
    /// </summary>
    public static class SummitHeightGuard
    {
        /// <summary>允许低于峰顶点的裕量。</summary>
        public const float HeightTolerance = 250f;

        // 峰顶高度首次有效取值后缓存。
        static float _peakY;
        /// <summary>
        /// The cache holds only after a successful lookup. A failed lookup is not cached and is
        /// tried again on the next call.
        /// </summary>
        static bool _peakYValid;

        /// <summary>登顶锁存: 按 Photon ViewID(无则实例 ID)登记合法登顶者。</summary>
        static readonly Dictionary<int, bool> _summited = new Dictionary<int, bool>();

        /// <summary>探针一局各记一次通过 / 拒绝。</summary>
        static bool _probePassLogged;
        static bool _probeFailLogged;

        /// <summary>本局 IsAtPeak 高度门是否真的执行过。</summary>
        static bool _gateAlive;

        public static void Reset()
        {
            _summited.Clear();
            _probePassLogged = false;
            _probeFailLogged = false;
            _peakY = 0f;
            _peakYValid = false;
            _gateAlive = false;
        }

        public static bool GateAlive { get { return _gateAlive; } }
        public static void MarkGateAlive() { _gateAlive = true; }

        static int KeyOf(Character c)
        {
            try
            {
                // The Photon view ID is used when a view exists. Otherwise, or if reading it
                // throws, the Unity instance ID is used.
                if (c.photonView != null) return c.photonView.ViewID;
            }
            catch { }
            return c.GetInstanceID();
        }

        public static bool IsSummited(Character c)
        {
            if (c == null) return false;
            bool v;
            return _summited.TryGetValue(KeyOf(c), out v) && v;
        }

        public static void MarkSummited(Character c, string reason)
        {
            if (c == null) return;
            var key = KeyOf(c);
            // The first latch wins. Repeat calls neither overwrite it nor log again.
            if (_summited.ContainsKey(key)) return;
            _summited[key] = true;
            PcsrLog.LogInfo("[PeakCSR] 合法登顶已锁存 (" + reason + ")。");
        }

        /// <summary>把 IsAtPeak 传入的 position 对应到 Character.AllCharacters 里最近的角色, 按 Center 匹配, 容差 2m。</summary>
        public static Character FindOwner(Vector3 position)
        {
            try
            {
                var all = Character.AllCharacters;
                if (all == null) return null;
                Character best = null;
                // 4 is the squared 2 m radius. A character 1.5 m away gives 2.25 and is taken, and
                // one 2.1 m away gives 4.41 and is ignored. The nearest match wins.
                float bestDistSqr = 4f;
                for (int i = 0; i < all.Count; i++)
                {
                    var c = all[i];
                    if (c == null || c.data == null) continue;
                    float tryDistSqr = (c.Center - position).sqrMagnitude;
                    if (tryDistSqr < bestDistSqr) { bestDistSqr = tryDistSqr; best = c; }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>当前路线的终点是否为登顶; 拿不到路线锚点时按站数推断。</summary>
        public static bool IsSummitFinishRoute()
        {
            try
            {
                int nadir = 0;
                // The setting is read only in a mini-run and then increased by one. A full run
                // keeps nadir at 0.
                if (RunSettings.isMiniRun) nadir = RunSettings.GetValue((RunSettings.SETTINGTYPE)10050, false) + 1;
                // When no anchors are available, nadir values 1 to 3 count as non-summit routes.
                // Anything else, including 0 for a full run, counts as a summit route.
                bool fallback = nadir <= 0 || nadir >= 4;
                var coordinator = MatchCoordinator.Instance;
                var gateway = coordinator != null ? coordinator.Gateway : null;
                if (gateway == null) return fallback;
                if (!gateway.TryGetRouteAnchors(nadir, out var anchors)) return fallback;
                if (anchors == null || anchors.Length == 0) return fallback;
                // Only the last anchor, the finish, decides the result. An exception here returns
                // false and turns the gate off.
                return anchors[anchors.Length - 1].IsSummit;
            }
            catch { return false; }
        }

        public static bool HeightGateApplies()
        {
            try
            {
                // Nadir is checked first. If either check throws, the catch returns true and the
                // gate stays on.
                if (IsInNadir()) return false;
                return IsSummitFinishRoute();
            }
            catch { return true; }
        }

        /// <summary>Nadir 里 IsAtPeak 合法返回 true, 高度门必须放行。</summary>
        public static bool IsInNadir()
        {
            try
            {
                var mh = Zorro.Core.Singleton<MapHandler>.Instance;
                return mh != null && mh.inNadir;
            }
            catch { return false; }
        }

        public static bool TryGetPeakY(out float peakY)
        {
            peakY = _peakY;
            if (_peakYValid) return true;
            try
            {
                var mph = Singleton<MountainProgressHandler>.Instance;
                if (mph == null || mph.progressPoints == null) return false;
                var pts = mph.progressPoints;
                if (pts.Length == 0) return false;
                // 优先取标题为 PEAK 的进度点。
                float found = float.MinValue;
                for (int i = 0; i < pts.Length; i++)
                {
                    var pt = pts[i]; if (pt == null || pt.transform == null) continue;
                    // The title is normalized, then compared exactly and case-sensitively with
                    // "PEAK". The first match ends the loop.
                    if (string.Equals(BiomeSegmenter.NormalizeTitle(pt.title), "PEAK", System.StringComparison.Ordinal)) { found = pt.transform.position.y; break; }
                }
                // 没有 PEAK 标题时退回最后一个进度点。
                if (found == float.MinValue)
                {
                    var fallback = pts[pts.Length - 1];
                    if (fallback == null || fallback.transform == null) return false;
                    // If the last point is null or has no transform, the lookup fails and will be
                    // retried on the next call.
                    found = fallback.transform.position.y;
                }
                if (found == float.MinValue) return false;
                _peakY = found; _peakYValid = true; peakY = found;
                return true;
            }
            catch { return false; }
        }

        /// <summary>true = 高度达标（或拿不到峰顶高度 -> 放行兜底）。</summary>
        public static bool PassesHeight(Vector3 position, out float peakY)
        {
            peakY = 0f;
            // If the peak height is unknown, the position passes, and peakY is reported as the
            // cached or default value.
            if (!TryGetPeakY(out peakY)) return true;
            // With peakY 1200 the threshold is 950, so y 960 passes and y 940 fails.
            return position.y >= peakY - HeightTolerance;
        }

        /// <summary>一局一次的登顶探针日志(通过 / 拒绝各一次)。</summary>
        public static void ProbeOnce(Vector3 position, float peakY, bool pass)
        {
            // A pass and a fail are each logged once per run. Reset re-enables both.
            if (pass ? _probePassLogged : _probeFailLogged) return;
            if (pass) _probePassLogged = true; else _probeFailLogged = true;
            PcsrLog.LogInfo("[PeakCSR] 登顶探针(" + (pass ? "通过" : "拒绝") +
                "): 坐标Y=" + position.y.ToString("F1") + " 峰顶点Y=" + peakY.ToString("F1")
                + " 差=" + (position.y - peakY).ToString("F1") + " 闸门=" + (peakY - HeightTolerance).ToString("F1"));
        }
    }
}
