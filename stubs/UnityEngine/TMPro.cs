// Stand-in for TextMeshPro (TMPro.TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset, TMP_Settings and the text enums): text values held, preferred sizes estimated from the visible characters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64,
        Superscript = 128, Subscript = 256, Highlight = 512,
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material { get; set; }
    }

    /// <summary>Font asset: a name and a material; every character counts as present.</summary>
    public class TMP_FontAsset : TMP_Asset
    {
    }

    /// <summary>Project-wide TextMeshPro defaults (default font asset "LiberationSans SDF", size 36).</summary>
    public class TMP_Settings : ScriptableObject
    {
        private static TMP_Settings s_Instance;
        private static TMP_FontAsset s_DefaultFont;

        public static TMP_Settings instance
        {
            get
            {
                if (s_Instance == null) s_Instance = CreateInstance<TMP_Settings>();
                return s_Instance;
            }
        }

        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_DefaultFont == null)
                {
                    s_DefaultFont = CreateInstance<TMP_FontAsset>();
                    s_DefaultFont.name = "LiberationSans SDF";
                    s_DefaultFont.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
                }
                return s_DefaultFont;
            }
            set { s_DefaultFont = value; }
        }

        /// <summary>
        /// A fixed Normal is returned here; TextMeshPro reads this default from its settings asset.
        /// </summary>
        public static TextWrappingModes textWrappingMode { get { return TextWrappingModes.Normal; } }
        public static Vector2 defaultTextMeshProUITextContainerSize { get { return new Vector2(200f, 50f); } }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public bool isVisible;
        public float pointSize;
    }

    public struct TMP_LineInfo
    {
        public int characterCount;
        public int spaceCount;
        public int wordCount;
        public float lineHeight;
        public float width;
    }

    /// <summary>Counts for the parsed text (characters, spaces, words, lines); per-character geometry is not computed.</summary>
    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spriteCount;
        public int spaceCount;
        public int wordCount;
        public int linkCount;
        public int lineCount;
        public int pageCount;
        public int materialCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];

        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }

        public void Clear()
        {
            characterCount = spriteCount = spaceCount = wordCount = linkCount = lineCount = 0;
            pageCount = 0;
        }
    }

    /// <summary>
    /// Base of TextMeshPro text. Preferred sizes: rich-text tags stripped, about 0.55 x fontSize per character
    /// (1.0 for CJK), 1.2 x fontSize per line, word-wrapped against rectTransform.rect.width when wrapping is on.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected Vector4 m_margin = Vector4.zero;
        [SerializeField] protected float m_lineSpacing;
        [SerializeField] protected float m_characterSpacing;
        [SerializeField] protected float m_paragraphSpacing;
        [SerializeField] protected int m_maxVisibleLines = 99999;
        [NonSerialized] protected TMP_TextInfo m_textInfo;
        [NonSerialized] protected bool m_havePropertiesChanged = true;

        public event Action<TMP_TextInfo> OnPreRenderText;

        // ------------------------------------------------------------ text

        public virtual string text
        {
            get { return m_text; }
            set
            {
                value = value ?? "";
                if (m_text == value) return;
                m_text = value;
                m_havePropertiesChanged = true;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public void SetText(string sourceText) { text = sourceText; }
        public void SetText(string sourceText, bool syncTextInputBox) { text = sourceText; }
        public void SetText(string sourceText, float arg0) { text = Format(sourceText, arg0, 0f, 0f, 1); }
        public void SetText(string sourceText, float arg0, float arg1) { text = Format(sourceText, arg0, arg1, 0f, 2); }
        public void SetText(string sourceText, float arg0, float arg1, float arg2) { text = Format(sourceText, arg0, arg1, arg2, 3); }
        public void SetText(StringBuilder sourceText) { text = sourceText != null ? sourceText.ToString() : ""; }
        public void SetText(char[] sourceText) { text = sourceText != null ? new string(sourceText) : ""; }
        public void SetText(char[] sourceText, int start, int length) { text = sourceText != null ? new string(sourceText, start, length) : ""; }

        private static readonly Regex s_Placeholder = new Regex(@"\{(\d)(?::(\d+))?\}", RegexOptions.Compiled);

        /// <summary>"{0}" prints the value, "{0:2}" with 2 decimals.</summary>
        private static string Format(string source, float a0, float a1, float a2, int count)
        {
            if (source == null) return "";
            float[] args = { a0, a1, a2 };
            return s_Placeholder.Replace(source, m =>
            {
                int i = m.Groups[1].Value[0] - '0';
                if (i >= count) return m.Value;
                if (m.Groups[2].Success) return args[i].ToString("F" + m.Groups[2].Value, CultureInfo.InvariantCulture);
                return args[i].ToString(CultureInfo.InvariantCulture);
            });
        }

        private string Visible(string source)
        {
            string v = TextEstimate.Visible(source, m_isRichText);
            if ((m_fontStyle & FontStyles.UpperCase) != 0 || (m_fontStyle & FontStyles.SmallCaps) != 0) v = v.ToUpperInvariant();
            else if ((m_fontStyle & FontStyles.LowerCase) != 0) v = v.ToLowerInvariant();
            return v;
        }

        // ------------------------------------------------------------ font and style

        public TMP_FontAsset font
        {
            get { if (m_fontAsset == null) m_fontAsset = TMP_Settings.defaultFontAsset; return m_fontAsset; }
            set { m_fontAsset = value; m_havePropertiesChanged = true; }
        }

        public virtual Material fontSharedMaterial
        {
            get
            {
                if (m_sharedMaterial != null) return m_sharedMaterial;
                TMP_FontAsset f = font;
                return f != null ? f.material : null;
            }
            set { m_sharedMaterial = value; }
        }

        public override Material material { get { return fontSharedMaterial; } set { fontSharedMaterial = value; } }

        public float fontSize { get { return m_fontSize; } set { m_fontSize = value; m_havePropertiesChanged = true; } }
        public float fontSizeMin { get { return m_fontSizeMin; } set { m_fontSizeMin = value; } }
        public float fontSizeMax { get { return m_fontSizeMax; } set { m_fontSizeMax = value; } }
        public bool enableAutoSizing { get { return m_enableAutoSizing; } set { m_enableAutoSizing = value; } }
        public FontStyles fontStyle { get { return m_fontStyle; } set { m_fontStyle = value; } }
        /// <summary>
        /// Always 1 here; in TextMeshPro it depends on the font asset and, for UI text, on the
        /// canvas scale.
        /// </summary>
        public float pixelsPerUnit { get { return 1f; } }

        public TextAlignmentOptions alignment { get { return m_textAlignment; } set { m_textAlignment = value; } }

        public TextWrappingModes textWrappingMode { get { return m_TextWrappingMode; } set { m_TextWrappingMode = value; } }

        public TextOverflowModes overflowMode { get { return m_overflowMode; } set { m_overflowMode = value; } }
        public bool richText { get { return m_isRichText; } set { m_isRichText = value; } }
        public Vector4 margin { get { return m_margin; } set { m_margin = value; } }
        public float lineSpacing { get { return m_lineSpacing; } set { m_lineSpacing = value; } }
        public float paragraphSpacing { get { return m_paragraphSpacing; } set { m_paragraphSpacing = value; } }

        public float alpha
        {
            get { return color.a; }
            set { Color c = color; c.a = value; color = c; }
        }

        // ------------------------------------------------------------ measuring

        private float MeasureFontSize { get { return m_enableAutoSizing ? m_fontSizeMax : m_fontSize; } }

        private Vector2 MeasureRaw(string source, float wrapWidth, out int lines)
        {
            // With auto sizing on, text is measured at fontSizeMax; TextMeshPro instead picks a
            // size between fontSizeMin and fontSizeMax that fits the rect, so the estimate here
            // can be larger than the real text.
            float fs = MeasureFontSize;
            float em = fs * 0.01f;
            bool wraps = m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            return TextEstimate.Measure(Visible(source), fs, wraps ? wrapWidth : 0f, m_characterSpacing * em, m_lineSpacing * em,
                m_paragraphSpacing * em, m_maxVisibleLines > 0 && m_maxVisibleLines < 99999 ? m_maxVisibleLines : 0, out lines);
        }

        private float MarginH { get { return m_margin.x + m_margin.z; } }
        private float MarginV { get { return m_margin.y + m_margin.w; } }

        private float RectWidth { get { RectTransform rt = rectTransform; return rt != null ? rt.rect.width : 0f; } }

        /// <summary>Width and height the text wants; width &lt;= 0 means unconstrained (no wrapping).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            int lines;
            float wrap = width > 0f ? Math.Max(1f, width - MarginH) : 0f;
            Vector2 size = MeasureRaw(text, wrap, out lines);
            if (lines == 0) return new Vector2(0f, 0f);
            return new Vector2(size.x + MarginH, size.y + MarginV);
        }

        public Vector2 GetPreferredValues(string text) { return new Vector2(PreferredWidthOf(text), PreferredHeightOf(text)); }
        public Vector2 GetPreferredValues(float width, float height) { return GetPreferredValues(m_text, width, height); }
        public Vector2 GetPreferredValues() { return new Vector2(preferredWidth, preferredHeight); }

        private float PreferredWidthOf(string text) { return GetPreferredValues(text, 0f, 0f).x; }
        private float PreferredHeightOf(string text) { return GetPreferredValues(text, RectWidth, 0f).y; }

        public virtual float preferredWidth { get { return PreferredWidthOf(m_text); } }
        public virtual float preferredHeight { get { return PreferredHeightOf(m_text); } }
        public virtual float flexibleWidth { get { return -1f; } }
        public virtual float flexibleHeight { get { return -1f; } }
        public virtual float minWidth { get { return 0f; } }
        public virtual float minHeight { get { return 0f; } }
        public virtual int layoutPriority { get { return 0; } }

        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_textInfo == null || m_havePropertiesChanged) ForceMeshUpdate();
                return m_textInfo;
            }
        }

        private void Fill(TMP_TextInfo info, string source)
        {
            string v = Visible(source);
            int lines;
            MeasureRaw(source, Math.Max(0f, RectWidth - MarginH), out lines);
            info.Clear();
            info.characterCount = v.Length;
            info.characterInfo = new TMP_CharacterInfo[v.Length];
            int spaces = 0;
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                if (c == ' ') spaces++;
                info.characterInfo[i] = new TMP_CharacterInfo { character = c, index = i, isVisible = !char.IsWhiteSpace(c), pointSize = MeasureFontSize };
            }
            info.spaceCount = spaces;
            info.wordCount = v.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            info.lineCount = lines;
            info.lineInfo = new TMP_LineInfo[lines];
            // Only lineHeight is set per line; characterCount, spaceCount, wordCount and width
            // stay 0, unlike TextMeshPro, which fills them for each line.
            for (int i = 0; i < lines; i++) info.lineInfo[i] = new TMP_LineInfo { lineHeight = 1.2f * MeasureFontSize };
            // pageCount is 1 whenever there is text, even with overflowMode Page, where
            // TextMeshPro splits the text into several pages.
            info.pageCount = lines > 0 ? 1 : 0;
            info.materialCount = 1;
        }

        /// <summary>Refreshes textInfo for the current text.</summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Both flags are ignored and no mesh or glyph geometry is built; only the counts in
            // textInfo are refilled, whereas TextMeshPro regenerates the mesh.
            if (m_textInfo == null) m_textInfo = new TMP_TextInfo(this);
            Fill(m_textInfo, m_text);
            m_havePropertiesChanged = false;
            Action<TMP_TextInfo> h = OnPreRenderText;
            if (h != null) h(m_textInfo);
        }

        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text, ILayoutElement
    {
        protected override void Awake()
        {
            base.Awake();
            RectTransform rt = rectTransform;
            if (rt != null && rt.sizeDelta == new Vector2(100f, 100f)) rt.sizeDelta = TMP_Settings.defaultTextMeshProUITextContainerSize;
        }
    }

    /// <summary>World-space text; same values as the UI text.</summary>
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
        public Renderer renderer { get { return GetComponent<Renderer>(); } }
    }
}
