/*
 * Forwards begin, drag and end drag events from this object to handlers higher in the hierarchy,
 * dropping drags made with a button not in dragButtons. Start chooses the targets once, so a later
 * change of parent keeps the old ones. When the nearest ancestor pass-through sits on the same
 * object as the nearest ancestor drag handler, events go through that pass-through so its own
 * button filter applies too.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Utilities.UI
{
	public class DragInputPassThrough : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
	{
		/// <summary>
		/// Defaults to middle and right, so a left-button drag is not forwarded.
		/// </summary>
		[SerializeField] private List<PointerEventData.InputButton> dragButtons = new List<PointerEventData.InputButton>
		{
			PointerEventData.InputButton.Middle,
			PointerEventData.InputButton.Right
		};

		private IBeginDragHandler beginTarget;
		private IDragHandler dragTarget;
		private IEndDragHandler endTarget;

		private void Start()
		{
			if (!transform.parent)
				return;

			// Searches begin at the parent because this component implements the drag interfaces
			// itself and would otherwise find itself.
			var inputPassThrough = transform.parent.GetComponentInParent<DragInputPassThrough>();
			var nearestHandler = transform.parent.GetComponentInParent<IDragHandler>() as Component;

			if (inputPassThrough && nearestHandler && inputPassThrough.gameObject == nearestHandler.gameObject)
			{
				//	other scripts wrap this script, so we need to get it as a layer between
				beginTarget = inputPassThrough;
				dragTarget = inputPassThrough;
				endTarget = inputPassThrough;
			}
			else
			{
				//	some scripts are not wrapped this script, get the interface targets directly
				beginTarget = transform.parent.GetComponentInParent<IBeginDragHandler>();
				dragTarget = transform.parent.GetComponentInParent<IDragHandler>();
				endTarget = transform.parent.GetComponentInParent<IEndDragHandler>();
			}
		}

		public void OnBeginDrag(PointerEventData eventData)
		{
			if (!dragButtons.Contains(eventData.button))
				return;

			beginTarget?.OnBeginDrag(eventData);
		}

		public void OnDrag(PointerEventData eventData)
		{
			if (!dragButtons.Contains(eventData.button))
				return;

			dragTarget?.OnDrag(eventData);
		}

		public void OnEndDrag(PointerEventData eventData)
		{
			if (!dragButtons.Contains(eventData.button))
				return;

			endTarget?.OnEndDrag(eventData);
		}
	}
}
