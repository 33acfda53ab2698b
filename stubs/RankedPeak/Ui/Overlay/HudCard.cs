// Stand-in for the race add-on's in-race overlay helpers: builds
// the dark HUD cards (timer card, race board, progress HUD, chat) on the shared overlay canvas and
// formats race times for them.
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Overlay
{
    public static class HudCard
    {
        public static readonly Color Fill = new Color(0.05f, 0.06f, 0.08f, 0.82f);
        public static readonly Color Text = new Color(0.95f, 0.96f, 0.98f, 1f);
        public static readonly Color Muted = new Color(0.65f, 0.69f, 0.74f, 1f);
        public static readonly Color Accent = new Color(0.45f, 0.72f, 1f, 1f);

        /// <summary>
        /// A card on the shared canvas. corner picks the screen corner the card hangs from (e.g.
        /// (0,1) top-left, (1,1) top-right, (0,0) bottom-left, (0.5,1) top-centre); offset is measured
        /// from that corner inwards (x right, y down for top corners / up for bottom corners).
        /// </summary>
        public static RectTransform Create(string name, Vector2 corner, Vector2 offset, Vector2 size)
        {
            Canvas canvas = NativeUiFactory.GetCanvas();
            RectTransform rt = NativeUiFactory.NewRect(canvas.transform, name);
            rt.anchorMin = corner;
            rt.anchorMax = corner;
            rt.pivot = corner;
            float sx = corner.x > 0.75f ? -1f : 1f;
            float sy = corner.y > 0.75f ? -1f : 1f;
            rt.anchoredPosition = new Vector2(corner.x > 0.25f && corner.x < 0.75f ? offset.x : offset.x * sx, offset.y * sy);
            rt.sizeDelta = size;
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = Fill;
            img.raycastTarget = false;
            return rt;
        }

        /// <summary>A label inside a card, placed top-left based (NativeUiFactory.Place convention).</summary>
        public static TextMeshProUGUI Label(RectTransform card, string name, float x, float y, float w, float h,
            float size, Color color, TextAlignmentOptions alignment = TextAlignmentOptions.Left)
        {
            TextMeshProUGUI t = PeakWindowStyle.CreateText(card, name, "", size, color, alignment);
            NativeUiFactory.Place(t.rectTransform, x, y, w, h);
            return t;
        }

        /// <summary>Race time as m:ss.fff (h:mm:ss.fff past an hour); negative values count as 0.</summary>
        public static string FormatMs(long ms)
        {
            if (ms < 0) ms = 0;
            long totalSeconds = ms / 1000;
            long h = totalSeconds / 3600;
            long m = (totalSeconds / 60) % 60;
            long s = totalSeconds % 60;
            long f = ms % 1000;
            return h > 0
                ? h + ":" + m.ToString("00") + ":" + s.ToString("00") + "." + f.ToString("000")
                : m + ":" + s.ToString("00") + "." + f.ToString("000");
        }

        /// <summary>Shows or hides a card root, tolerating a destroyed one.</summary>
        public static void SetVisible(RectTransform root, bool visible)
        {
            if (root == null) return;
            if (root.gameObject.activeSelf != visible) root.gameObject.SetActive(visible);
        }
    }
}
