// Stand-in for the uGUI canvas pieces (UnityEngine.Canvas, CanvasGroup, CanvasRenderer; UnityEngine.UI.CanvasScaler, GraphicRaycaster): state and scale factor, no drawing.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    /// <summary>A UI root. A root canvas that is not world space fills the 1920x1080 screen (divided by scaleFactor).</summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        private float m_ScaleFactor = 1f;
        private static Material s_DefaultMaterial;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;

        public float scaleFactor
        {
            get { return m_ScaleFactor; }
            set { m_ScaleFactor = value > 0f ? value : 1f; }
        }

        /// <summary>No enabled canvas above this one.</summary>
        public bool isRootCanvas
        {
            get
            {
                Transform t = transform;
                for (Transform p = t != null ? t.parent : null; p != null; p = p.parent)
                {
                    Canvas c = p.GetComponent<Canvas>();
                    if (c != null && c.enabled) return false;
                }
                return true;
            }
        }

        public static Material GetDefaultCanvasMaterial()
        {
            if (s_DefaultMaterial == null) s_DefaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
            return s_DefaultMaterial;
        }
    }

    /// <summary>Alpha and interaction switches for a UI subtree; Selectable.IsInteractable honours interactable.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        private float m_Alpha = 1f;

        public float alpha { get { return m_Alpha; } set { m_Alpha = Mathf.Clamp01(value); } }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }

        /// <summary>Whether every group from <paramref name="t"/> upwards (until one ignoring its parents) allows interaction.</summary>
        internal static bool AllowsInteraction(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.isActiveAndEnabled) continue;
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            }
            return true;
        }
    }

    public sealed class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;

        public int materialCount { get; set; }

        public void SetColor(Color color) { m_Color = color; }
        public Color GetColor() { return m_Color; }
        public void SetAlpha(float alpha) { m_Color.a = alpha; }
        /// <summary>
        /// SetTexture and Clear keep nothing in this stub. In Unity they set the texture the
        /// renderer draws with and drop the renderer's cached vertices.
        /// </summary>
        public void SetTexture(Texture texture) { }
        public void Clear() { }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Computes the root canvas scale factor from the 1920x1080 screen.</summary>
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters = 0, Millimeters = 1, Inches = 2, Points = 3, Picas = 4 }

        [SerializeField] protected ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] protected float m_ReferencePixelsPerUnit = 100f;
        [SerializeField] protected float m_ScaleFactor = 1f;
        [SerializeField] protected Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] protected ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] protected float m_MatchWidthOrHeight;
        [SerializeField] protected Unit m_PhysicalUnit = Unit.Points;

        public ScaleMode uiScaleMode { get { return m_UiScaleMode; } set { m_UiScaleMode = value; Handle(); } }
        public float referencePixelsPerUnit { get { return m_ReferencePixelsPerUnit; } set { m_ReferencePixelsPerUnit = value; } }
        public float scaleFactor { get { return m_ScaleFactor; } set { m_ScaleFactor = Mathf.Max(0.01f, value); Handle(); } }
        public Vector2 referenceResolution { get { return m_ReferenceResolution; } set { m_ReferenceResolution = value; Handle(); } }
        public ScreenMatchMode screenMatchMode { get { return m_ScreenMatchMode; } set { m_ScreenMatchMode = value; Handle(); } }
        public float matchWidthOrHeight { get { return m_MatchWidthOrHeight; } set { m_MatchWidthOrHeight = value; Handle(); } }

        protected override void OnEnable()
        {
            base.OnEnable();
            Handle();
        }

        protected override void OnDisable()
        {
            Canvas c = GetComponent<Canvas>();
            // Only the scale factor is reset here. When Unity's scaler is disabled, it also sets
            // the canvas referencePixelsPerUnit back to 100.
            if (c != null) c.scaleFactor = 1f;
            base.OnDisable();
        }

        protected virtual void Update() { Handle(); }

        protected virtual void Handle()
        {
            if (!isActiveAndEnabled) return;
            Canvas c = GetComponent<Canvas>();
            if (c == null || !c.isRootCanvas || c.renderMode == RenderMode.WorldSpace) return;
            float s;
            switch (m_UiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                    s = ScaleWithScreenSize();
                    break;
                case ScaleMode.ConstantPhysicalSize:
                    // Unity falls back to a set DPI when Screen.dpi is 0, and scales
                    // referencePixelsPerUnit by the unit's DPI over the default sprite DPI. Here a
                    // dpi of 0 gives 0 / 72 = 0 for points, which the Canvas.scaleFactor setter
                    // turns into 1, and the reference pixels per unit is copied below unchanged.
                    s = Screen.dpi / PointsPerUnit();
                    break;
                default:
                    s = m_ScaleFactor;
                    break;
            }
            c.scaleFactor = s;
            c.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
        }

        private float PointsPerUnit()
        {
            switch (m_PhysicalUnit)
            {
                case Unit.Centimeters: return 2.54f;
                case Unit.Millimeters: return 25.4f;
                case Unit.Inches: return 1f;
                case Unit.Picas: return 6f;
                default: return 72f;
            }
        }

        private float ScaleWithScreenSize()
        {
            float sw = Screen.width, sh = Screen.height;
            float rw = Math.Max(1f, m_ReferenceResolution.x), rh = Math.Max(1f, m_ReferenceResolution.y);
            switch (m_ScreenMatchMode)
            {
                case ScreenMatchMode.Expand:
                    return Math.Min(sw / rw, sh / rh);
                case ScreenMatchMode.Shrink:
                    return Math.Max(sw / rw, sh / rh);
                default:
                    float logW = (float)Math.Log(sw / rw, 2), logH = (float)Math.Log(sh / rh, 2);
                    return (float)Math.Pow(2, Mathf.Lerp(logW, logH, m_MatchWidthOrHeight));
            }
        }
    }

    /// <summary>Present for setup code; raycasts find nothing (there is no pointer).</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { }
    }
}
