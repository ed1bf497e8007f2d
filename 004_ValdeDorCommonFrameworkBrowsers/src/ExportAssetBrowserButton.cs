/*
 * Copies the file of the first selected preview to a path the user picks in a save dialog. The
 * button stays enabled only while something is selected and the version isn't Lite.
 */
using System.IO;
using System.Linq;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.Files;
using UnityEngine;
using UnityEngine.UI;
using Constants = ValdeDor.Common.Utilities.Constants;

namespace ValdeDor.Common.Framework.Browsers
{
	public class ExportAssetBrowserButton : AssetBrowserButton
	{
		protected override void Awake()
		{
			base.Awake();

			// Re-evaluated on every selection change, so this replaces the interactable state set
			// in the base Awake.
			_browser.SelectedDisplays.CollectionChanged += (_, _) =>
			{
				button.interactable =
					_browser.SelectedDisplays.Count > 0
					&& Singleton<StateData>.Instance.CurrentVersion != Constants.SystemVersion.Lite;
			};

			button.onClick.AddListener(OpenExportFileBrowser);
		}

		public void OpenExportFileBrowser()
		{
			if (!_browser.SelectedDisplays.Any())
			{
				return;
			}

			var preview = _browser.SelectedDisplays.FirstOrDefault()?.DisplayedObject as Preview;

			if (preview == null)
			{
				return;
			}

			// A known kind maps to its current extension; otherwise the raw field value is used.
			var fileExtension = Constants.FileExtensions.TryGetKind(_fileExt, out var kind)
				? Constants.FileExtensions.Current(kind)
				: _fileExt;
			var path = FileBrowser.SaveFile(_lastPath, "Export", preview.Metadata.Name, fileExtension);

			if (string.IsNullOrEmpty(path))
			{
				return;
			}

			File.Copy(preview.FilePath, path, true);
		}
	}
}
