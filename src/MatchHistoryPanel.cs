/*
 * Builds and drives the match-history box: three filter chips, a six-column header, a virtualized
 * scroll list of result rows and a rating chart, all placed at fixed pixel offsets inside Box.
 * Refresh reads LadderSyncService.Instance.History and rebinds only when the entry count, the
 * loading flag or the language changed. A rebind rebuilds _visible (indices of entries passing the
 * filters), sizes the list, fills the pooled rows and redraws the chart. Scrolling only refills
 * row text from _visible, while chip clicks reset _boundCount so the next Refresh rebinds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCSR
{
    /// <summary>Bottom-tab content: Elo history (virtualized), filters, and curve.</summary>
    public sealed class MatchHistoryPanel
    {
        /// <summary>
        /// Horizontal inset on both sides, so the usable width is w minus 48; for example w = 630
        /// gives inner = 582, exactly where the time column ends (398 + 184).
        /// </summary>
        private const float BoxPad = 24f;
        private const float RefreshBtnY = 12f;
        private const float RefreshBtnH = 36f;

        /// <summary>
        /// The list viewport is VisibleRows * RowH = 156 px tall, so starting at ListY 118 it ends
        /// at 274, above the chart separator at 292.
        /// </summary>
        private const float RowH = 26f;
        private const float VisibleRows = 6f;
        /// <summary>
        /// Each column starts 2 px after the previous one ends, e.g. mode at 56 + 2 = 58, and the
        /// last column ends at 582.
        /// </summary>
        private const float ColVerdictX = 0f, ColVerdictW = 56f;
        private const float ColModeX = 58f, ColModeW = 128f;
        private const float ColOppX = 188f, ColOppW = 100f;
        private const float ColDeltaX = 290f, ColDeltaW = 50f;
        private const float ColEloX = 342f, ColEloW = 54f;
        private const float ColTimeX = 398f, ColTimeW = 184f;

        /// <summary>
        /// Vertical offsets are measured down from the top of Box.
        /// </summary>
        private const float FilterY = 50f;
        private const float FilterChipW = 58f;
        private const float FilterChipH = 28f;
        private const float FilterGap = 4f;
        private const float HeaderY = 88f;
        private const float ListY = 118f;

        /// <summary>
        /// The chart reads at most ChartMaxPoints of the newest history entries.
        /// </summary>
        private const float ChartSepY = 292f;
        private const float ChartTitleY = 298f;
        private const float ChartY = 328f;
        private const float ChartH = 202f;
        private const int ChartMaxPoints = 30;

        // localized header keys in display order (matches the column layout)
        private static readonly string[] HeaderKeys =
        {
            "win.history.col.verdict", "win.history.col.mode",
            "win.history.col.opponent", "win.history.col.delta",
            "win.history.col.elo", "win.history.col.time"
        };
        /// <summary>
        /// Parallel to HeaderKeys by index; the last three columns are right-aligned to match the
        /// numeric row cells.
        /// </summary>
        private static readonly float[] HeaderX = { ColVerdictX, ColModeX, ColOppX, ColDeltaX, ColEloX, ColTimeX };
        private static readonly float[] HeaderW = { ColVerdictW, ColModeW, ColOppW, ColDeltaW, ColEloW, ColTimeW };
        private static readonly bool[]  HeaderRight = { false, false, false, true, true, true };

        /// <summary>
        /// Box is the panel's root; every control here is parented under it.
        /// </summary>
        private readonly PcsrMenuWindow _host;
        public readonly RectTransform Box;

        // dynamic refs
        private TextMeshProUGUI _lblMeta;
        /// <summary>
        /// Pooled list that exposes only a few row slots and reports the first visible item index.
        /// </summary>
        private PcsrScrollList _list;
        private Button _chipWin, _chipLoss, _chipVoid;
        private RectTransform _chartRoot, _chartLayer;
        private TextMeshProUGUI _lblChartRange;
        /// <summary>
        /// Together with _boundCount these form the change key compared at the start of Refresh.
        /// </summary>
        private bool _boundLoading;
        private CsrLanguage _boundLang;

        // filters
        private bool _showWin = true, _showLoss = true, _showVoid = true;
        /// <summary>
        /// Holds indices into svc.History rather than entries, so SourceAt reads the live list and
        /// re-checks the range on every use.
        /// </summary>
        private readonly List<int> _visible = new List<int>();

        /// <summary>
        /// Indexed by list slot; an entry stays null until BindRow has built that slot's cells.
        /// </summary>
        private readonly List<HistoryRow> _rows = new List<HistoryRow>();

        // chart state
        private int _chartPoints = -1;
        private long _chartNewestAt = -1L;
        /// <summary>
        /// Kept so a language change can re-text the header without rebuilding it.
        /// </summary>
        private readonly TextMeshProUGUI[] _headerCells = new TextMeshProUGUI[6];

        // list hash
        private int _boundCount = -1;

        /// <summary>
        /// The six text cells of one pooled row slot.
        /// </summary>
        private sealed class HistoryRow
        {
            public TextMeshProUGUI Verdict, Mode, Opponent, Delta, Elo, Time;
        }

        /// <summary>
        /// Creates Box first, because every builder below parents into it. The list's binder, click
        /// and scroll handlers are registered before any data arrives.
        /// </summary>
        public MatchHistoryPanel(
            PcsrMenuWindow host,
            RectTransform       body,
            float               x,
            float               y,
            float               w,
            float               h)
        {
            _host = host;
            // Width available between the left and right insets.
            float inner = w - BoxPad * 2f;

            Box = PeakWindowStyle.CreateBox(body, "BoxHistory", CsrLoc.T("win.box.history"),
                x, y, w, h);
            LocalizedTextBinder.BindBoxHeading(Box, "win.box.history");

            // meta (count)
            _lblMeta = UiKit.CreateText(Box, "HistoryMeta", "", 16, PeakWindowStyle.TextMuted,
                BoxPad, 52f, inner - 200f, BoxPad, false);

            // The x offset places the button's right edge at w - BoxPad, aligned with the chips
            // below it.
            var btnRefresh = PeakWindowStyle.CreatePill(Box, "BtnHistoryRefresh",
                CsrLoc.T("hud.btn.refresh_history"), w - BoxPad - 176f, RefreshBtnY, 176f, RefreshBtnH, 16);
            btnRefresh.onClick.AddListener(OnRefreshClicked);
            LocalizedTextBinder.BindPill(btnRefresh, "hud.btn.refresh_history");

            UiKit.ShortenBoxHeading(Box, w, ColOppX);

            BuildFilters(inner);
            PeakWindowStyle.CreateSeparator(Box, "HistorySep", BoxPad, 82f, inner);
            BuildHeader(inner);

            // The list gets a 156 px viewport with 26 px rows and RoundToInt(6) = 6 row slots.
            _list = PcsrScrollList.Create(Box, "HistoryList", BoxPad, ListY, inner, VisibleRows * RowH, RowH,
                Mathf.RoundToInt(VisibleRows), 0f);
            _list.SetRowBinder(BindRow);
            _list.SetClickHandler(OnRowClicked);
            // On scroll, only cell text is refilled from the current _visible; filtering is not
            // rerun.
            _list.SetScrollChangedHandler(() => RefillFromCurrentScroll());

            PeakWindowStyle.CreateSeparator(Box, "ChartSep", BoxPad, ChartSepY, inner);
            BuildChart(inner, h);
        }

        // ----- filters -----

        private void BuildFilters(float inner)
        {
            // Three 58 px chips and two 4 px gaps make 182 px, right-aligned to the inset; with
            // inner 582 the chips start at 24 + 582 - 182 = 424.
            float chipsW = FilterChipW * 3 + FilterGap * 2;
            float startX = BoxPad + inner - chipsW;
            _chipWin = MakeFilterChip("HistFilterWin", startX, "win.history.win");
            _chipLoss = MakeFilterChip("HistFilterLoss", startX + FilterChipW + FilterGap, "win.history.loss");
            _chipVoid = MakeFilterChip("HistFilterVoid", startX + (FilterChipW + FilterGap) * 2, "win.history.void");

            // These indices are ToggleFilter's kind; 0 is win, 1 is loss, and any other value
            // toggles void.
            _chipWin.onClick.AddListener(() => ToggleFilter(0));
            _chipLoss.onClick.AddListener(() => ToggleFilter(1));
            _chipVoid.onClick.AddListener(() => ToggleFilter(2));
        }

        private Button MakeFilterChip(string name, float x, string locKey)
        {
            var chip = PeakWindowStyle.CreatePill(Box, name, CsrLoc.T(locKey), x, FilterY, FilterChipW, FilterChipH, 15);
            LocalizedTextBinder.BindPill(chip, locKey);
            return chip;
        }

        /// <summary>
        /// Flips one filter flag, keeps at least one shown, and forces a rebind.
        /// </summary>
        private void ToggleFilter(int kind)
        {
            if (kind == 0)
                _showWin = !_showWin;
            else if (kind == 1)
                _showLoss = !_showLoss;
            else
                _showVoid = !_showVoid;

            // Turning off the last enabled chip turns all three back on; with only Win shown,
            // clicking Win shows everything again.
            if (!_showWin && !_showLoss && !_showVoid)
            {
                _showWin = _showLoss = _showVoid = true;
            }

            ApplyChipStates();
            // Resetting _boundCount makes the next Refresh pass its change check and rebuild
            // _visible with the new flags.
            _boundCount = -1;
            _host.RefreshDynamic();
        }

        private void ApplyChipStates()
        {
            bool all = _showWin && _showLoss && _showVoid;
            PeakWindowStyle.SetPillSelected(_chipWin, all || _showWin);
            PeakWindowStyle.SetPillSelected(_chipLoss, all || _showLoss);
            PeakWindowStyle.SetPillSelected(_chipVoid, all || _showVoid);
        }

        /// <summary>
        /// IsVoid is checked before Won, so a void entry follows only the void filter whatever its
        /// Won value; null entries are always rejected.
        /// </summary>
        private bool Accept(CsrHistoryEntry h)
        {
            if (h == null) return false;
            if (h.IsVoid) return _showVoid;
            return h.Won ? _showWin : _showLoss;
        }

        /// <summary>
        /// Collects matching indices in History order, so the list shows entries in the same order
        /// as the source; with no service or history it stays empty.
        /// </summary>
        private void RebuildVisible(LadderSyncService svc)
        {
            _visible.Clear();
            if (svc == null || svc.History == null) return;
            var src = svc.History;
            for (int i = 0; i < src.Count; i++)
            {
                if (Accept(src[i])) _visible.Add(i);
            }
        }

        /// <summary>
        /// Maps a list position to its entry, returning null if either index is out of range;
        /// callers treat null as a blank row or an ignored click.
        /// </summary>
        private CsrHistoryEntry SourceAt(LadderSyncService svc, int visibleIndex)
        {
            if (svc == null || svc.History == null) return null;
            if (visibleIndex < 0 || visibleIndex >= _visible.Count) return null;
            int i = _visible[visibleIndex];
            if (i < 0 || i >= svc.History.Count) return null;
            return svc.History[i];
        }

        // ----- header -----

        private void BuildHeader(float inner)
        {
            // A bare RectTransform row at HeaderY that spans the inner width and holds the six
            // header cells.
            var rowGo = new GameObject("HistHeadRow", typeof(RectTransform));
            rowGo.transform.SetParent(Box, false);
            var rowRt = (RectTransform)rowGo.transform;
            NativeUiFactory.Place(rowRt, BoxPad, HeaderY, inner, RowH);

            for (int i = 0; i < HeaderKeys.Length; i++)
                _headerCells[i] = MakeHeaderCell(rowRt, "HistHead" + i, HeaderX[i], HeaderW[i], HeaderRight[i], CsrLoc.T(HeaderKeys[i]));
        }

        /// <summary>
        /// Each cell stretches to the full row height and spans x to x + w from the row's left
        /// edge. Overflow lets long localized labels spill past the cell instead of being cut.
        /// </summary>
        private static TextMeshProUGUI MakeHeaderCell(RectTransform row, string name,
            float x, float w, bool right, string text)
        {
            var t = PeakWindowStyle.CreateText(row, name, text, 16, PeakWindowStyle.Heading,
                right ? TextAlignmentOptions.Right : TextAlignmentOptions.Left);
            var rt = t.transform as RectTransform;
            rt.anchorMin = new Vector2(0, 0);
            rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, .5f);
            rt.offsetMin = new Vector2(x, 0);
            rt.offsetMax = new Vector2(x + w, 0);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.margin = Vector4.zero;
            return t;
        }

        /// <summary>
        /// Re-reads every header key so a rebind after a language change shows the new labels.
        /// </summary>
        private void ApplyHeaderText()
        {
            if (_headerCells == null) return;
            for (int i = 0; i < _headerCells.Length && i < HeaderKeys.Length; i++)
            {
                if (_headerCells[i] != null)
                    _headerCells[i].text = CsrLoc.T(HeaderKeys[i]);
            }
        }

        // ----- rows -----

        private void BindRow(int idx, RectTransform rowRt)
        {
            while (_rows.Count <= idx) _rows.Add(null);
            // The binder can be called again for a slot that already has cells; those cells are
            // reused, so each slot builds its cells only once. Padding _rows with nulls first lets
            // idx be assigned directly.
            if (_rows[idx] != null) return;

            var rw = new HistoryRow();
            rw.Verdict = RowCell(rowRt, "Verdict", ColVerdictX, ColVerdictW, false);
            rw.Mode = RowCell(rowRt, "Mode", ColModeX, ColModeW, false);
            rw.Opponent = RowCell(rowRt, "Opp", ColOppX, ColOppW, false);
            rw.Delta = RowCell(rowRt, "Delta", ColDeltaX, ColDeltaW, true);
            rw.Elo = RowCell(rowRt, "Elo", ColEloX, ColEloW, true);
            rw.Time = RowCell(rowRt, "Time", ColTimeX, ColTimeW, true);
            _rows[idx] = rw;
        }

        /// <summary>
        /// Same layout as the header cells, but truncates with an ellipsis so long values stay
        /// within their column.
        /// </summary>
        private static TextMeshProUGUI RowCell(RectTransform row, string name,
            float x, float w, bool right)
        {
            var t = PeakWindowStyle.CreateText(row, name, "", 16, PeakWindowStyle.TextPrimary,
                right ? TextAlignmentOptions.Right : TextAlignmentOptions.Left);
            var rt = t.transform as RectTransform;
            rt.anchorMin = new Vector2(0, 0);
            rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, .5f);
            rt.offsetMin = new Vector2(x, 0);
            rt.offsetMax = new Vector2(x + w, 0);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.margin = Vector4.zero;
            return t;
        }

        /// <summary>
        /// Clicks that ClickGuard rejects for the "history.refresh" key with 3f do nothing;
        /// otherwise the service reloads history and the host refreshes.
        /// </summary>
        private void OnRefreshClicked()
        {
            if (!ClickGuard.Allow("history.refresh", 3f)) return;
            var svc = LadderSyncService.Instance;
            if (svc != null) svc.RefreshHistory(true);
            _host.RefreshDynamic();
        }

        private void OnRowClicked(int visibleIndex)
        {
            var svc = LadderSyncService.Instance;
            var entry = SourceAt(svc, visibleIndex);
            if (entry == null) return;
            // The guard key includes the entry's InviteCode and Seed, so the 1f limit is tracked
            // per match rather than shared by all rows.
            if (!ClickGuard.Allow("history.row", entry.InviteCode + "|" + entry.Seed, 1f)) return;
            _host.OpenHistoryReport(entry);
        }

        // ----- refresh -----

        public void Refresh(MatchCoordinator mc)
        {
            // Runs the whole update inside UiKit.Safe.
            UiKit.Safe(() =>
            {
                var svc = LadderSyncService.Instance;
                int total = svc != null && svc.History != null ? svc.History.Count : 0;
                bool loading = svc != null && svc.HistoryLoading;
                var curLang = CsrLoc.Current;
                // While the count is 0 this asks for a load on every call; once loading or loaded,
                // the flag or count changes and the key below no longer matches.
                if (total == 0 && svc != null)
                    svc.EnsureHistoryLoaded();

                // rebind only when history, load state, or language changed
                if (total == _boundCount && loading == _boundLoading && curLang == _boundLang) return;
                // Storing the key means repeated calls return early. For example, 40 entries, not
                // loading, same language, skip; a 41st entry triggers a rebind.
                _boundCount = total;
                _boundLoading = loading;
                _boundLang = curLang;

                ApplyHeaderText();
                ApplyChipStates();
                RebuildVisible(svc);

                // Shows loading text, or the total when nothing is filtered out, or the filtered
                // count against the total (12 shown of 40).
                if (_lblMeta != null)
                {
                    if (loading)
                        _lblMeta.text = CsrLoc.T("win.history.loading");
                    else if (_visible.Count == total)
                        _lblMeta.text = CsrLoc.T("win.history.count_scroll", total);
                    else
                        _lblMeta.text = CsrLoc.T("win.history.count_filtered", _visible.Count, total);
                }

                // Without a list, neither the rows nor the chart are updated.
                if (_list == null) return;
                // The list is sized to the filtered count before the rows are filled from it.
                _list.SetItemCount(_visible.Count);
                FillRows(svc);
                RefreshChart(svc);
            });
        }

        /// <summary>
        /// Scroll callback: refreshes text for the slots now on screen from the existing _visible.
        /// </summary>
        private void RefillFromCurrentScroll()
        {
            FillRows(LadderSyncService.Instance);
        }

        private void FillRows(LadderSyncService svc)
        {
            // zh selects Chinese biome labels for route-duel rows.
            bool zh = CsrLoc.Current == CsrLanguage.ZhCn;
            // Slot i shows filtered item start + i; for example, start 10 and slot 2 show
            // _visible[12].
            int start = _list != null ? _list.VisibleStartIndex : 0;
            int count = _visible.Count;

            for (int i = 0; i < _rows.Count; i++)
            {
                var rw = _rows[i];
                if (rw == null) continue;

                // Slots past the end of the filtered list are blanked.
                int vi = start + i;
                if (vi >= count)
                {
                    ClearRow(rw);
                    // The empty message goes only in slot 0 when nothing is visible. It reads as a
                    // filter message if history has entries but none pass the filters, otherwise
                    // as an empty-history message.
                    if (i == 0 && count == 0)
                    {
                        string emptyKey = svc != null && svc.History != null && svc.History.Count > 0
                            ? "win.history.filter.empty"
                            : "win.history.empty";
                        rw.Verdict.text = PcsrColors.Wrap("8A93A5", CsrLoc.T(emptyKey));
                    }
                    continue;
                }

                // A stale index whose entry has gone out of range gives a blank row.
                var h = SourceAt(svc, vi);
                if (h == null)
                {
                    ClearRow(rw);
                    continue;
                }

                FillRow(rw, h, zh);
            }
        }

        /// <summary>
        /// Blanks all six cells so a reused slot keeps no text from an earlier entry.
        /// </summary>
        private static void ClearRow(HistoryRow rw)
        {
            rw.Verdict.text = string.Empty;
            rw.Mode.text = string.Empty;
            rw.Opponent.text = string.Empty;
            rw.Delta.text = string.Empty;
            rw.Elo.text = string.Empty;
            rw.Time.text = string.Empty;
        }

        /// <summary>
        /// Fills one row; void takes priority over Won for both the colour and the verdict, as in
        /// Accept.
        /// </summary>
        private static void FillRow(HistoryRow rw, CsrHistoryEntry h, bool zh)
        {
            string color = h.IsVoid
                ? "5A6270"
                : (h.Won ? "1E7E45" : "C62828");
            string verdict = h.IsVoid
                ? CsrLoc.T("win.history.void")
                : (h.Won ? CsrLoc.T("win.history.win") : CsrLoc.T("win.history.loss"));
            // Void shows ±0 whatever Delta holds. A non-negative delta gets an explicit plus, and
            // a negative int already has its minus: 15 gives "+15", -8 gives "-8", 0 gives "+0".
            string deltaTxt = h.IsVoid ? "±0" : (h.Delta >= 0 ? "+" : "") + h.Delta;
            // A non-positive EloAfter shows "--"; the chart skips the same entries.
            string eloTxt = h.EloAfter > 0 ? h.EloAfter.ToString() : "--";
            string ascTxt = MatchNaming.GetAscentShortName(h.Ascent);
            string bioTxt;
            // A positive Route marks a route duel; if its biome name can't be resolved, the cell
            // falls back to "#" plus LevelIndex.
            if (h.Route > 0)
            {
                // Route duel: show which biome this route was.
                bioTxt = ResolveRouteBiomeName(h, zh);
                if (string.IsNullOrEmpty(bioTxt))
                {
                    bioTxt = "#" + h.LevelIndex;
                }
            }
            else
            {
                // Non-route matches use BiomeLabel, with the same "#" plus LevelIndex fallback
                // when it is empty.
                bioTxt = string.IsNullOrEmpty(h.BiomeLabel) ? ("#" + h.LevelIndex) : h.BiomeLabel;
            }
            string oppTxt = string.IsNullOrEmpty(h.OpponentName) ? CsrLoc.T("common.anonymous") : h.OpponentName;

            rw.Verdict.text = PcsrColors.Wrap(color, verdict);
            // Mode cell combines the ascent short name and the biome text with a middle dot.
            rw.Mode.text = ascTxt + "·" + bioTxt;
            // The "vs " prefix is added after the name is fitted, so FitText sees only the name.
            rw.Opponent.text = "vs " + UiKit.FitText(rw.Opponent, oppTxt, 22f);
            rw.Delta.text = PcsrColors.WrapNum(color, deltaTxt);
            rw.Elo.text = PcsrColors.Wrap("8A93A5", eloTxt);
            // Time is formatted from the entry's SettledAtMs.
            rw.Time.text = PcsrColors.Wrap("8A93A5", CloudLadderClient.FormatHistoryClock(h.SettledAtMs));
        }

        /// <summary>
        /// Resolve this route's biome name for a route-duel history entry from the map's
        /// biome signature via <see cref="MapCatalogHelper.RawBiomeSignature"/>.
        /// Returns "" on any gap (no signature, route index out of range);
        /// the caller then falls back to "#index".
        /// </summary>
        private static string ResolveRouteBiomeName(CsrHistoryEntry h, bool zh)
        {
            // Any exception while resolving is swallowed and yields "".
            try
            {
                string seq = MapCatalogHelper.RawBiomeSignature(h.LevelIndex);
                // Route is 1-based into the signature string: Route 3 reads seq[2], and a
                // two-character signature leaves it out of range, returning "".
                int routeIdx = h.Route - 1;
                if (!string.IsNullOrEmpty(seq) && routeIdx >= 0 && routeIdx < seq.Length)
                {
                    // A negative index means the signature character matches no biome, so "" is
                    // returned.
                    int bi = PcsrBiomes.IndexOfSig(seq[routeIdx]);
                    if (bi >= 0)
                    {
                        string name = PcsrBiomes.Label(bi, zh);
                        if (!string.IsNullOrEmpty(name)) return name;
                    }
                }
            }
            catch { /* caller falls back */ }
            return "";
        }

        // ----- chart -----

        private void BuildChart(float inner, float h)
        {
            // Clamp to the visible body so the chart doesn't overflow the box.
            float chartH = Mathf.Min(ChartH, h - ChartY - 18f);
            // The chart height is the smaller of 202 and the space left below ChartY minus 18,
            // floored at 80. For example, h = 520 gives min(202, 174) = 174, and h = 400 gives 54,
            // raised to 80.
            if (chartH < 80f) chartH = 80f;

            // Fixed chart frame; its sizeDelta gives the plot bounds used later.
            _chartRoot = new GameObject("EloChart", typeof(RectTransform)).GetComponent<RectTransform>();
            _chartRoot.SetParent(Box, false);
            NativeUiFactory.Place(_chartRoot, BoxPad, ChartY, inner, chartH);

            // Title and range label share the ChartTitleY row; the range text is right-aligned
            // across the inner width.
            UiKit.CreateText(Box, "ChartTitle", CsrLoc.T("win.history.elo_chart"), 17, PeakWindowStyle.Heading,
                BoxPad, ChartTitleY, 200, BoxPad, false);
            _lblChartRange = UiKit.CreateTextRight(Box, "ChartRange", "", 14, PeakWindowStyle.TextMuted,
                BoxPad, ChartTitleY, inner, BoxPad);

            // Drawing layer stretched over the whole root; every redraw destroys only the layer's
            // children, leaving the root in place.
            var layerGo = new GameObject("Layer", typeof(RectTransform));
            layerGo.transform.SetParent(_chartRoot, false);
            _chartLayer = (RectTransform)layerGo.transform;
            _chartLayer.anchorMin = Vector2.zero;
            _chartLayer.anchorMax = Vector2.one;
            _chartLayer.offsetMin = _chartLayer.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Redraws the rating curve only when the history count or the newest entry's settle time
        /// changed.
        /// </summary>
        private void RefreshChart(LadderSyncService svc)
        {
            if (_chartLayer == null) return;
            int n = svc != null && svc.History != null ? svc.History.Count : 0;
            // History[0] is treated as the newest entry, so a new match changes this key even if
            // the count is unchanged.
            long newestAt = 0L;
            if (svc != null && svc.History != null && n > 0)
                newestAt = svc.History[0].SettledAtMs;
            if (n == _chartPoints && newestAt == _chartNewestAt) return;
            _chartPoints = n;
            _chartNewestAt = newestAt;

            // Removes everything drawn by the previous pass before drawing again.
            for (int i = _chartLayer.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_chartLayer.GetChild(i).gameObject);

            var pts = new List<int>();
            if (svc != null && svc.History != null)
            {
                // Reads indices from take - 1 down to 0, so pts runs from oldest to newest, left
                // to right. Voids and non-positive EloAfter are skipped, so fewer than 30 points
                // can result.
                int take = Mathf.Min(n, ChartMaxPoints);
                for (int i = take - 1; i >= 0; i--)
                {
                    var he = svc.History[i];
                    if (he == null || he.IsVoid || he.EloAfter <= 0) continue;
                    pts.Add(he.EloAfter);
                }
            }

            if (_lblChartRange != null)
            {
                if (pts.Count >= 2)
                {
                    // Net change from the oldest to the newest plotted point; points from 1200 to
                    // 1245 show an up arrow and 45, colored by sign, alongside the max and min.
                    int delta = pts[pts.Count - 1] - pts[0];
                    string deltaColor = delta >= 0 ? "1E7E45" : "C62828";
                    string arrow = delta >= 0 ? "▲" : "▼";
                    _lblChartRange.text = CsrLoc.T("win.history.chart_range",
                        Max(pts), Min(pts), arrow, PcsrColors.WrapNum(deltaColor, Mathf.Abs(delta).ToString()));
                }
                else
                {
                    _lblChartRange.text = "";
                }
            }

            // With fewer than two points no line can be drawn, so only a centered message is
            // shown.
            if (pts.Count < 2)
            {
                var none = UiKit.CreateText(_chartLayer, "ChartEmpty", CsrLoc.T("win.history.chart_empty"), 15,
                    PeakWindowStyle.TextMuted, 0, 40f, _chartRoot.sizeDelta.x, BoxPad, false);
                none.alignment = TextAlignmentOptions.Center;
                return;
            }

            // Plot padding; y grows downward from the top of the chart. plotX1 is kept at least 40
            // px right of plotX0.
            float padLeft = 46f, padRight = 10f, padTop = 10f, padBottom = RowH;
            float plotX0 = padLeft;
            float plotX1 = Mathf.Max(plotX0 + 40f, _chartRoot.sizeDelta.x - padRight);
            float plotY0 = padTop;
            float plotY1 = _chartRoot.sizeDelta.y - padBottom;

            int lo = Min(pts), hi = Max(pts);
            // A flat series is widened by 10 either side so span is 20, never 0: all points at
            // 1500 give lo 1490 and hi 1510, and the line sits on the middle grid line.
            if (hi == lo) { hi += 10; lo -= 10; }
            float span = hi - lo;

            // Three grid lines at the top, middle and bottom, labeled hi, midpoint and lo; lo 1180
            // and hi 1260 give 1260, 1220 and 1180.
            for (int t = 0; t <= 2; t++)
            {
                float frac = t / 2f;
                float gy = Mathf.Lerp(plotY0, plotY1, frac);
                PeakWindowStyle.CreateSeparator(_chartLayer, "Grid" + t, plotX0, gy, plotX1 - plotX0);
                int val = Mathf.RoundToInt(hi - frac * span);
                var lbl = UiKit.CreateTextRight(_chartLayer, "Tick" + t, val.ToString(), 13, PeakWindowStyle.TextMuted,
                    0, gy - 10f, 40f, 20f);
                lbl.margin = Vector4.zero;
            }

            Vector2 prev = Vector2.zero;
            for (int i = 0; i < pts.Count; i++)
            {
                // Points are spaced evenly by index, not by time. ny is 0 at lo, and lerping from
                // plotY1 to plotY0 puts lo at the bottom.
                float nx = (float)i / (pts.Count - 1);
                float ny = (pts[i] - lo) / span;
                var gp = new Vector2(Mathf.Lerp(plotX0, plotX1, nx), Mathf.Lerp(plotY1, plotY0, ny));

                if (i > 0)
                {
                    // Each segment is a 2.5 px bar at the midpoint of two points, as long as their
                    // distance and rotated by atan2(-dy, dx) because y is flipped. Points (46,100)
                    // and (86,70) give length 50 at about 36.9 degrees; a rise or fall picks the
                    // colour.
                    var seg = PeakWindowStyle.CreateSurface(_chartLayer, "Seg" + i,
                        HexColor(pts[i] >= pts[i - 1] ? "1E7E45" : "C62828", PeakWindowStyle.Pill), 2);
                    var segRt = seg.transform as RectTransform;
                    segRt.anchorMin = new Vector2(0f, 1f);
                    segRt.anchorMax = new Vector2(0f, 1f);
                    segRt.pivot = new Vector2(.5f, .5f);
                    float dx = gp.x - prev.x, dy = gp.y - prev.y;
                    // y is negated because the segment is anchored at the chart's top-left and
                    // positive y would go up.
                    segRt.anchoredPosition = new Vector2((prev.x + gp.x) * .5f, -((prev.y + gp.y) * .5f));
                    segRt.sizeDelta = new Vector2(Mathf.Sqrt(dx * dx + dy * dy), 2.5f);
                    segRt.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(-dy, dx) * Mathf.Rad2Deg);
                }

                // The newest point gets a 10 px dot, the rest 6 px; the corner radius is half the
                // size.
                float sz = i == pts.Count - 1 ? 10f : 6f;
                var dot = PeakWindowStyle.CreateSurface(_chartLayer, "Dot" + i,
                    HexColor("0B5FA5", PeakWindowStyle.Pill), (int)(sz * .5f));
                // Offsets by half the size so each dot is centered on its point.
                NativeUiFactory.Place(dot.transform as RectTransform, gp.x - sz * .5f, gp.y - sz * .5f, sz, sz);
                prev = gp;
            }

            // Newest value label sits to the left of and above the last point, right-aligned
            // against it.
            var last = UiKit.CreateText(_chartLayer, "LastVal", pts[pts.Count - 1].ToString(), 14, PeakWindowStyle.TextPrimary,
                prev.x - 60f, prev.y - RowH, 60f, 20f, false);
            last.alignment = TextAlignmentOptions.Right;
            last.margin = Vector4.zero;
        }

        /// <summary>
        /// Reads values[0] unguarded; every caller passes at least two points.
        /// </summary>
        private static int Min(List<int> values)
        {
            int m = values[0];
            for (int i = 1; i < values.Count; i++) if (values[i] < m) m = values[i];
            return m;
        }

        private static int Max(List<int> values)
        {
            int m = values[0];
            for (int i = 1; i < values.Count; i++) if (values[i] > m) m = values[i];
            return m;
        }

        /// <summary>
        /// Parses the first six characters as RRGGBB hex with full alpha; anything shorter or
        /// non-hex returns fallback, and extra characters are ignored.
        /// </summary>
        private static Color HexColor(string hex, Color fallback)
        {
            if (string.IsNullOrEmpty(hex) || hex.Length < 6) return fallback;
            int r, g, b;
            if (int.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r) &&
                int.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g) &&
                int.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
                return new Color(r / 255f, g / 255f, b / 255f, 1f);
            return fallback;
        }
    }
}
