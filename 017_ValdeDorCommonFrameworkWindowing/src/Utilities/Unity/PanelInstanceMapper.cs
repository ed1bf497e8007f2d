/*
 * An editor-created asset, made from the Layout menu, that holds pairs of string keys and
 * GameObjects.
 */
using UnityEngine;

namespace ValdeDor.Common.Framework.Windowing.Utilities.Unity
{
	[CreateAssetMenu(menuName = "Layout/Panel Instance Mapper")]
	public class PanelInstanceMapper : ScriptableObject
	{
		[System.Serializable]
		public struct PanelMap
		{
			public string key;
			public GameObject value;
		}

		public PanelMap[] panelsMapped;
	}
}
