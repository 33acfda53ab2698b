/*
 * Decides whether the loaded BepInEx plugins all appear on the RANKED allowlist, caching the
 * verdict until Invalidate is called. Tick polls the allowlist size once a second and invalidates
 * whenever the size changes, so a list that arrives late forces a fresh verdict.
 * TryGetLocalViolations collects the plugin list once per process and passes it to
 * ModSetGuard.TryEvaluate with ModAllowlistService.IsAllowed and a Ready or NotReady state; it
 * then logs the outcome and caches the violations and whether a verdict was possible.
 * EncodeLocalViolations and HasConfirmedViolations build on it. Assemblies in the plugin folder
 * with no matching plugin GUID are only logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using RankedPeak.Services;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// 每局对比已加载插件集合与 RANKED 白名单。
    ///
    /// 插件清单取自 ModInventory.GetMods(), 白名单查 ModAllowlistService.IsAllowed。
    /// 白名单从未读到过时本局不作判定。
    /// </summary>
    public static class ModGateService
    {
        // 白名单是否曾经读到过条目, 以及最近一次读到的条目数。
        private static bool _allowlistEverLoaded;
        /// <summary>
        /// The most recent size read by Tick, exposed as AllowlistCount.
        /// </summary>
        private static int _allowlistLastCount;
        /// <summary>
        /// Never reset, so plugins and guidless assemblies are collected at most once.
        /// </summary>
        private static bool _collected;
        /// <summary>
        /// Cleared by Invalidate, which forces the next query to evaluate again.
        /// </summary>
        private static bool _evaluated;

        // 上次判定时的白名单条目数; 条目数变化就重判。
        private static int _lastEvaluatedAllowlistCount = -1;
        private static List<ModEntry> _loadedMods = new List<ModEntry>();
        private static readonly List<string> _guidlessAssemblies = new List<string>();
        private static List<ModViolation> _violations = new List<ModViolation>();
        /// <summary>
        /// False until the first evaluation, and false again whenever TryEvaluate cannot decide.
        /// </summary>
        private static bool _decidable;

        // 白名单轮询间隔。
        private const float SnapshotPollSeconds = 1f;
        private static float _nextSnapshotPoll = -1f;

        public static void Tick()
        {
            try
            {
                float now = Time.realtimeSinceStartup;
                // The first call always passes, because the poll time starts at -1.
                if (now < _nextSnapshotPoll) return;
                _nextSnapshotPoll = now + SnapshotPollSeconds;

                int count = ModAllowlistService.AllowedSnapshot().Count;
                _allowlistLastCount = count;
                if (count > 0) _allowlistEverLoaded = true;

                // 条目数变了 (例如冷启动时从 0 变成 >0) 就重判一次。
                if (count != _lastEvaluatedAllowlistCount)
                {
                    _lastEvaluatedAllowlistCount = count;
                    Invalidate();
                }
            }
            catch { }
        }

        private static void EnsureCollected()
        {
            if (_collected) return;
            // Set before the work, so a failed collection is not retried.
            _collected = true;

            // 已加载插件清单只采集一次。
            try
            {
                List<ModEntry> mods = ModInventory.GetMods();
                // A null result keeps the current, initially empty, list.
                if (mods != null) _loadedMods = mods;
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 读取已加载模组清单失败 (模组校验将不产生判定): " + ex.Message);
                _loadedMods = new List<ModEntry>();
            }

            CollectGuidlessAssemblies();
        }

        // 插件目录下加载的、没有对应插件 GUID 的程序集只写日志, 不参与白名单判定。
        private static void CollectGuidlessAssemblies()
        {
            try
            {
                string pluginDir = "";
                try { pluginDir = Paths.PluginPath ?? ""; }
                catch { }
                if (string.IsNullOrEmpty(pluginDir)) return;

                Assembly self = typeof(ModGateService).Assembly;
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    Assembly asm = assemblies[i];
                    // Dynamic assemblies have no file location, so they are skipped along with
                    // this plugin itself.
                    if (asm == null || asm == self || asm.IsDynamic) continue;
                    string location;
                    try { location = asm.Location ?? ""; }
                    catch { continue; }
                    if (location.Length == 0) continue;
                    // A substring match on the path, ignoring case, decides whether the assembly
                    // was loaded from the plugin folder.
                    if (location.IndexOf(pluginDir, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    string nm = asm.GetName().Name ?? "";
                    if (nm.Length == 0) continue;

                    bool declared = false;
                    for (int m = 0; m < _loadedMods.Count; m++)
                    {
                        // Counts as declared only if the assembly's simple name exactly equals a
                        // plugin guid. Example: assembly "Foo" against guid "com.x.foo" is not
                        // declared and gets listed.
                        if (_loadedMods[m] != null && string.Equals(_loadedMods[m].guid, nm, StringComparison.Ordinal))
                        {
                            declared = true;
                            break;
                        }
                    }
                    if (!declared) _guidlessAssemblies.Add(nm);
                }

                if (_guidlessAssemblies.Count > 0)
                    PcsrLog.LogInfo("[PeakCSR] 检测到 " + _guidlessAssemblies.Count
                        + " 个无 BepInPlugin 声明的外来程序集 (不参与白名单判定): "
                        + string.Join(", ", _guidlessAssemblies.ToArray()));
            }
            catch { }
        }

        /// <summary>
        /// 本地对这局的判定。返回 true 表示本次确实下了结论 (含 0 个违规);
        /// 返回 false 表示白名单未到货, 不给出判定。
        /// </summary>
        public static bool TryGetLocalViolations(out List<ModViolation> violations)
        {
            if (!_evaluated)
            {
                EnsureCollected();
                // Refreshes the allowlist count, subject to the one-second throttle. An
                // invalidation it triggers is overwritten by the evaluation below.
                Tick();

                // Ready once any Tick has seen a non-empty allowlist, even if the latest count is
                // 0.
                ModAllowlistState state = _allowlistEverLoaded
                    ? ModAllowlistState.Loaded
                    : ModAllowlistState.NotReady;

                List<ModViolation> found;
                _decidable = ModSetGuard.TryEvaluate(_loadedMods, ModAllowlistService.IsAllowed,
                    state, "com.peakcsr.ranked1v1", out found);
                // A null result from TryEvaluate is stored as an empty list.
                _violations = found ?? new List<ModViolation>();
                _evaluated = true;

                if (!_decidable)
                {
                    PcsrLog.LogInfo("[PeakCSR] 模组校验: RANKED 白名单尚未到货, 本局不作判定 (已加载 "
                        + _loadedMods.Count + " 个插件)。");
                }
                else if (_violations.Count > 0)
                {
                    PcsrLog.LogWarning("[PeakCSR] 模组校验: 发现 " + _violations.Count
                        + " 个不在白名单的模组: " + ModSetGuard.Describe(_violations, 8));
                }
                else
                {
                    PcsrLog.LogInfo("[PeakCSR] 模组校验: 全部 " + _loadedMods.Count + " 个插件均在白名单内。");
                }
            }
            // The same cached list instance is handed to every caller until the next invalidation.
            violations = _violations;
            return _decidable;
        }

        public static void Invalidate()
        {
            _evaluated = false;
            // A new list is assigned, so lists already handed out are left unchanged.
            _violations = new List<ModViolation>();
        }

        /// <summary>把本地判定出的违规编码成一串签名 (最多 8 条); 不可判定时返回空串。</summary>
        public static string EncodeLocalViolations()
        {
            List<ModViolation> violations;
            if (!TryGetLocalViolations(out violations)) return "";
            return ModSetGuard.EncodeViolations(violations, 8);
        }

        /// <summary>本地判定可以下结论, 且确有违规。</summary>
        public static bool HasConfirmedViolations(out List<ModViolation> violations)
        {
            // False both when no verdict is possible and when the verdict found no violations.
            return TryGetLocalViolations(out violations) && ModSetGuard.HasViolation(violations);
        }

        public static bool Decidable => _decidable;
        public static int LoadedModCount => _loadedMods.Count;
        public static int AllowlistCount => _allowlistLastCount;
        public static bool AllowlistEverLoaded => _allowlistEverLoaded;
    }
}
