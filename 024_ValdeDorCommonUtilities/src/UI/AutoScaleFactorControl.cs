/*
 * Binds an optional Slider and NumberInput to AutoScaleFactor.Instance in both directions. User
 * edits write the scale factor. LateUpdate pulls the current factor back into the controls without
 * notifying, so syncing never re-enters the change handlers. The slider shows the factor itself,
 * while the number input shows its reciprocal.
 */
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI
{
    public class AutoScaleFactorControl : MonoBehaviour
    {
        [SerializeField]
        private Slider slider;

        [SerializeField]
        private NumberInput numberInput;

        private void Awake()
        {
            if (slider)
            {
                slider.onValueChanged.AddListener(SetSourceValueFromSlider);
            }

            if (numberInput)
            {
                numberInput.ValueChanged += SetSourceValueFromNumberInput;
            }
        }

        /// <summary>
        /// Removes exactly the handlers added in Awake.
        /// </summary>
        private void OnDestroy()
        {
            if (slider)
            {
                slider.onValueChanged.RemoveListener(SetSourceValueFromSlider);
            }

            if (numberInput)
            {
                numberInput.ValueChanged -= SetSourceValueFromNumberInput;
            }
        }

        private void LateUpdate()
        {
            if (!AutoScaleFactor.Instance)
            {
                return;
            }

            if (slider)
            {
                if (slider.value != AutoScaleFactor.Instance.ScaleFactor)
                {
                    slider.SetValueWithoutNotify(AutoScaleFactor.Instance.ScaleFactor);
                }

                // The slider range is reapplied every frame so it matches the clamp in
                // AutoScaleFactor.ScaleFactor.
                if (slider.minValue != AutoScaleFactor.MinScaleFactor)
                {
                    slider.minValue = AutoScaleFactor.MinScaleFactor;
                }

                if (slider.maxValue != AutoScaleFactor.MaxScaleFactor)
                {
                    slider.maxValue = AutoScaleFactor.MaxScaleFactor;
                }
            }

            // A factor of 2 shows as 0.5 here.
            if (numberInput && numberInput.Value != 1.0f / AutoScaleFactor.Instance.ScaleFactor)
            {
                numberInput.SetValueWithoutNotify(1.0f / AutoScaleFactor.Instance.ScaleFactor);
            }
        }

        private void SetSourceValueFromSlider(float value)
        {
            if (AutoScaleFactor.Instance)
            {
                AutoScaleFactor.Instance.ScaleFactor = value;
            }
        }

        private void SetSourceValueFromNumberInput(float value)
        {
            if (AutoScaleFactor.Instance)
            {
                // Inverts the typed value, so 0.8 becomes 1.25. Because the factor is clamped to
                // 1..2, inputs above 1 end at 1. Positive inputs below 0.5 end at 2, and 0 also
                // ends at 2 because 1/0 gives infinity.
                AutoScaleFactor.Instance.ScaleFactor = (1f / value);
            }
        }
    }
}
