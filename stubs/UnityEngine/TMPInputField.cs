// Stand-in for TextMeshPro's input control (TMPro.TMP_InputField): text with limit/validation and the change/submit/end-edit/select events; no caret or keyboard handling.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IUpdateSelectedHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, ISubmitHandler, ICancelHandler, ICanvasElement, ILayoutElement, IScrollHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum InputType { Standard = 0, AutoCorrect = 1, Password = 2 }
        public enum CharacterValidation { None = 0, Digit = 1, Integer = 2, Decimal = 3, Alphanumeric = 4, Name = 5, Regex = 6, EmailAddress = 7, CustomValidator = 8 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] protected RectTransform m_TextViewport;
        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private InputType m_InputType = InputType.Standard;
        [SerializeField] private char m_AsteriskChar = '*';
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] private CharacterValidation m_CharacterValidation = CharacterValidation.None;
        [SerializeField] private string m_RegexValue = "";
        [SerializeField] private float m_GlobalPointSize = 14f;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] protected string m_Text = "";
        [SerializeField] private bool m_RichText = true;
        [SerializeField] protected bool m_OnFocusSelectAll = true;
        [SerializeField] private bool m_RestoreOriginalTextOnEscape = true;
        [NonSerialized] private bool m_Focused;
        [NonSerialized] private string m_OriginalText = "";
        [NonSerialized] private int m_CaretPosition;
        [NonSerialized] private int m_SelectAnchor;

        protected TMP_InputField() { }

        public OnValidateInput onValidateInput { get; set; }

        // ------------------------------------------------------------ text

        /// <summary>Setting the text applies the line type, validation and character limit, then raises onValueChanged when it changed.</summary>
        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        protected virtual void SetText(string value, bool sendCallback = true)
        {
            if (value == null) value = "";
            if (m_LineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\r", "").Replace("\t", "");
            string result;
            if (onValidateInput != null || m_CharacterValidation != CharacterValidation.None)
            {
                result = "";
                foreach (char c in value)
                {
                    char v = onValidateInput != null ? onValidateInput(result, result.Length, c) : Validate(result, result.Length, c);
                    if (v != '\0') result += v;
                }
            }
            else
            {
                result = value;
            }
            if (m_CharacterLimit > 0 && result.Length > m_CharacterLimit) result = result.Substring(0, m_CharacterLimit);
            if (result == m_Text)
            {
                UpdateLabel();
                return;
            }
            m_Text = result;
            m_CaretPosition = m_SelectAnchor = m_Text.Length;
            UpdateLabel();
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        protected char Validate(string text, int pos, char ch)
        {
            switch (m_CharacterValidation)
            {
                case CharacterValidation.None: return ch;
                case CharacterValidation.Digit: return ch >= '0' && ch <= '9' ? ch : '\0';
                case CharacterValidation.Integer:
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && pos == 0 && text.IndexOf('-') < 0) return ch;
                    return '\0';
                case CharacterValidation.Decimal:
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && pos == 0 && text.IndexOf('-') < 0) return ch;
                    if ((ch == '.' || ch == ',') && text.IndexOf('.') < 0 && text.IndexOf(',') < 0) return ch;
                    return '\0';
                case CharacterValidation.Alphanumeric:
                    return char.IsLetterOrDigit(ch) && ch < 128 ? ch : '\0';
                case CharacterValidation.Name:
                    if (char.IsLetter(ch)) return (pos == 0 || text[pos - 1] == ' ') ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch);
                    if (ch == ' ' && pos > 0 && text[pos - 1] != ' ') return ch;
                    if (ch == '\'' && pos > 0 && text.IndexOf('\'') < 0) return ch;
                    return '\0';
                case CharacterValidation.EmailAddress:
                    if (char.IsLetterOrDigit(ch) && ch < 128) return ch;
                    if (ch == '@' && text.IndexOf('@') < 0) return ch;
                    if ("!#$%&'*+-/=?^_`{|}~.".IndexOf(ch) >= 0) return ch;
                    return '\0';
                case CharacterValidation.Regex:
                    return string.IsNullOrEmpty(m_RegexValue) || Regex.IsMatch(ch.ToString(), m_RegexValue) ? ch : '\0';
                // CustomValidator lets every character through, as this stub has no
                // inputValidator; TextMeshPro hands such characters to the assigned validator
                // asset.
                default:
                    return ch;
            }
        }

        private void UpdateLabel()
        {
            if (m_TextComponent != null)
            {
                string shown = m_InputType == InputType.Password || m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin
                    ? new string(m_AsteriskChar, m_Text.Length)
                    : m_Text;
                m_TextComponent.text = shown;
            }
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        // ------------------------------------------------------------ settings

        public TMP_Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; UpdateLabel(); } }
        public RectTransform textViewport { get { return m_TextViewport; } set { m_TextViewport = value; } }
        public float scrollSensitivity { get; set; } = 1f;
        public int characterLimit { get { return m_CharacterLimit; } set { m_CharacterLimit = Math.Max(0, value); if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) text = m_Text; } }
        public LineType lineType { get { return m_LineType; } set { m_LineType = value; } }
        public bool richText { get { return m_RichText; } set { m_RichText = value; } }
        public float pointSize { get { return m_GlobalPointSize; } set { m_GlobalPointSize = value; if (m_TextComponent != null) m_TextComponent.fontSize = value; } }

        public ContentType contentType
        {
            get { return m_ContentType; }
            set
            {
                m_ContentType = value;
                switch (value)
                {
                    case ContentType.Standard: m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.None; break;
                    case ContentType.Autocorrected: m_InputType = InputType.AutoCorrect; m_CharacterValidation = CharacterValidation.None; break;
                    case ContentType.IntegerNumber: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Integer; break;
                    case ContentType.DecimalNumber: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Decimal; break;
                    case ContentType.Alphanumeric: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Alphanumeric; break;
                    case ContentType.Name: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Name; break;
                    case ContentType.EmailAddress: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.EmailAddress; break;
                    case ContentType.Password: m_LineType = LineType.SingleLine; m_InputType = InputType.Password; m_CharacterValidation = CharacterValidation.None; break;
                    case ContentType.Pin: m_LineType = LineType.SingleLine; m_InputType = InputType.Password; m_CharacterValidation = CharacterValidation.Digit; break;
                }
                UpdateLabel();
            }
        }

        public SubmitEvent onEndEdit { get { return m_OnEndEdit; } set { m_OnEndEdit = value; } }
        /// <summary>
        /// Nothing in this stub ever invokes onSubmit, since no keys are read; in TextMeshPro it
        /// fires when Enter submits the field.
        /// </summary>
        public SubmitEvent onSubmit { get { return m_OnSubmit; } set { m_OnSubmit = value; } }
        public OnChangeEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        // ------------------------------------------------------------ focus

        public bool isFocused { get { return m_Focused; } }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Text == null) m_Text = "";
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            if (m_Focused) DeactivateInputField();
            base.OnDisable();
        }

        /// <summary>Focuses the field (isFocused true) when it is active and interactable.</summary>
        public void ActivateInputField()
        {
            if (m_Focused || !IsActive() || !IsInteractable()) return;
            m_Focused = true;
            m_OriginalText = m_Text;
            if (m_OnFocusSelectAll)
            {
                m_SelectAnchor = 0;
                m_CaretPosition = m_Text.Length;
            }
        }

        /// <summary>Drops focus and raises onEndEdit with the text.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_Focused) return;
            m_Focused = false;
            if (clearSelection) m_SelectAnchor = m_CaretPosition;
            m_OnEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!m_Focused) ActivateInputField();
        }

        public virtual void OnCancel(BaseEventData eventData)
        {
            if (!m_Focused) return;
            if (m_RestoreOriginalTextOnEscape) text = m_OriginalText;
            DeactivateInputField();
        }

        /// <summary>
        /// These handlers have empty bodies, so dragging, scrolling and selected-frame updates
        /// change neither selection nor caret; in TextMeshPro they select text, scroll the view and
        /// process typed keys.
        /// </summary>
        public virtual void OnUpdateSelected(BaseEventData eventData) { }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnScroll(PointerEventData eventData) { }

        /// <summary>
        /// Rebuild does nothing here, while TextMeshPro uses it to update the caret and selection
        /// visuals.
        /// </summary>
        public virtual void Rebuild(CanvasUpdate update) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth { get { return 0f; } }
        public virtual float preferredWidth { get { return m_TextComponent != null ? m_TextComponent.preferredWidth : 0f; } }
        public virtual float flexibleWidth { get { return -1f; } }
        public virtual float minHeight { get { return 0f; } }
        public virtual float preferredHeight { get { return m_TextComponent != null ? m_TextComponent.preferredHeight : 0f; } }
        public virtual float flexibleHeight { get { return -1f; } }
        public virtual int layoutPriority { get { return 1; } }
    }
}
