// Stand-in for the uGUI graphics (UnityEngine.UI.Graphic, MaskableGraphic, Image, RawImage, Text, Mask, RectMask2D, Shadow, Outline, VertexHelper): values held, sizes estimated, nothing drawn.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8,
    }

    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }

    /// <summary>
    /// Text size estimate shared by the text components: rich-text tags stripped, 0.55 x font size per
    /// character (1.0 for CJK/full-width), 1.2 x font size per line, greedy word wrap against a width.
    /// </summary>
    internal static class TextEstimate
    {
        private static readonly Regex s_Tag = new Regex(@"<(/?)([a-zA-Z#][^<>]*)>", RegexOptions.Compiled);

        internal static string Visible(string text, bool richText)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string s = text.Replace("\r\n", "\n").Replace('\r', '\n');
            if (!richText) return s;
            return s_Tag.Replace(s, m =>
            {
                string body = m.Groups[2].Value.ToLowerInvariant();
                if (m.Groups[1].Value.Length == 0 && (body == "br" || body.StartsWith("br ", StringComparison.Ordinal))) return "\n";
                if (m.Groups[1].Value.Length == 0 && body.StartsWith("sprite", StringComparison.Ordinal)) return "\uFFFC";
                return "";
            });
        }

        internal static bool IsWide(char c)
        {
            return (c >= 0x1100 && c <= 0x115F) || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3)
                || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60)
                || (c >= 0xFFE0 && c <= 0xFFE6) || c == 0xFFFC || char.IsHighSurrogate(c);
        }

        internal static float CharWidth(char c, float fontSize, float spacing)
        {
            if (char.IsLowSurrogate(c)) return 0f;
            return (IsWide(c) ? fontSize : 0.55f * fontSize) + spacing;
        }

        /// <summary>Width and height of already-visible text; wrapWidth &lt;= 0 means no wrapping.</summary>
        internal static Vector2 Measure(string visible, float fontSize, float wrapWidth, float charSpacing, float lineGap, float paragraphGap,
            int maxLines, out int lineCount)
        {
            lineCount = 0;
            if (string.IsNullOrEmpty(visible) || fontSize <= 0f) return Vector2.zero;
            float maxW = 0f;
            string[] paragraphs = visible.Split('\n');
            foreach (string p in paragraphs)
            {
                if (wrapWidth <= 0f)
                {
                    float w = 0f;
                    foreach (char c in p) w += CharWidth(c, fontSize, charSpacing);
                    maxW = Math.Max(maxW, w);
                    lineCount++;
                    continue;
                }
                float lineW = 0f, pendingSpace = 0f;
                bool has = false;
                int i = 0;
                while (i < p.Length)
                {
                    char c = p[i];
                    if (c == ' ' || c == '\t')
                    {
                        pendingSpace += CharWidth(' ', fontSize, charSpacing);
                        i++;
                        continue;
                    }
                    int start = i;
                    float tw;
                    if (IsWide(c))
                    {
                        i += char.IsHighSurrogate(c) && i + 1 < p.Length ? 2 : 1;
                        tw = fontSize + charSpacing;
                    }
                    else
                    {
                        tw = 0f;
                        while (i < p.Length && p[i] != ' ' && p[i] != '\t' && !IsWide(p[i]))
                        {
                            tw += CharWidth(p[i], fontSize, charSpacing);
                            i++;
                        }
                    }
                    // Worked case, size 20 and wrap width 100: each Latin letter is 11 wide. In
                    // "hello world" the first word ends at 55, and 55 + 11 + 55 = 121 exceeds
                    // 100.01, so "world" starts a second line. The result is width 55 and height 2
                    // x 1.2 x 20 = 48.
                    if (has && lineW + pendingSpace + tw <= wrapWidth + 0.01f)
                    {
                        lineW += pendingSpace + tw;
                    }
                    else if (tw <= wrapWidth + 0.01f)
                    {
                        if (has)
                        {
                            maxW = Math.Max(maxW, lineW);
                            lineCount++;
                        }
                        lineW = tw;
                        has = true;
                    }
                    else
                    {
                        // A word wider than the line breaks between characters.
                        if (has)
                        {
                            if (lineW + pendingSpace < wrapWidth) lineW += pendingSpace;
                            else
                            {
                                maxW = Math.Max(maxW, lineW);
                                lineCount++;
                                lineW = 0f;
                            }
                        }
                        for (int k = start; k < i; k++)
                        {
                            float cw = CharWidth(p[k], fontSize, charSpacing);
                            if (lineW > 0f && lineW + cw > wrapWidth + 0.01f)
                            {
                                maxW = Math.Max(maxW, lineW);
                                lineCount++;
                                lineW = 0f;
                            }
                            lineW += cw;
                        }
                        has = true;
                    }
                    pendingSpace = 0f;
                }
                maxW = Math.Max(maxW, lineW);
                lineCount++;
            }
            if (maxLines > 0 && lineCount > maxLines) lineCount = maxLines;
            float height = lineCount * 1.2f * fontSize + Math.Max(0, lineCount - 1) * lineGap + Math.Max(0, paragraphs.Length - 1) * paragraphGap;
            return new Vector2(maxW, height);
        }
    }
}

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    public interface IClippable { void RecalculateClipping(); }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
    }

    /// <summary>Vertex/index lists a Graphic subclass can fill in OnPopulateMesh (never drawn).</summary>
    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> m_Verts = new List<UIVertex>();
        private readonly List<int> m_Indices = new List<int>();

        public VertexHelper() { }

        public void Clear() { m_Verts.Clear(); m_Indices.Clear(); }
        public void Dispose() { Clear(); }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) { AddVert(new UIVertex { position = position, color = color, uv0 = uv0, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f) }); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) { AddVert(position, color, (Vector4)uv0); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent) { AddVert(new UIVertex { position = position, color = color, uv0 = uv0, uv1 = uv1, normal = normal, tangent = tangent }); }
        public void AddVert(UIVertex v) { m_Verts.Add(v); }
    }

    /// <summary>Base of visible UI elements: colour, material, raycast target; the canvas renderer holds the faded colour.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        public static Material defaultGraphicMaterial { get { return Canvas.GetDefaultCanvasMaterial(); } }

        public virtual Color color { get { return m_Color; } set { m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }
        public virtual Material defaultMaterial { get { return defaultGraphicMaterial; } }
        public virtual Material material { get { return m_Material != null ? m_Material : defaultMaterial; } set { m_Material = value; SetMaterialDirty(); } }
        public virtual Texture mainTexture { get { return Texture2D.whiteTexture; } }
        /// <summary>
        /// This is always -1 in this stub. In Unity it is the canvas renderer's absolute depth,
        /// which is -1 only while the graphic is not drawn.
        /// </summary>
        public int depth { get { return -1; } }
        public RectTransform rectTransform { get { return transform as RectTransform; } }

        /// <summary>The nearest enabled Canvas at or above this object.</summary>
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) return c;
                }
                return null;
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer r = GetComponent<CanvasRenderer>();
                if (r == null && gameObject != null) r = gameObject.AddComponent<CanvasRenderer>();
                return r;
            }
        }

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        /// <summary>
        /// These dirty marks and Rebuild do nothing here, so no setter queues any work. In Unity
        /// they register the graphic with the canvas update registry, so its layout, mesh or
        /// material is rebuilt before rendering.
        /// </summary>
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void Rebuild(CanvasUpdate update) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        /// <summary>
        /// In this stub any point hits an active, enabled graphic. Unity also walks up the
        /// hierarchy, asking each ICanvasRaycastFilter and honouring CanvasGroup.blocksRaycasts.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) { return isActiveAndEnabled; }
        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }

        /// <summary>Sets the canvas renderer colour at once (there is no tween without rendering).</summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true); }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            CanvasRenderer r = canvasRenderer;
            if (r == null || (!useRGB && !useAlpha)) return;
            Color cur = r.GetColor();
            Color c = new Color(useRGB ? targetColor.r : cur.r, useRGB ? targetColor.g : cur.g, useRGB ? targetColor.b : cur.b, useAlpha ? targetColor.a : cur.a);
            r.SetColor(c);
        }

        /// <summary>Sets the canvas renderer alpha at once.</summary>
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            CanvasRenderer r = canvasRenderer;
            if (r != null) r.SetAlpha(alpha);
        }
    }

    public abstract class MaskableGraphic : Graphic, IClippable
    {
        /// <summary>
        /// This does nothing here. In Unity it updates the graphic's clipping against the nearest
        /// RectMask2D above it.
        /// </summary>
        public virtual void RecalculateClipping() { }
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private bool m_PreserveAspect;
        [SerializeField] private float m_FillAmount = 1f;

        public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; SetAllDirty(); } }
        private Sprite activeSprite { get { return m_Sprite; } }
        public Type type { get { return m_Type; } set { m_Type = value; SetVerticesDirty(); } }
        public bool preserveAspect { get { return m_PreserveAspect; } set { m_PreserveAspect = value; } }
        public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }

        public float pixelsPerUnit
        {
            get
            {
                Sprite s = activeSprite;
                float spritePpu = s != null ? s.pixelsPerUnit : 100f;
                Canvas c = canvas;
                float refPpu = c != null ? c.referencePixelsPerUnit : 100f;
                return spritePpu / (refPpu > 0f ? refPpu : 100f);
            }
        }

        public override Texture mainTexture
        {
            get
            {
                Sprite s = activeSprite;
                if (s != null && s.texture != null) return s.texture;
                return m_Material != null && m_Material.mainTexture != null ? m_Material.mainTexture : Texture2D.whiteTexture;
            }
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth { get { return 0f; } }
        public virtual float minHeight { get { return 0f; } }
        public virtual float flexibleWidth { get { return -1f; } }
        public virtual float flexibleHeight { get { return -1f; } }
        public virtual int layoutPriority { get { return 0; } }

        public virtual float preferredWidth
        {
            get
            {
                Sprite s = activeSprite;
                if (s == null) return 0f;
                if (m_Type == Type.Sliced || m_Type == Type.Tiled) return (s.border.x + s.border.z) / pixelsPerUnit;
                return s.rect.width / pixelsPerUnit;
            }
        }

        public virtual float preferredHeight
        {
            get
            {
                Sprite s = activeSprite;
                if (s == null) return 0f;
                if (m_Type == Type.Sliced || m_Type == Type.Tiled) return (s.border.y + s.border.w) / pixelsPerUnit;
                return s.rect.height / pixelsPerUnit;
            }
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;

        public Texture texture { get { return m_Texture; } set { m_Texture = value; SetMaterialDirty(); } }

        public override Texture mainTexture
        {
            get
            {
                if (m_Texture != null) return m_Texture;
                return m_Material != null && m_Material.mainTexture != null ? m_Material.mainTexture : Texture2D.whiteTexture;
            }
        }
    }

    /// <summary>Legacy UI text: holds its values; preferred size estimated like the TextMeshPro stand-in.</summary>
    public class Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] protected string m_Text = "";
        [SerializeField] private Font m_Font;
        [SerializeField] private int m_FontSize = 14;
        [SerializeField] private FontStyle m_FontStyle = FontStyle.Normal;
        [SerializeField] private float m_LineSpacing = 1f;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] private TextAnchor m_Alignment = TextAnchor.UpperLeft;
        [SerializeField] private HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;

        public virtual string text { get { return m_Text; } set { m_Text = value ?? ""; SetVerticesDirty(); } }
        public Font font { get { return m_Font; } set { m_Font = value; } }
        public int fontSize { get { return m_FontSize; } set { m_FontSize = value; } }
        public FontStyle fontStyle { get { return m_FontStyle; } set { m_FontStyle = value; } }
        public float lineSpacing { get { return m_LineSpacing; } set { m_LineSpacing = value; } }
        public TextAnchor alignment { get { return m_Alignment; } set { m_Alignment = value; } }
        /// <summary>
        /// This is fixed at 1 here. For a dynamic font on a canvas, Unity returns that canvas's
        /// scale factor.
        /// </summary>
        public float pixelsPerUnit { get { return 1f; } }

        /// <summary>
        /// This is always the white texture here, whereas Unity uses the main texture of the font's
        /// material.
        /// </summary>
        public override Texture mainTexture { get { return Texture2D.whiteTexture; } }

        private Vector2 Measure(float wrapWidth)
        {
            int lines;
            float fs = m_FontSize;
            // The line gap is the part of lineSpacing above 1, times one line's 1.2 x font size.
            // For example, lineSpacing 1.5 at size 14 gives 0.5 x 1.2 x 14 = 8.4 between lines.
            // Unity instead measures with the font's own glyph and line metrics.
            return TextEstimate.Measure(TextEstimate.Visible(m_Text, m_RichText), fs, wrapWidth, 0f, (m_LineSpacing - 1f) * 1.2f * fs, 0f, 0, out lines);
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth { get { return 0f; } }
        public virtual float minHeight { get { return 0f; } }
        public virtual float flexibleWidth { get { return -1f; } }
        public virtual float flexibleHeight { get { return -1f; } }
        public virtual int layoutPriority { get { return 0; } }
        public virtual float preferredWidth { get { return Measure(0f).x; } }

        public virtual float preferredHeight
        {
            get
            {
                RectTransform rt = rectTransform;
                float w = m_HorizontalOverflow == HorizontalWrapMode.Wrap && rt != null ? rt.rect.width : 0f;
                return Measure(w).y;
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class Mask : UIBehaviour
    {
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class RectMask2D : UIBehaviour
    {
        [SerializeField] private Vector4 m_Padding;

        public Vector4 padding { get { return m_Padding; } set { m_Padding = value; } }
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    [ExecuteAlways]
    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic { get { return GetComponent<Graphic>(); } }
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        /// <summary>
        /// This adds no vertices here, so Shadow and Outline change nothing. In Unity they add
        /// offset, tinted copies of the graphic's vertices.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public class Outline : Shadow { }
}
