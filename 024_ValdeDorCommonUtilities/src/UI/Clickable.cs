/*
 * Relays a pointer click on this UI element to two kinds of listener: code subscribed to Clicked,
 * which gets the pointer data, and then the UnityEvent wired in the inspector.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Utilities.UI
{
	[RequireComponent(typeof(RectTransform))]
	public class Clickable : UIBehaviour, IPointerClickHandler
	{
		public event System.EventHandler<PointerEventArgs> Clicked;

		[SerializeField] private UnityEvent clicked = new UnityEvent();

		protected override void Awake()
		{
			base.Awake();
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			Clicked?.Invoke(this, new PointerEventArgs(eventData));
			clicked?.Invoke();
		}
	}
}
