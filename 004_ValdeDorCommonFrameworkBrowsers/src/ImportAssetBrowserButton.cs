/*
 * Imports user-chosen files into the browser's custom folder in two passes. First, each file is
 * checked, with package admission applied to recognised package formats, and its preview is loaded
 * to build a Guid-based destination name; then the staged files are copied. The _isImporting flag
 * and the disabled button stop a second import from starting while the async method yields. Each
 * failure becomes a PackageRejection, all reported once in the finally block, and the browser is
 * repopulated only if at least one copy succeeded.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.Files;
using UnityEngine;
using UnityEngine.UI;
using Constants = ValdeDor.Common.Utilities.Constants;
using FileExtensions = ValdeDor.Common.Utilities.Constants.FileExtensions;

namespace ValdeDor.Common.Framework.Browsers
{
	public class ImportAssetBrowserButton : AssetBrowserButton
	{
		private bool _isImporting;

		protected override void Awake()
		{
			base.Awake();

			button.onClick.AddListener(OpenImportFileBrowser);
		}

		/// <summary>
		/// Returns early, without changing any state, when an import is already running or the
		/// dialog returns no files.
		/// </summary>
		public async void OpenImportFileBrowser()
		{
			if (_isImporting)
			{
				return;
			}

			var fileExtensions = FileExtensions.TryGetKind(_fileExt, out var kind)
				? FileExtensions.Filters(kind)
				: new[] { _fileExt };
			var selection = FileBrowser.OpenFiles(_lastPath, "Import", true, fileExtensions);

			if (selection == null || selection.Length == 0)
			{
				return;
			}

			_isImporting = true;
			// Saved so the finally block restores the prior state, for example staying disabled in
			// Lite, instead of forcing it to true.
			var buttonInteractable = button.interactable;
			button.interactable = false;
			var rejections = new List<PackageRejection>();

			try
			{
				// Drops missing paths, removes case-insensitive duplicates, then sorts ordinally
				// so files are processed in a stable order.
				var files = selection
					.Where(File.Exists)
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.OrderBy(path => path, StringComparer.Ordinal)
					.ToArray();
				var stagedFiles = new List<(string SourcePath, string DestinationPath)>();

				foreach (var file in files)
				{
					try
					{
						if (PackageFormatUtility.TryFromPath(file, out _))
						{
							var admission = PackageAdmissionService.Admit(file);

							if (!admission.IsSuccess)
							{
								rejections.Add(new PackageRejection(file, admission));
								await Task.Yield();
								continue;
							}
						}

						var preview = await AssetLoader.LoadPreview(file);

						if (preview == null)
						{
							LogUtility.LogWarning($"Failed to load Preview at path {file}");
							rejections.Add(new PackageRejection(file, "Preview could not be loaded."));
						}
						else
						{
							// A file of a known kind is renamed to that kind's current extension,
							// so the destination becomes the Guid plus that extension; an unknown
							// extension is kept as is.
							var extension = FileExtensions.TryGetKind(Path.GetExtension(file), out kind)
								? FileExtensions.Current(kind)
								: Path.GetExtension(file);
							var fileName = $"{preview.Metadata.Guid}{extension}";

							stagedFiles.Add((file, Path.Combine(_browser.CustomPath, fileName)));
						}
					}
					catch (Exception exception)
					{
						LogUtility.LogException(exception);
						rejections.Add(new PackageRejection(file, "The file could not be prepared for import."));
					}

					// Yields after each file so other main-thread work can run during long
					// imports.
					await Task.Yield();
				}

				// With nothing staged there is nothing to copy; the finally block still reports
				// the rejections.
				if (stagedFiles.Count == 0)
				{
					return;
				}

				try
				{
					Directory.CreateDirectory(_browser.CustomPath);
				}
				catch (Exception exception)
				{
					LogUtility.LogException(exception);

					foreach (var file in stagedFiles)
					{
						rejections.Add(new PackageRejection(
							file.SourcePath,
							"The destination folder could not be created."));
					}

					return;
				}

				string lastImportedPath = null;

				foreach (var file in stagedFiles)
				{
					try
					{
						File.Copy(file.SourcePath, file.DestinationPath, true);
						// Tracks the last successful source, so the next dialog opens in that
						// file's folder.
						lastImportedPath = file.SourcePath;
					}
					catch (Exception exception)
					{
						LogUtility.LogException(exception);
						rejections.Add(new PackageRejection(
							file.SourcePath,
							"The file could not be copied to the destination folder."));
					}
				}

				if (lastImportedPath == null)
				{
					return;
				}

				_lastPath = Path.GetDirectoryName(lastImportedPath);
				_browser.PopulateBrowser(_browser.CustomPath);
			}
			finally
			{
				_isImporting = false;

				if (button != null)
				{
					button.interactable = buttonInteractable;
				}

				PackageRejectionReporter.Report("Some files couldn't be imported", rejections, true);
			}
		}
	}
}
