using System;
using System.Collections;
using System.IO;
using ValdeDor.Common.Framework.Windowing.Elements;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.Files;
using ValdeDor.Common.Utilities.UI;
using UnityEngine;

namespace ValdeDor.Common.Framework.Windowing.Utilities.Unity
{
	/// <summary>
	/// Loads the layout saved last at start, saves the current one on quit, and handles reset, save
	/// and open requests from the event system.
	/// </summary>
	public class LayoutManager : MonoBehaviour
	{
		public static Action OnLayoutDisabled;
		
		protected const string PlayerPrefsLastLayoutKey = "LastLayoutPath";
		protected const string LayoutDirectoryName = "Layouts";
		private Window _currentLayout;
		private string _currentLoadedLayoutPath;
		
		/// <summary>
		/// Returns the filename of the default layout json. Child classes may override this to use another file.
		/// The file is looked up in the directory returned by GetDefaultLayoutDirectory().
		/// </summary>
		/// <returns>The filename of the default layout json entity</returns>
		protected virtual string GetDefaultLayoutFileName()
		{
			return "Default.json";
		}

		private string GetTempLayoutName()
		{
			return ".PreviousLayoutOnClose.json";
		}
		
		protected virtual string GetDefaultLayoutDirectory()
		{
			return Path.Combine(Application.persistentDataPath, LayoutDirectoryName);
		}
		
		protected string GetDefaultLayoutPath()
		{
			return Path.Combine(GetDefaultLayoutDirectory(), GetDefaultLayoutFileName());
		}

		private EventListenerResponder _resetResponder, _saveResponder, _openResponder;

		protected virtual IEnumerator Start()
		{
			EventManager.AddListener(CommonEventCatalog.ResetLayout, _resetResponder = new EventListenerResponder
			{
				ActionOnSuccess = _ =>
				{
					ResetLayoutToDefault();
					_currentLoadedLayoutPath = null;
				}
			});
			EventManager.AddListener(CommonEventCatalog.SaveLayout, _saveResponder = new EventListenerResponder
			{
				ActionOnSuccess = OnSaveLayoutRequested
			});
			EventManager.AddListener(CommonEventCatalog.OpenLayoutDialog, _openResponder = new EventListenerResponder
			{
				ActionOnSuccess = OnOpenLayoutRequested
			});

			// The key stays unset until a load or save succeeds, so the first run uses the default
			// file.
			string path = PlayerPrefs.GetString(PlayerPrefsLastLayoutKey);
			if (string.IsNullOrEmpty(path))
			{
				Debug.Log($"[Layout] Loading default layout.");
				path = GetDefaultLayoutPath();
			}
			yield return LoadLayout(path, transform);
		}

		// The listeners outlive the scene otherwise, and a later scene's requests would reach this destroyed manager.
		private void OnDestroy()
		{
			EventManager.RemoveListener(CommonEventCatalog.ResetLayout, _resetResponder);
			EventManager.RemoveListener(CommonEventCatalog.SaveLayout, _saveResponder);
			EventManager.RemoveListener(CommonEventCatalog.OpenLayoutDialog, _openResponder);
		}

		private void OnSaveLayoutRequested(object o)
		{
			// If the object is a string, the path was explicitly given.
			if (o is not string path)
			{ 
				// If the object is null, a path needs to be specified. We'll open a file dialog.
				if (o is not null)
				{
					return;
				}
				
				// The quit-time temp layout lives in the app folder, so a save dialog never opens
				// beside it.
				string directoryToUse = _currentLoadedLayoutPath is null || Path.GetFileName(_currentLoadedLayoutPath) == GetTempLayoutName()
					? GetDefaultLayoutDirectory()
					: Path.GetDirectoryName(_currentLoadedLayoutPath);
				path = SaveFileDialogAtPath(directoryToUse);
			}
			
			SaveLayoutAsJson(path);
		}

		private string SaveFileDialogAtPath(string path)
		{
			// The dialog needs an absolute directory; otherwise the app's layout folder is created
			// and used.
			if (!Path.IsPathFullyQualified(path))
			{
				path = Path.Combine(Application.persistentDataPath, LayoutDirectoryName);
				Directory.CreateDirectory(path);
			}
			
			path = FileBrowser.SaveFile(path, "Save Layout", "CustomLayout", "json");
			return path;
		}

		private void SaveLayoutAsJson(string path)
		{
			// Nothing loaded yet means nothing to save; a cancelled dialog gives an empty path and
			// is ignored too.
			if (_currentLayout is null)
			{
				Debug.LogWarning($"[Layout Manager] Can't save a layout with a null window.");
				return;
			}
			
			if (string.IsNullOrEmpty(path))
			{
				return;
			}

			// For windows, appending our own name to C:\ will never work, which is why this is necessary.
			DirectoryInfo dir = new FileInfo(path).Directory;
			if (!dir.Exists)
			{
				dir.Create();
			}
			
			string json = JsonHelper.ToJson(_currentLayout);
			File.WriteAllText(path, json);
				
			// The saved file is reopened at next start.
			PlayerPrefs.SetString(PlayerPrefsLastLayoutKey, path);
			_currentLoadedLayoutPath = path;
		}
		
		// HAS to be OnApplicationQuit and not OnApplicationPause, which will not work or crash the app (because it's
		// getting paused, not closed).
		private void OnApplicationQuit()
		{
			// Runs through SaveLayoutAsJson, so the quit-time copy also becomes the remembered
			// last layout.
			string path = Path.Combine(Path.Combine(Application.persistentDataPath, LayoutDirectoryName),
				GetTempLayoutName());
			SaveLayoutAsJson(path);
		}

		public void OnOpenLayoutRequested(object o)
		{
			if (o is not string path)
			{
				// Without an explicit path, the file browser opens in the folder of the layout
				// loaded now.
				path = _currentLoadedLayoutPath;
				
				// When saving a layout / opening a layout from the context menu, we need to ensure that we're not storing
				// in the local app folder, which we don't permit users to access / open / modify.
				if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path))
				{
					path = Path.Combine(Application.persistentDataPath, LayoutDirectoryName);
					Directory.CreateDirectory(path);
				}
				string[] paths = FileBrowser.OpenFiles(Path.GetDirectoryName(path), "Open Layout", false,
					new[] { "json" });
				// A cancelled dialog leaves the current layout untouched.
				if (paths is null || paths.Length == 0 || string.IsNullOrEmpty(paths[0]))
				{
					return;
				}
				path = paths[0];
			}
			StartCoroutine(LoadLayoutAndFireEvent(path));
		}

		/// <summary>
		/// Looks on disk first, then in Resources. A missing file falls back to the default path
		/// once; a missing default just stops with the current layout kept.
		/// </summary>
		public IEnumerator LoadLayout(string path, Transform parent)
		{
			string json = string.Empty;
			
			// Read layout json
			if (File.Exists(path))
			{
				json = File.ReadAllText(path);
			}
			else
			{
				var resource = Resources.Load<TextAsset>(path);
				if (resource != null)
				{
					json = resource.text;
				}
				else
				{
					string defaultPath = GetDefaultLayoutPath();
					if (path != defaultPath)
					{
						yield return LoadLayout(GetDefaultLayoutPath(), parent);
						yield break;
					}
				}
			}

			if (string.IsNullOrEmpty(json))
			{
				yield break;
			}

			yield return LoadLayoutFromJson(json, path, parent);
		}

		protected virtual IEnumerator LoadLayoutFromJson(string layoutJson, string pathToJson, Transform parent)
		{
			// Kept so the old layout stays on screen until the new one is built, and is removed
			// only then.
			var formerLayout = _currentLayout;
			_currentLayout = null;
			// The JsonUtility class needs to be called from the main thread (it uses Unity methods under the hood).
			yield return new WaitUntil(() =>
			{
				_currentLayout = JsonHelper.FromJson<Window>(layoutJson);
				return true;
			});
			
			// Note that if our layout is somehow null (maybe our json is faulty), we'll just leave the original
			// layout in place and rely on the already loaded layout.
			if (_currentLayout is null)
			{
				Debug.LogError("[Layout Manager] Failed to load last layout successfully. Attempting to load default layout.");
				// The layout on screen stays the current one, so it can still be saved or replaced.
				_currentLayout = formerLayout;
				
				string defaultPath = GetDefaultLayoutPath();
				// The check stops a broken default file from retrying itself forever.
				if (pathToJson != defaultPath)
				{
					yield return LoadLayout(GetDefaultLayoutPath(), parent);
				}
				
				yield break;
			}
			
			// The old instance is disabled before the new one is built and destroyed only
			// afterwards.
			formerLayout?.Instance.Disable();
			OnLayoutDisabled?.Invoke();
			_currentLayout.CreateObjectInstance("Window", parent);
			UnityUtilities.FillParentWithRect(_currentLayout.Instance.Self);
			formerLayout?.DestroyInstance();

			// Only a layout that loaded is remembered for the next start.
			PlayerPrefs.SetString(PlayerPrefsLastLayoutKey, pathToJson);
			_currentLoadedLayoutPath = pathToJson;
		}
		
		public void ResetLayoutToDefault()
		{
			if (AutoScaleFactor.Instance != null)
			{
                LogUtility.Log();
				// A reset also returns UI scaling to 1.
				AutoScaleFactor.Instance.ScaleFactor = 1.0f;
			}
			
			StartCoroutine(LoadLayoutAndFireEvent(GetDefaultLayoutPath()));
		}
		
		private IEnumerator LoadLayoutAndFireEvent(string path)
		{
			yield return LoadLayout(path, transform);
			// Fired after the load finishes, including a fallback or failed load.
			EventManager.TriggerEvent(CommonEventCatalog.OnReloadLayoutComplete, null);
		}
	}
}
