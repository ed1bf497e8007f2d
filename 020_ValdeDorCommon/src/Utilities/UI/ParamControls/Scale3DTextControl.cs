/*
 * Edits a three-component scale through three number inputs, with an optional fixed-ratio toggle
 * that scales every component from the edited one. When the target asks for builder axis mapping,
 * values pass through an axis-order conversion on the way into the fields and on the way back out.
 * Every input change rebuilds a Scale3, applies the fixed ratio against the start snapshot, and
 * raises UIValueChanged with the converted value. The toggle state is mirrored to a wrapped
 * TraitScale3D.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using Toggle = UnityEngine.UI.Toggle;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Architecture.Components;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
    public class Scale3DTextControl : ParamControl<Scale3>
    {
        [SerializeField] NumberInput x;
        [SerializeField] NumberInput y;
        [SerializeField] NumberInput z;
        [SerializeField] Toggle fixedRatioToggle;

        private readonly UnityEvent<Scale3> uiValueChanged = new UnityEvent<Scale3>();
        /// <summary>
        /// Held in display axis order, the same order as the input fields, so it can be compared
        /// against x, y and z directly.
        /// </summary>
        Scale3 start = Scale3.one;
        public override UnityEvent<Scale3> UIValueChanged => uiValueChanged;

        protected override void Awake()
        {
            base.Awake();
            Check.Dependency(this, x);
            Check.Dependency(this, y);
            Check.Dependency(this, z);
            if (x == y) Debug.LogError($"{GetType()}: The x and y inputs have the same reference.");
            if (x == z) Debug.LogError($"{GetType()}: The x and z inputs have the same reference.");
            if (y == z) Debug.LogError($"{GetType()}: The y and z inputs have the same reference.");
            x.EditSessionBeginning += GetInitialValue;
            x.PropertyChanged += AdaptUIEvent;
            x.EditSessionEnded += RecordChange;
            y.EditSessionBeginning += GetInitialValue;
            y.PropertyChanged += AdaptUIEvent;
            y.EditSessionEnded += RecordChange;
            z.EditSessionBeginning += GetInitialValue;
            z.PropertyChanged += AdaptUIEvent;
            z.EditSessionEnded += RecordChange;
            fixedRatioToggle.onValueChanged.AddListener(InitRatios);
        }

        protected override void OnDestroy()
        {
            x.EditSessionBeginning -= GetInitialValue;
            x.PropertyChanged -= AdaptUIEvent;
            x.EditSessionEnded -= RecordChange;
            y.EditSessionBeginning -= GetInitialValue;
            y.PropertyChanged -= AdaptUIEvent;
            y.EditSessionEnded -= RecordChange;
            z.EditSessionBeginning -= GetInitialValue;
            z.PropertyChanged -= AdaptUIEvent;
            z.EditSessionEnded -= RecordChange;
            base.OnDestroy();
        }

        public override void Bind(IBindableParam target)
        {
            base.Bind(target);
            // Setting the toggle without notify keeps its listener from firing here; InitRatios is
            // called explicitly below and writes the same state back to the trait.
            fixedRatioToggle.SetIsOnWithoutNotify(GetIsTargetFixedRatio());
            start = ToDisplayValue(CurrentValue);
            InitRatios(fixedRatioToggle.isOn);
        }

        /// <summary>
        /// Shows the stored value in display order and skips focused fields so typing is not
        /// overwritten.
        /// </summary>
        protected override void UpdateUI(object sender, EventArgs args)
        {
            var currentValue = ToDisplayValue(CurrentValue);
            if (!x.IsFocused) x.SetValueWithoutNotify(currentValue.x);
            if (!y.IsFocused) y.SetValueWithoutNotify(currentValue.y);
            if (!z.IsFocused) z.SetValueWithoutNotify(currentValue.z);
        }

        // Change ui to reflect the fixed ratio option
        void AdaptUIEvent(object sender, EventArgs e)
        {
            Scale3 scl = new Scale3(x.Value, y.Value, z.Value);
            if (fixedRatioToggle.isOn) {
                float ratio = 1;
                // Only the edited axis sets the factor: start (1, 2, 4) with z edited to 2 gives a
                // ratio of 0.5 and the result (0.5, 1, 2).
                if (sender == x) ratio = scl.x / start.x;
                else if (sender == y) ratio = scl.y / start.y;
                else if (sender == z) ratio = scl.z / start.z;
                scl = start * ratio;
            }
            scl.x = float.IsNaN(scl.x) ? 0 : scl.x;
            scl.y = float.IsNaN(scl.y) ? 0 : scl.y;
            scl.z = float.IsNaN(scl.z) ? 0 : scl.z;

            // NaN from a 0 by 0 division has already been replaced with 0 before the value is
            // converted back to stored order.
            uiValueChanged.Invoke(ToStoredValue(scl));
        }

        void InitRatios(bool isOn)
        {
            start = ToDisplayValue(CurrentValue);
            // A zero start component is locked while the ratio is fixed, because dividing by it
            // would give no usable factor.
            x.IsInteractable = !isOn || start.x != 0;
            y.IsInteractable = !isOn || start.y != 0;
            z.IsInteractable = !isOn || start.z != 0;
            SetIsTargetFixedRatio(isOn);
        }

        private void SetIsTargetFixedRatio(bool value)
        {
            if (Target is ParamSync<Scale3> syncTarget &&
                syncTarget.Target is TraitScale3D real)
                real.shouldMaintainFixedRatio = value;
        }

        private bool GetIsTargetFixedRatio()
        {
            if (Target is ParamSync<Scale3> syncTarget &&
                syncTarget.Target is TraitScale3D real)
                return real.shouldMaintainFixedRatio;
            return false;
        }

        /// <summary>
        /// False unless the bound target implements IBuilderAxisMappingOptions and enables it; the
        /// flag is handed to ConvertAxisOrder in both directions.
        /// </summary>
        bool UseBuilderAxisMapping =>
            Target is IBuilderAxisMappingOptions options && options.UseBuilderAxisMapping;

        Scale3 ToDisplayValue(Scale3 value) =>
            BuilderAxisConvention.ConvertAxisOrder(value, UseBuilderAxisMapping);

        /// <summary>
        /// Makes the same conversion call as ToDisplayValue, applied to values leaving the fields.
        /// </summary>
        Scale3 ToStoredValue(Scale3 value) =>
            BuilderAxisConvention.ConvertAxisOrder(value, UseBuilderAxisMapping);
    }
}
