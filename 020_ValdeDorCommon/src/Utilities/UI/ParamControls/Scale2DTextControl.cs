/*
 * Edits a two-component scale through two number inputs, with an optional fixed-ratio toggle that
 * scales both components together. Every input change rebuilds a Scale2 and raises UIValueChanged.
 * With the toggle on, the change to the edited component becomes a factor that is applied to the
 * snapshot held in start. The toggle state is read from, and written back to, the underlying
 * TraitScale2D when the parameter wraps one.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using Toggle = UnityEngine.UI.Toggle;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Architecture.Components;
using System;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
    public class Scale2DTextControl : ParamControl<Scale2>
    {
        [SerializeField] NumberInput x;
        [SerializeField] NumberInput y;
        [SerializeField] Toggle fixedRatioToggle;

        private readonly UnityEvent<Scale2> uiValueChanged = new UnityEvent<Scale2>();
        /// <summary>
        /// The snapshot the ratio is measured against; it is refreshed only on Bind or when the
        /// toggle changes, not after each edit.
        /// </summary>
        Scale2 start = Scale2.one;
        public override UnityEvent<Scale2> UIValueChanged => uiValueChanged;

        protected override void Awake()
        {
            base.Awake();
            Check.Dependency(this, x);
            Check.Dependency(this, y);
            if (x == y) Debug.LogError($"{GetType()}: The x and y inputs have the same reference.");
            x.EditSessionBeginning += GetInitialValue;
            x.PropertyChanged += AdaptUIEvent;
            x.EditSessionEnded += RecordChange;
            y.EditSessionBeginning += GetInitialValue;
            y.PropertyChanged += AdaptUIEvent;
            y.EditSessionEnded += RecordChange;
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
            base.OnDestroy();
        }

        public override void Bind(IBindableParam target)
        {
            base.Bind(target);
            bool isOn = GetIsTargetFixedRatio();
            fixedRatioToggle.SetIsOnWithoutNotify(isOn);
            InitRatios(isOn);
        }

        /// <summary>
        /// Focused fields are not overwritten, so a value coming back from the parameter cannot
        /// disturb text the user is typing.
        /// </summary>
        protected override void UpdateUI(object sender, EventArgs args)
        {
            Vector2 v = (Vector2)CurrentValue;
            if (!x.IsFocused) x.SetValueWithoutNotify(v.x);
            if (!y.IsFocused) y.SetValueWithoutNotify(v.y);
        }

        // Change ui to reflect the fixed ratio option
        void AdaptUIEvent(object sender, EventArgs e)
        {
            Scale2 scl = new Scale2(x.Value, y.Value);
            if (fixedRatioToggle.isOn) {
                float ratio = 1;
                // For example, with start (2, 4) and x edited to 3, the ratio is 1.5 and the
                // result is (3, 6), whatever y currently shows.
                if (sender == x) ratio = scl.x / start.x;
                else if (sender == y) ratio = scl.y / start.y;
                scl = start * ratio;
            }
            // NaN, for instance from 0 divided by 0, is sent out as 0.
            scl.x = float.IsNaN(scl.x) ? 0 : scl.x;
            scl.y = float.IsNaN(scl.y) ? 0 : scl.y;

            uiValueChanged.Invoke(scl);
        }

        void InitRatios(bool isOn)
        {
            start = CurrentValue;
            // With the ratio fixed, a zero component is locked because no ratio can be measured
            // from it.
            x.IsInteractable = !isOn || start.x != 0;
            y.IsInteractable = !isOn || start.y != 0;
            SetIsTargetFixedRatio(isOn);
        }

        private void SetIsTargetFixedRatio(bool value)
        {
            if (Target is ParamSync<Scale2> syncTarget &&
                syncTarget.Target is TraitScale2D real)
                real.shouldMaintainFixedRatio = value;
        }

        private bool GetIsTargetFixedRatio()
        {
            if (Target is ParamSync<Scale2> syncTarget &&
                syncTarget.Target is TraitScale2D real)
                return real.shouldMaintainFixedRatio;
            return false;
        }
    }
}
