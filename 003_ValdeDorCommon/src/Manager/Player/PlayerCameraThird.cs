/*
 * Orbits a camera around the loaded player, driven by look and scroll input actions. Awake hooks
 * input callbacks that store a normalized look vector and a clamped target distance. Each
 * LateUpdate first eases the current distance toward that target and then positions the camera.
 * Positioning smooths the focus point and applies either manual rotation or, once manual input has
 * been idle for alignDelay, an automatic yaw that follows the focus's horizontal movement. A box
 * cast then pulls the camera in front of any obstruction between the player and the camera.
 * OnDestroy removes the input callbacks.
 */
using ValdeDor.Common.Manager.State;
using UnityEngine;
using UnityEngine.InputSystem;

#pragma warning disable CA1822

namespace ValdeDor.Common.Manager.Player
{
	public class PlayerCameraThird : MonoBehaviour 
	{
		#region InitSerialized

		[SerializeField] private UnityEngine.InputSystem.InputActionReference lookActionReference;
		[SerializeField] private InputActionReference scrollActionReference;
		[SerializeField] private Camera regularCamera;
		
		[Range(2f, 20f)]
		[SerializeField] private float distance = 5f;
		[SerializeField] private float _scrollSpeed;
		[SerializeField] private float _distanceMin = 2f;
		[SerializeField] private float _distanceMax = 10f;
		[SerializeField] private float _distanceLerpSpeed;
		
		[Min(0f)]
		[SerializeField] private float focusRadius = 5f;
		[Range(0f, 1f)]
		[SerializeField] private float focusCentering = 0.75f;
		[Range(1f, 360f)]
		[SerializeField] private float rotationSpeed = 90f;
		[Range(-89f, 89f)]
		[SerializeField] private float minVerticalAngle = -45f;
		[Range(-89f, 89f)]
		[SerializeField] private float maxVerticalAngle = 45f;
		[Min(0f)]
		[SerializeField] private float alignDelay = 5f;
		[Range(0f, 90f)]
		[SerializeField] private float alignSmoothRange = 45f;
		[SerializeField] private LayerMask obstructionMask = -1;

		#endregion
		
		readonly Vector3 focusOffset = new(0f, .75f, 0f);
		/// <summary>
		/// With no loaded player the focus is just the offset itself, a point above the world
		/// origin.
		/// </summary>
		private Vector3 focus => StateManager.Instance.Assets.LoadedPlayer == null ? focusOffset : StateManager.Instance.Assets.LoadedPlayer.Actor.transform.position + focusOffset;
		private Vector3 focusPoint, previousFocusPoint;
		float lastManualRotationTime;
		/// <summary>
		/// x is pitch and y is yaw, in degrees.
		/// </summary>
		Vector2 orbitAngles = new(45f, 0f);
		private Vector2 _input;
		private Manager.Event.EventListenerResponder _modelChangeResponder;
		/// <summary>
		/// Half-size of the near-plane rectangle, flat in z. For example, near 0.3 and fov 60 give
		/// y = 0.3 * tan(30°) ≈ 0.173, and with aspect 16/9, x ≈ 0.308.
		/// </summary>
		private Vector3 CameraHalfExtends {
			get {
				Vector3 halfExtends;
				halfExtends.y =
					regularCamera.nearClipPlane *
					Mathf.Tan(0.5f * Mathf.Deg2Rad * regularCamera.fieldOfView);
				halfExtends.x = halfExtends.y * regularCamera.aspect;
				halfExtends.z = 0f;
				return halfExtends;
			}
		}

		private void Awake() {
			if (regularCamera == null)
			{
				regularCamera = GetComponent<Camera>();
			}
			previousFocusPoint = new Vector3();
			focusPoint = focus;
            transform.localRotation = Quaternion.Euler(orbitAngles);
            // Canceled also routes to UpdateInput, so releasing the stick writes a zero vector and
            // rotation stops.
            lookActionReference.action.performed += UpdateInput;
            lookActionReference.action.canceled += UpdateInput;
            scrollActionReference.action.performed += UpdateCameraDistance;
            _targetDistance = distance;
		}

        private void OnDestroy()
        {
            lookActionReference.action.performed -= UpdateInput;
            lookActionReference.action.canceled -= UpdateInput;
            scrollActionReference.action.performed -= UpdateCameraDistance;
		}

        private void UpdateCameraDistance(InputAction.CallbackContext context)
        {
            // The target is derived from the current distance rather than the previous target, and
            // positive scroll shortens it. For example, distance 5, scroll y 120 and speed 0.01
            // give 3.8, clamped to [_distanceMin, _distanceMax].
            _targetDistance = Mathf.Clamp(distance - context.ReadValue<Vector2>().y * _scrollSpeed, _distanceMin, _distanceMax);
        }

        private void UpdateInput(InputAction.CallbackContext context)
        {
            // Normalizing makes turn speed independent of stick magnitude, and a zero vector stays
            // zero.
            _input = context.ReadValue<Vector2>().normalized;
        }

		private void LateUpdate()
		{
			// Distance is eased first so this frame's placement already uses the new value.
			LerpCameraDistance();
			MoveCameraToViewTarget();
		}

		private float _targetDistance;

		private void LerpCameraDistance()
		{
			// Moves at most _distanceLerpSpeed units per second, so with zero speed the distance
			// never changes.
			distance = Mathf.MoveTowards(distance, _targetDistance, _distanceLerpSpeed * Time.deltaTime);
		}

		private void MoveCameraToViewTarget()
		{
			UpdateFocusPoint();
			Quaternion lookRotation;
			// The || short-circuits, so automatic alignment runs only when there was no manual
			// input this frame. If neither rotates, the previous rotation is kept and the angles
			// are not constrained.
			if (ManualRotation() || AutomaticRotation()) {
				ConstrainAngles();
				lookRotation = Quaternion.Euler(orbitAngles);
			}
			else {
				lookRotation = transform.localRotation;
			}
			Vector3 lookDirection = lookRotation * Vector3.forward;
			Vector3 lookPosition = focusPoint - lookDirection * distance;
			// Offset from the camera to the centre of its near plane, so the box cast checks the
			// whole near rectangle.
			Vector3 rectOffset = lookDirection * regularCamera.nearClipPlane;
			Vector3 rectPosition = lookPosition + rectOffset;
			// The cast starts at the unsmoothed focus, so walls between the actual player and the
			// camera are caught.
			Vector3 castFrom = focus;
			Vector3 castLine = rectPosition - castFrom;
			float castDistance = castLine.magnitude;
			Vector3 castDirection = castLine / castDistance;
			if (Physics.BoxCast(castFrom, CameraHalfExtends, castDirection, out RaycastHit hit, lookRotation, castDistance, obstructionMask))
			{
				// On a hit the near rectangle stops at the obstacle, and the camera is moved back
				// by the near-plane offset.
				rectPosition = castFrom + castDirection * hit.distance;
				lookPosition = rectPosition - rectOffset;
			}
			
			transform.SetPositionAndRotation(lookPosition, lookRotation);
		}
		
		private void UpdateFocusPoint()
		{
			previousFocusPoint = focusPoint;
			Vector3 targetPoint = focus;
			// t is the fraction of the old focus point kept. For example, centering 0.75 at dt
			// 0.016 gives t = 0.25^0.016 ≈ 0.978, which closes 75% of the gap per second. Unscaled
			// time keeps centering running while time is scaled.
			if (focusRadius > 0f) {
				float distance = Vector3.Distance(targetPoint, focusPoint);
				float t = 1f;
				if (distance > 0.01f && focusCentering > 0f) {
					t = Mathf.Pow(1f - focusCentering, Time.unscaledDeltaTime);
				}
				if (distance > focusRadius) {
					// Caps lag at focusRadius: a gap of 10 with radius 5 gives t ≤ 0.5, leaving
					// the focus 5 units from the target.
					t = Mathf.Min(t, focusRadius / distance);
				}
				focusPoint = Vector3.Lerp(targetPoint, focusPoint, t);
			}
			else {
				focusPoint = targetPoint;
			}
		}

		private bool ManualRotation() {
			// Vertical stick drives pitch (x) and horizontal stick drives yaw (y).
			Vector2 input = new(_input.y, _input.x);
			const float e = 0.001f;
			if (input.x < -e || input.x > e || input.y < -e || input.y > e) {
				orbitAngles += rotationSpeed * Time.unscaledDeltaTime * input;
				lastManualRotationTime = Time.unscaledTime;
				return true;
			}
			return false;
		}

		private bool AutomaticRotation() {
			// Automatic alignment waits alignDelay seconds after the last manual rotation.
			if (Time.unscaledTime - lastManualRotationTime < alignDelay) {
				return false;
			}

			Vector2 movement = new(
				focusPoint.x - previousFocusPoint.x,
				focusPoint.z - previousFocusPoint.z
			);
			float movementDeltaSqr = movement.sqrMagnitude;
			if (movementDeltaSqr < 0.0001f) {
				return false;
			}

			float headingAngle = GetAngle(movement / Mathf.Sqrt(movementDeltaSqr));
			float deltaAbs = Mathf.Abs(Mathf.DeltaAngle(orbitAngles.y, headingAngle));
			// Using the squared frame movement as a cap makes slow movement turn the camera
			// slowly.
			float rotationChange = rotationSpeed * Mathf.Min(Time.unscaledDeltaTime, movementDeltaSqr);
			// Near the heading, or near its opposite, the step shrinks linearly. For example, with
			// a range of 45 a delta of 15 gives one third of the step, and a delta of 170 gives
			// 10/45 of it.
			if (deltaAbs < alignSmoothRange) {
				rotationChange *= deltaAbs / alignSmoothRange;
			}
			else if (180f - deltaAbs < alignSmoothRange) {
				rotationChange *= (180f - deltaAbs) / alignSmoothRange;
			}
			orbitAngles.y = Mathf.MoveTowardsAngle(orbitAngles.y, headingAngle, rotationChange);

			return true;
		}

		private void ConstrainAngles() {
			orbitAngles.x =
				Mathf.Clamp(orbitAngles.x, minVerticalAngle, maxVerticalAngle);

			// Wraps yaw into [0, 360) with a single add or subtract.
			if (orbitAngles.y < 0f) {
				orbitAngles.y += 360f;
			}
			else if (orbitAngles.y >= 360f) {
				orbitAngles.y -= 360f;
			}
		}
		
		/// <summary>
		/// Converts a unit XZ direction into a clockwise angle from +Z. For example, (0,1) gives 0,
		/// (1,0) gives 90 and (-1,0) gives 270.
		/// </summary>
		static float GetAngle(Vector2 direction) {
			float angle = Mathf.Acos(direction.y) * Mathf.Rad2Deg;
			return direction.x < 0f ? 360f - angle : angle;
		}

	}

}
