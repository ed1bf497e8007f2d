/*
 * Wraps a TMP input field that switches from its single-line height to a fixed multi-line height
 * when its text needs more room. It can also grow a parent by the same amount. Awake records the
 * starting heights. TryLayout compares the field's preferred height with the recorded one. Only
 * when the mode flips does it resize, toggle the vertical scrollbar and turn off scroll
 * pass-through in multi-line mode. PerformLayout runs every LateUpdate and on each text change,
 * raising LayoutPerformed only after a flip. Text changes raise PropertyChanged for Value, and
 * select and deselect raise the edit-session events.
 */
using System;
using System.ComponentModel;
using ValdeDor.Common.Utilities.UI.Layout;
using Sirenix.OdinInspector;
using TMPro;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.UGUIWrappers
{
    public class TextInput : MonoBehaviour, INotifyPropertyChanged, INotifyEditSession, ILayout, IRectTransform
    {
        [Tooltip("Optional. The parent that needs to expand with this text input.")]
        [SerializeField] private RectTransform parentToExpand;
        [SerializeField] private ScrollInputPassThrough scrollInputPassThrough;
        [SerializeField] private TMP_InputField inputField;
        /// <summary>
        /// Height used in multi-line mode; a parent grows by this minus the single-line height.
        /// </summary>
        [SerializeField] private float multiLineHeight = 90;

        /// <summary>
        /// The three heights below are captured once in Awake and serve as the single-line baseline
        /// for all later layout.
        /// </summary>
        private float preferredSingleLineHeight;
        private float actualSingleLineHeight;
        private float parentActualSingleLineHeight;
        private readonly PropertyChangedEventArgs valueChangedArgs = new(nameof(Value));
        /// <summary>
        /// Starts false, so the control is assumed single-line until TryLayout decides otherwise.
        /// </summary>
        private bool currentMultiline;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler EditSessionBeginning;
        public event EventHandler EditSessionEnded;
        public event EventHandler LayoutPerformed;

        public RectTransform RT => transform as RectTransform;

        /// <summary>
        /// Looks up the TMP_InputField on the same object when none is assigned and stores it in
        /// the field.
        /// </summary>
        private TMP_InputField InputField => inputField = inputField ? inputField : GetComponent<TMP_InputField>();

        public string Value
        {
            get => InputField.text;
            set => InputField.text = value;
        }

        public bool IsInteractable
        {
            get => InputField.interactable;
            set => InputField.interactable = value;
        }

        public bool IsReadOnly
        {
            get => InputField.readOnly;
            set => InputField.readOnly = value;
        }

        // Use only when the source of the value change does not require dispatching onValueChanged events. This is usually the case for the inspectors.
        public void SetValueWithoutNotify(string value)
        {
            InputField.SetTextWithoutNotify(value);
        }

        private void Awake()
        {
            if (inputField == null)
            {
                inputField = GetComponent<TMP_InputField>();
            }

            // Measured before any resizing; TryLayout below may switch to multi-line right away if
            // the starting text already needs it.
            preferredSingleLineHeight = InputField.preferredHeight;
            actualSingleLineHeight = RT.rect.size.y;

            if (parentToExpand)
            {
                parentActualSingleLineHeight = parentToExpand.rect.size.y;
            }

            TryLayout();

            inputField.onValueChanged.AddListener(InvokeValueChanged);
            inputField.onSelect.AddListener(InvokeEditSessionBeginning);
            inputField.onDeselect.AddListener(InvokeEditSessionEnded);

            if (!scrollInputPassThrough)
            {
                Debug.LogWarning("[TextInput] Field scrollInputPassThrough is missing.");
            }
        }

        private void Start()
        {
            // The layout listener is added in Start, after Awake, and the scrollbar starts hidden.
            inputField.onValueChanged.AddListener(PerformLayout);
            SetScrollbarVisibility(false);
        }

        private void OnDestroy()
        {
            if (inputField)
            {
                inputField.onValueChanged.RemoveListener(InvokeValueChanged);
                inputField.onValueChanged.RemoveListener(PerformLayout);
                inputField.onSelect.RemoveListener(InvokeEditSessionBeginning);
                inputField.onDeselect.RemoveListener(InvokeEditSessionEnded);
            }
        }

        private void LateUpdate()
        {
            // Runs every frame; TryLayout returns early unless the mode flips, so most frames only
            // compare heights.
            PerformLayout();
        }

        private void InvokeValueChanged(string value)
        {
            PropertyChanged?.Invoke(this, valueChangedArgs);
        }
        
        private void InvokeEditSessionBeginning(string value)
        {
            EditSessionBeginning?.Invoke(this, EventArgs.Empty);
        }

        private void InvokeEditSessionEnded(string value)
        {
            EditSessionEnded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Overload matching onValueChanged's string signature; the text itself is not used.
        /// </summary>
        private void PerformLayout(string text)
        {
            PerformLayout();
        }

        public void PerformLayout()
        {
            if (TryLayout())
            {
                LayoutPerformed?.Invoke(this, EventArgs.Empty);
            }
        }

        private bool TryLayout()
        {
            // We'll give our layout a little bit of tolerance so we don't oscillate from one to the other frame during the transient period
            var shouldBeMultiline = inputField.preferredHeight > preferredSingleLineHeight * 1.1f;
            // With a recorded preferred height of 30 the threshold is 33: a preferred height of 32
            // stays single-line, 40 switches to multi-line. Nothing happens unless the mode
            // changes.
            if (currentMultiline == shouldBeMultiline)
            {
                return false;
            }

            currentMultiline = shouldBeMultiline;

            SetHeight(shouldBeMultiline);

            if (parentToExpand)
            {
                SetHeightForParent(shouldBeMultiline);
            }

            SetScrollbarVisibility(shouldBeMultiline);

            CaptureScrollInput(shouldBeMultiline);

            return true;
        }

        private void SetScrollbarVisibility(bool value)
        {
            if (inputField.verticalScrollbar)
            {
                inputField.verticalScrollbar.gameObject.SetActive(value);
            }
        }
        
        private void CaptureScrollInput(bool value)
        {
            if (scrollInputPassThrough)
            {
                // Pass-through is on only in single-line mode; in multi-line mode the field keeps
                // scroll input for itself.
                scrollInputPassThrough.enabled = !value;
            }
        }

        private void SetHeight(bool isMultiline)
        {
            var size = RT.rect.size;
            size.y = isMultiline ? multiLineHeight : actualSingleLineHeight;
            UIHelper.Resize(RT, size, Corner2D.LeftTop);
        }

        private void SetHeightForParent(bool isMultiline)
        {
            var size = parentToExpand.rect.size;
            // E.g. multiLineHeight 90, single-line height 30 and parent 100 give a parent of 160
            // in multi-line mode and 100 again in single-line mode.
            var extraTextHeight = multiLineHeight - actualSingleLineHeight; // amount of extra height we need
            var targetHeightForParent = parentActualSingleLineHeight + extraTextHeight; // height for parent that will contain the multi-line input
            size.y = isMultiline ? targetHeightForParent : parentActualSingleLineHeight;
            UIHelper.Resize(parentToExpand, size, Corner2D.LeftTop);
        }
    }
}
