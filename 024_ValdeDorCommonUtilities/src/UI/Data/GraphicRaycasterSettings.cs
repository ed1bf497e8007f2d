/*
 * Saves and restores a GraphicRaycaster's blocking mask, its blocking-objects setting and its
 * reversed-graphics flag.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
	[Serializable]
	public class GraphicRaycasterSettings : IComponentSettings
	{
		public LayerMask BlockingMask;
		/// <summary>
		/// The field is private, so SerializeField exposes it to Unity serialization and
		/// JsonProperty exposes it to Json.NET. Without these attributes, neither serializer would
		/// write it.
		/// </summary>
		[SerializeField, JsonProperty]
		private GraphicRaycaster.BlockingObjects _BlockingObjects;
		public bool IgnoreReverse;

		public Type Type => typeof(GraphicRaycaster);

		public void Save(Component component)
		{
			var graphicRaycaster = component as GraphicRaycaster;
			BlockingMask = graphicRaycaster.blockingMask;
			_BlockingObjects = graphicRaycaster.blockingObjects;
			IgnoreReverse = graphicRaycaster.ignoreReversedGraphics;
		}

		public void Load(Component component)
		{
			(component as GraphicRaycaster).blockingMask = BlockingMask;
			(component as GraphicRaycaster).blockingObjects = _BlockingObjects;
			(component as GraphicRaycaster).ignoreReversedGraphics = IgnoreReverse;
		}
	}
}
