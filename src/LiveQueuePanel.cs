/*
 * Shows live matchmaking queue numbers in a boxed panel with two switchable layers: a summary with
 * totals, the player's own queue line and one labelled bar per format, and a scrolling detail list
 * with one row per occupied format and ascent. The constructor builds both layers once, and a pill
 * button flips between them through SetView. Refresh is the only public update path: it stores the
 * latest stats, rewrites every summary text and bar width, then rebuilds the detail keys.
 * Scrolling and toggling rebind only the visible detail rows from those stored keys and stats.
 */
using System;
using System.Collections.Generic;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCSR
{
    /// <summary>正在匹配的房间列表：实时队列 + 合并后的房间明细（随语言刷新）。</summary>
    public sealed class LiveQueuePanel
    {
        /// <summary>
        /// Layout values in pixels: x positions are offsets from the queue row's left edge, and y
        /// positions are measured down from the top of the box.
        /// </summary>
        private const float BoxPad = 24f;
        private const float QueueLabelW = 96f;
        private const float QueueCellX = 106f;
        private const float QueueCellW = 200f;
        private const float QueueBarX = 318f;
        /// <summary>
        /// Summary rows sit RowH (32) apart below RowTopY.
        /// </summary>
        private const float HeadY = 54f, TotalY = 80f, MineY = 108f, RowTopY = 142f, RowH = 32f;
        private const float DetailTopY = 84f, DetailRowH = 22f;
        private const float ViewPillW = 124f, ViewPillH = 32f;

        /// <summary>
        /// Identifies one detail row by format and ascent; the counts are looked up from the stored
        /// stats when the row is bound.
        /// </summary>
        private struct DetailKey
        {
            public PcsrRuleFormat Format;
            public int Ascent;

            public DetailKey(PcsrRuleFormat format, int ascent)
            {
                Format = format;
                Ascent = ascent;
            }
        }

        private readonly PcsrMenuWindow _host;
        public readonly RectTransform Box;
        private readonly float _queueBarW;

        private TextMeshProUGUI _lblQueueHead, _lblQueueTotal, _lblQueueStd, _lblQueueAsc, _lblQueueSpr, _lblQueueMine;
        private Image _barQueueStd, _barQueueAsc, _barQueueSpr;

        /// <summary>摘要 / 明细 双视图容器。</summary>
        private RectTransform _summaryRoot, _detailRoot;

        private PcsrScrollList _detailList;
        private TextMeshProUGUI _lblDetailEmpty;
        /// <summary>
        /// Latest stats from Refresh, kept so that rows bound while scrolling between refreshes
        /// still show counts.
        /// </summary>
        private CsrQueueStats _stats;
        private bool _detailView;
        private TextMeshProUGUI _viewBtnLabel;
        /// <summary>明细行文本（随滚动复用，绑定时由 CsrLoc 写入）。</summary>
        private readonly List<TextMeshProUGUI> _detailCells = new List<TextMeshProUGUI>();
        private readonly List<DetailKey> _detailItems = new List<DetailKey>();
        /// <summary>
        /// Starts at -1, which differs from the empty-list hash of 17, so the first RefreshDetail
        /// always pushes an item count.
        /// </summary>
        private int _detailHash = -1;

        public LiveQueuePanel(PcsrMenuWindow host, RectTransform body, float x, float y, float w, float h)
        {
            _host = host;
            // The inner width leaves BoxPad on both sides. With w = 600, inner = 552 and the bar
            // width is 552 - 318 = 234.
            float inner = w - 48f;
            _queueBarW = inner - QueueBarX;
            Box = PeakWindowStyle.CreateBox(body, "BoxQueue", CsrLoc.T("win.box.queue"), x, y, w, h);
            LocalizedTextBinder.BindBoxHeading(Box, "win.box.queue");
            // The pill sits at the top-right corner, BoxPad in from the right edge, and starts
            // with no text until ApplyViewButtonText fills it.
            Button viewBtn = PeakWindowStyle.CreatePill(Box, "BtnQueueView", "", w - BoxPad - ViewPillW, 12f, ViewPillW, ViewPillH, 15f);
            viewBtn.onClick.AddListener(OnToggleView);
            _viewBtnLabel = viewBtn.GetComponentInChildren<TextMeshProUGUI>(true);
            // The heading is shortened by the pill width plus a 12 px gap so that it does not run
            // under the button.
            UiKit.ShortenBoxHeading(Box, w, ViewPillW + 12f);

            _summaryRoot = MakeLayer("QueueSummary");
            _detailRoot = MakeLayer("QueueDetail");

            // The head label is parented to Box rather than to either layer, so it stays visible
            // in both views.
            _lblQueueHead = UiKit.CreateText(Box, "QueueHead", "", 17f,
                PeakWindowStyle.TextMuted, BoxPad, HeadY, inner, BoxPad);
            _lblQueueTotal = UiKit.CreateText(_summaryRoot, "QueueTotal", "", 19f,
                PeakWindowStyle.TextPrimary, BoxPad, TotalY, inner, 26f);
            _lblQueueMine = UiKit.CreateText(_summaryRoot, "QueueMine", "", 16f,
                PeakWindowStyle.TextMuted, BoxPad, MineY, inner, BoxPad);

            _lblQueueStd = BuildQueueRow(_summaryRoot, "QueueStd", CsrLoc.T("win.queue.mode.std"),
                BoxPad, RowTopY, _queueBarW, out _barQueueStd);
            _lblQueueAsc = BuildQueueRow(_summaryRoot, "QueueAsc", CsrLoc.T("win.queue.mode.asc"),
                BoxPad, RowTopY + RowH, _queueBarW, out _barQueueAsc);
            _lblQueueSpr = BuildQueueRow(_summaryRoot, "QueueSpr", CsrLoc.T("win.queue.mode.spr"),
                BoxPad, RowTopY + RowH * 2f, _queueBarW, out _barQueueSpr);
            // These lookups depend on BuildQueueRow naming each label name + "_Label"; renaming
            // either side breaks the Find.
            LocalizedTextBinder.Bind(_summaryRoot.Find("QueueStd_Label").GetComponent<TMP_Text>(), "win.queue.mode.std");
            LocalizedTextBinder.Bind(_summaryRoot.Find("QueueAsc_Label").GetComponent<TMP_Text>(), "win.queue.mode.asc");
            LocalizedTextBinder.Bind(_summaryRoot.Find("QueueSpr_Label").GetComponent<TMP_Text>(), "win.queue.mode.spr");

            BuildDetailView(inner, h);
            // The panel starts in the summary view, and this call also writes the first button
            // caption.
            SetView(false);
        }

        private RectTransform MakeLayer(string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps local values. The stretch anchors and zero offsets then make
            // each layer fill the whole box, so every child keeps coordinates relative to the box.
            go.transform.SetParent(Box, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt;
        }

        private void BuildDetailView(float inner, float h)
        {
            // Computes the number of whole rows that fit below DetailTopY with a 14 px bottom
            // margin, never fewer than 3. For example, h = 400 gives floor(302 / 22) = 13 rows and
            // a viewport of 286.
            int visible = Mathf.FloorToInt((h - DetailTopY - 14f) / DetailRowH);
            if (visible < 3)
                visible = 3;
            float viewportH = visible * DetailRowH;
            _detailList = PcsrScrollList.Create(_detailRoot, "QueueAscentList",
                BoxPad, DetailTopY, inner, viewportH, DetailRowH);
            // Text cells are created lazily and stored by row position, so BindDetailRows can find
            // the text of row N at _detailCells[N].
            _detailList.SetRowBinder((index, row) =>
            {
                while (_detailCells.Count <= index)
                {
                    TextMeshProUGUI cell = UiKit.CreateText(row, "Cell" + index, "", 13f,
                        PeakWindowStyle.TextPrimary, 2f, 1f, inner - 8f, 20f);
                    cell.enableAutoSizing = true;
                    cell.fontSizeMin = 10f;
                    cell.fontSizeMax = 13f;
                    _detailCells.Add(cell);
                }
            });
            // Rebinds texts whenever the visible start index moves; the rows are reused rather
            // than recreated.
            _detailList.SetScrollChangedHandler(BindDetailRows);
            _lblDetailEmpty = UiKit.CreateText(_detailRoot, "QueueDetailEmpty",
                CsrLoc.T("win.queue.detail.empty_all"), 14f,
                PeakWindowStyle.TextMuted, BoxPad, DetailTopY + 4f, inner, BoxPad);
            LocalizedTextBinder.Bind(_lblDetailEmpty, "win.queue.detail.empty_all");
        }

        private TextMeshProUGUI BuildQueueRow(RectTransform parent, string name, string label,
            float x, float y, float barW, out Image bar)
        {
            TextMeshProUGUI lbl = UiKit.CreateText(parent, name + "_Label", label, 16f,
                PeakWindowStyle.TextPrimary, x, y, QueueLabelW, BoxPad);
            lbl.enableAutoSizing = true;
            lbl.fontSizeMin = 12f;
            lbl.fontSizeMax = 16f;
            TextMeshProUGUI val = UiKit.CreateText(parent, name + "_Val", "", 15f,
                PeakWindowStyle.TextMuted, x + QueueCellX, y, QueueCellW, BoxPad);
            val.enableAutoSizing = true;
            val.fontSizeMin = 10f;
            val.fontSizeMax = 15f;
            // The fill bar is drawn at the same position as the background bar with width 0.
            // FillRatioBar later changes only its width, so the fill grows from the left edge.
            Color barBg = new Color(0.82f, 0.85f, 0.83f, 1f);
            Color barFill = new Color(0.16f, 0.42f, 0.9f, 1f);
            RectTransform barHost = (RectTransform)PeakWindowStyle
                .CreateSurface(parent, name + "_BarBack", barBg, 7).transform;
            NativeUiFactory.Place(barHost, x + QueueBarX, y + 7f, barW, 12f);
            bar = PeakWindowStyle.CreateSurface(parent, name + "_BarFill", barFill, 7);
            NativeUiFactory.Place((RectTransform)bar.transform, x + QueueBarX, y + 7f, 0f, 12f);
            // Renames the fill's GameObject to the same name it was created with.
            bar.name = name + "_BarFill";
            return val;
        }

        /// <summary>
        /// The detail rows are rebound after switching so that the list or the empty label matches
        /// the current items.
        /// </summary>
        private void OnToggleView()
        {
            SetView(!_detailView);
            BindDetailRows();
        }

        private void SetView(bool detail)
        {
            _detailView = detail;
            UiKit.SetActive(_summaryRoot, !detail);
            UiKit.SetActive(_detailRoot, detail);
            ApplyViewButtonText();
        }

        private void ApplyViewButtonText()
        {
            if (_viewBtnLabel == null)
                return;
            // The caption names the view the button switches to, not the one shown. The text is
            // written only when it differs.
            string expected = CsrLoc.T(_detailView ? "win.queue.view.summary" : "win.queue.view.detail");
            if (_viewBtnLabel.text != expected)
                _viewBtnLabel.text = expected;
        }

        /// <summary>
        /// Every call recomputes all texts, bars and the detail list from mc's current stats and
        /// session.
        /// </summary>
        public void Refresh(MatchCoordinator mc)
        {
            CsrQueueStats q = mc.QueueStats;
            _stats = q;
            // The largest format count, at least 1, so the bar ratios never divide by zero. With
            // 10/5/0 players the bars fill 1.0, 0.5 and 0; with all zeros every ratio is 0.
            int maxPlayers = Mathf.Max(1, Mathf.Max(q.StdPlayers, Mathf.Max(q.AscPlayers, q.SprPlayers)));
            MatchSession cur = mc.CurrentSession;
            // Only the SearchingLobby and WaitingOpponent states count as queuing; any other state
            // or no session shows the idle line.
            bool queuing = cur != null && (cur.State == CsMatchState.SearchingLobby
                || cur.State == CsMatchState.WaitingOpponent);

            UiKit.Safe(() =>
            {
                if (_lblQueueHead == null)
                    return;
                // Three cases: cloud data shows its refresh clock, data without cloud is marked
                // local only, and no data shows a placeholder.
                if (q.HasData && q.FromCloud)
                    _lblQueueHead.text = CsrLoc.T("win.queue.refreshed", q.RefreshedClock);
                else if (q.HasData)
                    _lblQueueHead.text = CsrLoc.T("win.queue.local_only");
                else
                    _lblQueueHead.text = CsrLoc.T("win.queue.no_data");
            });
            UiKit.Safe(() =>
            {
                if (_lblQueueTotal != null)
                {
                    // The empty message appears only when cloud data reports zero online players;
                    // local data with zero players still shows the numeric totals.
                    _lblQueueTotal.text = q.HasData && q.FromCloud && q.OnlinePlayers == 0
                        ? CsrLoc.T("win.queue.empty")
                        : CsrLoc.T("win.queue.total", q.OnlinePlayers, q.WaitingPlayers, q.ActivePlayers);
                }
            });
            UiKit.Safe(() =>
            {
                if (_lblQueueMine == null)
                    return;
                if (queuing)
                    _lblQueueMine.text = CsrLoc.T("win.queue.mine_queuing",
                        mc.GetCurrentFormatDisplayName(), CsrFormat.FormatElapsed(mc.QueueElapsedSeconds));
                else
                    _lblQueueMine.text = CsrLoc.T("win.queue.mine_idle", mc.GetCurrentFormatDisplayName());
            });
            UiKit.Safe(() =>
            {
                if (_lblQueueStd != null)
                    _lblQueueStd.text = CsrLoc.T("win.queue.cell", q.StdPlayers, q.StdWaiting, q.StdActive);
                FillRatioBar(_barQueueStd, q.StdPlayers / (float)maxPlayers);
            });
            UiKit.Safe(() =>
            {
                if (_lblQueueAsc != null)
                    _lblQueueAsc.text = CsrLoc.T("win.queue.cell", q.AscPlayers, q.AscWaiting, q.AscActive);
                FillRatioBar(_barQueueAsc, q.AscPlayers / (float)maxPlayers);
            });
            UiKit.Safe(() =>
            {
                if (_lblQueueSpr != null)
                    _lblQueueSpr.text = CsrLoc.T("win.queue.cell", q.SprPlayers, q.SprWaiting, q.SprActive);
                FillRatioBar(_barQueueSpr, q.SprPlayers / (float)maxPlayers);
            });
            UiKit.Safe(() => { ApplyViewButtonText(); });
            UiKit.Safe(() => { RefreshDetail(q); });
        }

        /// <summary>
        /// Rebuilds the ordered key list and pushes a new item count only when the key sequence
        /// changes, then rebinds the rows so that counts stay current even when the keys do not
        /// change.
        /// </summary>
        private void RefreshDetail(CsrQueueStats q)
        {
            if (_detailList == null)
                return;
            _detailItems.Clear();
            // Keys are ordered by format (standard, ascent, sprint) and within each format in the
            // order OccupiedAscents returns.
            CollectFormat(q, PcsrRuleFormat.StandardAllPeak);
            CollectFormat(q, PcsrRuleFormat.HardcoreAscent4);
            CollectFormat(q, PcsrRuleFormat.BiomeSprint);
            // An order-sensitive hash over the key sequence: each step multiplies by 31 and adds
            // (format + 2) * 97 + ascent. An unchanged sequence skips SetItemCount.
            int hash = 17;
            for (int i = 0; i < _detailItems.Count; i++)
                hash = unchecked(hash * 31 + ((int)_detailItems[i].Format + 2) * 97 + _detailItems[i].Ascent);
            if (hash != _detailHash)
            {
                _detailHash = hash;
                _detailList.SetItemCount(_detailItems.Count);
            }
            BindDetailRows();
        }

        private void CollectFormat(CsrQueueStats q, PcsrRuleFormat format)
        {
            if (q == null)
                return;
            // A null list is treated as no occupied ascents for that format.
            List<int> ascents = q.OccupiedAscents(format);
            if (ascents == null)
                return;
            for (int i = 0; i < ascents.Count; i++)
                _detailItems.Add(new DetailKey(format, ascents[i]));
        }

        private void BindDetailRows()
        {
            if (_detailList == null)
                return;
            // With no keys, the empty label replaces the list; the loop below still blanks any
            // cells.
            bool empty = _detailItems.Count == 0;
            UiKit.SetActive(_lblDetailEmpty, empty);
            UiKit.SetActive(_detailList, !empty);
            for (int row = 0; row < _detailList.RowCount; row++)
            {
                // Maps a visible row to its item through the scroll offset. Rows past the item
                // count get empty text instead of stale content.
                int index = _detailList.VisibleStartIndex + row;
                TextMeshProUGUI cell = row < _detailCells.Count ? _detailCells[row] : null;
                if (cell == null)
                    continue;
                if (empty || index < 0 || index >= _detailItems.Count)
                {
                    cell.text = string.Empty;
                    continue;
                }
                DetailKey key = _detailItems[index];
                string ascentName = MatchNaming.GetAscentDisplayName(key.Ascent);
                string title = FormatTitle(key.Format) + " · " + ascentName;
                // Without stats, only the title is shown, because the counts come from the stored
                // stats and not from the key.
                CsrQueueStats stats = _stats;
                if (stats == null)
                {
                    cell.text = title;
                    continue;
                }
                int p = stats.CellPlayers(key.Format, key.Ascent);
                int w = stats.CellWaiting(key.Format, key.Ascent);
                int a = stats.CellActive(key.Format, key.Ascent);
                cell.text = CsrLoc.T("win.queue.detail.row", title, p, w, a);
            }
        }

        /// <summary>
        /// Any format other than the first two falls through to the sprint label.
        /// </summary>
        private static string FormatTitle(PcsrRuleFormat format)
        {
            if (format == PcsrRuleFormat.StandardAllPeak)
                return CsrLoc.T("win.queue.mode.std");
            if (format == PcsrRuleFormat.HardcoreAscent4)
                return CsrLoc.T("win.queue.mode.asc");
            return CsrLoc.T("win.queue.mode.spr");
        }

        private void FillRatioBar(Image bar, float ratio)
        {
            if (bar == null)
                return;
            RectTransform rt = (RectTransform)bar.transform;
            Vector2 size = rt.sizeDelta;
            // The ratio is clamped to 0..1 and scaled to the bar width. For example, 0.5 of 234
            // gives a fill 117 wide.
            size.x = Mathf.Clamp01(ratio) * _queueBarW;
            rt.sizeDelta = size;
        }
    }
}
