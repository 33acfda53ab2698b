/*
 * Shows a modal report for one past match. Show creates one persistent host object on first use
 * and reuses it. OpenInternal builds the widgets once, renders a fallback report made from the
 * history entry, then asks the ladder sync service for a detailed report and renders again when it
 * answers. Both passes go through Render, which fills every label, both rating bars and the split
 * table from one match data object. A request token shared by OpenInternal and Close drops stale
 * replies, and Escape or the X button hides the panel without destroying it.
 */
using System;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PeakCSR
{
    /// <summary>
    /// 历史单场报告面板：先用列表里的数据立刻出画面，再在后台拉云端正式 postMatch 覆盖。
    /// Esc / X 关闭。
    /// </summary>
    public sealed class HistoryReportView : MonoBehaviour
    {
        /// <summary>
        /// Inner padding of the splits box; it is also reused as the 24-unit height of the subtitle
        /// and detail labels and as the last argument of the close pill.
        /// </summary>
        private const float BoxPad = 24f;
        private const float RowH = 30f;
        /// <summary>
        /// Fixed number of split rows created in BuildUi; FillSplits never shows a split past the
        /// tenth.
        /// </summary>
        private const int SplitRows = 10;
        /// <summary>
        /// TextMeshPro position tags put each column at a fixed percentage of the row width; the
        /// header and every row use the same constants, so the columns line up.
        /// </summary>
        private const string ColSeg = "<pos=0%>";
        private const string ColMySeg = "<pos=16%>";
        private const string ColOppSeg = "<pos=30%>";
        private const string ColSegDelta = "<pos=44%>";
        private const string ColMyCum = "<pos=57%>";
        private const string ColOppCum = "<pos=71%>";
        private const string ColCumDelta = "<pos=86%>";

        /// <summary>
        /// The single live panel; Awake sets it, and OnDestroy clears it only if it still points at
        /// this object.
        /// </summary>
        private static HistoryReportView _instance;

        private RectTransform _root;
        private PeakWindowStyle.WindowParts _window;
        private TextMeshProUGUI _lblTitle;
        private TextMeshProUGUI _lblSubtitle;
        private TextMeshProUGUI _lblElo;
        private TextMeshProUGUI _lblDetail;
        private TextMeshProUGUI _lblSource;
        private RectTransform _barBackRt;
        private RectTransform _barOldRt;
        private RectTransform _barNewRt;
        private Image _barNewImage;
        /// <summary>
        /// Full bar width used to scale tier progress; it starts at 1 so it is never zero before
        /// BuildUi runs.
        /// </summary>
        private float _barTotalWidth = 1f;
        private TextMeshProUGUI _lblSplitHeader;
        private TextMeshProUGUI _lblSplitsEmpty;
        private readonly TextMeshProUGUI[] _splitRows = new TextMeshProUGUI[SplitRows];
        private bool _open;
        /// <summary>
        /// The entry on screen; OpponentLabel and SettledAtText read it alongside the rendered
        /// data.
        /// </summary>
        private CsrHistoryEntry _entry;
        /// <summary>打开后递增；异步回来时对不上就丢弃，避免连点两条时串台。</summary>
        private int _requestToken;

        public static void Show(CsrHistoryEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            // AddComponent runs Awake at once on the new active object, which sets _instance, so
            // the check below normally finds the new panel.
            if (_instance == null)
            {
                GameObject go = new GameObject("PeakCSR_HistoryReport");
                // The host survives scene loads, so the same panel and its widgets are reused
                // across scenes.
                DontDestroyOnLoad(go);
                go.AddComponent<HistoryReportView>();
            }
            if (_instance != null)
            {
                _instance.OpenInternal(entry);
            }
        }

        private void Awake()
        {
            _instance = this;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void OpenInternal(CsrHistoryEntry entry)
        {
            // The event system and canvas must exist before BuildUi, which builds nothing without
            // a canvas; the second _root check then stops the open.
            UiKit.EnsureEventSystem();
            NativeUiFactory.GetCanvas();
            if (_root == null)
            {
                BuildUi();
            }
            if (_root == null)
            {
                return;
            }
            // Read before _open is set, so the sound call receives the previous open state.
            bool wasOpen = _open;
            _root.gameObject.SetActive(true);
            // Moving to the last sibling draws the panel above everything else on the same canvas.
            _root.SetAsLastSibling();
            _open = true;
            PcsrSfxUi.Opened(wasOpen);
            NativeUiFactory.EnsureCanvasAlive();
            NativeUiFactory.EnsureTopMost();

            // Stored before rendering because OpponentLabel and SettledAtText read _entry during
            // Render.
            _entry = entry;
            // 先用列表里的条目兜底显示，云端答到了再盖一遍（旧/空端点时玩家不至于看空白）。
            CsrPostMatchData basic = BuildBasic(entry);
            Render(basic, "history");

            // Each open takes a new token, and the callback keeps its own copy; a later open or
            // Close increments _requestToken. For example, opening entry A takes token 3 and
            // opening B takes 4, so A's late reply carrying 3 is ignored.
            int token = ++_requestToken;
            LadderSyncService sync = LadderSyncService.Instance;
            if (sync != null)
            {
                sync.RequestReportDetail(entry, delegate (CsrPostMatchData data, string source)
                {
                    if (!_open || data == null)
                    {
                        return;
                    }
                    if (token != _requestToken)
                    {
                        return;
                    }
                    // Replies must also match the entry's invite code and seed, so data for
                    // another match is never drawn, even under the current token.
                    if (!string.Equals(data.InviteCode, entry.InviteCode, StringComparison.Ordinal) || data.Seed != entry.Seed)
                    {
                        return;
                    }
                    // The cloud reply overwrites every label, and its source tag chooses which
                    // source label appears.
                    Render(data, source);
                });
            }
        }

        private void Close()
        {
            bool wasOpen = _open;
            if (_root != null)
            {
                _root.gameObject.SetActive(false);
            }
            _open = false;
            PcsrSfxUi.Closed(wasOpen);
            // Makes any pending reply fail the token check; the callback also returns early
            // because _open is now false.
            _requestToken++;
        }

        private void Update()
        {
            if (!_open)
            {
                return;
            }
            // Escape is polled only while the panel is open; the X button calls the same Close.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
            }
        }

        /// <summary>
        /// Maps the saved entry into the report shape so Render has one input type. HasBreakdown
        /// false makes the detail line show only the total, and Splits is not assigned here. The
        /// used time is copied only for a won or void match and is 0 otherwise.
        /// </summary>
        private static CsrPostMatchData BuildBasic(CsrHistoryEntry h)
        {
            return new CsrPostMatchData
            {
                IWon = h.Won,
                IsVoid = h.IsVoid,
                OpponentName = h.OpponentName,
                InviteCode = h.InviteCode,
                LevelIndex = h.LevelIndex,
                BiomeLabel = h.BiomeLabel,
                Seed = h.Seed,
                Ascent = h.Ascent,
                Format = (PcsrRuleFormat)h.Format,
                Route = h.Route,
                OldElo = h.EloBefore,
                NewElo = h.EloAfter,
                TotalDelta = h.Delta,
                MyTotalMs = (h.Won || h.IsVoid) ? h.DurationMs : 0L,
                MyProgress = h.MyProgress,
                OppProgress = h.OppProgress,
                HasBreakdown = false
            };
        }

        /// <summary>
        /// Builds the widget tree once under the shared canvas, at fixed positions and sizes.
        /// Labels start empty and are filled by Render. The root is left inactive, so nothing shows
        /// until OpenInternal turns it on.
        /// </summary>
        private void BuildUi()
        {
            Canvas canvas = NativeUiFactory.GetCanvas();
            if (canvas == null)
            {
                return;
            }

            GameObject rootGo = new GameObject("PcsrHistoryReportRoot", typeof(RectTransform));
            rootGo.transform.SetParent(canvas.transform, false);
            _root = rootGo.transform as RectTransform;
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.offsetMin = Vector2.zero;
            _root.offsetMax = Vector2.zero;

            PeakWindowStyle.CreateBackdrop(_root, "ReportBackdrop");
            _window = PeakWindowStyle.CreateWindow(_root, "PcsrReport", 1180f, 860f, 78f, CsrLoc.T("report.window.title"), "");

            TextMeshProUGUI winTitle = _window.Title;
            if (winTitle != null)
            {
                RectTransform tRt = winTitle.transform as RectTransform;
                if (tRt != null)
                {
                    // The title starts at x 30 and is 1010 wide, so it ends at 1040, short of the
                    // close pill at x 1094.
                    NativeUiFactory.Place(tRt, RowH, 0f, 1010f, 78f);
                }
                winTitle.textWrappingMode = TextWrappingModes.NoWrap;
                winTitle.overflowMode = TextOverflowModes.Overflow;
                winTitle.alignment = TextAlignmentOptions.MidlineLeft;
                LocalizedTextBinder.Bind(winTitle, "report.window.title");
            }
            Button closeBtn = PeakWindowStyle.CreatePill(_window.TitleBar, "ReportClose", "X",
                1094f, 20f, 48f, 42f, BoxPad);
            UiKit.TintOnBar(closeBtn);
            closeBtn.onClick.AddListener(Close);

            RectTransform body = _window.Body;
            // Content placed at x 26 with this width ends at 1154, leaving 26 units on the right
            // of the 1180-wide window.
            float innerW = 1128f;

            _lblSubtitle = UiKit.CreateText(body, "RepSub", "", 17f, PeakWindowStyle.TextMuted, 26f, 8f, innerW, BoxPad);
            _lblTitle = UiKit.CreateText(body, "RepTitle", "", 28f, PeakWindowStyle.TextPrimary, 26f, 32f, innerW, 38f);
            _lblElo = UiKit.CreateText(body, "RepElo", "", 19f, PeakWindowStyle.TextPrimary, 26f, 74f, innerW, 26f);
            _lblDetail = UiKit.CreateText(body, "RepDetail", "", 16f, PeakWindowStyle.TextMuted, 26f, 100f, innerW, BoxPad);
            _lblDetail.textWrappingMode = TextWrappingModes.NoWrap;
            _lblDetail.overflowMode = TextOverflowModes.Ellipsis;

            Image barBack = PeakWindowStyle.CreateSurface(body, "RepEloBarBack", new Color(0.82f, 0.85f, 0.83f, 1f), 8);
            _barBackRt = barBack.transform as RectTransform;
            NativeUiFactory.Place(_barBackRt, 26f, 128f, innerW, 14f);
            // The back bar spans innerW, and ApplyEloBars multiplies progress by this width; Max
            // keeps it at least 1.
            _barTotalWidth = Mathf.Max(1f, innerW);

            Image barOld = PeakWindowStyle.CreateSurface(body, "RepEloBarOld", new Color(0.62f, 0.66f, 0.65f, 1f), 8);
            _barOldRt = barOld.transform as RectTransform;
            // The old and new bars start at zero width and are sized by ApplyEloBars. They sit one
            // unit inside the 14-high back at the top and bottom. The new bar is created later, so
            // it draws over the old one.
            NativeUiFactory.Place(_barOldRt, 26f, 129f, 0f, 12f);

            Image barNew = PeakWindowStyle.CreateSurface(body, "RepEloBarNew", new Color(0.11f, 0.51f, 0.29f, 0.85f), 8);
            _barNewImage = barNew;
            _barNewRt = barNew.transform as RectTransform;
            NativeUiFactory.Place(_barNewRt, 26f, 129f, 0f, 12f);

            _lblSource = UiKit.CreateText(body, "RepSource", "", 14f, PeakWindowStyle.TextMuted, 26f, 146f, innerW, 22f);

            PeakWindowStyle.CreateSeparator(body, "RepSep", 26f, 174f, innerW);

            RectTransform splitsBox = PeakWindowStyle.CreateBox(body, "RepSplitsBox", CsrLoc.T("report.box.splits"), 26f, 184f, innerW, 538f);
            LocalizedTextBinder.BindBoxHeading(splitsBox, "report.box.splits");
            // Rows are inset by BoxPad on both sides: 1128 - 48 = 1080.
            float rowW = innerW - BoxPad * 2f;
            _lblSplitHeader = UiKit.CreateText(splitsBox, "RepSplitHeader", BuildSplitHeader(), 17f, PeakWindowStyle.Heading, BoxPad, 50f, rowW, 26f);
            PeakWindowStyle.CreateSeparator(splitsBox, "RepSplitSep", BoxPad, 78f, rowW);
            for (int i = 0; i < SplitRows; i++)
            {
                // Row i sits at 86 + i * 30, so the tenth row starts at 356.
                _splitRows[i] = UiKit.CreateText(splitsBox, "RepSplitRow" + i, "", 18f, PeakWindowStyle.TextPrimary, BoxPad, 86f + i * RowH, rowW, RowH);
                _splitRows[i].textWrappingMode = TextWrappingModes.NoWrap;
            }
            // The empty-splits label sits over the first row; FillSplits shows either this label
            // or the rows, never both.
            _lblSplitsEmpty = UiKit.CreateText(splitsBox, "RepSplitsEmpty", CsrLoc.T("report.splits.missing"), 18f, PeakWindowStyle.TextMuted, BoxPad, 86f, rowW, 50f, true);
            LocalizedTextBinder.Bind(_lblSplitsEmpty, "report.splits.missing");

            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Uses the same position tags as each row, so the seven headings sit over their columns;
        /// it is built once in BuildUi.
        /// </summary>
        private static string BuildSplitHeader()
        {
            return ColSeg + CsrLoc.T("post.splits.col_seg")
                   + ColMySeg + CsrLoc.T("post.splits.col_my_seg")
                   + ColOppSeg + CsrLoc.T("post.splits.col_opp_seg")
                   + ColSegDelta + CsrLoc.T("post.splits.col_seg_delta")
                   + ColMyCum + CsrLoc.T("post.splits.col_my_cum")
                   + ColOppCum + CsrLoc.T("post.splits.col_opp_cum")
                   + ColCumDelta + CsrLoc.T("post.splits.col_cum_delta");
        }

        /// <summary>
        /// Every field is overwritten, so the cloud pass leaves nothing behind from the fallback
        /// pass; null data keeps the previous content.
        /// </summary>
        private void Render(CsrPostMatchData d, string source)
        {
            if (d == null)
            {
                return;
            }
            if (_lblTitle != null)
            {
                if (d.IsVoid)
                {
                    _lblTitle.text = CsrLoc.T("post.title.void");
                    _lblTitle.color = PeakWindowStyle.TextMuted;
                }
                else
                {
                    _lblTitle.text = d.IWon ? CsrLoc.T("post.title.win") : CsrLoc.T("post.title.loss");
                    _lblTitle.color = d.IWon ? PeakWindowStyle.Positive : PeakWindowStyle.Danger;
                }
            }
            if (_lblSubtitle != null)
            {
                string sub = CsrLoc.T("post.subtitle", d.InviteCode, MatchNaming.GetAscentShortName(d.Ascent),
                    d.LevelIndex, d.BiomeLabel, d.Seed);
                string opp = OpponentLabel(d);
                if (!string.IsNullOrEmpty(opp))
                {
                    sub += "   ·   " + opp;
                }
                _lblSubtitle.text = sub;
            }
            if (_lblElo != null)
            {
                // A void match shows ±0 whatever its TotalDelta. Otherwise a plus is added by hand
                // for non-negative values: 12 becomes +12, and -8 stays -8 because the integer
                // already carries its minus.
                string deltaText = d.IsVoid ? "±0" : (d.TotalDelta >= 0 ? "+" : "") + d.TotalDelta;
                string deltaHex = d.IsVoid ? "5A6270" : (d.TotalDelta >= 0 ? "1E7E45" : "C62828");
                string line = d.OldElo + " → " + d.NewElo + "  " + PcsrColors.WrapNum(deltaHex, deltaText)
                    + "   " + CsrLoc.T("report.used_time", CsrFormat.FormatClockMs(d.MyTotalMs))
                    + "   " + CsrLoc.T("report.progress", Mathf.RoundToInt(d.MyProgress * 100f), Mathf.RoundToInt(d.OppProgress * 100f));
                // Multiplier and opponent rating are appended only for non-void rated matches,
                // with the multiplier fixed at two decimals.
                if (!d.IsVoid && d.IsRatedMatch)
                {
                    line += "   " + CsrLoc.T("report.rated_extra", d.ModeMultiplier.ToString("F2"), d.OpponentElo);
                }
                _lblElo.text = line;
            }
            if (_lblDetail != null)
            {
                _lblDetail.text = BuildDetailLine(d);
            }
            if (_lblSource != null)
            {
                // The source string picks a localisation key; a null source uses the same history
                // key as the fallback pass.
                string srcLabel = CsrLoc.T("report.source." + (source ?? "history"));
                string settledAt = SettledAtText(d);
                if (!string.IsNullOrEmpty(settledAt))
                {
                    srcLabel += "   |   " + settledAt;
                }
                _lblSource.text = srcLabel;
            }
            ApplyEloBars(d);
            FillSplits(d);
        }

        private string OpponentLabel(CsrPostMatchData d)
        {
            string name = d != null ? d.OpponentName : null;
            // An empty name, or the placeholder names Opponent or Player, falls back to the
            // entry's saved name and then to a localised unknown label.
            if (string.IsNullOrEmpty(name) || name == "Opponent" || name == "Player")
            {
                name = _entry != null ? _entry.OpponentName : "";
            }
            if (string.IsNullOrEmpty(name))
            {
                name = CsrLoc.T("report.opponent_unknown");
            }
            return CsrLoc.T("report.opponent", name);
        }

        private string SettledAtText(CsrPostMatchData d)
        {
            // The entry's settle time wins. The data's creation time is used only when the entry
            // has none, and a result that is not positive gives no text.
            long ms = _entry != null ? _entry.SettledAtMs : 0L;
            if (ms <= 0L && d != null)
            {
                ms = d.CreatedAtMs;
            }
            if (ms <= 0L)
            {
                return "";
            }
            // FromUnixTimeMilliseconds throws for values out of range, so a bad timestamp hides
            // the time instead of breaking Render.
            try
            {
                DateTimeOffset at = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
                return CsrLoc.T("report.settled_at", at.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A void match shows the old rating and both progress percentages. Without a breakdown,
        /// the line shows the signed total and the new rating. Otherwise it shows the base,
        /// progress-bonus and floor parts, with the floor part as a dash on a loss.
        /// </summary>
        private static string BuildDetailLine(CsrPostMatchData d)
        {
            if (d.IsVoid)
            {
                return CsrLoc.T("post.elo.void_detail", d.OldElo,
                    Mathf.RoundToInt(d.MyProgress * 100f), Mathf.RoundToInt(d.OppProgress * 100f));
            }
            if (!d.HasBreakdown)
            {
                return CsrLoc.T("report.detail.total_only", (d.TotalDelta >= 0 ? "+" : "") + d.TotalDelta, d.NewElo);
            }
            string baseS = (d.BaseDelta >= 0 ? "+" : "") + d.BaseDelta;
            string progS = (d.ProgressBonus >= 0 ? "+" : "") + d.ProgressBonus;
            string floorS = d.IWon ? ((d.FloorAdjust >= 0 ? "+" : "") + d.FloorAdjust) : "—";
            string line = CsrLoc.T("post.elo.detail2", d.OldElo, d.NewElo, baseS, progS, floorS,
                Mathf.RoundToInt(d.MyProgress * 100f), Mathf.RoundToInt(d.OppProgress * 100f));
            // The estimated note is added only for cloud-settled data with a positive AuthNewElo.
            if (d.CloudSettled && d.AuthNewElo > 0)
            {
                line += "   " + CsrLoc.T("report.detail.estimated");
            }
            return line;
        }

        private void ApplyEloBars(CsrPostMatchData d)
        {
            if (_barOldRt == null || _barNewRt == null)
            {
                return;
            }
            int tierOld, toEloOld;
            int tierNew, toEloNew;
            // Both widths are tier progress scaled to _barTotalWidth; for example, progress 0.4 on
            // the 1128-wide back gives a bar 451.2 wide.
            float oldP = TierCatalog.GetTierProgress01(d.OldElo, out tierOld, out toEloOld);
            float newP = TierCatalog.GetTierProgress01(d.NewElo, out tierNew, out toEloNew);
            float total = _barTotalWidth;
            SetBarWidth(_barOldRt, oldP * total);
            // A void match keeps the new bar at the old width, so no change appears.
            SetBarWidth(_barNewRt, (d.IsVoid ? oldP : newP) * total);
            RefreshBarColor(d);
        }

        private static void SetBarWidth(RectTransform rt, float width)
        {
            Vector2 s = rt.sizeDelta;
            // Negative widths are clamped to zero.
            s.x = Mathf.Max(0f, width);
            rt.sizeDelta = s;
        }

        private void RefreshBarColor(CsrPostMatchData d)
        {
            if (_barNewImage == null)
            {
                return;
            }
            // The color is chosen the same way as the rating delta text: void first, then a zero
            // delta counted with gains, then losses.
            if (d.IsVoid)
            {
                _barNewImage.color = new Color(0.35f, 0.38f, 0.44f, 1f);
            }
            else if (d.TotalDelta >= 0)
            {
                _barNewImage.color = new Color(0.11f, 0.51f, 0.29f, 1f);
            }
            else
            {
                _barNewImage.color = new Color(0.78f, 0.2f, 0.18f, 1f);
            }
        }

        /// <summary>
        /// 最多 10 个 split 行；没有时间的格子显示 "-"，避免写 0.000 让人误以为极快。
        /// </summary>
        private void FillSplits(CsrPostMatchData d)
        {
            // Null and empty split lists are treated the same and show the empty label.
            bool any = d.Splits != null && d.Splits.Count > 0;
            if (_lblSplitsEmpty != null)
            {
                _lblSplitsEmpty.gameObject.SetActive(!any);
            }
            for (int i = 0; i < SplitRows; i++)
            {
                if (_splitRows[i] == null)
                {
                    continue;
                }
                // Rows past the split count are hidden, so rows from an earlier render never
                // linger.
                if (!any || i >= d.Splits.Count)
                {
                    _splitRows[i].gameObject.SetActive(false);
                    continue;
                }
                _splitRows[i].gameObject.SetActive(true);
                CsrSplitRow row = d.Splits[i];
                // An unreached segment shows the localised missing text, while the cumulative
                // cells use a plain dash.
                string mySeg = row.MyReached ? FormatMs(row.MySegMs, row.MyEstimated) : CsrLoc.T("post.splits.missing");
                string oppSeg = row.OppReached ? FormatMs(row.OppSegMs, row.OppEstimated) : CsrLoc.T("post.splits.missing");
                string myCum = row.MyReached ? FormatMs(row.MyMs, false) : "-";
                string oppCum = row.OppReached ? FormatMs(row.OppMs, false) : "-";
                // BuildDelta returns a neutral dash whenever either time is not positive, so
                // unreached or untimed cells get no delta.
                BuildDelta(row.MySegMs, row.OppSegMs, out string segDeltaText, out string segDeltaHex);
                BuildDelta(row.MyMs, row.OppMs, out string cumDeltaText, out string cumDeltaHex);
                _splitRows[i].text =
                    ColSeg + row.Label
                    + ColMySeg + mySeg
                    + ColOppSeg + oppSeg
                    + ColSegDelta + PcsrColors.WrapNum(segDeltaHex, segDeltaText)
                    + ColMyCum + myCum
                    + ColOppCum + oppCum
                    + ColCumDelta + PcsrColors.WrapNum(cumDeltaHex, cumDeltaText);
            }
        }

        /// <summary>
        /// Zero or negative times show a dash instead of a clock value; an estimated time gets a
        /// leading tilde, so 83500 ms estimated becomes a tilde followed by the clock text.
        /// </summary>
        private static string FormatMs(long ms, bool estimated)
        {
            if (ms <= 0)
            {
                return "-";
            }
            return (estimated ? "~" : "") + CsrFormat.FormatClockMs(ms);
        }

        /// <summary>
        /// The delta is mine minus theirs, so a negative value means a faster time and uses the
        /// same hex as a rating gain in Render. For example, mine 61000 and theirs 64500 give
        /// -3500, written as a minus plus the formatted 3500. Equal times give ±0.000 with the
        /// neutral hex.
        /// </summary>
        private static void BuildDelta(long mine, long theirs, out string text, out string hex)
        {
            text = "-";
            hex = "5A6270";
            if (mine <= 0 || theirs <= 0)
            {
                return;
            }
            long delta = mine - theirs;
            if (delta < 0)
            {
                // Math.Abs removes the sign before formatting, and the minus is then added
                // explicitly in front.
                text = "-" + CsrFormat.FormatClockMs(Math.Abs(delta));
                hex = "1E7E45";
            }
            else if (delta > 0)
            {
                text = "+" + CsrFormat.FormatClockMs(delta);
                hex = "C62828";
            }
            else
            {
                text = "±0.000";
                hex = "5A6270";
            }
        }
    }
}
