/*
 * Links a bool parameter to a Toggle. Toggle changes reach UpdateTarget, which records the change
 * around the base write. UpdateUI sets the toggle from the target without raising onValueChanged
 * again.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
    public class BoolControl : ParamControl<bool>
    {
        [SerializeField]
        private Toggle toggle;

        public override UnityEvent<bool> UIValueChanged => toggle.onValueChanged;

        protected override void UpdateTarget(bool value)
        {
            GetInitialValue();
            base.UpdateTarget(value);
            RecordChange();
        }

        protected override void UpdateUI(object sender, EventArgs args)
        {
            toggle.SetIsOnWithoutNotify(Target.GetValue<bool>());
        }
    }
}
