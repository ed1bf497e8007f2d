/*
 * Holds helpers for the rotation gizmo. They turn an Axis into a world direction, classify a
 * direction into an Octants flag, and draw a flat wedge that shows how far a rotation has swept.
 * Begin orients and shows the wedge, SetAngle rebuilds its fan mesh in the local XY plane, and End
 * hides it. The wedge owns a mesh created lazily and destroyed with the component. Its snapping
 * look fades the color alpha through a property block in a coroutine, and any running fade is
 * stopped before a new one starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace ValdeDor.Builder.Modalities.Content
{
	public static class AxisExtensions
	{
		/// <summary>
		/// Throws ArgumentOutOfRangeException for any value other than X, Y or Z.
		/// </summary>
		public static Vector3 GetWorldDirection(this Axis axis, Transform transform)
		{
			return axis switch
			{
				Axis.X => transform.right,
				Axis.Y => transform.up,
				Axis.Z => transform.forward,
				_ => throw new ArgumentOutOfRangeException(nameof(axis), axis, null)
			};
		}
	}

	public static class OctantsExtensions
	{
		public static Octants GetLookAtOctant(this Vector3 direction)
		{
			// Mathf.Sign returns 1 for zero, so a zero component counts as positive. For example,
			// (-1, 2, -3) sets bits 1 and 4, giving 5 and the flag 1 << 5 = 32.
			var x = (Mathf.Sign(direction.x) <= 0 ? 1 : 0);
			var y = (Mathf.Sign(direction.y) <= 0 ? 2 : 0);
			var z = (Mathf.Sign(direction.z) <= 0 ? 4 : 0);
			var lookAt = x | y | z;
			return (Octants) (1 << lookAt);
		}
	}

	/// <summary>
	/// Renders a translucent wedge that follows the axis-local angular offset
	/// of a rotation handle while the gizmo is manipulated.
	/// </summary>
	[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
	public sealed class RotationAngleFeedback : MonoBehaviour
	{
		private const int MIN_SEGMENT_COUNT = 3;
		/// <summary>
		/// Sweeps smaller than this, in degrees, clear the mesh.
		/// </summary>
		private const float MIN_VISIBLE_ANGLE = 0.01f;
		private const float SNAPPING_OPACITY = 0.55f;
		private const float OPACITY_FADE_SECONDS = 0.1f;

		private static readonly int COLOR_PROPERTY_ID = Shader.PropertyToID("_Color");

		/// <summary>
		/// Segment count for a 360 degree sweep; shorter sweeps use a proportional share.
		/// </summary>
		[SerializeField, Min(MIN_SEGMENT_COUNT)]
		private int _fullCircleSegmentCount = 64;

		[SerializeField, Min(0.01f)]
		private float _radius = 1f;

		private Mesh _mesh;
		private MeshRenderer _renderer;
		private MaterialPropertyBlock _propertyBlock;
		private Color _normalColor;
		private float _currentOpacity;
		private Coroutine _opacityFade;
		private CancellationTokenSource _opacityFadeCancellation;
		private readonly List<Vector3> _vertices = new List<Vector3>();
		private readonly List<int> _triangles = new List<int>();

		private void Awake()
		{
			EnsureMesh();
		}

		public void Begin(float startAngleDegrees)
		{
			EnsureMesh();
			ResetOpacity();
			transform.localRotation = Quaternion.Euler(0f, 0f, startAngleDegrees);
			gameObject.SetActive(true);
			// A zero angle clears the mesh, so the wedge starts empty.
			SetAngle(0f);
		}

		public void SetAngle(float angleDegrees)
		{
			EnsureMesh();

			if (Mathf.Abs(angleDegrees) < MIN_VISIBLE_ANGLE)
			{
				_mesh.Clear();
				return;
			}

			// Limits the sweep to one full turn in either direction, and the sign sets which way
			// the fan opens.
			var sweep = Mathf.Clamp(angleDegrees, -360f, 360f);
			// For example, 45 degrees with 64 segments gives ceil(8) = 8, and 1 degree gives
			// ceil(0.18) = 1.
			var segmentCount = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(sweep) / 360f * _fullCircleSegmentCount));
			_vertices.Clear();
			_triangles.Clear();
			_vertices.Add(Vector3.zero);

			// Adds segmentCount + 1 rim points after the centre vertex at index 0.
			for (var i = 0; i <= segmentCount; i++)
			{
				var t = i / (float)segmentCount;
				var radians = sweep * t * Mathf.Deg2Rad;
				_vertices.Add(new Vector3(Mathf.Cos(radians) * _radius, Mathf.Sin(radians) * _radius, 0f));
			}

			for (var i = 0; i < segmentCount; i++)
			{
				var first = i + 1;
				var second = i + 2;
				// Each segment is added with both windings, so the wedge shows from either side
				// for positive and negative sweeps.
				_triangles.Add(0);
				_triangles.Add(first);
				_triangles.Add(second);
				_triangles.Add(0);
				_triangles.Add(second);
				_triangles.Add(first);
			}

			_mesh.Clear();
			_mesh.SetVertices(_vertices);
			_mesh.SetTriangles(_triangles, 0);
			_mesh.RecalculateBounds();
		}

		public void End()
		{
			ResetOpacity();

			if (_mesh != null)
			{
				_mesh.Clear();
			}

			gameObject.SetActive(false);
		}

		public void SetSnappingAppearance(bool isSnapping)
		{
			// Coroutines need an active object, so an inactive wedge ignores the request.
			if (!isActiveAndEnabled)
			{
				return;
			}

			EnsureAppearance();
			StopOpacityFade();

			var targetOpacity = isSnapping ? SNAPPING_OPACITY : _normalColor.a;
			if (!Mathf.Approximately(_currentOpacity, targetOpacity))
			{
				_opacityFadeCancellation = new CancellationTokenSource();
				_opacityFade = StartCoroutine(FadeOpacity(targetOpacity, _opacityFadeCancellation.Token));
			}
		}

		private IEnumerator FadeOpacity(float targetOpacity, CancellationToken cancellationToken)
		{
			var startOpacity = _currentOpacity;
			var elapsed = 0f;

			// Unscaled time lets the fade run while the time scale is zero. Lerp clamps past 1, so
			// the last step lands exactly on the target.
			while (!cancellationToken.IsCancellationRequested && elapsed < OPACITY_FADE_SECONDS)
			{
				yield return null;

				if (cancellationToken.IsCancellationRequested)
				{
					yield break;
				}

				elapsed += Time.unscaledDeltaTime;
				ApplyOpacity(Mathf.Lerp(startOpacity, targetOpacity, elapsed / OPACITY_FADE_SECONDS));
			}

			// Clears the fade state once the fade completes.
			_opacityFade = null;
			_opacityFadeCancellation.Dispose();
			_opacityFadeCancellation = null;
		}

		private void EnsureAppearance()
		{
			if (_renderer != null)
			{
				return;
			}

			_renderer = GetComponent<MeshRenderer>();
			_propertyBlock = new MaterialPropertyBlock();
			// Read once from the shared material; changes go through the property block, so the
			// material itself is not altered.
			_normalColor = _renderer.sharedMaterial.GetColor(COLOR_PROPERTY_ID);
			_currentOpacity = _normalColor.a;
		}

		private void ApplyOpacity(float opacity)
		{
			_currentOpacity = opacity;
			var color = _normalColor;
			color.a = opacity;
			// Fetches the existing block first, so other per-renderer overrides are kept.
			_renderer.GetPropertyBlock(_propertyBlock);
			_propertyBlock.SetColor(COLOR_PROPERTY_ID, color);
			_renderer.SetPropertyBlock(_propertyBlock);
		}

		private void StopOpacityFade()
		{
			// Cancels the token and stops the coroutine before disposing of the source.
			_opacityFadeCancellation?.Cancel();

			if (_opacityFade != null)
			{
				StopCoroutine(_opacityFade);
				_opacityFade = null;
			}

			_opacityFadeCancellation?.Dispose();
			_opacityFadeCancellation = null;
		}

		private void ResetOpacity()
		{
			StopOpacityFade();
			EnsureAppearance();
			// Restores the material's alpha at once, without a fade.
			ApplyOpacity(_normalColor.a);
		}

		private void OnDisable()
		{
			ResetOpacity();

			if (_mesh != null)
			{
				_mesh.Clear();
			}
		}

		private void EnsureMesh()
		{
			if (_mesh != null)
			{
				return;
			}

			_mesh = new Mesh { name = "Rotation Angle Feedback" };
			// Marked dynamic because SetAngle rebuilds the mesh on each drag update.
			_mesh.MarkDynamic();
			GetComponent<MeshFilter>().sharedMesh = _mesh;
		}

		private void OnDestroy()
		{
			if (_mesh != null)
			{
				// The mesh was created here, so it is destroyed here.
				Destroy(_mesh);
			}
		}
	}
}
