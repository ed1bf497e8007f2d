/*
 * Holds references to a modal dialog's title, message, confirm button and button label, and fills
 * them in through Setup.
 */
using ValdeDor.Common.Framework.Windowing.Elements;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Framework.Windowing.InstanceData
{
	public class ModalWindowInstance : BaseInstanceData
	{
		public GameObject Window;
		public TextMeshProUGUI TitleText;
		public TextMeshProUGUI MessageBox;
		public Button ConfirmButton;
		public TextMeshProUGUI ConfirmButtonText;

		public ModalWindowInstance(GameObject window, TextMeshProUGUI titleText, TextMeshProUGUI messageBox, Button confirmButton, TextMeshProUGUI confirmButtonText) : base(window)
		{
			TitleText = titleText;
			MessageBox = messageBox;
			ConfirmButton = confirmButton;
			ConfirmButtonText = confirmButtonText;
		}

		/// <summary>
		/// Earlier listeners are removed first, so a reused dialog does not fire old callbacks. A
		/// click then hides the dialog and runs the callback, if one was given.
		/// </summary>
		public void Setup(string title, string message, string confirmMessage, System.Action onConfirmPressed)
		{
			TitleText.text = title;
			MessageBox.text = message;
			ConfirmButtonText.text = confirmMessage;

			ConfirmButton.onClick.RemoveAllListeners();
			ConfirmButton.onClick.AddListener(() => Self.SetActive(false));
			ConfirmButton.onClick.AddListener(() => onConfirmPressed?.Invoke());
		}
	}
}
