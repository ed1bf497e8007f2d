/*
 * Scales a UI element with the scroll wheel and moves a second element so the point under the
 * cursor stays put. Awake adds an invisible graphic when none exists, so the object can receive
 * scroll events.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Utilities.UI
{
	//	Use this script to scale a UI element using the mouse scroll
	[DisallowMultipleComponent]
	public class ScrollScaler : UIBehaviour, IScrollHandler
	{
		[SerializeField] private float _scaleSpeed = 0.03f;
		[SerializeField] private Vector2 _scaleRange = new Vector2(0.1f, 2.0f);
		[SerializeField] private RectTransform _scaleTarget;
		[SerializeField] private RectTransform _repositionTarget;
		private Canvas _canvas;
		
		protected override void Awake()
		{
			base.Awake();
			GetCanvas();
			
			if (!GetComponent<UnityEngine.UI.Graphic>())
				gameObject.AddComponent<ClickableNonDrawingGraphic>();
		}
		protected override void OnTransformParentChanged()
		{
			base.OnTransformParentChanged();
			GetCanvas();
		}

		public void OnScroll(PointerEventData eventData)
		{
			var dragPositionInParentSpace = UIHelper.ScreenPointToPointInParentSpace(_repositionTarget, _canvas, eventData);

			var scroll = eventData.scrollDelta.y * _scaleSpeed;

			// The x scale stands for the current size and the result is written to all three axes.
			var currentScale = _scaleTarget.localScale.x;

			currentScale += scroll;

			// For example, at 1.99 with speed 0.03, one scroll step up gives 2.02, clamped to 2.0.
			currentScale = Mathf.Clamp(currentScale, _scaleRange.x, _scaleRange.y);

			_scaleTarget.localScale = Vector3.one * currentScale;

			//	reposition to keep the drag point in the same relative coordinates
			var scaledPositionInParentSpace = UIHelper.ScreenPointToPointInParentSpace(_repositionTarget, _canvas, eventData);

			// The pointer's parent-space position before and after scaling differs by the shift
			// the scaling caused; adding it to the center, e.g. (10,0) then (12,0) around (0,0),
			// sends (2,0) to UIHelper.Move.
			var repositionPositionInParentSpace = UIHelper.GetParentSpaceRect(_repositionTarget).center;

			UIHelper.Move(_repositionTarget, repositionPositionInParentSpace + (scaledPositionInParentSpace - dragPositionInParentSpace));
		}
		private void GetCanvas()
		{
			_canvas = _repositionTarget.GetComponentInParent<Canvas>();
		}
	}
}
