using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.Files;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Constants = ValdeDor.Common.Utilities.Constants;

namespace ValdeDor.Common.Framework.Browsers
{
	public class CreateAssetBrowserButton : AssetBrowserButton
	{
		private ModalDialog _sparkifyMenu;

		protected override void Awake()
		{
			base.Awake();

			button.onClick.AddListener(OpenSparkifyMenu);
		}

		public void OpenSparkifyMenu()
		{
			// Close existing menu
			if (_sparkifyMenu != null)
			{
				// Only one creation dialog stays open; a repeat click closes the previous one
				// before showing a new one.
				_sparkifyMenu.CloseDialog();
			}

			// The title is the member name itself, not a display string; the same name picks the
			// Sparkify dialog style.
			_sparkifyMenu = ModalDialogManager.Instance.ShowDialog(
				message: null,
				buttons: null,
				customDialogId: nameof(Constants.Packages.Sparkify),
				dialogTitle: nameof(Constants.Packages.Sparkify));
		}
	}
}
