/*
 * Wraps a TMP input field as a float editor that accepts only decimal characters, keeps a float in
 * step with the text, and lets the user drag horizontally to change the number. IsTypingValue is
 * set while the field is selected. While it is set, text changes neither update the value nor
 * raise events. OnEndEdit then commits the parsed text, rewrites it in canonical form and ends the
 * edit session. A drag with an allowed button subscribes to the pointer delta action until
 * EndDrag. A plain click instead hides the event trigger's object and forwards the click to the
 * field so typing can start; OnEndEdit shows the trigger again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Sirenix.OdinInspector;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.UGUIWrappers
{
    public class NumberInput : MonoBehaviour, INotifyPropertyChanged, INotifyEditSession
    {
        [SerializeField] private TMP_InputField inputField;
        [SerializeField] private EventTrigger eventTrigger;
        [SerializeField] private Image _axisMarker;
        [SerializeField] private InputActionReference pointerDeltaActionReference;
        [SerializeField] private float _dragSpeed = 0.01f;
        /// <summary>
        /// Upper limit on digits after the point for non-integer values; FloatToString trims
        /// trailing zeros, so fewer may show.
        /// </summary>
        [SerializeField, Range(0, 7)] private int decimalPlaces = 2;
        /// <summary>
        /// Only these buttons start or end a drag; other buttons are ignored by BeginDrag and
        /// EndDrag.
        /// </summary>
        [SerializeField] private List<PointerEventData.InputButton> dragButtons = new() { PointerEventData.InputButton.Left };

        /// <summary>
        /// One args object, reused for every PropertyChanged raised by this instance.
        /// </summary>
        private readonly PropertyChangedEventArgs propertyChangedEventArgs = new(nameof(Value));
        /// <summary>
        /// Shared by all instances; ParseText and FloatToString each set the separators they need
        /// before using it.
        /// </summary>
        private static readonly System.Globalization.NumberFormatInfo numberFormat = new();

        private float value;
        private Vector2 dragStartPosition;
        private Vector2 dragCurrentPosition;
        private float dragStartValue;
        private bool isDragging;
        private float mouseDeltaX;

        public bool IsTypingValue { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<float> ValueChanged;
        public event EventHandler EditSessionBeginning;
        public event EventHandler EditSessionEnded;

        public bool IsInteractable { get => inputField.interactable; set => inputField.interactable = value; }

        public float Value
        {
            get => value;
            set
            {
                // When the text actually changes, the field's onValueChanged runs
                // InvokePropertyChanged, which re-parses the rounded text into value and notifies
                // listeners unless the user is typing; e.g. 1.23456 with two places ends up stored
                // as 1.23.
                this.value = value;
                inputField.text = FloatToString(value, decimalPlaces);
            }
        }

        public bool IsFocused => inputField.isFocused;

        public void SetAxisMarker(Color color, bool isVisible)
        {
            // The marker is optional; without it the call does nothing.
            if (!_axisMarker) return;
            _axisMarker.color = color;
            _axisMarker.gameObject.SetActive(isVisible);
        }

        private void Awake()
        {
            Check.Dependency(this, inputField);
            Check.Dependency(this, pointerDeltaActionReference);

            // Typed characters are filtered by the custom decimal validator instead of a built-in
            // TMP validation mode.
            inputField.characterValidation = TMP_InputField.CharacterValidation.CustomValidator;
            inputField.inputValidator = DecimalValidator.Instance;
            inputField.text = "0";
            // Enabled once here; UpdateValue is attached to it only for the length of a drag.
            pointerDeltaActionReference.action.Enable();

            // onValueChanged also fires on every keystroke; InvokePropertyChanged ignores those
            // while IsTypingValue is set.
            inputField.onValueChanged.AddListener(InvokePropertyChanged);
            inputField.onEndEdit.AddListener(OnEndEdit);
            inputField.onSelect.AddListener(OnSelect);
            inputField.onTextSelection.AddListener(OnTextSelection);
            inputField.onDeselect.AddListener(OnDeselect);
            inputField.onSubmit.AddListener(OnSubmit);

            if (eventTrigger)
            {
                eventTrigger.AddListener(EventTriggerType.BeginDrag, BeginDrag);
                eventTrigger.AddListener(EventTriggerType.PointerClick, PointerClick);
                eventTrigger.AddListener(EventTriggerType.EndDrag, EndDrag);
            }
        }

        private void OnDestroy()
        {
            if (eventTrigger)
            {
                eventTrigger.RemoveListener(EventTriggerType.EndDrag, EndDrag);
                eventTrigger.RemoveListener(EventTriggerType.PointerClick, PointerClick);
                eventTrigger.RemoveListener(EventTriggerType.BeginDrag, BeginDrag);
            }

            inputField.onTextSelection.RemoveListener(OnTextSelection);
            inputField.onDeselect.RemoveListener(OnDeselect);
            inputField.onSubmit.RemoveListener(OnSubmit);
            inputField.onSelect.RemoveListener(OnSelect);
            inputField.onEndEdit.RemoveListener(OnEndEdit);
            inputField.onValueChanged.RemoveListener(InvokePropertyChanged);

            // Detaches UpdateValue in case the object is destroyed mid-drag; removing a handler
            // that isn't attached has no effect.
            pointerDeltaActionReference.action.performed -= UpdateValue;
        }

        // Use only when the source of the value change does not require dispatching onValueChanged events. This is usually the case for the inspectors.
        public void SetValueWithoutNotify(float value)
        {
            // External updates are dropped while the user is editing so they don't overwrite the
            // text being typed.
            if (IsTypingValue)
            {
                return;
            }

            this.value = value;
            inputField.SetTextWithoutNotify(FloatToString(value, decimalPlaces));
        }

        private void InvokePropertyChanged(string text)
        {
            if (IsTypingValue)
            {
                return;
            }

            // ParseText yields 0 for text it can't parse, such as an empty field or a lone minus
            // sign.
            value = ParseText(text);
            PropertyChanged?.Invoke(this, propertyChangedEventArgs);
            ValueChanged?.Invoke(Value);
        }

        private void OnSelect(string text)
        {
            // Selecting the field, or selecting text inside it, enters typing mode and mutes
            // InvokePropertyChanged.
            IsTypingValue = true;
        }

        private void OnTextSelection(string text, int start, int end)
        {
            IsTypingValue = true;
        }

        private void OnDeselect(string text)
        {
            IsTypingValue = false;
        }

        private void OnSubmit(string text)
        {
            IsTypingValue = false;
        }

        private void OnEndEdit(string text)
        {
            // Cleared first so the InvokePropertyChanged call below is not suppressed and commits
            // the typed text.
            IsTypingValue = false;

            if (eventTrigger)
            {
                // Brings back the trigger hidden by PointerClick so drags work again.
                eventTrigger.gameObject.SetActive(true);
            }
            InvokePropertyChanged(text);
            // Rewrites the text in canonical form without another round of events; e.g. "3,50"
            // parses to 3.5 and shows "3.5".
            inputField.SetTextWithoutNotify(FloatToString(value, decimalPlaces));
            EditSessionEnded?.Invoke(this, EventArgs.Empty);
        }

        private void BeginDrag(BaseEventData e)
        {
            // Non-pointer events and buttons not in dragButtons don't start a drag.
            if (e is not PointerEventData pointerEventData) return;
            if (!dragButtons.Contains(pointerEventData.button)) return;
            isDragging = true;
            dragStartPosition = pointerEventData.position;
            dragCurrentPosition = dragStartPosition;
            // The start value fixes the step scale for the whole drag.
            dragStartValue = Value;
            EditSessionBeginning?.Invoke(this, EventArgs.Empty);
            pointerDeltaActionReference.action.performed += UpdateValue;
        }

        /// <summary>
        /// Each pointer delta moves Value by delta.x × _dragSpeed × max(0.1, |start value|).
        /// Starting from 50 at the default speed, 10 units right adds 5; starting from 0, the 0.1
        /// floor makes the same move add 0.01. Going through the Value setter updates the text and
        /// listeners each step.
        /// </summary>
        private void UpdateValue(InputAction.CallbackContext context)
        {
            var value = context.ReadValue<Vector2>();
            dragCurrentPosition += value;

            // Workaround to allow a user to increment zero-values.
            this.Value += Mathf.Max(.1f, Mathf.Abs(dragStartValue)) * value.x * _dragSpeed;
        }

        private void PointerClick(BaseEventData e)
        {
            // A click that is part of a drag does not open text editing.
            if (isDragging) return;
            if (eventTrigger)
            {
                // Stays hidden until OnEndEdit reactivates it.
                eventTrigger.gameObject.SetActive(false);
            }
            EditSessionBeginning?.Invoke(this, EventArgs.Empty);
            // Hands the click to the input field so it takes focus and editing starts.
            inputField.OnPointerClick(e as PointerEventData);
        }

        private void EndDrag(BaseEventData e)
        {
            if (e is not PointerEventData pointerEventData) return;
            if (!dragButtons.Contains(pointerEventData.button)) return;
            // Stops reacting to pointer deltas; must match the subscription made in BeginDrag.
            pointerDeltaActionReference.action.performed -= UpdateValue;
            isDragging = false;
            EditSessionEnded?.Invoke(this, EventArgs.Empty);
        }

        private static float ParseText(string text)
        {
            // The decimal separator is picked per call: comma if the text has one, point
            // otherwise, so "2,5" and "2.5" both give 2.5.
            numberFormat.NumberDecimalSeparator = text.Contains(',') ? "," : ".";

            // The success flag is ignored; on failure result stays 0.
            float.TryParse(text, 
                System.Globalization.NumberStyles.Any, 
                numberFormat, out var result);
                
            return result;
        }

        private static string FloatToString(float value, int decimalPlaces = 2)
        {
            numberFormat.NumberDecimalSeparator = ".";
            numberFormat.NumberGroupSeparator = "";
            // A value whose remainder is within 0.000001 of a whole number is formatted with no
            // decimals.
            var isInteger = Mathf.Abs(value % 1f) < .000001f;
            numberFormat.NumberDecimalDigits = isInteger ? 0 : decimalPlaces;
            // Fixed-point with NumberDecimalDigits digits, e.g. 2.5 with two places gives "2.50".
            var result = value.ToString("F", numberFormat);
            // Trailing zeros and then a dangling point are trimmed: "2.50" becomes "2.5", and
            // 1.999 rounds to "2.00" and ends as "2".
            if (result.Length > 1 && !isInteger && result.Contains('.'))
            {
                result = result.TrimEnd('0').TrimEnd('.');
            }
            return result;
        }
    }
}
