using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Utilities.UI.ModalDialogs
{
  /// <summary>
  /// A pop-up made from a style prefab. Setup fills in whichever title, body, button and blocker
  /// parts the prefab has, and skips the parts it lacks.
  /// </summary>
  public class ModalDialog : MonoBehaviour
  {
    /// <summary>
    /// ModalDialogManager.ShowDialog compares this exactly against its dialogStyle argument to
    /// choose the prefab.
    /// </summary>
    public string DialogStyleName;

    /// <summary>
    /// When false, closing only deactivates the object, so the same instance can be set up and
    /// shown again.
    /// </summary>
    [Space, SerializeField] protected internal bool DestroyOnClose = true;
		[Space, SerializeField] protected internal TMP_Text TitleLabel;
    [SerializeField] protected internal TMP_Text BodyLabel;

    [SerializeField] protected internal Transform ButtonsSection;
    [SerializeField] protected internal Button CloseButton;
    [SerializeField] private GameObject DialogButtonPrefab;
    [Space, SerializeField] protected internal GameObject RaycastBlocker;
    [Space] public bool BlockRaycasts = true;
		/// <summary>
		/// Holds the buttons that SetupButtons created, so the next SetupButtons call can destroy
		/// them before making new ones.
		/// </summary>
		[Space] internal readonly List<Button> Buttons = new();

		/// <summary>
		///   Dialogs can block raycast using a full-size invisible object as a blocker. This method sets
		///   the opacity of that blocker. Useful to handle backdrop opacity.
		/// </summary>
		/// <param name="opacity">Opacity to apply to the dialog blocker.</param>
		public void SetBackdropOpacity(float opacity)
		{
      // A blocker that has no Graphic is left unchanged.
      if (RaycastBlocker != null && RaycastBlocker.TryGetComponent(out Graphic blocker))
			{
				Color color = blocker.color;
				// The alpha is clamped to the 0 to 1 range, so 1.5 becomes 1 and -0.2 becomes 0.
				color.a = Mathf.Clamp01(opacity);
				blocker.color = color;
			}
		}

		/// <summary>
		///   This method ties all the modal dialog moving pieces together.
		///   <para>
		///     The modal dialog must be set up before it is displayed. This function stetups the title,
		///     body, buttons, and behaviors if the dialog has the respective UI elemenent. If the dialog
		///     does not have the matching UI element, for example no title, then the title info is
		///     ignored.
		///   </para>
		///   <para>
		///     This method arranges the dialog buttons provided into the passed button and button row
		///     parents.
		///   </para>
		/// </summary>
		/// <param name="title">The dialog's title. Nothing happens if the dialog has no title UI element.</param>
		/// <param name="body">The dialog's body. Nothing happens if the dialog has no body UI element.</param>
		/// <param name="buttons">The dialog's buttons.</param>
		/// <param name="isCloseable">
		///   Whether the dialog is closeable. This toggles the "close button".
		/// </param>
		/// <param name="autoCloseTime">
		///   The dialog automatically closes after <see cref="autoCloseTime"/> seconds unless this is a value
		///   less than zero or is set to null.
		/// </param>
    public void Setup(string title = null, string body = null, List<ModalDialogButton> buttons = null, bool isCloseable = true, float autoCloseTime = -1f)
    {
      // A null title keeps the prefab's existing text, while an empty string clears it.
      if (title != null && TitleLabel != null)
      {
        TitleLabel.text = title;
      }

      if (body != null && BodyLabel != null)
      {
        BodyLabel.text = body;
      }

			// Null keeps any buttons from an earlier setup, while an empty list removes them.
			if (buttons != null)
      {
        SetupButtons(buttons);
      }

      if (CloseButton)
      {
        // The close button closes the dialog whenever it is clicked; isCloseable only decides
        // whether it is visible.
        CloseButton.onClick.AddListener(CloseDialog);
        CloseButton.gameObject.SetActive(isCloseable);
      }

			// Without a blocker, raycasts still reach the interface behind the dialog even when
			// BlockRaycasts is set; only a warning is logged.
			if (RaycastBlocker)
			{
				RaycastBlocker.SetActive(BlockRaycasts);
			}
			else if (BlockRaycasts)
			{
				Debug.LogWarning($"[Modal Dialog] This modal dialog {DialogStyleName} is setup to block raycasts, but does not have a raycast blocker setup.");
			}

			// Zero or a negative value means no auto-close. Invoke counts scaled seconds, so a
			// time scale of zero holds the dialog open.
			if (autoCloseTime > 0)
			{
				Invoke(nameof(CloseDialog), autoCloseTime);
			}
    }

    /// <summary>
		///   Instantiates and setups dialog buttons in the dialog Buttons here. This is used for clean up
		///   in case there are buttons on any previous use of this dialog.
		/// </summary>
		/// <param name="buttons">A list of buttons to be assigned to this modal dialog.</param>
    public void SetupButtons(List<ModalDialogButton> buttons)
    {
      // Old buttons are destroyed first so that repeated setups do not pile up buttons. Unity
      // defers Destroy until the end of the frame.
      foreach (Button button in Buttons)
      {
        Destroy(button.gameObject);
      }
      Buttons.Clear();

			foreach (ModalDialogButton buttonSetup in buttons)
      {
				// A button gets its own row only when the buttons section's parent has a
				// VerticalLayoutGroup; otherwise it joins the shared row.
				bool separateRow = buttonSetup.SeparateRow && ButtonsSection.parent != null && ButtonsSection.parent.GetComponent<VerticalLayoutGroup>() != null;
				Transform buttonsParent = separateRow ? ButtonsSection.parent : ButtonsSection;

				GameObject buttonObj = Instantiate(DialogButtonPrefab, buttonsParent, false);
				if (separateRow)
				{
					// Placing it after every existing child stacks separate-row buttons below the
					// buttons section, in the order given.
					buttonObj.transform.SetAsLastSibling();
				}

				// A button prefab without a Button component gets one added.
				Button button = buttonObj.GetOrAddComponent<Button>();

        if (buttonSetup.Color.HasValue && button.targetGraphic != null)
        {
          button.targetGraphic.color = buttonSetup.Color.Value;
        }

        button.interactable = buttonSetup.Interactable;

        // The button prefab must have a TMP_Text somewhere below it.
        button.GetComponentInChildren<TMP_Text>().text = buttonSetup.Text;
        // Registering the wrapper rather than the delegate lets OnButtonPressed be assigned or
        // replaced after setup, and a null action is ignored.
        button.onClick.AddListener(buttonSetup.OnButtonPressedInvoke);
        if (!string.IsNullOrEmpty(buttonSetup.Tooltip))
        {
          TooltipTrigger tooltip = buttonObj.GetOrAddComponent<TooltipTrigger>();
          tooltip.text = buttonSetup.Tooltip;
        }

				// This listener is added after the button's own action, so the action runs before
				// the dialog closes.
				if (buttonSetup.CloseDialogOnPress)
				{
					button.onClick.AddListener(CloseDialog);
				}

				Buttons.Add(button);
      }
    }

		/// <summary>
		/// Closes the dialog. Behavior changes depending on whether it should be destroyed  or deactivated.
		/// </summary>
    public virtual void CloseDialog()
    {
			// Unity's equality override makes a destroyed component compare equal to null.
			if (this == null)
			{
				// This is a call after the dialog has closed.
				return;
			}

      if (DestroyOnClose)
      {
        Destroy(gameObject);
        return;
      }

      gameObject.SetActive(false);
    }
  }
}
