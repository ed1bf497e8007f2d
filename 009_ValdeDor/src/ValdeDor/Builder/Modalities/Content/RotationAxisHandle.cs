using UnityEngine;

namespace ValdeDor.Builder.Modalities.Content
{
	public class RotationAxisHandle : MonoBehaviour, ITransformHandle
	{
		[SerializeField]
		private TransformHandles handles;

		[SerializeField]
		private Octants octants;

		[SerializeField] private Transform axis;

		[SerializeField]
		private float sensitivity = 0.1f;

		private Camera _camera;
		private Ray handle;
		private Ray startRay;
		private float _startScreenX;
		private float _startScreenRadius;
		private bool _usesHorizontalDrag;
		private const float MIN_SCREEN_RADIUS = 1f;

		[SerializeField]
		private RotationAngleFeedback _angleFeedback;

		public float SnapAngle;

		public TransformHandles Handles => handles;

		public Octants Octants => octants;

		public void StartTransformation(Ray startInput)
		{
			startRay = startInput;
			handle = new Ray(axis.position, axis.forward);
			
			// Use horizontal drag for the Y-axis rotation when a camera is set and the start point
			// projects far enough from the handle centre on screen. Otherwise keep the
			// tangential drag algorithm.
			_usesHorizontalDrag = handles == TransformHandles.RotationY && TryInitializeHorizontalDrag();
			
			this.BeginVisualFeedback();
		}

		public Transformation PerformTransformation(Ray currentInput)
		{
			float displacement;

			if (_usesHorizontalDrag && TryGetHorizontalDragAngle(currentInput, out var horizontalDisplacement))
			{
				displacement = horizontalDisplacement;
			}
			else
			{
				displacement = GetTangentialDragAngle(currentInput);
			}

			// Sensitivity is applied before snapping, so the snap step is in final degrees.
			displacement *= sensitivity;
			if (SnapAngle != 0)
			{
				displacement = Snap(displacement, SnapAngle);
			}

			// The sign flips when the axis faces away from the viewer, so dragging turns the same
			// visible way from either side.
			var invertNormal = Vector3.Dot(handle.direction, -startRay.direction) < 0f;
			displacement *= invertNormal ? -1 : 1;

			if (_angleFeedback != null)
			{
				_angleFeedback.SetAngle(displacement);
			}

			var transformation = Transformation.Identity;
			transformation.rotation = Quaternion.AngleAxis(displacement, handle.direction);
			return transformation;
		}

		public void SetCamera(Camera camera)
		{
			_camera = camera;
		}

		/// <summary>
		/// Calculates the drag displacement of the user along a plane perpendicular to the rotation axis (handle).
		/// Uses the tangential component of the mouse movement to determine rotation amount.
		/// </summary>
		/// <param name="currentInput">Current mouse position ray</param>
		/// <returns>Angular displacement in degrees</returns>
		private float GetTangentialDragAngle(Ray currentInput)
		{
			// plane intersecting the handle
			// this plane spins with the handle
			var plane = new Plane(handle.direction, handle.origin);

			// was the handle clicked on?
			float test = 0f;
			if (TransformHandleUtility.TryRaycast(in plane, in startRay, out var position)
			    && TransformHandleUtility.TryNormalize(position - handle.origin, out var tangentPoint, out var tangentLength))
			{
				var planeOnRay = TransformHandleUtility.PlaneOnRay(new Ray(handle.origin, tangentPoint), -startRay.direction);

				if (TransformHandleUtility.TryRaycast(in planeOnRay, in currentInput, out var offsetRot))
				{
					// Movement along the tangent, divided by the start radius, scales to degrees;
					// moving one radius along the tangent gives 360 before sensitivity.
					test = Vector3.Dot(Vector3.Cross(planeOnRay.normal, tangentPoint), offsetRot - position) / tangentLength * 360f;
				}
			}

			return test;
		}

		private bool TryInitializeHorizontalDrag()
		{
			if (_camera == null)
			{
				return false;
			}

			var rotationPlane = new Plane(handle.direction, handle.origin);
			if (!TransformHandleUtility.TryRaycast(in rotationPlane, in startRay, out var startPoint))
			{
				return false;
			}

			var startScreenPoint = _camera.WorldToScreenPoint(startPoint);
			var centreScreenPoint = _camera.WorldToScreenPoint(handle.origin);
			var screenRadius = Vector2.Distance(startScreenPoint, centreScreenPoint);

			// Starts closer than one pixel to the centre would make the angle blow up, so
			// tangential drag is used instead.
			if (!float.IsFinite(startScreenPoint.x) || !float.IsFinite(screenRadius) || screenRadius < MIN_SCREEN_RADIUS)
			{
				return false;
			}

			_startScreenX = startScreenPoint.x;
			_startScreenRadius = screenRadius;
			return true;
		}

		private bool TryGetHorizontalDragAngle(Ray currentInput, out float angleOffset)
		{
			angleOffset = 0f;

			if (_camera == null)
			{
				return false;
			}

			// Any point on the ray projects to the same screen x, so distance 1 is enough.
			var currentPoint = currentInput.GetPoint(1f);
			var currentScreenX = _camera.WorldToScreenPoint(currentPoint).x;
			if (!float.IsFinite(currentScreenX))
			{
				return false;
			}

			// Moving left by one start radius in pixels gives 360 degrees before sensitivity.
			angleOffset = (_startScreenX - currentScreenX) / _startScreenRadius * 360f;
			return true;
		}

		public void EndVisualFeedback()
		{
			if (_angleFeedback != null)
			{
				_angleFeedback.End();
			}
		}

		public void SetSnappingAppearance(bool isSnapping)
		{
			if (_angleFeedback != null)
			{
				_angleFeedback.SetSnappingAppearance(isSnapping);
			}
		}

		private void BeginVisualFeedback()
		{
			if (_angleFeedback == null)
			{
				return;
			}

			// Match GetTangentialDragAngle(): the interaction angle is measured from the ray hit at
			// StartTransformation(). This relative angle starts at zero and remains contiguous when
			// the drag crosses a coordinate boundary.
			var plane = new Plane(handle.direction, handle.origin);
			if (!TransformHandleUtility.TryRaycast(in plane, in startRay, out var position)
				|| !TransformHandleUtility.TryNormalize(position - handle.origin, out var tangentPoint, out _))
			{
				// Without a hit on the rotation plane there is no start direction, so the wedge is
				// hidden.
				_angleFeedback.End();
				return;
			}

			// Keep the wedge in the gimbal's local rotation plane. The XY plane corresponds to the
			// gimbal's Z axis, so rotating the marker by any axis angle produces the same in-plane
			// angular range rather than a 3D cone around that axis.
			var localTangent = axis.InverseTransformDirection(tangentPoint);
			var planeAngle = Mathf.Atan2(localTangent.y, localTangent.x) * Mathf.Rad2Deg;
			_angleFeedback.Begin(planeAngle);
		}

		private void OnDisable()
		{
			this.EndVisualFeedback();
		}

		/// <summary>
		/// Snaps a point to a grid with specified cell size and origin.
		/// </summary>
		/// <param name="point">Point to snap</param>
		/// <param name="cellSize">Grid cell size</param>
		/// <param name="origin">Grid origin</param>
		/// <returns>Snapped point</returns>
		public static float Snap(float point, float cellSize, float origin = 0)
		{
			// A zero cell size or other non-finite result returns the unsnapped point.
			return ReplaceNonFinite((Mathf.Round((point - origin) / cellSize) * cellSize) + origin, point);
		}

		public static float ReplaceNonFinite(float value, float replacement = 0)
		{
			if (!float.IsFinite(value))
			{
				return replacement;
			}

			return value;
		}
	}
}
