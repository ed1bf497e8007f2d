using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Framework.Windowing.Generic;
using ValdeDor.Common.Utilities.UI;
using UnityEngine;

namespace ValdeDor.Common.Framework.Windowing.Utilities.Unity
{
	public static class PanelInstanceRetriever
	{
		/// <summary>
		/// Filled once, from the static constructor, with every PanelMetadata prefab under
		/// Resources/Panels; a duplicate RealName keeps the last one found.
		/// </summary>
		private static Dictionary<string, GameObject> panelNameToInstance = new();

		static PanelInstanceRetriever()
		{
			LoadPanelPrefabs();
		}

		private static void LoadPanelPrefabs()
		{
			var metadata = Resources.LoadAll<PanelMetadata>("Panels")?.ToList();
			LoadAssetsFromCollection(metadata);
		}

		private static void LoadAssetsFromCollection(IEnumerable<PanelMetadata> metadata)
		{
			foreach (var data in metadata)
			{
				panelNameToInstance[data.RealName] = data.gameObject;
			}
		}

		public static GameObject GetPanelPrefabWithName(string tabName, Transform viewport)
		{
			// First see if our panels dictionary contains the prefab, and if so, return it.
			if (panelNameToInstance.TryGetValue(tabName, out GameObject go))
			{
				return Object.Instantiate(go, viewport.transform);
			}

			// If we don't find it, we'll create a blank panel and return it - this way we don't error out.
			Debug.LogError($"Could not find panel with name {tabName}. Ensure that the prefab has the PanelMetadata " +
			               $"component and that its RealName is set appropriately.");
			
			// An unknown name yields an empty placeholder that fills the parent, so layout
			// building continues.
			GameObject panelPrefab =
				new GameObject($"{tabName}-NOT-FOUND", new System.Type[] {typeof(RectTransform)});
			panelPrefab.transform.ReparentTransformAndResetPosition(viewport);
			panelPrefab.FillParentWithRect();
			return panelPrefab;
		}
	}
}
