/*
 * Lays out a settings or handbook page as one vertical column inside a host RectTransform, with a
 * running offset `_y` that every row-building method reads as its top and then advances by the
 * row's measured height. Rows therefore appear in call order, and each one gets GameObject names
 * suffixed with its rounded offset. Rows that display live values register a refresher closure;
 * RefreshAll runs them, then recurses into sub-flows. Wrapping text is sized beforehand, either
 * with a hidden probe text or by asking the created label for its preferred height, so long labels
 * push later rows down instead of overlapping them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCSR
{
    /// <summary>
    /// 设置 Tab 的「纵向流式布局」构建器。
    /// 行高随文本自动撑开，互不覆盖。
    /// 配色、药丸按钮、输入框以及原生 Slider 都复用 RankedPeak.Ui.Native.PeakWindowStyle
    /// ——整站一致。
    /// </summary>
    public sealed class PcsrSettingsFlow
    {
        /// <summary>
        /// Default side padding applied to both edges, so the usable row width is always width
        /// minus twice this value.
        /// </summary>
        private const float SidePadDefault = 2f;

        private readonly float _sidePad;

        /// <summary>
        /// Private alias that every layout call reads for the left inset and the doubled edge
        /// deduction.
        /// </summary>
        private float SidePad { get { return _sidePad; } }

        // 行间距 / 段落间距
        private const float RowGap = 16f;
        private const float HeadingGap = 22f;
        private const float DescGap = 6f;
        /// <summary>
        /// Shared font size for notes, row descriptions and link descriptions; Note takes it as its
        /// default.
        /// </summary>
        private const float DescSize = 16f;
        /// <summary>
        /// Title size used by BuildRowLabel, whose provisional height is TitleSize * 1.4 before
        /// measurement replaces it.
        /// </summary>
        private const float TitleSize = 21f;

        private readonly RectTransform _host;
        private readonly float _width;
        /// <summary>
        /// Running vertical offset, starting at zero. It is passed as the y coordinate of each new
        /// element and only grows, through row methods, Gap and Advance.
        /// </summary>
        private float _y;

        /// <summary>段落内边距。</summary>
        private const float ParagraphPadX = 16f;
        private const float ParagraphPadY = 12f;

        /// <summary>
        /// Only stores the geometry. No UI is created until a row method is called, and the
        /// measuring probe is created on first use.
        /// </summary>
        public PcsrSettingsFlow(RectTransform host, float width, float sidePad = SidePadDefault)
        {
            _host = host;
            _width = width;
            _sidePad = sidePad;
        }

        /// <summary>当前已用高度（像素），用于填充滚动内容容器。</summary>
        public float Height { get { return _y; } }

        /// <summary>子子标签页（SubFlow）需要挂到的子内容容器。</summary>
        public RectTransform Host { get { return _host; } }
        /// <summary>SubFlow 创建时要让新的流走同一行宽。</summary>
        public float Width { get { return _width; } }
        /// <summary>SubFlow 创建时要继续 inherit 同一几何的侧边距。</summary>
        public float SidePadValue { get { return _sidePad; } }

        /// <summary>挂一个子布局流（子子标签页），由父 Flow 的 RefreshAll 一并刷新。</summary>
        public PcsrSettingsFlow CreateSubFlow(RectTransform host, float width, float sidePad)
        {
            // The child keeps its own `_y` starting at zero and is registered only for refreshing.
            // Its height is not added to this flow, so the caller has to Advance by the child's
            // Height.
            var child = new PcsrSettingsFlow(host, width, sidePad);
            _children.Add(child);
            return child;
        }

        /// <summary>
        /// 升高流结尾位置（不再创建额外 UI）。
        /// SubFlow 的 <see cref="Height"/> 增量手动通过该方法累加进父 <see cref="_y"/>，避免双算。
        /// </summary>
        public void Advance(float px) { _y += px; }

        /// <summary>让所有可刷新行按最新数值重绘（标签页切回、关闭后再开都会调到）。</summary>
        public void RefreshAll()
        {
            // Refreshers run in registration order, and each is wrapped so that one that throws is
            // logged while the rest still update.
            for (int i = 0; i < _refreshers.Count; i++)
            {
                try { _refreshers[i](); }
                catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 设置行刷新失败: " + ex.Message); }
            }
            // Children are refreshed after this flow's own rows; null entries are skipped.
            for (int i = 0; i < _children.Count; i++)
            {
                if (_children[i] != null) _children[i].RefreshAll();
            }
        }

        // 刷新回调 + 自动挂载的子布局流（SubFlow / 子子标签页），由 RefreshAll 一次性递归触发。
        private readonly System.Collections.Generic.List<System.Action> _refreshers = new System.Collections.Generic.List<System.Action>();
        private readonly System.Collections.Generic.List<PcsrSettingsFlow> _children = new System.Collections.Generic.List<PcsrSettingsFlow>();

        /// <summary>
        /// Adds blank space without creating any UI; a negative value would pull the next row
        /// upward.
        /// </summary>
        public void Gap(float px) { _y += px; }

        public void Separator()
        {
            // Space before the rule is TablePadX (10) and space after is RowGap (16), so a
            // separator consumes 26 units of offset in total.
            _y += TablePadX;
            PeakWindowStyle.CreateSeparator(_host, "FlowSep" + Mathf.RoundToInt(_y), SidePad, _y, _width - SidePad * 2f);
            _y += RowGap;
        }

        public void Heading(string text)
        {
            // Local size and gap: the row advances 25 * 1.28 + 22 = 54 units, independent of the
            // HeadingGap field.
            const float hSize = 25f;
            const float headGap = 22f;

            var head = UiKit.CreateText(_host, "FlowHead" + Mathf.RoundToInt(_y), text,
                hSize, PeakWindowStyle.Heading, SidePad, _y, _width - SidePad * 2f, hSize * 1.28f);
            head.fontStyle = FontStyles.Bold;
            _y += hSize * 1.28f + headGap;
        }

        public void Note(string text, float size = DescSize, Color? color = null, float bottomGap = 14f)
        {
            // A null text becomes empty. MeasureText then returns its fallback of 1.5 * size, so
            // an empty note still reserves space (24 units at the default 16).
            string safe = text ?? "";
            float usable = _width - SidePad * 2f;
            // Spacing passed to the measurement must match what is applied to the created label,
            // or the reserved height would differ from the drawn text.
            float height = MeasureText(safe, size, usable, lineSpacing: 4f, paragraphSpacing: 6f);
            var note = UiKit.CreateText(_host, "FlowNote" + Mathf.RoundToInt(_y), safe,
                size, color ?? PeakWindowStyle.TextMuted, SidePad, _y, usable, height, true);
            note.lineSpacing = 4f;
            note.alignment = TextAlignmentOptions.TopLeft;
            _y += height + bottomGap;
        }

        /// <summary>
        /// 长段落（规则说明、变更日志）：内容自动换行，按行高撑开，绝不重叠。
        /// </summary>
        public void Paragraph(string text, float size = 19f, Color? color = null, float bottomGap = 20f,
            bool bold = false)
        {
            // Both branches measure with line spacing 6 and paragraph spacing 8, and set the same
            // values on the label so the measurement holds.
            string safe = text ?? "";
            float usable = _width - SidePad * 2f;

            // 加粗段落 = 注释/警告/副说明：不裹白卡、直接浅底本色写出来，更干净。
            if (bold)
            {
                float lineSpacing = 6f;
                float paragraphSpacing = 8f;
                // The bold variant is measured at the full usable width because it has no card
                // padding around it.
                float textHeight = MeasureText(safe, size, usable, lineSpacing, paragraphSpacing);
                var boldText = UiKit.CreateText(_host, "FlowBody" + Mathf.RoundToInt(_y), safe,
                    size, color ?? PeakWindowStyle.TextPrimary, SidePad, _y, usable, textHeight, true);
                boldText.lineSpacing = lineSpacing;
                boldText.paragraphSpacing = paragraphSpacing;
                boldText.fontStyle = FontStyles.Bold;
                _y += textHeight + bottomGap;
                return;
            }

            float cardLineSpacing = 6f;
            float cardParagraphSpacing = 8f;
            // The card variant wraps inside the card's horizontal padding on both sides. For
            // example, usable 796 gives innerW 764, and the card adds ParagraphPadY 12 above and
            // below the measured text.
            float innerW = usable - ParagraphPadX * 2f;
            float cardTextHeight = MeasureText(safe, size, innerW, cardLineSpacing, cardParagraphSpacing);
            float cardH = cardTextHeight + ParagraphPadY * 2f;
            var card = UiKit.CreateCard(_host, "FlowCard" + Mathf.RoundToInt(_y),
                "", SidePad, _y, usable, cardH);
            // The body is parented to the card, so its position is relative to the card, offset by
            // the paddings.
            var body = UiKit.CreateText(card, "FlowBody" + Mathf.RoundToInt(_y), safe,
                size, color ?? PeakWindowStyle.TextPrimary,
                ParagraphPadX, ParagraphPadY, innerW, cardTextHeight, true);
            body.lineSpacing = cardLineSpacing;
            body.paragraphSpacing = cardParagraphSpacing;
            body.alignment = TextAlignmentOptions.TopLeft;
            _y += cardH + bottomGap;
        }

        /// <summary>
        /// Fixed height of a table row, also used as the advance for info lines.
        /// </summary>
        private const float TableRowH = 34f;
        private const float TablePadX = 10f;

        /// <summary>
        /// The left edge of column index among cols equal columns. With usable 796 and 3 columns,
        /// column 1 starts at 2 + 796 * 1 / 3 ≈ 267.3.
        /// </summary>
        private float ColX(int index, int cols)
        {
            float usable = _width - SidePad * 2f;
            return SidePad + usable * index / cols;
        }

        /// <summary>
        /// Equal share of the usable width. Cell text is inset by TablePadX on both sides, so a
        /// 3-column cell of 265.3 holds text 245.3 wide.
        /// </summary>
        private float ColW(int cols)
        {
            return (_width - SidePad * 2f) / cols;
        }

        public void AppendTableHeader(params string[] cells)
        {
            // An empty or null header draws nothing and leaves the row counter unchanged.
            if (cells == null || cells.Length == 0) return;
            int cols = cells.Length;
            // Resets striping so that the first data row after each header is unstriped.
            _tableRowIndex = 0;
            NativeUiFactory.Place((RectTransform)PeakWindowStyle.CreateSurface(_host,
                "FlowThBg" + Mathf.RoundToInt(_y), TableHeaderBg, 8).transform,
                SidePad, _y, _width - SidePad * 2f, TableRowH);
            for (int c = 0; c < cols; c++)
            {
                var th = UiKit.CreateText(_host, "FlowTh" + Mathf.RoundToInt(_y) + "_" + c, cells[c],
                    17f, PeakWindowStyle.Heading, ColX(c, cols) + TablePadX, _y, ColW(cols) - TablePadX * 2f, TableRowH);
                // The first column is left-aligned and the other columns are centred; data rows
                // follow the same rule.
                th.alignment = c == 0 ? TextAlignmentOptions.Left : TextAlignmentOptions.Center;
                th.fontStyle = FontStyles.Bold;
            }
            _y += TableRowH;
        }

        public void AppendTableRow(params string[] cells)
        {
            // The column count comes from this row's own cells, so it should match the header's
            // count for columns to line up.
            AppendTableRowInternal(PeakWindowStyle.TextPrimary, cells);
        }

        public void AppendTableRow3(string a, string b, string c)
        {
            AppendTableRowInternal(PeakWindowStyle.TextPrimary, new[] { a, b, c });
        }

        /// <summary>
        /// A three-column header whose column titles are looked up through CsrLoc.T.
        /// </summary>
        public void AppendTierHeader()
        {
            AppendTableHeader(CsrLoc.T("handbook.rules.tiers.col1"), CsrLoc.T("handbook.rules.tiers.col2"), CsrLoc.T("handbook.rules.tiers.col3"));
        }

        private void AppendTableRowInternal(UnityEngine.Color color, string[] cells)
        {
            // An empty or null row draws nothing and does not advance the stripe counter.
            if (cells == null || cells.Length == 0) return;
            int cols = cells.Length;
            // Odd row indices (1, 3, 5 …) get a background strip behind the cells. The counter
            // persists across tables until the next header resets it.
            bool stripe = (_tableRowIndex & 1) == 1;
            if (stripe)
            {
                NativeUiFactory.Place((RectTransform)PeakWindowStyle.CreateSurface(_host,
                    "FlowTdStripe" + Mathf.RoundToInt(_y), TableStripeBg, 6).transform,
                    SidePad, _y, _width - SidePad * 2f, TableRowH);
            }
            for (int c = 0; c < cols; c++)
            {
                // Null cells are shown as empty text rather than failing.
                var td = UiKit.CreateText(_host, "FlowTd" + Mathf.RoundToInt(_y) + "_" + c, cells[c] ?? "",
                    17f, color, ColX(c, cols) + TablePadX, _y, ColW(cols) - TablePadX * 2f, TableRowH);
                td.alignment = c == 0 ? TextAlignmentOptions.Left : TextAlignmentOptions.Center;
            }
            // The counter moves only after a row has been drawn, so stripes alternate with the
            // rows actually shown.
            _tableRowIndex++;
            _y += TableRowH;
        }

        // 浅色表格配色（整站冷色）
        private static readonly Color TableHeaderBg = new Color(0.84f, 0.88f, 0.9f, 1f);
        private static readonly Color TableStripeBg = new Color(0.94f, 0.96f, 0.95f, 1f);

        /// <summary>
        /// 信息行（标签 + 静态值）：单行展示。
        /// 标签用加粗 Heading；值用柔和暖灰 TextMuted。
        /// </summary>
        public void InfoLine(string title, string value)
        {
            float usable = _width - SidePad * 2f;
            // 标签最多占 55% 宽（上限 300）；值用剩下所有空间 + 左对齐，让值紧跟标签不留中间空洞。
            float tcap = Mathf.Min(300f, usable * 0.55f);

            var t = UiKit.CreateText(_host, "FlowKey" + Mathf.RoundToInt(_y), title,
                19f, PeakWindowStyle.Heading, SidePad, _y, tcap, 26f);
            t.fontStyle = FontStyles.Bold;
            var v = UiKit.CreateText(_host, "FlowVal" + Mathf.RoundToInt(_y), value ?? "",
                18f, PeakWindowStyle.TextMuted, SidePad + tcap + 8f, _y, usable - tcap - 8f, 26f);
            // Wrapping is enabled, but the row still advances only TableRowH, so a value that
            // wraps onto more lines than fit the row is not given extra height.
            v.textWrappingMode = TextWrappingModes.Normal;

            _y += TableRowH;
        }

        /// <summary>
        /// 可重新求值的信息行：值由 <paramref name="valueGetter"/> 提供，
        /// 并登记到 <see cref="RefreshAll"/>，后续标签页切回 / 设置重开时会按当前数值自动重绘。
        /// </summary>
        /// <param name="title">左列标签；null 或 "" 时左列省略，整行右列铺满。</param>
        public void InfoLineRefreshable(string title, Func<string> valueGetter)
        {
            float usable = _width - SidePad * 2f;
            bool hasTitle = !string.IsNullOrEmpty(title);
            // Without a title, tcap is zero and the value spans the whole usable width from the
            // left inset.
            float tcap = hasTitle ? Mathf.Min(300f, usable * 0.55f) : 0f;

            if (hasTitle)
            {
                var t = UiKit.CreateText(_host, "FlowKey" + Mathf.RoundToInt(_y), title,
                    19f, PeakWindowStyle.Heading, SidePad, _y, tcap, 26f);
                t.fontStyle = FontStyles.Bold;
            }

            float vx = SidePad + (hasTitle ? tcap + 8f : 0f);
            float vw = (hasTitle ? usable - tcap - 8f : usable);
            // The value label is created empty and is filled only when RefreshAll runs, so it
            // stays blank until the first refresh.
            var val = UiKit.CreateText(_host, "FlowVal" + Mathf.RoundToInt(_y), "",
                18f, PeakWindowStyle.TextMuted, vx, _y, vw, 26f);
            val.textWrappingMode = TextWrappingModes.Normal;

            _refreshers.Add(delegate
            {
                string v = "";
                // A null getter, a null result or a thrown exception all count as an empty value.
                try { v = valueGetter != null ? (valueGetter() ?? "") : ""; }
                catch { }
                // An empty value is shown as "-", so the row never looks blank after a refresh.
                val.text = string.IsNullOrEmpty(v) ? "-" : v;
            });

            _y += TableRowH;
        }

        /// <summary>
        /// Index of the next data row since the last header; only its lowest bit is used, to choose
        /// the stripe.
        /// </summary>
        int _tableRowIndex;

        public void Toggle(string title, string desc, Func<bool> getter, Action<bool> setter)
        {
            const float pillW = 96f;
            const float pillGap = 8f;
            const float pillH = 38f;
            const float pillFs = 17f;

            // The label column leaves room for two pills and the gap between them (96 * 2 + 8 =
            // 200), so at width 800 the label is 800 - 4 - 200 = 596 wide.
            float labelW = _width - SidePad * 2f - (pillW * 2f + pillGap);
            float labelBottom = _y;
            float labelH = BuildRowLabel(title, desc, labelW, labelBottom);
            // The row is at least 42 tall, the pill height plus a margin, even if the label is
            // short or empty.
            labelH = Mathf.Max(labelH, pillH + 4f);

            // The pills are anchored to the right edge: "on" starts at width - 2 - 200 and "off"
            // at width - 2 - 96.
            var onBtn = PeakWindowStyle.CreatePill(_host, "FlowOn" + Mathf.RoundToInt(_y),
                CsrLoc.T("handbook.set.toggle.on"), _width - SidePad - pillW * 2f - pillGap,
                labelBottom + 2f, pillW, pillH, pillFs);
            var offBtn = PeakWindowStyle.CreatePill(_host, "FlowOff" + Mathf.RoundToInt(_y),
                CsrLoc.T("handbook.set.toggle.off"), _width - SidePad - pillW,
                labelBottom + 2f, pillW, pillH, pillFs);

            // Each click writes the value and then refreshes this flow and its children, so the
            // highlight follows the stored value instead of the click.
            onBtn.onClick.AddListener(() => { setter(true); RefreshAll(); });
            offBtn.onClick.AddListener(() => { setter(false); RefreshAll(); });
            // The highlight is only set by RefreshAll, so a fresh toggle shows neither pill
            // selected until the first refresh.
            _refreshers.Add(delegate { bool f = getter(); PeakWindowStyle.SetPillSelected(onBtn, f); PeakWindowStyle.SetPillSelected(offBtn, !f); });
            _y = labelBottom + labelH + RowGap;
        }

        public void Choice(string title, string desc, string[] options, Func<int> getter, Action<int> setter, float optionWidth = 0f)
        {
            // No options means no row at all and no offset advance.
            if (options == null || options.Length == 0) return;
            const float gap = 8f;
            const float pillH = 38f;
            const float pillFs = 16f;

            // Example with width 800 and 3 options: 800 * 0.42 / 3 - 8 = 104, below the 160 cap.
            // The group is then 3 * 104 + 2 * 8 = 328 wide and starts at 800 - 2 - 328 = 470.
            float pillW = optionWidth > 0f ? optionWidth : Mathf.Min(160f, _width * 0.42f / options.Length - gap);
            float groupW = options.Length * pillW + (options.Length - 1) * gap;
            float labelX = _width - SidePad - groupW;
            // The label is kept at least 180 wide even when the option group is wide, so it can
            // overlap the pills on narrow widths.
            float labelWMax = Mathf.Max(180f, _width - SidePad * 2f - groupW - RowGap);

            float labelBottom = _y;
            float labelH = BuildRowLabel(title, desc, labelWMax, labelBottom);
            labelH = Mathf.Max(labelH, pillH + 4f);

            var btns = new Button[options.Length];
            for (int i = 0; i < options.Length; i++)
            {
                // Copies the loop variable so that each listener captures its own option index.
                int index = i;
                float bx = labelX + i * (pillW + gap);
                var btn = PeakWindowStyle.CreatePill(_host, "FlowOpt" + Mathf.RoundToInt(_y) + "_" + i,
                    options[i], bx, labelBottom + 2f, pillW, pillH, pillFs);
                btns[i] = btn;
                btn.onClick.AddListener(() => { setter(index); RefreshAll(); });
            }
            // Only the pill whose index equals the getter's result is selected. A result outside
            // the range clears all of them.
            _refreshers.Add(delegate { int f = getter(); for (int i = 0; i < btns.Length; i++) PeakWindowStyle.SetPillSelected(btns[i], i == f); });
            _y = labelBottom + labelH + RowGap;
        }

        /// <summary>值 0–1，右列一个原生滑条，读数自动绘制。整站统一的连续槽/藏蓝旋钮样式。</summary>
        public void Slider(string title, string desc, Func<float> getter, Action<float> setter)
        {
            const float sliderW = 260f;
            const float sliderH = 28f;

            // The right-hand group is the slider, an 8-unit gap and room for the readout, which is
            // used to limit the label width.
            float groupW = sliderW + 8f + 68f; // 滑条 + 间隔 + 读数
            float labelWMax = Mathf.Max(180f, _width - SidePad * 2f - groupW - RowGap);
            float top = _y;
            float labelH = BuildRowLabel(title, desc, labelWMax, top);

            var slider = PeakWindowStyle.CreateSlider(_host, "FlowSlider" + Mathf.RoundToInt(_y),
                _width - SidePad - sliderW - 64f, top + 6f, sliderW, sliderH);
            var readout = UiKit.CreateTextRight(_host, "FlowSliderVal" + Mathf.RoundToInt(_y), "",
                18f, PeakWindowStyle.TextMuted, _width - SidePad - 60f, top + 6f, 60f, sliderH);

            // Guards the change handler during refresh, so writing the stored value back into the
            // slider never calls the setter.
            bool suppress = false;
            slider.onValueChanged.AddListener(delegate(float v)
            {
                if (suppress) return;
                setter(v);
                // The readout is the value as a rounded percentage, for example 0.456 → 46 →
                // "46%".
                if (readout != null) readout.text = Mathf.RoundToInt(v * 100f) + "%";
            });
            _refreshers.Add(delegate
            {
                // The stored value is clamped to 0..1 before display. The setter itself is not
                // called here.
                float f = Mathf.Clamp01(getter());
                suppress = true;
                slider.SetValueWithoutNotify(f);
                suppress = false;
                if (readout != null) readout.text = Mathf.RoundToInt(f * 100f) + "%";
            });
            // Row height is the larger of the label and the slider plus 16 margin (44).
            _y = top + Mathf.Max(labelH, sliderH + 16f) + RowGap;
        }

        public void Key(string title, string desc, ConfigEntry<KeyCode> entry, Action<ConfigEntry<KeyCode>, TextMeshProUGUI> beginCapture)
        {
            const float pillW = 240f;
            const float pillH = 38f;
            const float pillFs = 17f;

            float groupW = pillW;
            float labelWMax = Mathf.Max(180f, _width - SidePad * 2f - groupW - RowGap);
            float top = _y;
            float labelH = BuildRowLabel(title, desc, labelWMax, top);

            var btn = PeakWindowStyle.CreatePill(_host, "FlowKeyBtn" + Mathf.RoundToInt(_y),
                DescribeKey(entry != null ? entry.Value : KeyCode.None),
                _width - SidePad - pillW, top + 2f, pillW, pillH, pillFs);
            // The pill's inner text is handed to the capture callback, so the callback can change
            // it directly during capture.
            var keyLabel = btn.GetComponentInChildren<TextMeshProUGUI>(true);
            btn.onClick.AddListener(delegate
            {
                if (beginCapture != null) beginCapture(entry, keyLabel);
            });
            _refreshers.Add(delegate
            {
                if (keyLabel == null || entry == null) return;
                // While the label shows the capture prompt, refreshing leaves it alone so an
                // ongoing capture is not overwritten.
                if (keyLabel.text == CsrLoc.T("handbook.set.key.capture")) return;
                keyLabel.text = DescribeKey(entry.Value);
            });
            _y = top + Mathf.Max(labelH, pillH + 4f) + RowGap;
        }

        /// <summary>
        /// 单行输入框 + 提交按钮：标签（和描述）占整行，下方是输入框，右侧紧跟提交按钮。
        /// </summary>
        public void TextField(string title, string desc, int charLimit, Action<string> onCommit)
        {
            const float subBtnW = 110f;
            const float inputH = 40f;
            const float gap = 10f;

            float labelBottom = _y;
            float usable = _width - SidePad * 2f;
            float labelH = BuildRowLabel(title, desc, usable, labelBottom);
            // The input sits 6 units below the label block. With no title and no description it
            // starts 6 below the row top.
            float inputTop = labelBottom + Mathf.Max(labelH, 0f) + 6f;

            // The input takes what the submit button and gap leave, but never less than 120.
            float inputW = Mathf.Max(120f, usable - subBtnW - gap);
            // Names here use the input's top rather than the row's top, because the input sits
            // below the label.
            var input = PeakWindowStyle.CreateInputField(_host, "FlowTf" + Mathf.RoundToInt(inputTop),
                "", SidePad, inputTop, inputW, inputH, 18f);
            // The character limit is forced to at least 1 before being applied.
            UiKit.ConfigurePlainInput(input, Mathf.Max(1, charLimit), false);
            input.text = "";

            var btn = PeakWindowStyle.CreatePill(_host, "FlowTfBtn" + Mathf.RoundToInt(inputTop),
                CsrLoc.T("handbook.set.dev.submit"), SidePad + inputW + gap, inputTop, subBtnW,
                inputH, 17f);
            var btnLabel = btn.GetComponentInChildren<TextMeshProUGUI>(true);

            // Reads the text first, then clears the field, then hands the captured text to the
            // callback, so the callback gets what was typed even though the field is already
            // empty.
            UnityEngine.Events.UnityAction commit = delegate
            {
                string text = input != null ? input.text : "";
                if (input != null) input.text = "";
                if (onCommit != null) onCommit(text);
            };
            btn.onClick.AddListener(commit);
            // Submitting from the field (for example with Enter) takes the same path as clicking
            // the button.
            if (input != null) input.onSubmit.AddListener(delegate(string t) { commit(); });

            _y = inputTop + inputH + RowGap;
        }

        /// <summary>
        /// Hidden text shared by all MeasureText calls. It is created lazily in the host, far above
        /// the visible area, and reconfigured before every measurement.
        /// </summary>
        private TextMeshProUGUI _measureProbe;

        public bool ImageBlock(Sprite sprite, float maxHeight, float bottomGap = 18f)
        {
            // A missing sprite adds nothing and returns false, so the caller can tell whether
            // space was used.
            if (sprite == null) return false;

            const float cardPad = 12f;
            float usable = _width - SidePad * 2f;

            // Sprite sizes are floored at 1 so the aspect ratio never divides by zero.
            float sw = Mathf.Max(1f, sprite.rect.width);
            float sh = Mathf.Max(1f, sprite.rect.height);
            float aspect = sw / sh; // 宽 / 高
            float desiredW = maxHeight * aspect;
            float desiredH = maxHeight;

            // Too wide at the requested height means the width is clamped to the card's inner
            // width and the height is scaled down. Example: a 200×100 sprite at maxHeight 500
            // wants 1000 wide; with usable 796 it becomes 772 × 386 and the card 410.
            if (desiredW > usable - cardPad * 2f)
            {
                desiredW = usable - cardPad * 2f;
                desiredH = desiredW / aspect;
            }

            float cardH = desiredH + cardPad * 2f;
            var card = UiKit.CreateCard(_host, "FlowImgCard" + Mathf.RoundToInt(_y),
                "", SidePad, _y, usable, cardH);

            var imgGo = new GameObject("FlowQr", typeof(RectTransform), typeof(Image));
            imgGo.transform.SetParent(card.transform, false);
            var img = imgGo.GetComponent<Image>();
            img.type = Image.Type.Simple;
            img.sprite = sprite;
            img.color = Color.white;
            img.preserveAspect = true;
            img.raycastTarget = false;
            // Centres the image horizontally in the card, inset by the card padding from its top.
            NativeUiFactory.Place(img.rectTransform, (usable - desiredW) * 0.5f, cardPad, desiredW, desiredH);

            _y += cardH + bottomGap;
            return true;
        }

        /// <summary>一行链接：左侧打开按钮，右侧紧凑「复制」按钮；可选描述写在上方。</summary>
        public void LinkRow(string label, string url, string desc = null)
        {
            const float btnW = 96f;
            const float gap = 8f;

            float usable = _width - SidePad * 2f;
            if (!string.IsNullOrEmpty(desc))
            {
                // Measured with the default spacing (6 line, 8 paragraph), while the created label
                // gets line spacing 4, so the reserved height can differ slightly from the drawn
                // one.
                float descH = MeasureText(desc, DescSize, usable);
                var d = UiKit.CreateText(_host, "FlowLinkDesc" + Mathf.RoundToInt(_y), desc,
                    DescSize, PeakWindowStyle.TextMuted, SidePad, _y, usable, descH, true);
                d.lineSpacing = 4f;
                _y += descH + DescGap;
            }

            // The open button is kept between 160 and 400 wide. With usable 796 it is min(400, 796
            // - 104) = 400, and the copy button sits right after it.
            float openW = Mathf.Max(160f, Mathf.Min(400f, usable - btnW - gap));
            var open = PeakWindowStyle.CreatePill(_host, "FlowLink" + Mathf.RoundToInt(_y),
                label, SidePad, _y, openW, 38f, 17f);
            open.onClick.AddListener(() => OpenUrl(url));

            var copy = PeakWindowStyle.CreatePill(_host, "FlowCopy" + Mathf.RoundToInt(_y),
                CsrLoc.T("common.copy"), SidePad + openW + gap, _y, btnW, 38f, 16f);
            copy.onClick.AddListener(() => CopyToClipboard(url));

            // A fixed advance: the 38-unit pill height plus 16 spacing.
            _y += 54f;
        }

        public static void OpenUrl(string url)
        {
            // Null or empty URLs are ignored and play no sound.
            if (string.IsNullOrEmpty(url)) return;
            // The click sound plays only if opening did not throw.
            try { Application.OpenURL(url); PcsrSfx.Play(PcsrSfxId.UiClick, 1f, 1f); }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 打开外部链接失败 (" + url + "): " + ex.Message);
                // When opening fails, the URL is copied instead so the user can still reach it.
                CopyToClipboard(url);
            }
        }

        public static void CopyToClipboard(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            try { GUIUtility.systemCopyBuffer = text; PcsrSfx.Play(PcsrSfxId.UiClick, 1f, 1f); }
            catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 复制到剪贴板失败: " + ex.Message); }
        }

        public void ActionButton(string text, Action onClick, float width = 0f)
        {
            // Width defaults to the usable width, capped at 320.
            float w = width > 0f ? width : Mathf.Min(320f, _width - SidePad * 2f);
            var btn = PeakWindowStyle.CreatePill(_host, "FlowAct" + Mathf.RoundToInt(_y),
                text, SidePad, _y, w, 40f, 18f);
            // A null callback makes the button do nothing rather than throw on click.
            btn.onClick.AddListener(() => { if (onClick != null) onClick(); });
            _y += 40f + RowGap;
        }

        public static string DescribeKey(KeyCode key)
        {
            // 未设置时显示「—」而不是 "None"。
            return key == KeyCode.None ? "—" : key.ToString();
        }

        /// <summary>先给标签标题+描述排版，再按实测行高把标签左列撑开，保证标签永远完整显示。</summary>
        private float BuildRowLabel(string title, string desc, float labelW, float top)
        {
            // Returns the combined height of title, gap and description, or 0 when both are empty;
            // callers add their own minimum row height.
            float h = 0f;
            if (!string.IsNullOrEmpty(title))
            {
                // Created with a provisional height, then measured against the real label and
                // placed again at the measured size.
                var head = UiKit.CreateText(_host, "FlowTitle" + Mathf.RoundToInt(top), title,
                    TitleSize, PeakWindowStyle.Heading, SidePad, top, labelW, TitleSize * 1.4f);
                head.fontStyle = FontStyles.Bold;
                float titleH = MeasureLabel(head, title, labelW, TitleSize);
                NativeUiFactory.Place(head.rectTransform, SidePad, top, labelW, titleH);
                h = titleH;
            }
            if (!string.IsNullOrEmpty(desc))
            {
                var dsc = UiKit.CreateText(_host, "FlowDesc" + Mathf.RoundToInt(top), desc,
                    DescSize, PeakWindowStyle.TextMuted, SidePad, top + h + DescGap, labelW, DescSize * 1.4f, true);
                dsc.lineSpacing = 4f;
                float descH = MeasureLabel(dsc, desc, labelW, DescSize);
                NativeUiFactory.Place(dsc.rectTransform, SidePad, top + h + DescGap, labelW, descH);
                h += DescGap + descH;
            }
            return h;
        }

        /// <summary>用 TMP 实测可换行文本的高度，比按字数估算可靠得多。</summary>
        private static float MeasureLabel(TextMeshProUGUI label, string text, float width, float fontSize)
        {
            // Returns 1.5 × font size when there is nothing to measure or measuring fails. A real
            // measurement is floored at 1.4 × font size.
            float fallback = fontSize * 1.5f;
            if (label == null || string.IsNullOrEmpty(text)) return fallback;
            try
            {
                // Wrap width is floored at 40, and a height limit of 0 lets the preferred height
                // grow freely with line count.
                var size = label.GetPreferredValues(text, Mathf.Max(40f, width), 0f);
                if (size.y > 0f) return Mathf.Max(size.y, fontSize * 1.4f);
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 文本高度测量失败: " + ex.Message);
            }
            return fallback;
        }

        private float MeasureText(string text, float fontSize, float width, float lineSpacing = 6f, float paragraphSpacing = 8f)
        {
            float fallback = fontSize * 1.5f;
            // Empty text skips the probe entirely and reserves the fallback height.
            if (string.IsNullOrEmpty(text)) return fallback;

            float wrapW = Mathf.Max(40f, width);
            if (_measureProbe == null)
            {
                // The first call creates the probe with that call's font size; later calls
                // overwrite size and spacing before measuring.
                _measureProbe = UiKit.CreateText(_host, "FlowMeasureProbe", "",
                    fontSize, PeakWindowStyle.TextPrimary, 0f, -99999f, wrapW, fontSize * 1.4f, true);
            }

            try
            {
                _measureProbe.fontSize = fontSize;
                _measureProbe.lineSpacing = lineSpacing;
                _measureProbe.paragraphSpacing = paragraphSpacing;
                // Resizes the probe to the wrap width so its settings match the measurement
                // request.
                _measureProbe.rectTransform.sizeDelta = new Vector2(wrapW, fontSize * 1.4f);
                var preferred = _measureProbe.GetPreferredValues(text, wrapW, 0f);
                // Non-positive results fall through to the fallback. Otherwise the height is kept
                // at least one line tall (1.4 × font size).
                if (preferred.y > 0f) return Mathf.Max(preferred.y, fontSize * 1.4f);
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 文本高度测量失败: " + ex.Message);
            }
            return fallback;
        }
    }
}
