/*
 * Masks the level shown in the race creation modal. After the modal refreshes its level display,
 * and only in a PCSR room before the map is revealed, the level label becomes the hidden
 * placeholder. The biome label inside the description is swapped for the same placeholder. Private
 * modal fields are read through Harmony field references that are created on first use and then
 * reused. Any exception is logged as a warning and leaves the game's text unchanged.
 */
using System;
using HarmonyLib;
using RankedPeak.Ui;
using TMPro;

namespace PeakCSR
{
    /// <summary>
    /// Race 创建菜单里的关卡文字会直接暴露地图:
    /// PCSR 房间内、地图揭晓前, 关卡名整段换成占位, 关卡描述里的关卡名也替换为占位。
    /// </summary>
    [HarmonyPatch(typeof(CustomRunModal), "RefreshLevelDisplay")]
    public static class RaceMenuLevelRevealPatch
    {
        /// <summary>
        /// These accessors stay null until the first call that needs them, which then builds and
        /// caches them for all later calls.
        /// </summary>
        static AccessTools.FieldRef<CustomRunModal, TextMeshProUGUI> _levelLabel;
        static AccessTools.FieldRef<CustomRunModal, TextMeshProUGUI> _levelDescriptionLabel;
        static AccessTools.FieldRef<CustomRunModal, int> _levelSlot;

        public static void Postfix(CustomRunModal __instance)
        {
            try
            {
                if (__instance == null) return;
                if (!PcsrLiveRaceGate.IsPcsrRoom()) return;
                if (MapRevealGate.IsRevealed()) return;

                var label = LevelLabel(__instance);
                if (label != null) label.text = MapRevealGate.HiddenText;

                var desc = LevelDescriptionLabel(__instance);
                // The description is rewritten only when it has text. The slot passed in is -1
                // when CurrentSlot cannot read the field.
                if (desc != null && !string.IsNullOrEmpty(desc.text))
                    desc.text = MapRevealMask.ReplaceToken(desc.text, MapRevealMask.SafeBiomeLabel(CurrentSlot(__instance)), MapRevealGate.HiddenText);
            }
            catch (Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] Race 菜单地图遮蔽异常: " + e.Message);
            }
        }

        /// <summary>
        /// Returns -1 instead of throwing, so a missing slot field does not abandon the label
        /// masking already done.
        /// </summary>
        static int CurrentSlot(CustomRunModal inst)
        {
            try
            {
                if (_levelSlot == null) _levelSlot = AccessTools.FieldRefAccess<CustomRunModal, int>("_levelSlot");
                return _levelSlot(inst);
            }
            catch { return -1; }
        }

        static TextMeshProUGUI LevelLabel(CustomRunModal inst)
        {
            if (_levelLabel == null) _levelLabel = AccessTools.FieldRefAccess<CustomRunModal, TextMeshProUGUI>("_levelLabel");
            return _levelLabel(inst);
        }

        static TextMeshProUGUI LevelDescriptionLabel(CustomRunModal inst)
        {
            if (_levelDescriptionLabel == null) _levelDescriptionLabel = AccessTools.FieldRefAccess<CustomRunModal, TextMeshProUGUI>("_levelDescriptionLabel");
            return _levelDescriptionLabel(inst);
        }
    }
}
