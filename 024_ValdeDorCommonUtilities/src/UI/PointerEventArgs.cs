/*
 * Carries pointer data with C# events; the settable property lets one instance be reused.
 */
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Utilities.UI
{
	public class PointerEventArgs : System.EventArgs
	{
		public PointerEventData EventData { get; set; }

		public PointerEventArgs() { }
		public PointerEventArgs(PointerEventData eventData)
		{
			EventData = eventData;
		}
	}
}
