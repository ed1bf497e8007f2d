/*
 * Edits a Vector3 through three text fields, keeping the parsed vector in _value and announcing
 * changes through OnValueChanged. Typing in any field re-parses all three, passes the result
 * through BuilderAxisConvention.ConvertAxisOrder and raises the event. SetValues goes the other
 * way, showing a converted vector in the fields without firing their listeners. OnEnable also
 * colours the axis markers and makes sure each field carries a NumericInputField with the shared
 * negative-number setting.
 */
using System;
using System.Globalization;
using ValdeDor.Common.Utilities.UI.ParamControls;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.SparkCreationUtility.Controls
{
    public class Vector3InputFields : MonoBehaviour
    {
        [SerializeField]
        private TMP_InputField _xInputField;

        [SerializeField]
        private TMP_InputField _yInputField;

        [SerializeField]
        private TMP_InputField _zInputField;

        [SerializeField]
        private Image _xAxisMarker;

        [SerializeField]
        private Image _yAxisMarker;

        [SerializeField]
        private Image _zAxisMarker;

        [SerializeField]
        private bool _allowNegativeNumbers = true;

        /// <summary>
        /// After typing this holds the converted vector, but after SetValues it holds the caller's
        /// vector as passed.
        /// </summary>
        private Vector3 _value = Vector3.zero;
        public Vector3 Value => _value;

        public event Action<Vector3> OnValueChanged;

        private void OnEnable()
        {
            // Listeners are added on enable and removed on disable, so repeated enable and disable
            // cycles do not stack them.
            _xInputField.onValueChanged.AddListener(OnInputFieldChangedX);
            _yInputField.onValueChanged.AddListener(OnInputFieldChangedY);
            _zInputField.onValueChanged.AddListener(OnInputFieldChangedZ);

            // Match builder axis convention.
            SetAxisMarkerColor(_xAxisMarker, BuilderAxisConvention.XColor);
            SetAxisMarkerColor(_yAxisMarker, BuilderAxisConvention.YColor);
            SetAxisMarkerColor(_zAxisMarker, BuilderAxisConvention.ZColor);

            // Missing NumericInputField components are added at runtime, so the fields need not be
            // prepared in the scene; the negative flag is re-applied on every enable.
            EnsureNumericInputField(_xInputField, _allowNegativeNumbers);
            EnsureNumericInputField(_yInputField, _allowNegativeNumbers);
            EnsureNumericInputField(_zInputField, _allowNegativeNumbers);
        }

        private void OnDisable()
        {
            _xInputField.onValueChanged.RemoveListener(OnInputFieldChangedX);
            _yInputField.onValueChanged.RemoveListener(OnInputFieldChangedY);
            _zInputField.onValueChanged.RemoveListener(OnInputFieldChangedZ);
        }

        private static void SetAxisMarkerColor(Image marker, Color color)
        {
            if (marker != null)
            {
                marker.color = color;
            }
        }

        private void EnsureNumericInputField(TMP_InputField inputField, bool allowNegative)
        {
            if (!inputField.TryGetComponent(out NumericInputField numericInputField))
            {
                numericInputField = inputField.gameObject.AddComponent<NumericInputField>();
            }

            numericInputField.AllowNegative = allowNegative;
        }

        /// <summary>
        /// The changed field's new text comes from the event; the other two axes are read from
        /// their fields.
        /// </summary>
        private void OnInputFieldChangedX(string x)
        {
            SetValueInner(x, null, null);
            OnValueChanged?.Invoke(_value);
        }

        private void OnInputFieldChangedY(string y)
        {
            SetValueInner(null, y, null);
            OnValueChanged?.Invoke(_value);
        }

        private void OnInputFieldChangedZ(string z)
        {
            SetValueInner(null, null, z);
            OnValueChanged?.Invoke(_value);
        }

        private void SetValueInner(string x = null, string y = null, string z = null)
        {
            float xValue = ParseFloat(x ?? _xInputField.text);
            float yValue = ParseFloat(y ?? _yInputField.text);
            float zValue = ParseFloat(z ?? _zInputField.text);
            // All three axes are rebuilt and converted together on each change, so _value reflects
            // the current text of every field.
            _value = BuilderAxisConvention.ConvertAxisOrder(new Vector3(xValue, yValue, zValue), true);
        }

        public void SetValues(Vector3 value, bool notify = true)
        {
            Vector3 displayedValue = BuilderAxisConvention.ConvertAxisOrder(value, true);
            // SetTextWithoutNotify keeps the field listeners from re-parsing the text and
            // overwriting _value with a converted vector.
            _xInputField.SetTextWithoutNotify(displayedValue.x.ToString("G", CultureInfo.InvariantCulture));
            _yInputField.SetTextWithoutNotify(displayedValue.y.ToString("G", CultureInfo.InvariantCulture));
            _zInputField.SetTextWithoutNotify(displayedValue.z.ToString("G", CultureInfo.InvariantCulture));
            _value = value;
            // Passing notify as false updates the fields and _value without raising
            // OnValueChanged.
            if (notify)
            {
                OnValueChanged?.Invoke(value);
            }
        }

        private float ParseFloat(string text)
        {
            // Null, empty or unparsable text, such as a lone "-", counts as 0; a comma is read as
            // a decimal point, so "1,5" gives 1.5.
            if (float.TryParse(text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                return value;
            }

            return 0f;
        }
    }
}
