using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Utilities.UI
{
	public class ScrollInputPassThrough : MonoBehaviour, IScrollHandler
	{
		private IScrollHandler target;

		private void Start()
		{
			if (!transform.parent)
				return;

			//	other scripts wrap this script, so we need to get it as a layer between
			target = transform.parent.GetComponentInParent<ScrollInputPassThrough>();
			
			//	some scripts are not wrapped this script, get the interface targets directly
			if (target == null)
				target = transform.parent.GetComponentInParent<IScrollHandler>();
		}

		public void OnScroll(PointerEventData eventData)
		{
			target?.OnScroll(eventData);
		}
	}
}
