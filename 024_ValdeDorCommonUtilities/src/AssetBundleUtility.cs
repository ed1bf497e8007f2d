using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Utilities
{
	/// <summary>
	/// Provides helpers for loading and validating platform-specific asset bundles and their prefab assets.
	/// </summary>
	public static class AssetBundleUtility
	{
		/// <summary>
		/// Standard asset-bundle file extension.
		/// </summary>
		public const string AssetBundleExtension = ".assetbundle";

		/// <summary>
		/// Instantiates all actor prefabs contained within a set of asset bundles.
		/// </summary>
		public static void InstantiatePrefabs(IEnumerable<string> filePaths, Transform parent = null, List<GameObject> results = null)
		{
			// Paths lacking the extension or the current platform suffix are skipped without
			// loading.
			foreach (var filePath in filePaths)
			{
				if (!IsValidAssetBundle(filePath))
				{
					continue;
				}

				InstantiatePrefabs(filePath, parent, results);
			}
		}

		/// <summary>
		/// Tolerant variant — silently returns on missing or unloadable bundles;
		/// the caller is expected to handle an empty <paramref name="results"/> list itself.
		/// </summary>
		public static void InstantiatePrefabs(string assetBundlePath, Transform parent = null, List<GameObject> results = null)
		{
			InstantiatePrefabs(assetBundlePath, parent, results, strictRestoration: false);
		}

		/// <summary>
		/// When <paramref name="strictRestoration"/> is set, throws
		/// <see cref="InvalidOperationException"/> when the path is empty, when the bundle is
		/// unloadable, or when no actor prefabs are packaged.
		/// </summary>
		public static void InstantiatePrefabs(
			string                 assetBundlePath,
			Transform              parent,
			List<GameObject>       results,
			bool                   strictRestoration)
		{
			if (string.IsNullOrEmpty(assetBundlePath))
			{
				if (strictRestoration)
					throw new InvalidOperationException(
						"Cannot restore an actor from an empty AssetBundle path.");
				return;
			}

			// A null result means the file could not be read as a bundle.
			var iconBundle = AssetBundle.LoadFromFile(assetBundlePath);
			if (iconBundle == null)
			{
				if (strictRestoration)
					throw new InvalidOperationException(
						$"Failed to load AssetBundle '{assetBundlePath}' during restoration.");
				return;
			}

			// The finally block unloads the bundle even when the strict check throws.
			try
			{
				var assets = iconBundle.LoadAllAssets<GameObject>();
				if (strictRestoration && assets.Length == 0)
					throw new InvalidOperationException(
						$"AssetBundle '{assetBundlePath}' contains no actor prefabs to restore.");

				foreach (var gameObject in assets)
				{
					GameObject instantiatedObject = Object.Instantiate(gameObject, parent, false);

					results?.Add(instantiatedObject);
				}
			}
			finally
			{
				// Passing false keeps the instantiated objects and loaded assets alive while
				// freeing the bundle.
				iconBundle.Unload(false);
			}
		}

		public static void BuildAssetBundle(string destinationDirectory, BonfireBuildTarget buildTarget, GameObject prefab)
		{            
        }

		public static void BuildAssetBundle(string destinationDirectory, BonfireBuildTarget buildTarget, string assetBundleName, params Object[] assets)
		{
			
		}

		/// <summary>
		/// Returns the platform-specific asset-bundle filename suffix expected by runtime validation.
		/// </summary>
		public static string AssetBundleFileEnding()
		{
			// Lowercased target plus extension, for example "standaloneosx.assetbundle".
			return GetCurrentBuildTarget().ToString().ToLower() + AssetBundleExtension;
		}

		/// <summary>
		/// Returns the build target assumed for the current platform.
		/// </summary>
		public static BonfireBuildTarget GetCurrentBuildTarget()
		{
			BonfireBuildTarget result = BonfireBuildTarget.StandaloneOSX;
			
			return result;
		}

		/// <summary>
		/// Indicates whether a file path has both the asset-bundle extension and the current platform suffix.
		/// </summary>
		public static bool IsValidAssetBundle(string filePath)
		{
			// Ordinal, case-sensitive extension check.
			if (!filePath.EndsWith(AssetBundleExtension))
			{
				return false;
			}
            
			BonfireBuildTarget currentBuildTarget = GetCurrentBuildTarget();
			// The platform suffix is compared case-insensitively, so
			// "Door_standaloneosx.assetbundle" passes.
			return Path.GetFileNameWithoutExtension(filePath).EndsWith(currentBuildTarget.ToString(), true, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Formats a consistent validation message for malformed or wrong-platform asset bundles.
		/// </summary>
		public static string ErrorMessage(string filePath)
		{
			return $"The file at path '{filePath}' is not an asset bundle or was not built for the current platform {Application.platform}";
		}

		/// <summary>
		/// Splits an asset-bundle filename into its logical asset name and build target.
		/// </summary>
		public static bool TryDecomposeFileName(string assetBundleFilePath, out string assetName, out BonfireBuildTarget buildTarget)
		{
			assetName = "";
			buildTarget = BonfireBuildTarget.NoTarget;

			// Must at least have both and ending and the underscore
			if (!assetBundleFilePath.EndsWith(AssetBundleExtension))
			{
				return false;
			}

			string fileName = Path.GetFileNameWithoutExtension(assetBundleFilePath);

			// Splits on the last underscore, so asset names may themselves contain underscores. An
			// index of 0 means an empty name and is rejected.
			int lastUnderscoreIndex = fileName.LastIndexOf('_');
			if (lastUnderscoreIndex <= 0)
			{
				return false;
			}
            
			// For "my_door_StandaloneOSX.assetbundle" this gives the name "my_door" and the target
			// text "StandaloneOSX".
			assetName = fileName.Substring(0, lastUnderscoreIndex);

			int targetStringLength = fileName.Length - lastUnderscoreIndex - 1;
			string targetString = fileName.Substring(lastUnderscoreIndex + 1, targetStringLength);

			// Target parsing ignores case. On failure assetName keeps the parsed name while
			// buildTarget stays NoTarget.
			if (!Enum.TryParse(typeof(BonfireBuildTarget), targetString, true, out object tempBuildTarget))
			{
				return false;
			}

			buildTarget = (BonfireBuildTarget) tempBuildTarget;

			return true;
		}

		/// <summary>
		/// Constructs a platform-tagged asset-bundle filename from an asset name and a BonfireBuildTarget.
		/// Format: <paramref name="assetName"/> + "_" + buildTarget.ToString() + AssetBundleExtension
		/// </summary>
		public static string CreateFileName(string assetName, BonfireBuildTarget buildTarget)
		{
			// Inverse of TryDecomposeFileName when the name has the target suffix after the final
			// underscore.
			return assetName + "_" + buildTarget.ToString() + AssetBundleExtension;
		}
	}
}
