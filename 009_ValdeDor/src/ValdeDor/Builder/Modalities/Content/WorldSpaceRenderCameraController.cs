using ValdeDor.Common.Utilities.UI;
using UnityEngine;

namespace ValdeDor.Builder.Modalities.Content
{
	/**
	 * Apply this script on a camera with the "Output Mode" parameter set to "display" to dynamically and automatically scale /
	 * zoom the output to a defined size in the world space.
	 */
	[RequireComponent(typeof(Camera))]
	public class WorldSpaceRenderCameraController : MonoBehaviour
	{
		/**
		 * The amount of Unity Unit (UU) above the Target you want your camera to be at.
		 */
		public float distance = 0.2f;

		/**
		 * The Target is the UI Element you want to apply the zoom to.
		 */
		public RectTransform target;

		private Camera cam;

		public Camera Camera => cam;

		private void Awake()
		{
			cam                     = GetComponent<Camera>();
			// Clip planes run from 0 to 1, so content beyond one unit from the camera is cut;
			// distance must stay below the far plane.
			cam.orthographic        = true;
			cam.nearClipPlane       = 0.0f; // Change these if another script moves the camera too
			cam.farClipPlane        = 1.0f; // Change these if another script moves the camera too
		}

		private void Update()
		{
			if (target == null)
			{
				return;
			}

			// Aspect is width over height of the target rect, and orthographic size is half its
			// height, so the view frames the rect exactly; a 4 by 2 rect gives aspect 2 and size
			// 1.
			var parallelogram = new Parallelogram(target);
			cam.aspect            = parallelogram.rightLength / parallelogram.upLength;
			cam.orthographicSize  = parallelogram.upLength / 2;
			target.GetPositionAndRotation(out var position, out var rotation);
			// Rotation times back places the camera behind the target's facing by the given
			// distance, looking along the target's forward.
			var posOffset = rotation * Vector3.back * distance;
			transform.SetPositionAndRotation(position + posOffset, rotation);
		}
	}
}
