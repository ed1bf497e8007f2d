/*
 * Saves and restores the horizontal and vertical fit modes of a ContentSizeFitter. Load writes
 * back exactly the two values that Save captured.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
	[Serializable]
	public class ContentSizeFitterSettings : IComponentSettings
	{
		public ContentSizeFitter.FitMode horizontalFit;
		public ContentSizeFitter.FitMode verticalFit;

        public Type Type => typeof(ContentSizeFitter);

        public void Save(Component comp)
		{
			var vLG = comp as ContentSizeFitter;
			horizontalFit = vLG.horizontalFit;
			verticalFit = vLG.verticalFit;
		}

		public void Load(Component comp)
		{
			(comp as ContentSizeFitter).horizontalFit = horizontalFit;
			(comp as ContentSizeFitter).verticalFit = verticalFit;
		}
	}
}
