/*
 * Masks the summary line at the bottom of the race modal after it refreshes. In a PCSR room before
 * the map is revealed, the level name, route name and seed inside the text are each replaced by
 * their own placeholder. The level is masked in two forms: the catalog scene name and the biome
 * label. Edits are applied to a local copy and written back once. Private modal fields are read
 * through lazily built Harmony field references, and any failure is logged as a warning.
 */
using System;
using HarmonyLib;
using RankedPeak.Services;
using RankedPeak.Ui;
using TMPro;

namespace PeakCSR
{
    /// <summary>
    /// Race 菜单底部的摘要串也含关卡名、路线和种子:
    /// PCSR 房间内、地图揭晓前, 把这几段替换为对应占位。
    /// </summary>
    [HarmonyPatch(typeof(CustomRunModal), "RefreshSummary")]
    public static class RaceMenuSummaryRevealPatch
    {
        static AccessTools.FieldRef<CustomRunModal, TextMeshProUGUI> _summaryLabel;
        static AccessTools.FieldRef<CustomRunModal, int> _levelSlot;
        static AccessTools.FieldRef<CustomRunModal, int> _routeIndex;
        static AccessTools.FieldRef<CustomRunModal, int> _seed;

        public static void Postfix(CustomRunModal __instance)
        {
            try
            {
                if (__instance == null) return;
                if (!PcsrLiveRaceGate.IsPcsrRoom()) return;
                if (MapRevealGate.IsRevealed()) return;
                var label = SummaryLabel(__instance);
                if (label == null || string.IsNullOrEmpty(label.text)) return;

                var slot = Slot(__instance);
                var text = label.text;
                string sceneName = null;
                // If the catalog lookup throws, sceneName stays null and the next replacement is still
                // attempted.
                try { sceneName = MapCatalog.GetSceneName(slot); } catch { }
                text = MapRevealMask.ReplaceToken(text, sceneName, MapRevealGate.HiddenText);
                // The biome label is replaced as well, because the summary may show the level
                // under that name rather than the scene name.
                text = MapRevealMask.ReplaceToken(text, MapRevealMask.SafeBiomeLabel(slot), MapRevealGate.HiddenText);
                var route = Route(__instance);
                // Only a positive route index is masked. A route of 0 or below leaves the text as
                // it is.
                if (route > 0) text = MapRevealMask.ReplaceToken(text, MapRevealMask.SafeRouteName(route, slot), MapRevealGate.RouteText);
                var seed = Seed(__instance);
                // A seed of -1 comes from a failed field read, so negative seeds skip masking.
                // Otherwise the decimal text, for example "4821" for 4821, is swapped for the seed
                // placeholder.
                if (seed >= 0) text = MapRevealMask.ReplaceToken(text, seed.ToString(), MapRevealGate.SeedText);
                label.text = text;
            }
            catch (Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] Race 菜单摘要遮蔽异常: " + e.Message);
            }
        }

        static TextMeshProUGUI SummaryLabel(CustomRunModal inst)
        {
            if (_summaryLabel == null) _summaryLabel = AccessTools.FieldRefAccess<CustomRunModal, TextMeshProUGUI>("_summaryLabel");
            return _summaryLabel(inst);
        }

        /// <summary>
        /// Unlike Seed, Slot and Route do not catch. Their exceptions reach the postfix's catch,
        /// which abandons the whole rewrite.
        /// </summary>
        static int Slot(CustomRunModal inst)
        {
            if (_levelSlot == null) _levelSlot = AccessTools.FieldRefAccess<CustomRunModal, int>("_levelSlot");
            return _levelSlot(inst);
        }

        static int Route(CustomRunModal inst)
        {
            if (_routeIndex == null) _routeIndex = AccessTools.FieldRefAccess<CustomRunModal, int>("_routeIndex");
            return _routeIndex(inst);
        }

        static int Seed(CustomRunModal inst)
        {
            try
            {
                if (_seed == null) _seed = AccessTools.FieldRefAccess<CustomRunModal, int>("_seed");
                return _seed(inst);
            }
            catch { return -1; }
        }
    }
}
