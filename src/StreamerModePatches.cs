/*
 * Harmony postfixes that replace a player's name with an alias on two displays, and only inside a
 * PCSR room: the spectator hint string returned by SpectatorService.HintText, and the meta label
 * of NativeTimerPanel after RefreshContent. Both reach private state through reflection accessors
 * that are built on first use and cached in static fields. The hint patch finds the followed
 * name's SteamId in the current race's participants, asks HudAlias for a display name, swaps that
 * token, then may mask the whole string. The timer patch only masks its label against the race
 * roster. Exceptions are caught, and a warning is logged once per diagnostic key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RankedPeak;
using RankedPeak.Live;
using RankedPeak.Services;
using RankedPeak.Ui;
using TMPro;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// 观战提示（"你正在观看 XXX 的直播："）里带的是名字的原样副本。
    /// 在拿到方法返回值之后做一次名字替换。
    /// </summary>
    [HarmonyPatch(typeof(SpectatorService), "HintText")]
    public static class SpectatorHintNamePatch
    {
        // 非公有字段, 没有公开的访问器。
        private static FieldInfo _followNameField;

        /// <summary>
        /// Rewrites the returned hint in place. Every early return leaves HintText's own string
        /// untouched.
        /// </summary>
        public static void Postfix(ref string __result)
        {
            try
            {
                if (string.IsNullOrEmpty(__result)) return;
                if (!PcsrLiveRaceGate.IsPcsrRoom()) return;

                // If AccessTools finds no such field, this stays null, the lookup is retried on
                // the next call, and the null check below ends the call.
                if (_followNameField == null)
                {
                    _followNameField = AccessTools.Field(
                        typeof(SpectatorService), "<FollowName>k__BackingField");
                }

                SpectatorService svc = SpectatorService.Instance;
                if (svc == null || _followNameField == null) return;
                string followName = _followNameField.GetValue(svc) as string;
                if (string.IsNullOrEmpty(followName)) return;

                // 按名字在 PCSR 比赛名册里取对应的 SteamId。
                string text = HudAlias.DisplayNameFor(followName, SteamIdOfName(followName));
                // When the alias equals the real name there is nothing to swap, so the hint is
                // kept exactly as returned.
                if (string.IsNullOrEmpty(text) || string.Equals(text, followName, StringComparison.Ordinal)) return;

                string replaced = MapRevealMask.ReplaceToken(__result, followName, text);
                // Second pass: the whole string is masked against the current race, so names other
                // than the followed one can also be replaced.
                if (HudAlias.ShouldAlias()) replaced = HudAlias.MaskText(replaced, PcsrLiveRaceGate.CurrentRace);
                __result = replaced;
            }
            catch (Exception ex)
            {
                // The warning is written only when DiagOnce.First allows it for this key, so a
                // failure that repeats every frame does not flood the log.
                if (DiagOnce.First("streamer.spectatehint"))
                    PcsrLog.LogWarning(
                        "[PeakCSR] 观战提示名字替换异常: " + DiagOnce.Describe(ex, "streamer.spectatehint"));
            }
        }

        /// <summary>
        /// Linear scan with an exact ordinal match, and the first participant with that name wins.
        /// Returns "" when there is no race, no match, a null SteamId, or an exception.
        /// </summary>
        private static string SteamIdOfName(string name)
        {
            try
            {
                RaceInfo race = PcsrLiveRaceGate.CurrentRace;
                if (race == null) return "";
                List<RaceParticipant> plist = race.Participants;
                for (int i = 0; i < plist.Count; i++)
                {
                    RaceParticipant p = plist[i];
                    if (p != null && !string.IsNullOrEmpty(p.PlayerName)
                        && string.Equals(p.PlayerName, name, StringComparison.Ordinal))
                        return p.SteamId ?? "";
                }
            }
            catch { }
            return "";
        }
    }

    /// <summary>
    /// 比赛顶部计时卡上的名字, 按比赛名册做替换。
    /// </summary>
    [HarmonyPatch(typeof(NativeTimerPanel), "RefreshContent")]
    public static class TimerPanelAliasPatch
    {
        // 私有字段 _metaLabel, 没有公开访问器。
        private static AccessTools.FieldRef<NativeTimerPanel, TextMeshProUGUI> _metaLabel;

        public static void Postfix(NativeTimerPanel __instance)
        {
            try
            {
                if (__instance == null) return;
                if (!PcsrLiveRaceGate.IsPcsrRoom()) return;
                RaceInfo race = PcsrLiveRaceGate.CurrentRace;
                if (race == null) return; // 取不到名册就不动它
                TextMeshProUGUI label = MetaLabel(__instance);
                if (label == null) return;
                string current = label.text;
                if (string.IsNullOrEmpty(current)) return;
                // The label is reassigned only when masking produced a different non-null string,
                // so an unchanged refresh does not rewrite the text.
                string masked = HudAlias.MaskText(current, race);
                if (masked != null && !string.Equals(current, masked, StringComparison.Ordinal))
                    label.text = masked;
            }
            catch (Exception ex)
            {
                if (DiagOnce.First("streamer.timer"))
                    PcsrLog.LogWarning(
                        "[PeakCSR] 计时卡名字替换异常: " + DiagOnce.Describe(ex, "streamer.timer"));
            }
        }

        private static TextMeshProUGUI MetaLabel(NativeTimerPanel inst)
        {
            // The field-ref delegate is built once and reused. Any failure to build or call it
            // surfaces in the Postfix catch block.
            if (_metaLabel == null) _metaLabel = AccessTools.FieldRefAccess<NativeTimerPanel, TextMeshProUGUI>("_metaLabel");
            return _metaLabel(inst);
        }
    }
}
