/*
 * Holds a cubic Bezier curve's two endpoints and two tangent vectors, and can shorten the tangents
 * relative to the endpoint distance.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
	[Serializable]
	public struct BezierCurve3d
	{
		public Vector3 start;
		public Vector3 startTangent;
		public Vector3 endTangent;
		public Vector3 end;

		public void ClampTangentsIfTooNear()
		{
			// Caps each tangent at half the start-to-end distance; with endpoints 4 apart, a
			// tangent of length 3 becomes length 2 in the same direction.
			var maxMagnitude = (start - end).magnitude * 0.5f; 
			startTangent = ClampMagnitude(startTangent, maxMagnitude);
			endTangent = ClampMagnitude(endTangent, maxMagnitude);
		}

		private static Vector3 ClampMagnitude(Vector3 value, float maxMagnitude)
		{
			var magnitude = value.magnitude;
			if (magnitude == 0f)
			{
				return new Vector3();
			}
			var clampedMagnitude = Mathf.Min(magnitude, maxMagnitude);
			return value / magnitude * clampedMagnitude;
		}
	}
}
