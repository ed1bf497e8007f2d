/*
 * Drives the control named by an input action's first binding from pointer presses on this
 * element, sending onValue on pointer down and 0 on pointer up.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.OnScreen;

namespace ValdeDor.Common.Utilities.UI
{
	// an on-screen button that requires an OnScreenStick be set to the same input action
	public class InputActionOnScreenButton : OnScreenControl, IPointerDownHandler, IPointerUpHandler
	{
		[SerializeField] private InputActionReference actionReference;
		[SerializeField] private float onValue = 1.0f;

		protected override string controlPathInternal { get; set; }

		protected override void OnEnable()
		{
			// Set before base.OnEnable, which sets up the on-screen control from this path; an
			// action with no bindings gives an empty path.
			controlPathInternal = actionReference.action.bindings.Count > 0 ?
				actionReference.action.bindings[0].effectivePath :
				string.Empty;
			base.OnEnable();
		}

		#region Interface Methods
		public void OnPointerUp(PointerEventData eventData)
		{
			SendValueToControl(0.0f);
		}
		public void OnPointerDown(PointerEventData eventData)
		{
			SendValueToControl(onValue);
		}
		#endregion Interface Methods
	}
}
