/*
 * A modal dialog with a single Save button that passes the ObjectControl's current value to
 * OnSave. SetupObjectDialog shows an object by wrapping it in a BindableParam and binding that to
 * the control.
 */
using System;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.ModalDialogs;

namespace ValdeDor.Common.UI.ModalDialogs
{
    public class ObjectControlDialog : ModalDialog
    {
        public Utilities.UI.ParamControls.ObjectControl ObjectControl;
        public Action<object> OnSave;
        void Start()
        {
            var buttons = new System.Collections.Generic.List<ModalDialogButton>();
            buttons.Add(new ModalDialogButton
            {
                Text = "Save",
                OnButtonPressed = OnSaveInvoked
            });
            // The buttons are set up in Start, so the Save button exists from the dialog's first
            // frame.
            SetupButtons(buttons);
        }

        public void SetupObjectDialog<T>(T objDisplayed)
        {
            ObjectControl.Bind(new BindableParam<T>(){Value = objDisplayed});
        }
        
        protected void OnSaveInvoked()
        {
            // The value arrives as object, so the OnSave handler must cast it; with no handler,
            // Save does nothing.
            OnSave?.Invoke(ObjectControl.CurrentValue);
        }
    }
}
