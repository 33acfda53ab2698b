// Stand-in for the uGUI layout components (UnityEngine.UI.LayoutElement, LayoutGroup and its kinds, ContentSizeFitter, AspectRatioFitter, LayoutRebuilder, LayoutUtility): settings held and preferred sizes estimated; no automatic layout pass.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_MinWidth = -1f;
        [SerializeField] private float m_MinHeight = -1f;
        [SerializeField] private float m_PreferredWidth = -1f;
        [SerializeField] private float m_PreferredHeight = -1f;
        [SerializeField] private float m_FlexibleWidth = -1f;
        [SerializeField] private float m_FlexibleHeight = -1f;
        [SerializeField] private int m_LayoutPriority = 1;

        protected LayoutElement() { }

        public virtual bool ignoreLayout { get { return m_IgnoreLayout; } set { m_IgnoreLayout = value; } }
        public virtual float minWidth { get { return m_MinWidth; } set { m_MinWidth = value; } }
        public virtual float minHeight { get { return m_MinHeight; } set { m_MinHeight = value; } }
        public virtual float preferredWidth { get { return m_PreferredWidth; } set { m_PreferredWidth = value; } }
        public virtual float preferredHeight { get { return m_PreferredHeight; } set { m_PreferredHeight = value; } }
        public virtual float flexibleWidth { get { return m_FlexibleWidth; } set { m_FlexibleWidth = value; } }
        public virtual float flexibleHeight { get { return m_FlexibleHeight; } set { m_FlexibleHeight = value; } }
        public virtual int layoutPriority { get { return m_LayoutPriority; } set { m_LayoutPriority = value; } }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }

    /// <summary>Layout settings; preferred sizes are summed from the children. Children are not moved (no layout pass).</summary>
    [DisallowMultipleComponent]
    [ExecuteAlways]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();

        public RectOffset padding { get { return m_Padding; } set { m_Padding = value ?? new RectOffset(); } }

        protected RectTransform rectTransform { get { return transform as RectTransform; } }

        /// <summary>
        /// The list is rebuilt on every read here. Unity fills a cached list during
        /// CalculateLayoutInputHorizontal and returns that list.
        /// </summary>
        protected List<RectTransform> rectChildren
        {
            get
            {
                List<RectTransform> list = new List<RectTransform>();
                Transform t = transform;
                for (int i = 0; i < t.childCount; i++)
                {
                    RectTransform rt = t.GetChild(i) as RectTransform;
                    if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                    bool ignore = false;
                    foreach (ILayoutIgnorer ig in rt.GetComponents<ILayoutIgnorer>())
                    {
                        if (ig is Behaviour b && !b.isActiveAndEnabled) continue;
                        if (ig.ignoreLayout) { ignore = true; break; }
                    }
                    if (!ignore) list.Add(rt);
                }
                return list;
            }
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public abstract void CalculateLayoutInputVertical();
        public virtual float minWidth { get { return padding.horizontal; } }
        public virtual float preferredWidth { get { return padding.horizontal; } }
        public virtual float flexibleWidth { get { return -1f; } }
        public virtual float minHeight { get { return padding.vertical; } }
        public virtual float preferredHeight { get { return padding.vertical; } }
        public virtual float flexibleHeight { get { return -1f; } }
        public virtual int layoutPriority { get { return 0; } }
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] protected bool m_ChildControlWidth = true;
        [SerializeField] protected bool m_ChildControlHeight = true;

        public float spacing { get { return m_Spacing; } set { m_Spacing = value; } }

        protected abstract bool IsVertical { get; }

        /// <summary>
        /// These sizes are recomputed on each read in this stub, whereas Unity caches them when the
        /// layout input is calculated. Here flexibleWidth and flexibleHeight stay -1; in Unity they
        /// come from the children.
        /// </summary>
        private float Along(int axis, bool preferred)
        {
            List<RectTransform> kids = rectChildren;
            bool sum = (axis == 1) == IsVertical;
            float total = 0f;
            foreach (RectTransform k in kids)
            {
                bool controlled = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
                float v = controlled
                    ? (preferred ? LayoutUtility.GetPreferredSize(k, axis) : LayoutUtility.GetMinSize(k, axis))
                    : k.sizeDelta[axis];
                total = sum ? total + v : Math.Max(total, v);
            }
            if (sum && kids.Count > 1) total += m_Spacing * (kids.Count - 1);
            return total + (axis == 0 ? padding.horizontal : padding.vertical);
        }

        public override float minWidth { get { return Along(0, false); } }
        public override float preferredWidth { get { return Along(0, true); } }
        public override float minHeight { get { return Along(1, false); } }
        public override float preferredHeight { get { return Along(1, true); } }
        public override void CalculateLayoutInputVertical() { }
        public override void SetLayoutHorizontal() { }
        public override void SetLayoutVertical() { }
    }

    [AddComponentMenu("Layout/Horizontal Layout Group", 150)]
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected HorizontalLayoutGroup() { }
        protected override bool IsVertical { get { return false; } }
    }

    [AddComponentMenu("Layout/Vertical Layout Group", 151)]
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected VerticalLayoutGroup() { }
        protected override bool IsVertical { get { return true; } }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        [SerializeField] protected Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] protected Vector2 m_Spacing = Vector2.zero;
        [SerializeField] protected Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] protected int m_ConstraintCount = 2;

        protected GridLayoutGroup() { }

        public Vector2 spacing { get { return m_Spacing; } set { m_Spacing = value; } }
        public Constraint constraint { get { return m_Constraint; } set { m_Constraint = value; } }

        private int Columns(int n)
        {
            if (n <= 0) return 0;
            // With a fixed column count, Unity uses the count as given even when there are fewer
            // children. This stub caps it at the child count, so count 4 with 3 children gives 3
            // columns here.
            if (m_Constraint == Constraint.FixedColumnCount) return Math.Min(m_ConstraintCount, n);
            if (m_Constraint == Constraint.FixedRowCount) return (n + m_ConstraintCount - 1) / m_ConstraintCount;
            // For a flexible grid Unity takes 1 column as the minimum and ceil(sqrt(n)) columns
            // for the preferred width. This stub instead fits as many cells as the current rect
            // width holds. For example, width 330, padding 10, cell 100 and spacing 10 give
            // floor(330 / 110) = 3. It falls back to ceil(sqrt(n)) only when no cell fits.
            RectTransform rt = rectTransform;
            float w = rt != null ? rt.rect.width - padding.horizontal + m_Spacing.x : 0f;
            int fit = m_CellSize.x + m_Spacing.x > 0f ? (int)Math.Floor(w / (m_CellSize.x + m_Spacing.x)) : 0;
            return fit > 0 ? Math.Min(fit, n) : (int)Math.Ceiling(Math.Sqrt(n));
        }

        public override float preferredWidth
        {
            get
            {
                int n = rectChildren.Count;
                int cols = Columns(n);
                return padding.horizontal + cols * m_CellSize.x + Math.Max(0, cols - 1) * m_Spacing.x;
            }
        }

        public override float preferredHeight
        {
            get
            {
                int n = rectChildren.Count;
                int cols = Columns(n);
                int rows = cols > 0 ? (n + cols - 1) / cols : 0;
                return padding.vertical + rows * m_CellSize.y + Math.Max(0, rows - 1) * m_Spacing.y;
            }
        }

        /// <summary>
        /// Min sizes equal the preferred sizes here, while in Unity a flexible grid's minimum width
        /// is one column.
        /// </summary>
        public override float minWidth { get { return preferredWidth; } }
        public override float minHeight { get { return preferredHeight; } }
        public override void CalculateLayoutInputVertical() { }
        public override void SetLayoutHorizontal() { }
        public override void SetLayoutVertical() { }
    }

    [ExecuteAlways]
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        protected ContentSizeFitter() { }

        /// <summary>
        /// No fit modes are held and these methods do nothing, so the rect is never resized to its
        /// preferred size as Unity's fitter does.
        /// </summary>
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
    }

    [ExecuteAlways]
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class AspectRatioFitter : UIBehaviour, ILayoutSelfController
    {
        protected AspectRatioFitter() { }

        /// <summary>
        /// Likewise, no aspect mode or ratio is held, and the rect is never resized.
        /// </summary>
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
    }

    /// <summary>No layout pass exists in the stand-in: these calls do nothing.</summary>
    public class LayoutRebuilder : ICanvasElement
    {
        private RectTransform m_Target;

        public Transform transform { get { return m_Target; } }
        public void Rebuild(CanvasUpdate executing) { }
        public void LayoutComplete() { }
        public void GraphicUpdateComplete() { }
        public bool IsDestroyed() { return m_Target == null; }
    }

    /// <summary>Reads min/preferred/flexible sizes from a rect's ILayoutElement components (highest layoutPriority wins).</summary>
    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) { return axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect); }
        public static float GetPreferredSize(RectTransform rect, int axis) { return axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect); }

        public static float GetMinWidth(RectTransform rect) { return GetLayoutProperty(rect, e => e.minWidth, 0f); }
        public static float GetMinHeight(RectTransform rect) { return GetLayoutProperty(rect, e => e.minHeight, 0f); }
        public static float GetPreferredWidth(RectTransform rect) { return Math.Max(GetMinWidth(rect), GetLayoutProperty(rect, e => e.preferredWidth, 0f)); }
        public static float GetPreferredHeight(RectTransform rect) { return Math.Max(GetMinHeight(rect), GetLayoutProperty(rect, e => e.preferredHeight, 0f)); }

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
        {
            ILayoutElement source;
            return GetLayoutProperty(rect, property, defaultValue, out source);
        }

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null;
            if (rect == null) return 0f;
            float min = defaultValue;
            int maxPriority = int.MinValue;
            foreach (ILayoutElement e in rect.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled) continue;
                int priority = e.layoutPriority;
                if (priority < maxPriority) continue;
                float prop = property(e);
                if (prop < 0f) continue;
                if (priority > maxPriority)
                {
                    min = prop;
                    maxPriority = priority;
                    source = e;
                }
                else if (prop > min)
                {
                    min = prop;
                    source = e;
                }
            }
            return min;
        }
    }
}
