using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI
{
	// an invisible raycast target to use when making a Clickable
	public class ClickableNonDrawingGraphic : Graphic
	{
		#region Graphic Overrides
		public override void SetMaterialDirty() { return; }
		public override void SetVerticesDirty() { return; }
		/// <summary>
		/// Emits no vertices, so the graphic still takes raycasts while drawing nothing.
		/// </summary>
		protected override void OnPopulateMesh(VertexHelper vh)
		{
			vh.Clear();
		}
		#endregion
	}
}
