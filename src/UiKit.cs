/*
 * Small helpers shared by the plug-in's windows and panels. Texts and cards are built with the race
 * add-on's PeakWindowStyle and placed with NativeUiFactory.Place, so x and y are measured from the
 * parent's top-left corner and y grows downward, like every other control in these windows. The
 * class also restyles title-bar pills, trims box headings and names with an ellipsis, configures
 * single-line inputs, creates an event system when the scene has none, and runs refresh code in a
 * guard that logs each distinct failure in full only once.
 */
using System;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PeakCSR
{
    /// <summary>
    /// PeakCSR 自有 UI 工具：文本 / 卡片 / 标题栏配色 / 输入框 / 事件系统 / 异常隔离。
    /// 坐标与 NativeUiFactory.Place 一致：左上角为原点，y 向下。
    /// </summary>
    public static class UiKit
    {
        /// <summary>Box 内边距，与各面板的 BoxPad 一致。</summary>
        private const float BoxPad = MenuLayout.BoxPad;

        /// <summary>白卡底色与圆角（段落卡、设置分组卡、图片卡）。</summary>
        private static readonly Color CardFill = new Color(1f, 1f, 1f, 0.96f);
        private const int CardRadius = 10;

        /// <summary>标题栏上的胶囊：半透明白底，与手册 / 资料卡页签的未选中态相同。</summary>
        private static readonly Color BarPillFill = new Color(1f, 1f, 1f, 0.18f);

        /// <summary>自建的事件系统（场景里没有时才建一次）。</summary>
        private static GameObject _eventSystemGo;

        /// <summary>
        /// 左对齐文本。alignTop 为 true 时是可换行的文字块（左上对齐）；false 时是单行标签
        /// （左侧垂直居中、不换行）。
        /// </summary>
        public static TextMeshProUGUI CreateText(RectTransform parent, string name, string text, float size,
            Color color, float x, float y, float w, float h, bool alignTop = true)
        {
            var tmp = PeakWindowStyle.CreateText(parent, name, text ?? "", size, color,
                alignTop ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Left);
            tmp.textWrappingMode = alignTop ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            NativeUiFactory.Place(tmp.rectTransform, x, y, w, h);
            return tmp;
        }

        /// <summary>右对齐的单行文本（读数、时间、计数），框的右边缘在 x + w。</summary>
        public static TextMeshProUGUI CreateTextRight(RectTransform parent, string name, string text, float size,
            Color color, float x, float y, float w, float h)
        {
            var tmp = PeakWindowStyle.CreateText(parent, name, text ?? "", size, color, TextAlignmentOptions.Right);
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            NativeUiFactory.Place(tmp.rectTransform, x, y, w, h);
            return tmp;
        }

        /// <summary>
        /// 圆角白卡；title 非空时在卡片左上角写一行标题。返回卡片本身，子控件以卡片左上角为原点。
        /// </summary>
        public static RectTransform CreateCard(RectTransform parent, string name, string title,
            float x, float y, float w, float h)
        {
            Image card = PeakWindowStyle.CreateSurface(parent, name, CardFill, CardRadius);
            RectTransform rt = card.rectTransform;
            NativeUiFactory.Place(rt, x, y, w, h);
            if (!string.IsNullOrEmpty(title))
            {
                var head = CreateText(rt, "Heading", title, 20f, PeakWindowStyle.Heading,
                    16f, 10f, Mathf.Max(0f, w - 32f), 28f, false);
                head.fontStyle = FontStyles.Bold;
            }
            return rt;
        }

        /// <summary>按排版结果重设卡片尺寸，左上角保持不动。</summary>
        public static void ResizeCard(RectTransform card, float w, float h)
        {
            if (card == null) return;
            SetSizeKeepTopLeft(card, Mathf.Max(0f, w), Mathf.Max(0f, h));
        }

        /// <summary>
        /// 收窄 Box 的标题（CreateBox 建的 "Heading" 子物体），给右上角的按钮留出 reserveRight 宽度；
        /// 标题改为单行，超长时以省略号截断。
        /// </summary>
        public static void ShortenBoxHeading(RectTransform box, float boxWidth, float reserveRight)
        {
            if (box == null) return;
            var headingTr = box.Find("Heading") as RectTransform;
            if (headingTr == null) return;
            if (headingTr.anchorMin.x == headingTr.anchorMax.x)
            {
                // Point anchors: the heading's left edge stays, its right edge moves in to
                // boxWidth - BoxPad - reserveRight.
                float left = headingTr.anchoredPosition.x - headingTr.pivot.x * headingTr.sizeDelta.x;
                float w = Mathf.Max(40f, boxWidth - BoxPad - reserveRight - left);
                SetSizeKeepTopLeft(headingTr, w, headingTr.sizeDelta.y);
            }
            else
            {
                // Stretched heading: pull its right edge in from the box's right edge instead.
                headingTr.offsetMax = new Vector2(-(BoxPad + reserveRight), headingTr.offsetMax.y);
            }
            var tmp = headingTr.GetComponent<TMP_Text>();
            if (tmp != null)
            {
                tmp.textWrappingMode = TextWrappingModes.NoWrap;
                tmp.overflowMode = TextOverflowModes.Ellipsis;
            }
        }

        /// <summary>
        /// 返回能放进 label 宽度（扣掉 reserve 像素给后缀）的文本；放不下时截短并加 "…"。
        /// 只做测量，不改 label 本身的文字。
        /// </summary>
        public static string FitText(TextMeshProUGUI label, string text, float reserve)
        {
            string v = text ?? "";
            if (label == null || v.Length == 0) return v;
            float max = label.rectTransform.sizeDelta.x - 2f - Mathf.Max(0f, reserve);
            // A label with no usable width keeps the full text, as in PbBreakToast.SetFittedText.
            if (max <= 0f || label.GetPreferredValues(v, 0f, 0f).x <= max) return v;
            // Binary search for the longest prefix that still fits with the ellipsis appended.
            int lo = 0, hi = v.Length;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (label.GetPreferredValues(v.Substring(0, mid) + "…", 0f, 0f).x <= max) lo = mid;
                else hi = mid - 1;
            }
            return v.Substring(0, lo) + "…";
        }

        /// <summary>标题栏上的胶囊按钮（关闭 / 帮助 / 页签）按标题栏配色着色：半透明白底 + 栏上文字色。</summary>
        public static void TintOnBar(Button pill)
        {
            if (pill == null) return;
            Image img = pill.targetGraphic as Image;
            if (img == null) img = pill.GetComponent<Image>();
            if (img != null) img.color = BarPillFill;
            var label = pill.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null) label.color = PeakWindowStyle.TextOnBar;
        }

        /// <summary>场景里没有可用的 EventSystem 时建一个（常驻），否则按钮收不到点击。</summary>
        public static void EnsureEventSystem()
        {
            if (EventSystem.current != null) return;
            if (_eventSystemGo != null)
            {
                if (!_eventSystemGo.activeSelf) _eventSystemGo.SetActive(true);
                return;
            }
            _eventSystemGo = new GameObject("PeakCSR_EventSystem");
            _eventSystemGo.AddComponent<EventSystem>();
            _eventSystemGo.AddComponent<StandaloneInputModule>();
            UnityEngine.Object.DontDestroyOnLoad(_eventSystemGo);
            PcsrLog.LogInfo("[PeakCSR] 场景中没有 EventSystem，已创建 PeakCSR_EventSystem");
        }

        /// <summary>
        /// 执行一段界面刷新代码并吞掉异常：同一代码位置 + 异常类型只完整记录一次（DiagOnce），
        /// 一个标签出错不会打断其余面板的刷新。
        /// </summary>
        public static void Safe(Action action)
        {
            if (action == null) return;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                string site = action.Method != null
                    ? (action.Method.DeclaringType != null ? action.Method.DeclaringType.Name + "." : "") + action.Method.Name
                    : "?";
                string key = "UiKit.Safe|" + site + "|" + ex.GetType().Name;
                if (DiagOnce.First(key))
                {
                    PcsrLog.LogWarning("[PeakCSR] 界面刷新异常 (" + site + "): " + DiagOnce.Describe(ex, key)
                        + "\n" + ex.StackTrace);
                }
            }
        }

        /// <summary>地图的群系标签（MapCatalog）；查不到或出错时返回 "?"。</summary>
        public static string SafeBiomeLabel(int levelIndex)
        {
            string label = MapCatalogHelper.BiomeLabel(levelIndex);
            return string.IsNullOrEmpty(label) ? "?" : label;
        }

        /// <summary>
        /// 单行纯文本输入框：不解析富文本、限制字数。upperAlnum 为 true 时（邀请码）只收 ASCII
        /// 字母数字，并转成大写。
        /// </summary>
        public static void ConfigurePlainInput(TMP_InputField input, int charLimit, bool upperAlnum)
        {
            if (input == null) return;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.richText = false;
            input.characterLimit = Mathf.Max(0, charLimit);
            if (upperAlnum)
            {
                // Returning '\0' drops the typed character.
                input.onValidateInput = delegate (string text, int index, char c)
                {
                    if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z')) return c;
                    if (c >= 'a' && c <= 'z') return char.ToUpperInvariant(c);
                    return '\0';
                };
            }
        }

        /// <summary>显隐一个控件（所在 GameObject）；为 null 时忽略，状态不变时不重复设置。</summary>
        public static void SetActive(Component target, bool active)
        {
            if (target == null) return;
            GameObject go = target.gameObject;
            if (go.activeSelf != active) go.SetActive(active);
        }

        /// <summary>改尺寸但保持左上角位置（适用于 Place 摆放的点锚点控件）。</summary>
        private static void SetSizeKeepTopLeft(RectTransform rt, float w, float h)
        {
            Vector2 size = rt.sizeDelta;
            Vector2 pivot = rt.pivot;
            Vector2 pos = rt.anchoredPosition;
            float left = pos.x - pivot.x * size.x;
            float top = pos.y + (1f - pivot.y) * size.y;
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(left + pivot.x * w, top - (1f - pivot.y) * h);
        }
    }
}
