/*
 * Holds the settings for one modal dialog button, and OnButtonPressedInvoke wraps the optional
 * callback so that a press with none set does nothing.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.ModalDialogs
{
	public class ModalDialogButton
  {
    public Color32? Color;
    public string Text;
		public Action OnButtonPressed;

		public string Tooltip;
    public bool SeparateRow;

    public void OnButtonPressedInvoke()
    {
			OnButtonPressed?.Invoke();
    }

    public bool CloseDialogOnPress = true;
    public bool Interactable = true;
	}
}
