/*
 * Parameter control whose value is an Action. Binding lets the label auto-size between 10 and its
 * authored font size, enlarges the control and label for labels containing a newline, and wires
 * the button to invoke the target's Action. UpdateUI is empty because no value is displayed.
 */
using System;
using ValdeDor.Common.Utilities.UI.Layout;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
    public class ActionControl : ParamControl<Action>, IHaveLayoutSpacing
    {
        const float MINIMUM_LABEL_FONT_SIZE = 10.0f;
        const float MULTILINE_CONTROL_HEIGHT = 42.0f;
        const float MULTILINE_LABEL_HEIGHT = 36.0f;
        const float MULTILINE_SPACING_BEFORE = 5.0f;

        [SerializeField]
        Button button;

        /// <summary>
        /// Layout adds 5 units before multi-line controls only. An unbound control adds 0.
        /// </summary>
        public float SpacingBefore => (Target?.Label.Contains('\n') ?? false) ?
            MULTILINE_SPACING_BEFORE : 0.0f;

        public override UnityEvent<Action> UIValueChanged { get; } = new UnityEvent<Action>();
        
        public override void Bind(Binding.IBindableParam target)
        {
            base.Bind(target);

            // The authored size becomes the maximum, so auto-sizing can only shrink the text.
            displayNameComponent.fontSizeMax =
                displayNameComponent.fontSize;
            displayNameComponent.fontSizeMin =
                MINIMUM_LABEL_FONT_SIZE;
            displayNameComponent.enableAutoSizing = true;
            if (target.Label.Contains('\n'))
            {
                ((RectTransform) transform).SetSizeWithCurrentAnchors(
                    RectTransform.Axis.Vertical, MULTILINE_CONTROL_HEIGHT);
                displayNameComponent.rectTransform.SetSizeWithCurrentAnchors(
                    RectTransform.Axis.Vertical, MULTILINE_LABEL_HEIGHT);
            }

            button.onClick.AddListener(Execute);
        }

        public override void Unbind()
        {
            // Removes the listener added in Bind, so a later Bind does not stack a second Execute.
            button.onClick.RemoveListener(Execute);
            base.Unbind();
        }

        void Execute()
        {
            // Nothing runs when the value is not an Action, null included.
            if (((IValueWrapper)Target).ValueObject is Action action)
                action();
        }

        protected override void UpdateUI(object sender, EventArgs args) { }
    }
}
