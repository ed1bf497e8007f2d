// Stand-in for UnityEngine.UI.InputField, the legacy UI input field (Unity is not available here): its
// text and events; typed characters come from the device (UnityEngine.Host.Device).
using System;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField] protected Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected string m_Text = "";
        [SerializeField] int m_CharacterLimit;
        [SerializeField] bool m_ReadOnly;
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        bool m_HasFocus;

        protected InputField()
        {
        }

        public Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        public Graphic placeholder { get => m_Placeholder; set => m_Placeholder = value; }
        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }
        public int characterLimit { get => m_CharacterLimit; set => m_CharacterLimit = Math.Max(0, value); }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public bool isFocused => m_HasFocus;

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit)
                value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value)
                return;
            m_Text = value;
            if (sendCallback)
                m_OnValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        void UpdateLabel()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = m_Text;
            if (m_Placeholder != null)
                m_Placeholder.enabled = m_Text.Length == 0;
        }

        /// <summary>The device types text: the field gets focus with its text selected, so typing replaces it.</summary>
        internal void TypeText(string input)
        {
            if (m_ReadOnly || !IsInteractable())
                return;
            if (!m_HasFocus)
            {
                ActivateInputField();
                SetText("", true);
            }

            foreach (char c in input ?? "")
            {
                if (c == '\n')
                {
                    SubmitText();
                    return;
                }

                if (m_CharacterLimit == 0 || m_Text.Length < m_CharacterLimit)
                    SetText(m_Text + c, true);
            }
        }

        internal void SubmitText()
        {
            m_HasFocus = false;
            m_OnEndEdit.Invoke(m_Text);
            m_OnSubmit.Invoke(m_Text);
        }

        /// <summary>
        /// Focus is given at once and only isActiveAndEnabled is checked, unlike Unity, which does
        /// nothing without an interactable field and a text component and otherwise activates on
        /// the next update.
        /// </summary>
        public void ActivateInputField() => m_HasFocus = isActiveAndEnabled;

        public void DeactivateInputField()
        {
            if (!m_HasFocus)
                return;
            m_HasFocus = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
                ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable() && !m_HasFocus)
                ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        internal override string DeviceText => isActiveAndEnabled ? "[input " + TextMeasure.Quote(m_Text) + (IsInteractable() && !m_ReadOnly ? "]" : " disabled]") : null;
    }
}
