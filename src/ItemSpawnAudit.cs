/*
 * Watches the PhotonView lists returned by three game spawn methods through Harmony postfixes and
 * checks each spawned object's name against the version's vanilla item baseline. For each batch,
 * ItemSpawnAuditCaller walks the current stack to decide who started the spawn. It returns null
 * when a game-assembly frame comes first; otherwise it returns a "Type.Method [Assembly]" label
 * for the first frame outside this plugin and the skipped engine, SDK and framework code. Observe
 * acts only in the racer view or a PCSR match, and sorts each suspicious name into foreign
 * injection, in-match game-spawned anomaly, or a plain log line. Samples are capped and
 * deduplicated per match through VanillaItemBaseline.MarkReported, and Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using RankedPeak;
using RankedPeak.Services;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// 道具生成审计。
    ///
    /// 在游戏的生成入口 (Spawner.SpawnItems / Spawner.TrySpawnItems /
    /// SingleItemSpawner.TrySpawnItems) 的返回值上看生成出来的道具名字,
    /// 与当前游戏版本的原版基线比对, 并按调用方所属程序集区分本体与外来程序集。
    /// 只记账和写日志。
    /// </summary>
    public static class ItemSpawnAudit
    {
        /// <summary>
        /// Foreign-spawned sample names: at most MaxSamples entries, each cut to MaxNameLength
        /// characters.
        /// </summary>
        private static readonly List<string> _samples = new List<string>();
        private const int MaxSamples = 16;
        private const int MaxNameLength = 48;
        /// <summary>
        /// Set on every foreign suspicious spawn, even when no sample is added because the name was
        /// already reported or the list is full.
        /// </summary>
        private static bool _foreignInjected;
        // 比赛中由游戏本体生成的基线外道具。只记账、不判定。
        private static bool _peerAnomaly;
        private static readonly List<string> _peerSamples = new List<string>();

        public static void Reset()
        {
            _samples.Clear();
            _foreignInjected = false;
            _peerSamples.Clear();
            _peerAnomaly = false;
            VanillaItemBaseline.ResetReported();
        }

        /// <summary>
        /// 本局里有没有外来程序集生成过一个基线清单里查不到的道具。
        /// </summary>
        public static bool ForeignInjected => _foreignInjected;

        /// <summary>
        /// True only when the flag is set and at least one sample was kept.
        /// </summary>
        public static bool HasEvidence => _samples.Count > 0 && _foreignInjected;

        // 本局比赛中有没有见到过由游戏本体生成的基线外道具。
        public static bool HasPeerAnomaly => _peerAnomaly;

        public static string[] GetPeerSamples()
        {
            // Returns a copy, so callers cannot change the stored samples.
            return _peerSamples.Count == 0 ? new string[0] : _peerSamples.ToArray();
        }

        private static void RecordPeerSample(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            // Set before deduplication, so a repeated name still marks the anomaly.
            _peerAnomaly = true;
            // MarkReported is shared by every path here, so a name already reported by one path is
            // not recorded by another in the same match.
            if (!VanillaItemBaseline.MarkReported(name)) return; // 本局同名只记一次
            if (_peerSamples.Count >= MaxSamples) return;
            if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);
            _peerSamples.Add(name);
            PcsrLog.LogWarning("[PeakCSR] 对局中收到基线外的同步道具: " + name + " (来源为游戏本体, 疑似被人刷进来)");
        }

        public static string[] GetSamples()
        {
            return _samples.Count == 0 ? new string[0] : _samples.ToArray();
        }

        public static void Observe(string rawName, string foreignCaller)
        {
            if (string.IsNullOrEmpty(rawName)) return;
            bool racerView = PcsrLiveRaceGate.IsRacerView();
            // The match check runs only outside the racer view, so in the racer view game-spawned
            // unknown names reach the info log, not the peer samples.
            bool pcsrMatch = !racerView && IsInsidePcsrMatch();
            if (!racerView && !pcsrMatch) return;

            string normalized = VanillaItemBaseline.Normalize(rawName);
            if (normalized.Length == 0) return;

            if (!LooksLikeItem(normalized)) return;

            string gameVersion = "";
            try { gameVersion = MapCatalog.GameVersion ?? ""; }
            catch { }

            List<string> unknown;
            VanillaItemBaseline.Verdict verdict =
                VanillaItemBaseline.Check(gameVersion, new[] { normalized }, out unknown);
            if (verdict == VanillaItemBaseline.Verdict.Unavailable) return;
            // Unavailable and Clean both end here; only Suspicious continues.
            if (verdict != VanillaItemBaseline.Verdict.Suspicious) return;

            // A null or empty caller means a game frame was reached first or no frame could be
            // attributed.
            if (string.IsNullOrEmpty(foreignCaller))
            {
                if (pcsrMatch)
                {
                    RecordPeerSample(normalized);
                    return;
                }
                // 版本基线只是一张可能过时的表, "不在表里"本身不能当作注入的证据。
                if (VanillaItemBaseline.MarkReported(normalized))
                    PcsrLog.LogInfo("[PeakCSR] 未在基线中的道具 (来源为本体, 不判定): " + normalized);
                return;
            }

            // 外来程序集生成。
            _foreignInjected = true;

            // MarkReported runs first, so a name that arrives while the sample list is full is
            // marked and never added later.
            if (VanillaItemBaseline.MarkReported(normalized) && _samples.Count < MaxSamples)
            {
                string sample = normalized.Length > MaxNameLength
                    ? normalized.Substring(0, MaxNameLength)
                    : normalized;
                _samples.Add(sample);
                PcsrLog.LogWarning("[PeakCSR] 检测到外来程序集生成的原版清单外道具: "
                    + sample + " (调用方: " + foreignCaller + ")");
            }
        }

        // 当前是否处在 PCSR 比赛中。
        private static bool IsInsidePcsrMatch()
        {
            try { return MatchCoordinator.IsCurrentPeakCsrMatch(); }
            catch { return false; }
        }

        // 名字里带 FakeItem 的一律不当作道具。
        private static bool LooksLikeItem(string name)
        {
            // Case-insensitive match, so "fakeitem" anywhere in the name also excludes it.
            if (name.IndexOf("FakeItem", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }
    }

    /// <summary>
    /// Spawner.SpawnItems 的返回值审计。调用方按方法所属程序集归类。
    /// </summary>
    [HarmonyPatch(typeof(Spawner), "SpawnItems")]
    public static class ItemSpawnAuditSpawnerPatch
    {
        // 只读返回的 PhotonView 列表, 不改返回值。
        public static void Postfix(List<PhotonView> __result)
        {
            try
            {
                if (__result == null || __result.Count == 0) return;
                // The caller is resolved once per batch; the stack walk starts inside this
                // postfix.
                string caller = ItemSpawnAuditCaller.Resolve();
                for (int i = 0; i < __result.Count; i++)
                {
                    PhotonView pv = __result[i];
                    if (pv == null) continue;
                    // A missing GameObject passes "", which Observe ignores.
                    ItemSpawnAudit.Observe(pv.gameObject != null ? pv.gameObject.name : "", caller);
                }
            }
            catch { }
        }
    }

    /// <summary>单物品生成器的返回值审计。</summary>
    [HarmonyPatch(typeof(SingleItemSpawner), "TrySpawnItems")]
    public static class ItemSpawnAuditSinglePatch
    {
        public static void Postfix(List<PhotonView> __result)
        {
            // Shares the collector with the Spawner.TrySpawnItems patch; both skip null views and
            // null GameObjects.
            ItemSpawnAuditCollector.Consume(__result);
        }
    }

    /// <summary>
    /// Spawner.TrySpawnItems 的返回值审计。只读它的返回值, 不写、不改。
    /// </summary>
    [HarmonyPatch(typeof(Spawner), "TrySpawnItems")]
    public static class ItemSpawnAuditSpawnerTryPatch
    {
        public static void Postfix(List<PhotonView> __result)
        {
            ItemSpawnAuditCollector.Consume(__result);
        }
    }

    internal static class ItemSpawnAuditCollector
    {
        public static void Consume(List<PhotonView> views)
        {
            try
            {
                if (views == null || views.Count == 0) return;
                string caller = ItemSpawnAuditCaller.Resolve();
                for (int i = 0; i < views.Count; i++)
                {
                    PhotonView pv = views[i];
                    if (pv == null) continue;
                    if (pv.gameObject == null) continue;
                    ItemSpawnAudit.Observe(pv.gameObject.name, caller);
                }
            }
            catch { }
        }
    }

    internal static class ItemSpawnAuditCaller
    {
        // 游戏本体程序集与本插件自身的帧不算外来调用方。
        private static Assembly _gameAssembly;
        private static Assembly _selfAssembly;

        public static string Resolve()
        {
            try
            {
                // The game assembly is taken as the one that defines Character; both assemblies
                // are cached after the first call.
                if (_gameAssembly == null) _gameAssembly = typeof(Character).Assembly;
                if (_selfAssembly == null) _selfAssembly = typeof(ItemSpawnAuditCaller).Assembly;

                // 不取文件名行号, 归类只要方法所属类型。
                StackTrace st = new StackTrace(false);
                int n = st.FrameCount;
                // Frames run innermost first, so the first frame that is not skipped decides the
                // result.
                for (int i = 0; i < n; i++)
                {
                    StackFrame f = st.GetFrame(i);
                    MethodBase m = f != null ? f.GetMethod() : null;
                    Type t = m != null ? m.DeclaringType : null;
                    if (m == null || t == null) continue;
                    Assembly asm = t.Assembly;
                    // A game frame closer than any foreign frame wins, even if a foreign assembly
                    // appears further out.
                    if (asm == _gameAssembly)
                    {
                        // 游戏本体自己发起的生成不算外来。
                        return null;
                    }
                    if (asm == _selfAssembly) continue;
                    if (IsIgnored(t, asm)) continue;

                    string name = m.Name;
                    // 迭代器 MoveNext 回退到声明方法名。
                    if (name == "MoveNext" && t.Name.StartsWith("<", StringComparison.Ordinal))
                    {
                        int gt = t.Name.IndexOf('>');
                        name = gt > 1 ? t.Name.Substring(1, gt - 1) : t.Name;
                    }
                    // 嵌套类型回退到外层类型名。
                    string caller = (t.DeclaringType ?? t).Name;
                    return caller + "." + name + " [" + asm.GetName().Name + "]";
                }
                // If every frame was skipped, the spawn is treated as coming from the game.
                return null;
            }
            catch
            {
                return null;
            }
        }

        // 只挡引擎 / SDK / 框架前缀。
        private static bool IsIgnored(Type type, Assembly asm)
        {
            // Namespace checks skip these types in any assembly, while the assembly-name prefixes
            // below skip whole assemblies. "System" also covers System.Core and similar names.
            string ns = type.Namespace ?? "";
            if (ns.StartsWith("HarmonyLib", StringComparison.Ordinal)) return true;
            if (ns.StartsWith("Photon", StringComparison.Ordinal)) return true;
            if (ns.StartsWith("ExitGames", StringComparison.Ordinal)) return true;

            string an = asm.GetName().Name ?? "";
            if (an.StartsWith("UnityEngine", StringComparison.Ordinal)) return true;
            if (an.StartsWith("Unity.", StringComparison.Ordinal)) return true;
            if (an.StartsWith("Photon", StringComparison.Ordinal)) return true;
            if (an.StartsWith("mscorlib", StringComparison.Ordinal)) return true;
            if (an.StartsWith("System", StringComparison.Ordinal)) return true;
            if (an.StartsWith("0Harmony", StringComparison.Ordinal)) return true;
            if (an.StartsWith("BepInEx", StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
