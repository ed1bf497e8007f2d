/*
 * Provides controls for a parameter that holds a nested settings object, laying out the nested
 * settings list as its own parameter list inside a foldout. SettingsEnabledControl also ties the
 * foldout's expanded state to the settings' enabled parameter in both directions.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.Layout;
using Shrinkwrap = ValdeDor.Common.Utilities.UI.Layout.Shrinkwrap;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
    public class SettingsControl : SettingsControlBase<ISettings>
    {
    }

    public class SettingsControlBase<TTarget> : ParamControl<TTarget>
        where TTarget : ISettings
    {
        [SerializeField] protected Foldout foldout;
        [SerializeField] protected ParamListLayout paramListLayout;

        public override UnityEvent<TTarget> UIValueChanged { get; } = new UnityEvent<TTarget>();

        public override void Bind(IBindableParam target)
        {
            base.Bind(target);
            // Binds the nested list taken from the current value, so each nested parameter gets
            // its own control under paramListLayout.
            paramListLayout.Bind(target.GetValue<ISettings>().Settings);
        }

        public override void Unbind()
        {
            paramListLayout.Unbind();
            base.Unbind();
        }

        /// <summary>
        /// Nested values are shown by the controls that paramListLayout creates, so this control
        /// has nothing of its own to redraw.
        /// </summary>
        protected override void UpdateUI(object sender, EventArgs args)
        {
            // Do nothing
        }
    }

    public class SettingsEnabledControl : SettingsControlBase<ISettings>
    {
        private INotifyEnabled NotifyEnabled => ((IValueWrapper)Target).ValueObject as INotifyEnabled;

        public override void Bind(IBindableParam target)
        {
            base.Bind(target);
            if (NotifyEnabled == null) return;
            NotifyEnabled.EnabledParam.Mutated += UpdateFoldoutState;
            foldout.LayoutPerformed += UpdateEnabledState;
            // Syncs the foldout to the current enabled state once, before any change events
            // arrive.
            UpdateFoldoutState(this, EventArgs.Empty);
        }

        public override void Unbind()
        {
            if (Target == null) return;
            if (NotifyEnabled != null) {
                foldout.LayoutPerformed -= UpdateEnabledState;
                NotifyEnabled.EnabledParam.Mutated -= UpdateFoldoutState;
            }
            base.Unbind();
        }

        /// <summary>
        /// This guard is shared by both handlers: while one of them writes to the foldout or to the
        /// parameter, the echo event that write triggers is ignored, which prevents a feedback
        /// loop.
        /// </summary>
        private bool isObserving = true;
        void UpdateEnabledState(object sender, EventArgs e)
        {
            if (NotifyEnabled == null) return;
            if (!isObserving) return;
            isObserving = false;
            // Expanding the foldout enables the settings and collapsing it disables them.
            NotifyEnabled.EnabledParam.Value = foldout.IsExpanded;
            isObserving = true;
        }

        void UpdateFoldoutState(object sender, EventArgs e)
        {
            if (NotifyEnabled == null) return;
            if (!isObserving) return;
            if (!foldout) return;
            isObserving = false;
            foldout.IsExpanded = NotifyEnabled.Enabled;
            isObserving = true;
        }
    }
}
