/*
 * Dragging this element moves a separate RectTransform. OnBeginDrag records how far the pointer
 * sits from the target's center in the target's parent space, and OnDrag passes the pointer
 * position minus that offset to UIHelper.Move, so the grabbed point stays under the cursor. The
 * canvas for those conversions comes from the target's parents, found in Awake and again whenever
 * this object's parent changes.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI
{
	//	Attach this to an element that can be dragged to reposition a different element.
	[DisallowMultipleComponent]
	public class DragPositioner : UIBehaviour, IBeginDragHandler, IDragHandler
	{
		#region Fields
		/// <summary>
		/// Empty by default, so every drag is ignored until buttons are added in the inspector.
		/// </summary>
		[SerializeField] private List<PointerEventData.InputButton> dragButtons = new List<PointerEventData.InputButton>();
		[SerializeField] private RectTransform repositionTarget;

		private Canvas canvas;
		private Vector2 dragOffset;
		private bool isDragging;
		#endregion Fields

		#region Properties
		public RectTransform RepositionTarget => repositionTarget;
		#endregion Properties

		#region UIBehaviour Overrides
		protected override void Awake()
		{
			base.Awake();
			GetCanvas();
			Check.Dependency(this, repositionTarget);
		}
		protected override void OnTransformParentChanged()
		{
			base.OnTransformParentChanged();
			GetCanvas();
		}
		#endregion UIBehaviour Overrides

		#region Private Methods
		public void OnBeginDrag(PointerEventData eventData)
		{
			if (!dragButtons.Contains(eventData.button))
				return;

			var dragPositionInParentSpace = UIHelper.ScreenPointToPointInParentSpace(repositionTarget, canvas, eventData);
			var repositionPositionInParentSpace = UIHelper.GetParentSpaceRect(repositionTarget).center;

			// For example, a pointer at (120, 50) over a center at (100, 40) gives an offset of
			// (20, 10); dragging to (150, 60) then sends (130, 50) to UIHelper.Move.
			dragOffset = dragPositionInParentSpace - repositionPositionInParentSpace;
		}
		public void OnDrag(PointerEventData eventData)
		{
			if (!dragButtons.Contains(eventData.button))
				return;

			var dragPositionInParentSpace = UIHelper.ScreenPointToPointInParentSpace(repositionTarget, canvas, eventData);

			UIHelper.Move(repositionTarget, dragPositionInParentSpace - dragOffset);
		}
		private void GetCanvas()
		{
			// Without a target the cached canvas is left unchanged.
			if (!repositionTarget)
				return;

			canvas = repositionTarget.GetComponentInParent<Canvas>();
		}
		#endregion Private Methods
	}
}
