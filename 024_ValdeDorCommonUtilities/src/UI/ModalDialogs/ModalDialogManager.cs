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

    [SerializeField] internal ModalDialog defaultDialog;
    [SerializeField] internal ModalDialogStyles dialogStyles;

    private void OnEnable()
    {
      // The first manager to be enabled keeps Instance; any later one destroys its whole
      // GameObject. The warning reads transform.parent.name, so a duplicate must have a parent.
      if (Instance != null)
      {
        Debug.LogWarning("Two ModalDialogManager were found in the scene. Destroying the one located under " + transform.parent.name);
        Destroy(gameObject);
      }
      else
      {
        Instance = this;
      }
    }

    public ModalDialog ShowDialog(string title = null, string body = null, List<ModalDialogButton> buttons = null, string dialogStyle = "Default", bool isCloseable = true, Transform parent = null, float autoCloseTime = -1f)
		{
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

      return modal;
    }
  }
}
