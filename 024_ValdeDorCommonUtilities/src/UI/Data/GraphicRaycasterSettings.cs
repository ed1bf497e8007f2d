using System;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
	[Serializable]
	public class GraphicRaycasterSettings : IComponentSettings
	{
		public LayerMask BlockingMask;
		/// <summary>
		/// Private, so JSON serializers using public fields only skip it and the blocking setting
		/// may load as its default.
		/// </summary>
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
