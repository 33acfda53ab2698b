/*
 * Compares the loaded plugin list against an allowlist predicate and reports the plugins that fail
 * it, then renders those failures for display or packs them into a short comma-separated guid
 * string and back. TryEvaluate gives no verdict until the allowlist state is Loaded; when it does,
 * the violation list is sorted by guid so two clients produce the same order. Describe,
 * EncodeViolations and DecodeViolations work on that list or its packed form, and the packing
 * relies on SanitizeGuid stripping the separators.
 */
using System;
using System.Collections.Generic;
using RankedPeak.Services;

namespace PeakCSR
{
    /// <summary>
    /// 单条违规：非 RankedPeak、非 PCSR、不在白名单的其它插件。
    /// </summary>
    public sealed class ModViolation
    {
        public string Guid = "";
        public string Name = "";
        public string Version = "";

        /// <summary>
        /// Falls back to the bare guid when no name was recorded, otherwise gives "Name (Guid)".
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(Name)) return Guid;
            return Name + " (" + Guid + ")";
        }
    }

    public static class ModSetGuard
    {
        public const string RankedGuid = "com.rankedpeak.mod";

        /// <summary>
        /// Returns false, with an empty list, when the allowlist is not loaded or no predicate is
        /// given; a null plugin list counts as evaluated with no violations.
        /// </summary>
        public static bool TryEvaluate(
            List<ModEntry> loaded,
            Func<string, bool> isAllowed,
            ModAllowlistState state,
            string selfGuid,
            out List<ModViolation> violations)
        {
            violations = new List<ModViolation>();
            if (state != ModAllowlistState.Loaded) return false;
            if (isAllowed == null) return false;
            if (loaded == null) return true;

            for (int i = 0; i < loaded.Count; i++)
            {
                var m = loaded[i];
                if (m == null || string.IsNullOrEmpty(m.guid)) continue;
                // This mod's fixed guid and the caller's own guid are always exempt, using exact
                // ordinal comparison.
                if (string.Equals(m.guid, RankedGuid, StringComparison.Ordinal)) continue;
                if (!string.IsNullOrEmpty(selfGuid) &&
                    string.Equals(m.guid, selfGuid, StringComparison.Ordinal))
                {
                    continue;
                }

                bool allowed;
                // A predicate that throws counts as allowing the plugin, so the exception never
                // escapes and never adds a violation.
                try { allowed = isAllowed(m.guid); }
                catch { allowed = true; }
                if (allowed) continue;

                violations.Add(new ModViolation
                {
                    Guid = m.guid ?? "",
                    Name = m.name ?? "",
                    Version = m.version ?? "",
                });
            }

            // 稳定序：按 guid 排序便于跨端比对。
            violations.Sort(delegate (ModViolation a, ModViolation b)
            {
                return string.CompareOrdinal(a.Guid, b.Guid);
            });
            return true;
        }

        public static bool HasViolation(List<ModViolation> violations)
        {
            return violations != null && violations.Count > 0;
        }

        /// <summary>
        /// Lists the first max entries and appends a count of the rest; max below 1 is raised to 1.
        /// Example: five violations with max 2 give "A (a.id), B (b.id), +3".
        /// </summary>
        public static string Describe(List<ModViolation> violations, int max)
        {
            if (violations == null || violations.Count == 0) return "";
            if (max < 1) max = 1;
            var parts = new List<string>();
            for (int i = 0; i < violations.Count && i < max; i++)
                parts.Add(violations[i].ToString());
            if (violations.Count > max)
                parts.Add("+" + (violations.Count - max));
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// 把违规 guid 列表打包成可随 PEAK/DIED 上报的紧凑字符串。
        ///
        /// 设计要点：
        ///  - 仅含 guid，用逗号分隔，避免任何会和上报字段格式冲突的字符（|、\r、\n、逗号）。
        ///  - 单个 guid 上限 64 字符，整体上限 max 条，防止恶意客户端塞爆上报 body。
        /// </summary>
        public static string EncodeViolations(List<ModViolation> violations, int max)
        {
            // Takes only the first max violations before sanitizing, so entries whose guid
            // sanitizes to empty are dropped without replacement and the result can hold fewer
            // than max guids.
            if (violations == null || violations.Count == 0) return "";
            if (max < 1) max = 1;
            var guids = new List<string>();
            for (int i = 0; i < violations.Count && i < max; i++)
            {
                var g = SanitizeGuid(violations[i].Guid);
                if (g.Length == 0) continue;
                guids.Add(g);
            }
            return string.Join(",", guids.ToArray());
        }

        /// <summary>
        /// 解码 <see cref="EncodeViolations"/> 的输出，去重 + 截断到 guid 字符集。
        /// </summary>
        public static List<string> DecodeViolations(string packed)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(packed)) return list;
            string[] parts = packed.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                var g = SanitizeGuid(parts[i]);
                if (g.Length == 0) continue;
                // The first occurrence wins, so the input order is kept.
                if (list.Contains(g)) continue;
                list.Add(g);
            }
            return list;
        }

        /// <summary>
        /// Removes pipe, comma, CR, LF, tab and space, then keeps at most 64 of the remaining
        /// characters. Example: "a b|c,d" becomes "abcd".
        /// </summary>
        private static string SanitizeGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return "";
            var chars = new char[guid.Length];
            int n = 0;
            for (int i = 0; i < guid.Length; i++)
            {
                if (n >= 64) break;
                char c = guid[i];
                if (c == '|' || c == ',' || c == '\r' || c == '\n' || c == '\t' || c == ' ') continue;
                chars[n++] = c;
            }
            return new string(chars, 0, n);
        }
    }
}
