// Stand-in for the race add-on's NativeUiFactory (UI helpers): owns the one
// shared Screen Space Overlay canvas the add-on and the plug-in draw their windows on, and places
// rect transforms in the add-on's layout convention.
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Native
{
    public static class NativeUiFactory
    {
        public const string CanvasName = "RankedPeak_NativeCanvas";
        /// <summary>Normal order of the shared canvas, above the game's own menus.</summary>
        public const int BaseSortingOrder = 5000;
        /// <summary>Order set by EnsureTopMost; kept below the plug-in's toast canvas (32767).</summary>
        public const int TopMostSortingOrder = 30000;

        private static Canvas _canvas;

        /// <summary>
        /// The shared overlay canvas (1920x1080 reference, scale with screen size, raycaster).
        /// It survives scene loads; if anything destroyed it, a new one is built on the next call.
        /// </summary>
        public static Canvas GetCanvas()
        {
            if (_canvas != null) return _canvas;
            var go = new GameObject(CanvasName, typeof(RectTransform));
            Object.DontDestroyOnLoad(go);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = BaseSortingOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            return _canvas;
        }

        /// <summary>Rebuilds the canvas if it was destroyed and re-activates/re-enables it if it was switched off.</summary>
        public static void EnsureCanvasAlive()
        {
            Canvas canvas = GetCanvas();
            if (!canvas.gameObject.activeSelf) canvas.gameObject.SetActive(true);
            if (!canvas.enabled) canvas.enabled = true;
        }

        /// <summary>Raises the shared canvas above the other overlay canvases (an open window must be on top).</summary>
        public static void EnsureTopMost()
        {
            Canvas canvas = GetCanvas();
            if (canvas.sortingOrder < TopMostSortingOrder) canvas.sortingOrder = TopMostSortingOrder;
        }

        /// <summary>
        /// Layout convention: (x, y) is the offset of the element's TOP-LEFT corner from the parent's
        /// TOP-LEFT corner, x to the right and y DOWNWARDS, in canvas units; (w, h) is its size. So
        /// Place(rt, 26, 8, 600, 380) puts a 600x380 box 26 right of and 8 below the parent's top-left
        /// corner. Anchors and pivot are set to the top-left (0, 1), anchoredPosition to (x, -y),
        /// sizeDelta to (w, h).
        /// </summary>
        public static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            if (rt == null) return;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>Makes a stretch-to-parent rect (all anchors 0..1, zero offsets).</summary>
        internal static void Stretch(RectTransform rt)
        {
            if (rt == null) return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>New child object with a RectTransform, named as given.</summary>
        internal static RectTransform NewRect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }
    }
}
