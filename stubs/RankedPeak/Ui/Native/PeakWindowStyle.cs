// Stand-in for the race add-on's PeakWindowStyle (UI helpers): builds the
// add-on's window look out of real uGUI/TextMeshPro objects (backdrop, window with title bar and
// body, boxes, pills, texts, surfaces, separators, scroll areas, sliders, input fields) and holds
// its colour palette. Every x/y/w/h is in NativeUiFactory.Place's convention (top-left origin,
// y downwards, relative to the parent). Every created GameObject carries the caller's name.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Native
{
    public static class PeakWindowStyle
    {
        // ---- palette: light parchment windows, dark pills with light labels ----
        public static readonly Color WindowFill = new Color(0.93f, 0.91f, 0.85f, 1f);
        public static readonly Color TitleBarFill = new Color(0.20f, 0.27f, 0.25f, 1f);
        public static readonly Color BoxFill = new Color(0.97f, 0.96f, 0.92f, 1f);
        public static readonly Color BackdropFill = new Color(0f, 0f, 0f, 0.55f);
        public static readonly Color SeparatorFill = new Color(0.70f, 0.70f, 0.66f, 1f);
        public static readonly Color Heading = new Color(0.18f, 0.25f, 0.22f, 1f);
        public static readonly Color TextPrimary = new Color(0.12f, 0.13f, 0.14f, 1f);
        public static readonly Color TextMuted = new Color(0.42f, 0.44f, 0.45f, 1f);
        public static readonly Color TextOnBar = new Color(0.98f, 0.97f, 0.93f, 1f);
        /// <summary>Selected pill fill.</summary>
        public static readonly Color Pill = new Color(0.04f, 0.37f, 0.65f, 1f);
        /// <summary>Unselected pill fill.</summary>
        public static readonly Color PillIdle = new Color(0.33f, 0.38f, 0.42f, 1f);
        public static readonly Color Positive = new Color(0.12f, 0.49f, 0.27f, 1f);
        public static readonly Color Danger = new Color(0.78f, 0.16f, 0.16f, 1f);

        /// <summary>The parts of a window built by CreateWindow.</summary>
        public sealed class WindowParts
        {
            public RectTransform Root;
            public RectTransform TitleBar;
            public TextMeshProUGUI Title;
            /// <summary>Null when the window was created with an empty subtitle.</summary>
            public TextMeshProUGUI Subtitle;
            /// <summary>Everything below the title bar: full window width, height = window height - title bar height.</summary>
            public RectTransform Body;
        }

        /// <summary>A vertical scroll view built by CreateScrollArea.</summary>
        public sealed class ScrollArea
        {
            public RectTransform Root;
            public ScrollRect Scroll;
            public RectTransform Viewport;
            /// <summary>Top-anchored, full viewport width; callers set its height (sizeDelta.y).</summary>
            public RectTransform Content;
            /// <summary>Usable width of Content (area width minus the scroll bar gutter).</summary>
            public float ContentWidth;
        }

        /// <summary>Full-screen dimmer behind a window; it catches clicks so the scene below gets none.</summary>
        public static Image CreateBackdrop(Transform parent, string name)
        {
            RectTransform rt = NativeUiFactory.NewRect(parent, name);
            NativeUiFactory.Stretch(rt);
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = BackdropFill;
            img.raycastTarget = true;
            return img;
        }

        /// <summary>
        /// A window centred on the parent: Root (name) with a TitleBar (titleBarHeight high) holding
        /// Title and, when subtitle is not empty, Subtitle; Body fills the rest.
        /// </summary>
        public static WindowParts CreateWindow(Transform parent, string name, float width, float height,
            float titleBarHeight, string title, string subtitle)
        {
            var parts = new WindowParts();
            RectTransform root = NativeUiFactory.NewRect(parent, name);
            root.anchorMin = new Vector2(0.5f, 0.5f);
            root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = Vector2.zero;
            root.sizeDelta = new Vector2(width, height);
            Image fill = root.gameObject.AddComponent<Image>();
            fill.color = WindowFill;
            fill.raycastTarget = true;
            parts.Root = root;

            RectTransform bar = NativeUiFactory.NewRect(root, "TitleBar");
            NativeUiFactory.Place(bar, 0f, 0f, width, titleBarHeight);
            bar.gameObject.AddComponent<Image>().color = TitleBarFill;
            parts.TitleBar = bar;

            bool hasSub = !string.IsNullOrEmpty(subtitle);
            parts.Title = CreateText(bar, "Title", title ?? "", hasSub ? 30f : 34f, TextOnBar, TextAlignmentOptions.Left);
            parts.Title.fontStyle = FontStyles.Bold;
            NativeUiFactory.Place(parts.Title.rectTransform, 30f, 0f, width - 60f, hasSub ? titleBarHeight * 0.62f : titleBarHeight);
            if (hasSub)
            {
                parts.Subtitle = CreateText(bar, "Subtitle", subtitle, 17f, new Color(TextOnBar.r, TextOnBar.g, TextOnBar.b, 0.75f), TextAlignmentOptions.Left);
                NativeUiFactory.Place(parts.Subtitle.rectTransform, 30f, titleBarHeight * 0.58f, width - 60f, titleBarHeight * 0.38f);
            }

            RectTransform body = NativeUiFactory.NewRect(root, "Body");
            NativeUiFactory.Place(body, 0f, titleBarHeight, width, Mathf.Max(0f, height - titleBarHeight));
            parts.Body = body;
            return parts;
        }

        /// <summary>A rounded pill button (Image + Button) with a centred "Label" text child.</summary>
        public static Button CreatePill(Transform parent, string name, string text, float x, float y, float w, float h,
            float fontSize = 18f)
        {
            RectTransform rt = NativeUiFactory.NewRect(parent, name);
            NativeUiFactory.Place(rt, x, y, w, h);
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = PillIdle;
            img.raycastTarget = true;
            Button btn = rt.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            TextMeshProUGUI label = CreateText(rt, "Label", text ?? "", fontSize, TextOnBar, TextAlignmentOptions.Center);
            NativeUiFactory.Stretch(label.rectTransform);
            label.raycastTarget = false;
            return btn;
        }

        public static void SetPillText(Button pill, string text)
        {
            if (pill == null) return;
            TextMeshProUGUI label = pill.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null) label.text = text ?? "";
        }

        /// <summary>Selected pills get the accent fill and a bold label; unselected ones the idle fill.</summary>
        public static void SetPillSelected(Button pill, bool selected)
        {
            if (pill == null) return;
            Image img = pill.targetGraphic as Image;
            if (img == null) img = pill.GetComponent<Image>();
            if (img != null) img.color = selected ? Pill : PillIdle;
            TextMeshProUGUI label = pill.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
            {
                label.color = TextOnBar;
                label.fontStyle = selected ? FontStyles.Bold : FontStyles.Normal;
            }
        }

        /// <summary>A card with a "Heading" text as its first child (24 in, 14 down, 36 high).</summary>
        public static RectTransform CreateBox(Transform parent, string name, string heading, float x, float y, float w, float h)
        {
            RectTransform rt = NativeUiFactory.NewRect(parent, name);
            NativeUiFactory.Place(rt, x, y, w, h);
            rt.gameObject.AddComponent<Image>().color = BoxFill;
            TextMeshProUGUI head = CreateText(rt, "Heading", heading ?? "", 22f, Heading, TextAlignmentOptions.Left);
            head.fontStyle = FontStyles.Bold;
            NativeUiFactory.Place(head.rectTransform, 24f, 14f, Mathf.Max(0f, w - 48f), 36f);
            return rt;
        }

        /// <summary>A text label, top-left anchored; callers place or stretch it themselves.</summary>
        public static TextMeshProUGUI CreateText(Transform parent, string name, string text, float size, Color color,
            TextAlignmentOptions alignment = TextAlignmentOptions.Left)
        {
            RectTransform rt = NativeUiFactory.NewRect(parent, name);
            NativeUiFactory.Place(rt, 0f, 0f, 200f, size * 1.4f);
            TextMeshProUGUI t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text ?? "";
            t.fontSize = size;
            t.color = color;
            t.alignment = alignment;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>A plain coloured Image (the radius is the corner rounding of the native look; nothing is rendered here).</summary>
        public static Image CreateSurface(Transform parent, string name, Color color, int radius = 0)
        {
            RectTransform rt = NativeUiFactory.NewRect(parent, name);
            NativeUiFactory.Place(rt, 0f, 0f, 0f, 0f);
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>A 2-unit high horizontal rule of width w at (x, y).</summary>
        public static Image CreateSeparator(Transform parent, string name, float x, float y, float w)
        {
            Image img = CreateSurface(parent, name, SeparatorFill, 0);
            NativeUiFactory.Place(img.rectTransform, x, y, w, 2f);
            return img;
        }

        /// <summary>
        /// A vertical scroll view at (x, y, w, h): Root (ScrollRect) > Viewport (masked, w - barWidth wide)
        /// > Content (top-anchored, stretches to the viewport width, height set by the caller).
        /// </summary>
        public static ScrollArea CreateScrollArea(Transform parent, string name, float x, float y, float w, float h,
            float barWidth = 10f)
        {
            var area = new ScrollArea();
            RectTransform root = NativeUiFactory.NewRect(parent, name);
            NativeUiFactory.Place(root, x, y, w, h);
            area.Root = root;

            RectTransform viewport = NativeUiFactory.NewRect(root, "Viewport");
            NativeUiFactory.Place(viewport, 0f, 0f, Mathf.Max(0f, w - barWidth), h);
            Image vpImg = viewport.gameObject.AddComponent<Image>();
            vpImg.color = new Color(1f, 1f, 1f, 0f);
            vpImg.raycastTarget = true;
            viewport.gameObject.AddComponent<RectMask2D>();
            area.Viewport = viewport;

            RectTransform content = NativeUiFactory.NewRect(viewport, "Content");
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, h);
            area.Content = content;
            area.ContentWidth = Mathf.Max(0f, w - barWidth);

            if (barWidth > 0f)
            {
                Image track = CreateSurface(root, "ScrollTrack", new Color(0f, 0f, 0f, 0.08f), 4);
                NativeUiFactory.Place(track.rectTransform, w - barWidth, 0f, barWidth, h);
            }

            ScrollRect scroll = root.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.scrollSensitivity = 30f;
            area.Scroll = scroll;
            return area;
        }

        /// <summary>A 0..1 horizontal slider at (x, y, w, h): Background, Fill Area/Fill, Handle Slide Area/Handle.</summary>
        public static Slider CreateSlider(Transform parent, string name, float x, float y, float w, float h)
        {
            RectTransform root = NativeUiFactory.NewRect(parent, name);
            NativeUiFactory.Place(root, x, y, w, h);

            Image back = CreateSurface(root, "Background", new Color(0.78f, 0.79f, 0.76f, 1f), 6);
            NativeUiFactory.Stretch(back.rectTransform);

            RectTransform fillArea = NativeUiFactory.NewRect(root, "Fill Area");
            NativeUiFactory.Stretch(fillArea);
            Image fill = CreateSurface(fillArea, "Fill", Pill, 6);
            NativeUiFactory.Stretch(fill.rectTransform);

            RectTransform handleArea = NativeUiFactory.NewRect(root, "Handle Slide Area");
            NativeUiFactory.Stretch(handleArea);
            Image handle = CreateSurface(handleArea, "Handle", TextOnBar, 8);
            handle.rectTransform.sizeDelta = new Vector2(h, h);
            handle.raycastTarget = true;

            Slider slider = root.gameObject.AddComponent<Slider>();
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.wholeNumbers = false;
            slider.SetValueWithoutNotify(0f);
            return slider;
        }

        /// <summary>
        /// A single-line TMP input field at (x, y, w, h) with a "Text Area" holding "Placeholder"
        /// (showing placeholder) and "Text" (the typed value).
        /// </summary>
        public static TMP_InputField CreateInputField(Transform parent, string name, string placeholder, float x, float y,
            float w, float h, float fontSize = 18f)
        {
            RectTransform root = NativeUiFactory.NewRect(parent, name);
            NativeUiFactory.Place(root, x, y, w, h);
            Image bg = root.gameObject.AddComponent<Image>();
            bg.color = new Color(1f, 1f, 1f, 1f);
            bg.raycastTarget = true;

            RectTransform area = NativeUiFactory.NewRect(root, "Text Area");
            NativeUiFactory.Stretch(area);
            area.offsetMin = new Vector2(10f, 4f);
            area.offsetMax = new Vector2(-10f, -4f);
            area.gameObject.AddComponent<RectMask2D>();

            TextMeshProUGUI ph = CreateText(area, "Placeholder", placeholder ?? "", fontSize, TextMuted, TextAlignmentOptions.Left);
            NativeUiFactory.Stretch(ph.rectTransform);
            ph.fontStyle = FontStyles.Italic;
            TextMeshProUGUI text = CreateText(area, "Text", "", fontSize, TextPrimary, TextAlignmentOptions.Left);
            NativeUiFactory.Stretch(text.rectTransform);

            TMP_InputField input = root.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = area;
            input.textComponent = text;
            input.placeholder = ph;
            input.targetGraphic = bg;
            input.text = "";
            return input;
        }
    }
}
