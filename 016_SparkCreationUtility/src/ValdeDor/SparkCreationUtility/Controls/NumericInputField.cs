/*
 * Restricts a TextMeshPro input field to decimal numbers: a per-character validator filters
 * typing, and when editing ends the text is rewritten in canonical invariant-culture form. Awake
 * wires both handlers and OnDestroy removes them.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;

namespace ValdeDor.SparkCreationUtility.Controls
{
    public class NumericInputField : MonoBehaviour
    {
        [SerializeField]
        private TMP_InputField _inputField;

        [SerializeField]
        private bool _allowNegative = true;
        public bool AllowNegative { get => _allowNegative; set => _allowNegative = value; }

        void Awake()
        {
            // Falls back to a field on the same GameObject when none is assigned in the inspector.
            if (_inputField == null)
            {
                _inputField = GetComponent<TMP_InputField>();
            }

            _inputField.contentType = TMP_InputField.ContentType.DecimalNumber;
            _inputField.characterLimit = 15;

            _inputField.onValidateInput += ValidateFloatInput;
            _inputField.onEndEdit.AddListener(FormatInput);
        }

        private void OnDestroy()
        {
            if (_inputField != null)
            {
                _inputField.onValidateInput -= ValidateFloatInput;
                _inputField.onEndEdit.RemoveListener(FormatInput);
            }
        }

        /// <summary>
        /// Returning the character accepts it; returning '\0' makes TMP_InputField drop it.
        /// </summary>
        private char ValidateFloatInput(string text, int charIndex, char addedChar)
        {
            if (Char.IsDigit(addedChar))
            {
                return addedChar;
            }

            // Allow a decimal point if it doesn't already exist
            if (addedChar == '.' || addedChar == ',')
            {
                // Either separator blocks the other, so once "1." is typed a later ',' is
                // rejected.
                if (!text.Contains(".") && !text.Contains(","))
                {
                    return addedChar;
                }
            }

            // A minus is accepted only at the start, only once, and only when negatives are
            // allowed; typing '-' after "5" is rejected because charIndex is 1.
            if (addedChar == '-' && _allowNegative && charIndex == 0 && !text.StartsWith("-"))
            {
                return addedChar;
            }

            return '\0'; // Reject other characters
        }

        private void FormatInput(string input)
        {
            // Commas become dots so invariant parsing reads "3,50" as 3.5, written back as "3.5".
            input = input.Replace(',', '.');
            // Empty text, and any text that parses to about zero such as "-0.00", is written as
            // plain "0".
            if (string.IsNullOrEmpty(input) || IsZero(input))
            {
                _inputField.SetTextWithoutNotify("0");
                return;
            }

            // A leading separator gets a zero in front, so "-.5" becomes "-0.5".
            if (input.StartsWith("."))
            {
                input = "0" + input;
            }
            else if (input.StartsWith("-.") && _allowNegative)
            {
                input = "-0" + input.Substring(1);
            }
            else if (input.StartsWith("+."))
            {
                input = "+0" + input.Substring(1);
            }
            
            if (float.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
            {
                // SetTextWithoutNotify rewrites the text without firing onValueChanged listeners.
                _inputField.SetTextWithoutNotify(number.ToString("G", CultureInfo.InvariantCulture));
            }

            else
            {
                // Text that still fails to parse, such as a lone "-", ends up as "0".
                _inputField.SetTextWithoutNotify("0");
            }
        }
        
        private bool IsZero(string input)
        {
            input = input.Replace(',', '.');
            return float.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) && Mathf.Approximately(number, 0f);
        }
    }
}
