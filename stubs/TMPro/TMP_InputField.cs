// Stand-in for TMPro.TMP_InputField (TextMesh Pro is not available here): text, caret and selection,
// focus, validation, character limit, read-only, and the events (value changed, end edit, submit,
// select, deselect, text selection). Typed characters come from the device (UnityEngine.Host.Device).
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IUpdateSelectedHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler,
        ISubmitHandler, ICancelHandler, ICanvasElement, ILayoutElement, IScrollHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        public enum InputType { Standard, AutoCorrect, Password }

        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }

        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SelectionEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class TextSelectionEvent : UnityEvent<string, int, int>
        {
        }

        [Serializable]
        public class TouchScreenKeyboardEvent : UnityEvent<int>
        {
        }

        [SerializeField] protected RectTransform m_TextViewport;
        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected Scrollbar m_VerticalScrollbar;
        [SerializeField] protected float m_ScrollSensitivity = 1f;
        [SerializeField] ContentType m_ContentType = ContentType.Standard;
        [SerializeField] InputType m_InputType = InputType.Standard;
        [SerializeField] char m_AsteriskChar = '*';
        [SerializeField] LineType m_LineType = LineType.SingleLine;
        [SerializeField] int m_LineLimit;
        [SerializeField] CharacterValidation m_CharacterValidation = CharacterValidation.None;
        [SerializeField] TMP_InputValidator m_InputValidator;
        [SerializeField] string m_RegexValue = "";
        [SerializeField] int m_CharacterLimit;
        [SerializeField] bool m_ReadOnly;
        [SerializeField] bool m_RichText = true;
        [SerializeField] bool m_isRichTextEditingAllowed;
        [SerializeField] bool m_OnFocusSelectAll = true;
        [SerializeField] bool m_ResetOnDeActivation = true;
        [SerializeField] bool m_RestoreOriginalTextOnEscape = true;
        [SerializeField] Color m_CaretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        [SerializeField] Color m_SelectionColor = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        [SerializeField] float m_GlobalPointSize = 14f;
        [SerializeField] protected string m_Text = "";
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] SelectionEvent m_OnDeselect = new SelectionEvent();
        [SerializeField] TextSelectionEvent m_OnTextSelection = new TextSelectionEvent();
        [SerializeField] TextSelectionEvent m_OnEndTextSelection = new TextSelectionEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] TouchScreenKeyboardEvent m_OnTouchScreenKeyboardStatusChanged = new TouchScreenKeyboardEvent();

        OnValidateInput m_OnValidateInput;
        [NonSerialized] bool m_HasFocus;
        [NonSerialized] string m_OriginalText = "";
        int m_CaretPosition;
        int m_SelectAnchor;
        bool m_WasCanceled;

        protected TMP_InputField()
        {
        }

        public RectTransform textViewport { get => m_TextViewport; set => m_TextViewport = value; }

        public TMP_Text textComponent
        {
            get => m_TextComponent;
            set
            {
                m_TextComponent = value;
                UpdateLabel();
            }
        }

        public Graphic placeholder
        {
            get => m_Placeholder;
            set
            {
                m_Placeholder = value;
                UpdateLabel();
            }
        }

        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }

        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }

        /// <summary>
        /// The stub only stores the caret and selection settings (colours, width, blink rate).
        /// Nothing draws a caret or a selection highlight, as TMP does.
        /// </summary>
        public Color caretColor { get => m_CaretColor; set => m_CaretColor = value; }

        public Color selectionColor { get => m_SelectionColor; set => m_SelectionColor = value; }

        public bool customCaretColor { get; set; }

        public int caretWidth { get; set; } = 1;

        public float caretBlinkRate { get; set; } = 0.85f;

        /// <summary>
        /// The stub never opens a touch screen keyboard, so these two flags and
        /// onTouchScreenKeyboardStatusChanged never take effect.
        /// </summary>
        public bool shouldHideMobileInput { get; set; }

        public bool shouldHideSoftKeyboard { get; set; }

        public TMP_FontAsset fontAsset
        {
            get => m_TextComponent != null ? m_TextComponent.font : null;
            set
            {
                if (m_TextComponent != null)
                    m_TextComponent.font = value;
            }
        }

        public float pointSize
        {
            get => m_GlobalPointSize;
            set
            {
                m_GlobalPointSize = value;
                if (m_TextComponent != null)
                    m_TextComponent.fontSize = value;
                if (m_Placeholder is TMP_Text p)
                    p.fontSize = value;
            }
        }

        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
        public SelectionEvent onDeselect { get => m_OnDeselect; set => m_OnDeselect = value; }
        public TextSelectionEvent onTextSelection { get => m_OnTextSelection; set => m_OnTextSelection = value; }
        public TextSelectionEvent onEndTextSelection { get => m_OnEndTextSelection; set => m_OnEndTextSelection = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public TouchScreenKeyboardEvent onTouchScreenKeyboardStatusChanged { get => m_OnTouchScreenKeyboardStatusChanged; set => m_OnTouchScreenKeyboardStatusChanged = value; }

        public OnValidateInput onValidateInput { get => m_OnValidateInput; set => m_OnValidateInput = value; }

        public int characterLimit
        {
            get => m_CharacterLimit;
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit)
                    text = m_Text.Substring(0, m_CharacterLimit);
            }
        }

        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                EnforceContentType();
            }
        }

        public LineType lineType
        {
            get => m_LineType;
            set
            {
                m_LineType = value;
                // TMP switches contentType to Custom when a line type is set on a field whose
                // content type is not Standard or Autocorrected. The stub keeps the content type
                // and forces SingleLine instead, so MultiLineNewline set on an IntegerNumber field
                // is dropped.
                if (m_ContentType != ContentType.Custom && m_ContentType != ContentType.Standard && m_ContentType != ContentType.Autocorrected)
                    m_LineType = LineType.SingleLine;
            }
        }

        /// <summary>
        /// The stub only stores this value. Append never counts lines, whereas TMP stops new lines
        /// once a multi-line field reaches the limit.
        /// </summary>
        public int lineLimit { get => m_LineLimit; set => m_LineLimit = value; }

        public InputType inputType { get => m_InputType; set => m_InputType = value; }

        /// <summary>
        /// Unlike TMP, setting this (or inputType) does not switch contentType to Custom. As a
        /// result, EnforceContentType in OnEnable later replaces it unless contentType is Custom.
        /// For example, Digit set on a Standard field goes back to None when the field is enabled.
        /// </summary>
        public CharacterValidation characterValidation { get => m_CharacterValidation; set => m_CharacterValidation = value; }

        public TMP_InputValidator inputValidator { get => m_InputValidator; set => m_InputValidator = value; }

        public string regexValue { get => m_RegexValue; set => m_RegexValue = value; }

        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }

        public bool richText { get => m_RichText; set => m_RichText = value; }

        public bool isRichTextEditingAllowed { get => m_isRichTextEditingAllowed; set => m_isRichTextEditingAllowed = value; }

        public bool onFocusSelectAll { get => m_OnFocusSelectAll; set => m_OnFocusSelectAll = value; }

        public bool resetOnDeActivation { get => m_ResetOnDeActivation; set => m_ResetOnDeActivation = value; }

        public bool restoreOriginalTextOnEscape { get => m_RestoreOriginalTextOnEscape; set => m_RestoreOriginalTextOnEscape = value; }

        public char asteriskChar { get => m_AsteriskChar; set => m_AsteriskChar = value; }

        public bool multiLine => m_LineType == LineType.MultiLineNewline || m_LineType == LineType.MultiLineSubmit;

        public bool isFocused => m_HasFocus;

        public bool wasCanceled => m_WasCanceled;

        public string text
        {
            get => m_Text;
            set => SetText(value);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        protected void SetText(string value, bool sendCallback = true)
        {
            value ??= "";
            if (m_Text == value)
                return;
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit)
                value = value.Substring(0, m_CharacterLimit);
            m_Text = value;
            m_CaretPosition = Mathf.Clamp(m_CaretPosition, 0, m_Text.Length);
            m_SelectAnchor = Mathf.Clamp(m_SelectAnchor, 0, m_Text.Length);
            if (sendCallback)
                SendOnValueChanged();
            UpdateLabel();
        }

        public int caretPosition
        {
            get => m_CaretPosition;
            set
            {
                m_CaretPosition = m_SelectAnchor = Mathf.Clamp(value, 0, m_Text.Length);
            }
        }

        public int stringPosition { get => caretPosition; set => caretPosition = value; }

        public int selectionAnchorPosition
        {
            get => m_SelectAnchor;
            set => m_SelectAnchor = Mathf.Clamp(value, 0, m_Text.Length);
        }

        public int selectionFocusPosition
        {
            get => m_CaretPosition;
            set => m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length);
        }

        public int selectionStringAnchorPosition { get => selectionAnchorPosition; set => selectionAnchorPosition = value; }

        public int selectionStringFocusPosition { get => selectionFocusPosition; set => selectionFocusPosition = value; }

        bool HasSelection => m_CaretPosition != m_SelectAnchor;

        void EnforceContentType()
        {
            switch (m_ContentType)
            {
                case ContentType.Standard:
                case ContentType.Autocorrected:
                case ContentType.Password:
                    m_CharacterValidation = CharacterValidation.None;
                    break;
                case ContentType.IntegerNumber:
                    m_LineType = LineType.SingleLine;
                    m_CharacterValidation = CharacterValidation.Integer;
                    break;
                case ContentType.DecimalNumber:
                    m_LineType = LineType.SingleLine;
                    m_CharacterValidation = CharacterValidation.Decimal;
                    break;
                case ContentType.Alphanumeric:
                    m_LineType = LineType.SingleLine;
                    m_CharacterValidation = CharacterValidation.Alphanumeric;
                    break;
                case ContentType.Name:
                    m_LineType = LineType.SingleLine;
                    m_CharacterValidation = CharacterValidation.Name;
                    break;
                case ContentType.EmailAddress:
                    m_LineType = LineType.SingleLine;
                    m_CharacterValidation = CharacterValidation.EmailAddress;
                    break;
                case ContentType.Pin:
                    m_LineType = LineType.SingleLine;
                    m_CharacterValidation = CharacterValidation.Digit;
                    break;
            }
        }

        /// <summary>Checks one typed character against the validation; 0 rejects it.</summary>
        protected char Validate(string text, int pos, char ch)
        {
            switch (m_CharacterValidation)
            {
                case CharacterValidation.None:
                    return ch;
                case CharacterValidation.Digit:
                    // char.IsDigit also accepts other Unicode decimal digits, while TMP accepts
                    // only '0' to '9' here.
                    return char.IsDigit(ch) ? ch : '\0';
                case CharacterValidation.Integer:
                    if (char.IsDigit(ch))
                        return pos == 0 && text.StartsWith("-") ? '\0' : ch;
                    return ch == '-' && pos == 0 && !text.Contains("-") ? ch : '\0';
                case CharacterValidation.Decimal:
                    if (char.IsDigit(ch))
                        return pos == 0 && text.StartsWith("-") ? '\0' : ch;
                    if (ch == '-')
                        return pos == 0 && !text.Contains("-") ? ch : '\0';
                    return (ch == '.' || ch == ',') && !text.Contains(".") && !text.Contains(",") ? ch : '\0';
                case CharacterValidation.Alphanumeric:
                    // char.IsLetterOrDigit accepts any Unicode letter or digit, while TMP accepts
                    // only ASCII letters and digits here.
                    return char.IsLetterOrDigit(ch) ? ch : '\0';
                case CharacterValidation.Name:
                    // The stub never changes case here. TMP makes a letter upper case at the start
                    // of a word and lower case inside one.
                    return char.IsLetter(ch) || ch == ' ' && pos > 0 && text[pos - 1] != ' ' || ch == '\'' || ch == '-' ? ch : '\0';
                case CharacterValidation.EmailAddress:
                    if (char.IsLetterOrDigit(ch) || "!#$%&'*+-/=?^_`{|}~.".IndexOf(ch) >= 0)
                        return ch;
                    return ch == '@' && !text.Contains("@") ? ch : '\0';
                case CharacterValidation.Regex:
                    return System.Text.RegularExpressions.Regex.IsMatch(ch.ToString(), m_RegexValue) ? ch : '\0';
                default:
                    return ch;
            }
        }

        void DeleteSelection()
        {
            if (!HasSelection)
                return;
            int start = Math.Min(m_CaretPosition, m_SelectAnchor), end = Math.Max(m_CaretPosition, m_SelectAnchor);
            m_Text = m_Text.Remove(start, end - start);
            m_CaretPosition = m_SelectAnchor = start;
        }

        /// <summary>One typed character, as the keyboard would give it: validated, then inserted at the caret.</summary>
        protected virtual void Append(char input)
        {
            if (m_ReadOnly || !IsInteractable())
                return;
            if (input == '\n' || input == '\r')
            {
                if (m_LineType != LineType.MultiLineNewline)
                {
                    SubmitText();
                    return;
                }

                input = '\n';
            }

            string before = m_Text;
            int caret = m_CaretPosition, anchor = m_SelectAnchor;
            DeleteSelection();
            if (m_OnValidateInput != null)
                input = m_OnValidateInput(m_Text, m_CaretPosition, input);
            else if (m_CharacterValidation == CharacterValidation.CustomValidator)
            {
                if (m_InputValidator != null)
                {
                    string t = m_Text;
                    int pos = m_CaretPosition;
                    if (m_InputValidator.Validate(ref t, ref pos, input) != 0 && (m_CharacterLimit == 0 || t.Length <= m_CharacterLimit))
                    {
                        m_Text = t;
                        m_CaretPosition = m_SelectAnchor = Mathf.Clamp(pos, 0, t.Length);
                        SendOnValueChanged();
                        UpdateLabel();
                        return;
                    }
                }

                input = '\0';
            }
            else if (m_CharacterValidation != CharacterValidation.None)
                input = Validate(m_Text, m_CaretPosition, input);

            if (input == '\0' || m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit)
            {
                m_Text = before;
                m_CaretPosition = caret;
                m_SelectAnchor = anchor;
                return;
            }

            m_Text = m_Text.Insert(m_CaretPosition, input.ToString());
            m_CaretPosition = m_SelectAnchor = m_CaretPosition + 1;
            SendOnValueChanged();
            UpdateLabel();
        }

        /// <summary>The device types text into the field: it gets focus, then each character is typed.</summary>
        internal void TypeText(string input)
        {
            if (!m_HasFocus)
                ActivateInputField();
            foreach (char c in input ?? "")
                Append(c);
        }

        /// <summary>Enter (or the device's submit): onSubmit, then the edit ends (onEndEdit).</summary>
        internal void SubmitText()
        {
            SendOnSubmit();
            if (m_HasFocus)
                DeactivateInputField(true);
            else
                SendOnEndEdit();
        }

        protected void SendOnValueChanged() => m_OnValueChanged.Invoke(m_Text);

        protected void SendOnEndEdit() => m_OnEndEdit.Invoke(m_Text);

        protected void SendOnSubmit() => m_OnSubmit.Invoke(m_Text);

        protected void SendOnFocus() => m_OnSelect.Invoke(m_Text);

        protected void SendOnFocusLost() => m_OnDeselect.Invoke(m_Text);

        protected void SendOnTextSelection() => m_OnTextSelection.Invoke(m_Text, m_SelectAnchor, m_CaretPosition);

        protected void SendOnEndTextSelection() => m_OnEndTextSelection.Invoke(m_Text, m_SelectAnchor, m_CaretPosition);

        /// <summary>Shows the text in the text component, masked for passwords, and the placeholder while empty.</summary>
        public void ForceLabelUpdate() => UpdateLabel();

        protected void UpdateLabel()
        {
            if (m_TextComponent != null)
            {
                string shown = m_InputType == InputType.Password || m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin
                    ? new string(m_AsteriskChar, m_Text.Length)
                    : m_Text;
                m_TextComponent.text = shown;
            }

            if (m_Placeholder != null)
                m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        /// <summary>
        /// The stub takes focus at once, so isFocused is true right after this call. TMP only marks
        /// the field for activation and takes focus in its next LateUpdate.
        /// </summary>
        public void ActivateInputField()
        {
            if (m_TextComponent == null || !isActiveAndEnabled || m_HasFocus)
                return;
            m_HasFocus = true;
            m_WasCanceled = false;
            m_OriginalText = m_Text;
            if (m_OnFocusSelectAll)
            {
                m_SelectAnchor = 0;
                m_CaretPosition = m_Text.Length;
                if (HasSelection)
                    SendOnTextSelection();
            }
            else
                m_CaretPosition = m_SelectAnchor = m_Text.Length;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_HasFocus)
                return;
            m_HasFocus = false;
            if (clearSelection || m_ResetOnDeActivation)
                m_SelectAnchor = m_CaretPosition;
            if (m_WasCanceled && m_RestoreOriginalTextOnEscape)
                text = m_OriginalText;
            SendOnEndEdit();
            UpdateLabel();
        }

        public void MoveTextEnd(bool shift)
        {
            m_CaretPosition = m_Text.Length;
            if (!shift)
                m_SelectAnchor = m_CaretPosition;
        }

        public void MoveTextStart(bool shift)
        {
            m_CaretPosition = 0;
            if (!shift)
                m_SelectAnchor = 0;
        }

        public void SelectAll()
        {
            m_SelectAnchor = 0;
            m_CaretPosition = m_Text.Length;
        }

        public void ReleaseSelection()
        {
            m_SelectAnchor = m_CaretPosition;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            EnforceContentType();
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            if (m_HasFocus)
                DeactivateInputField();
            base.OnDisable();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            SendOnFocus();
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            SendOnFocusLost();
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable() && !m_HasFocus &&
                EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                ActivateInputField();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable())
                return;
            if (!m_HasFocus)
                ActivateInputField();
        }

        public virtual void OnCancel(BaseEventData eventData)
        {
            if (!m_HasFocus)
                return;
            m_WasCanceled = true;
            DeactivateInputField();
        }

        /// <summary>
        /// Empty in this stub. TMP reads keys here each frame while the field is focused, so in the
        /// stub typed text arrives only through TypeText.
        /// </summary>
        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
        }

        /// <summary>
        /// The drag and scroll handlers do nothing in the stub, so dragging never selects text and
        /// the scroll wheel never moves it as in TMP. scrollSensitivity and verticalScrollbar are
        /// only stored.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData)
        {
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
        }

        public virtual void OnScroll(PointerEventData eventData)
        {
        }

        /// <summary>
        /// Empty in this stub. TMP rebuilds the caret and selection geometry in this call.
        /// </summary>
        public virtual void Rebuild(CanvasUpdate update)
        {
        }

        public virtual void LayoutComplete()
        {
        }

        public virtual void GraphicUpdateComplete()
        {
        }

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        public virtual float minWidth => 0f;
        public virtual float preferredWidth => m_TextComponent != null ? m_TextComponent.GetPreferredValues(m_Text).x : 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;

        public virtual float preferredHeight
        {
            get
            {
                if (m_TextComponent == null)
                    return 0f;
                float width = m_TextComponent.rectTransform != null ? m_TextComponent.rectTransform.rect.width : float.PositiveInfinity;
                Vector2 size = m_TextComponent.GetPreferredValues(m_Text.Length > 0 ? m_Text : " ", width, float.PositiveInfinity);
                float padding = 0f;
                if (transform is RectTransform own && m_TextComponent.rectTransform != null)
                    padding = Mathf.Max(0f, own.rect.height - m_TextComponent.rectTransform.rect.height);
                return size.y + padding;
            }
        }

        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 1;

        internal override string DeviceText => isActiveAndEnabled ? "[input " + TextMeasure.Quote(m_Text) + (IsInteractable() && !m_ReadOnly ? "]" : " disabled]") : null;
    }
}
