/*
 * Copies a Canvas's render mode, pixel-perfect flag, sorting order and layer, target display,
 * extra shader channels and vertex-colour gamma flag, and Load writes the same values back. Both
 * methods cast with as, so the component passed in must be a Canvas.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data
{
	[Serializable]
	public class CanvasSettings : IComponentSettings
	{
		/// <summary>
		/// Each field holds the Canvas property of the same name, and SortingLayerID keeps the
		/// numeric layer id rather than the layer name.
		/// </summary>
		public RenderMode RenderMode;
		public bool PixelPerfect;
		public int SortingOrder;
		public int TargetDisplay;
		public AdditionalCanvasShaderChannels AdditionalShaderChannels;
		public bool VertexColorAlwaysGammaSpace;
		public int SortingLayerID;

        public Type Type => typeof(Canvas);

        public void Save(Component comp)
		{
			var canv = comp as Canvas;
			RenderMode = canv.renderMode;
			PixelPerfect = canv.pixelPerfect;
			SortingOrder = canv.sortingOrder;
			TargetDisplay = canv.targetDisplay;
			AdditionalShaderChannels = canv.additionalShaderChannels;
			VertexColorAlwaysGammaSpace = canv.vertexColorAlwaysGammaSpace;
			SortingLayerID = canv.sortingLayerID;
		}
		public void Load(Component comp)
		{
			(comp as Canvas).renderMode = RenderMode;
			(comp as Canvas).pixelPerfect = PixelPerfect;
			(comp as Canvas).sortingOrder = SortingOrder;
			(comp as Canvas).targetDisplay = TargetDisplay;
			(comp as Canvas).additionalShaderChannels = AdditionalShaderChannels;
			(comp as Canvas).vertexColorAlwaysGammaSpace = VertexColorAlwaysGammaSpace;
			(comp as Canvas).sortingLayerID = SortingLayerID;
		}
	}
}
