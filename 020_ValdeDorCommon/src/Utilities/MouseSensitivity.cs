/*
 * Loads the stored mouse sensitivity from PlayerPrefs at Start and broadcasts it through
 * EventManager. It then mirrors the value onto a Slider and a NumberInput. Edits from either
 * control go through OnValueChanged, which broadcasts the value, updates both controls without
 * notifying, and saves it.
 */
using UnityEngine;
using UnityEngine.UI;

using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;

namespace ValdeDor.Common.Utilities
{
    public class MouseSensitivity : MonoBehaviour
    {
        [SerializeField]
        Slider _slider;

        [SerializeField]
        NumberInput _numberInput;

        private const string PREFSKEY_MOUSE_SENSITIVITY = "MouseSensitivity";
        /// <summary>
        /// Used when no value has been stored yet.
        /// </summary>
        private const float DEFAULT_MOUSE_SENSITIVITY = 1.000000f;
        
        void Start()
        {
            var value = PlayerPrefs.GetFloat(PREFSKEY_MOUSE_SENSITIVITY, DEFAULT_MOUSE_SENSITIVITY);
            // save is false so loading does not write the same value straight back.
            OnValueChanged(value, false);
        }
        
        private void OnEnable()
        {
            if (_slider)
            {
                _slider.onValueChanged.AddListener(SetSourceValueFromSlider);
            }
            
            if (_numberInput)
            {
                _numberInput.ValueChanged += SetSourceValueFromNumberInput;
            }
        }
        
        /// <summary>
        /// Listeners are removed on every disable, so re-enabling adds them only once.
        /// </summary>
        private void OnDisable()
        {
            if (_slider)
            {
                _slider.onValueChanged.RemoveListener(SetSourceValueFromSlider);
            }

            if (_numberInput)
            {
                _numberInput.ValueChanged -= SetSourceValueFromNumberInput;
            }
        }

        private void SetSourceValueFromSlider(float value)
        {
            OnValueChanged(value);
        }

        private void SetSourceValueFromNumberInput(float value)
        {
            // Typed values are held to the slider's range; with a slider range of 0.1 to 5, typing
            // 8 is treated as 5.
            float clampedValue = Mathf.Clamp(value, _slider.minValue, _slider.maxValue);
            _slider.SetValueWithoutNotify(clampedValue);
            OnValueChanged(clampedValue);
        }
        
        private void OnValueChanged(float value, bool save = true)
        {
            // Update MouseSensitivity in the game
            EventManager.TriggerEvent(UtilityEventCatalog.SettingsMouseSensitivityUpdated, value);

            // Update Slider Position
            _slider.SetValueWithoutNotify(value);

            // Update Number Input
            _numberInput.SetValueWithoutNotify(Mathf.Round(value * 100f) / 100f);

            if (!save) return;
            PlayerPrefs.SetFloat(PREFSKEY_MOUSE_SENSITIVITY, value);
            // Save writes the preferences to storage now instead of waiting for the application to
            // quit.
            PlayerPrefs.Save();
        }
    }
}
