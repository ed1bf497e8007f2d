using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.ModalDialogs
{
	/// <summary>
	/// The scene-wide entry point that creates dialogs from style prefabs.
	/// </summary>
	public class ModalDialogManager : MonoBehaviour
  {
		public static float DefaultTimeToAutoCloseIfEnabled = 3f;

		public static ModalDialogManager Instance;

		/// <summary>
		/// The style that <see cref="DialogButtonType.Toast"/> shows.
		/// </summary>
		public const string ToastStyleName = "Toast";

		/// <summary>
		/// What kind of dialog a call asks for. Default leaves the choice to dialogStyle.
		/// </summary>
		public enum DialogButtonType
		{
			Default,
			Toast
		}

    [SerializeField] internal ModalDialog defaultDialog;
    [SerializeField] internal ModalDialogStyles dialogStyles;

    /// <summary>
    /// The last dialog shown under each customDialogId, so that showing the id again replaces it.
    /// </summary>
    private readonly Dictionary<string, ModalDialog> _customDialogs = new Dictionary<string, ModalDialog>();

    private void OnEnable()
    {
      // The first manager to be enabled keeps Instance; any later one destroys its whole
      // GameObject. The warning reads transform.parent.name, so a duplicate must have a parent.
      if (Instance != null && Instance != this)
      {
        Debug.LogWarning("Two ModalDialogManager were found in the scene. Destroying the one located under " + transform.parent.name);
        Destroy(gameObject);
      }
      else
      {
        Instance = this;
      }
    }

    /// <summary>
    /// The form for <see cref="ModalDialogDrawerTemplateConfiguration"/>; it shows the same dialog as
    /// the matching <see cref="DialogButtonType"/>.
    /// </summary>
    public ModalDialog ShowDialog(string title, string body, ModalDialogDrawerTemplateConfiguration type, float timeToAutoDismiss)
    {
      DialogButtonType buttonType = type == ModalDialogDrawerTemplateConfiguration.Toast ? DialogButtonType.Toast : DialogButtonType.Default;
      return ShowDialog(title, body, type: buttonType, autoCloseTime: timeToAutoDismiss);
    }

    /// <param name="autoCloseTime">Seconds until the dialog closes itself; zero or less keeps it open.
    /// timeToAutoCloseIfEnabled and timerPreset are the same time under the names some callers use.</param>
    /// <param name="type">Toast shows a passing notice: the Toast style, no close button, and an
    /// automatic close after <see cref="DefaultTimeToAutoCloseIfEnabled"/> unless a time is given.</param>
    /// <param name="customDialogId">Names a dialog of its own: a style of that name is used when the styles
    /// list has one, and a dialog still open under the same id is closed and replaced.</param>
    /// <param name="fireAndForget">False when the caller waits for one of the buttons: the dialog then
    /// has no close button and never closes by itself, so it is left only through its buttons.</param>
    /// <param name="message">The body under the name some callers use.</param>
    /// <param name="dialogTitle">The title under the name some callers use.</param>
    public ModalDialog ShowDialog(string title = null, string body = null, List<ModalDialogButton> buttons = null, string dialogStyle = "Default", bool isCloseable = true, Transform parent = null, float autoCloseTime = -1f,
      DialogButtonType type = DialogButtonType.Default, string customDialogId = null, bool fireAndForget = true, float timeToAutoCloseIfEnabled = -1f, float timerPreset = -1f, string message = null, string dialogTitle = null)
		{
			title ??= dialogTitle;
			body ??= message;
			if (autoCloseTime <= 0)
			{
				autoCloseTime = timeToAutoCloseIfEnabled > 0 ? timeToAutoCloseIfEnabled : timerPreset;
			}

			if (type == DialogButtonType.Toast)
			{
				dialogStyle = ToastStyleName;
				isCloseable = false;
				if (autoCloseTime <= 0)
				{
					autoCloseTime = DefaultTimeToAutoCloseIfEnabled;
				}
			}

			if (!fireAndForget)
			{
				isCloseable = false;
				autoCloseTime = -1f;
			}

			if (customDialogId != null)
			{
				// Unity's equality makes a dialog that was already destroyed compare equal to null.
				if (_customDialogs.TryGetValue(customDialogId, out ModalDialog openDialog) && openDialog != null)
				{
					openDialog.CloseDialog();
				}
				if (dialogStyles != null && dialogStyles.ModalDialogStylesList.Any(x => x.DialogStyleName == customDialogId))
				{
					dialogStyle = customDialogId;
				}
			}

			// Used when there is no styles asset, or when no style in it matches.
			ModalDialog preFab = defaultDialog;
			if (dialogStyles != null)
			{
				// The first exact, case-sensitive name match wins, so later styles with the same
				// name are never used.
				ModalDialog dialog = dialogStyles.ModalDialogStylesList.FirstOrDefault(x => x.DialogStyleName == dialogStyle);
				if (dialog != null)
				{
					preFab = dialog;
				}
				else
				{
					Debug.LogWarning($"[Modal Manager] Could not find dialog style {dialogStyle} in style list {(dialogStyles ? dialogStyles.name : "NONE")}. Using manager default.");
				}
			}

			// With no parent given, the dialog is placed under the manager.
			if (parent == null)
			{
				parent = transform;
			}

			// Passing false keeps the prefab's local layout relative to the new parent.
			ModalDialog modal = Instantiate(preFab, parent, false);
			modal.Setup(title, body, buttons, isCloseable, autoCloseTime);
			if (customDialogId != null)
			{
				_customDialogs[customDialogId] = modal;
			}

      return modal;
    }
  }
}
