/*
 * Flags races and lobby entries that use custom rules or Revive Dead, and builds a localised
 * description that joins the applicable parts with " + ". Text comes from an injectable formatter
 * that defaults to returning the key. Passing null to SetLocalizer keeps the current formatter.
 */
using System;
using System.Collections.Generic;

namespace PeakCSR
{
    /// <summary>
    /// 识别并描述带特殊规则（自定义规则和/或 Revive Dead）的比赛。
    /// </summary>
    public static class CustomRuleGuard
    {
        private static Func<string, object[], string> _fmt = (key, args) => key;

        public static void SetLocalizer(Func<string, object[], string> fmt)
        {
            if (fmt != null) _fmt = fmt;
        }
        public static bool IsDirtyRace(RankedPeak.Services.RaceInfo race)
        {
            if (race == null) return false;
            // An exception while reading the race flags counts as not flagged.
            try
            {
                if (race.HasCustomRules) return true;
                if (race.ReviveDead) return true;
            }
            catch { return false; }
            return false;
        }

        public static bool IsDirtyLobbyEntry(RankedPeak.Services.RaceLobbyEntry e)
        {
            if (e == null) return false;
            // Lobby entries carry a count of custom rules rather than a flag, and any positive
            // count marks the entry.
            return e.CustomRules > 0 || e.ReviveDead;
        }

        public static string Describe(RankedPeak.Services.RaceInfo race)
        {
            if (race == null) return "";
            List<string> parts = new List<string>();
            if (race.HasCustomRules)
            {
                RankedPeak.Models.RaceRules r = race.CustomRules;
                // A missing rules object is described as 0 rules. With both conditions present the
                // result reads as "custom text + revive text", and with neither it is empty.
                int n = r != null ? r.Count : 0;
                parts.Add(_fmt("custom_rules.desc.custom", new object[] { n }));
            }
            if (race.ReviveDead) parts.Add(_fmt("custom_rules.desc.revive", new object[0]));
            if (parts.Count == 0) return "";
            return string.Join(" + ", parts.ToArray());
        }
    }
}
