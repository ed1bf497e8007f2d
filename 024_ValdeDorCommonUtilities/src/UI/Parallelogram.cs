/*
 * Represents a possibly skewed rectangle in 3D by its lower-left corner, two unit axes and a
 * length along each, with the other corners derived. WorldPointToUV and UVToWorldPoint convert
 * between world points and coordinates where (0,0) is lowerLeft and (1,1) is upperRight; Contains
 * and Map build on them.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI
{
	//	Parallelogram visualizes a 2D boundary in 3D space
	//	this makes it very easy to do things like transform patches onto the sphere via Map()
	public readonly struct Parallelogram
	{
		#region Fields
		public readonly Vector3 lowerLeft;
		public readonly Vector3 right;
		public readonly Vector3 up;
		public readonly float rightLength;
		public readonly float upLength;
		#endregion Fields

		#region Properties
		public Vector3 lowerRight => lowerLeft + right * rightLength;
		public Vector3 upperLeft => lowerLeft + up * upLength;
		public Vector3 upperRight => lowerLeft + right * rightLength + up * upLength;
		public Vector3 center => lowerLeft + right * (rightLength * 0.5f) + up * (upLength * 0.5f);
		#endregion Properties

		#region Constructors
		public Parallelogram(RectTransform rectTransform)
		{
			var localRect = rectTransform.rect;
			var lower = localRect.min;
			var upper = localRect.max;
			var localToWorld = rectTransform.localToWorldMatrix;

			//	the parallelogram defines a right vector and up vector based on world space
			var worldLowerLeft = localToWorld.MultiplyPoint(localRect.min);
			// Corners go through the full local-to-world matrix, so rotation, scale and parent
			// skew show in the axes.
			var worldLowerRight = localToWorld.MultiplyPoint(new Vector3(upper.x, lower.y));
			var worldUpperLeft = localToWorld.MultiplyPoint(new Vector3(lower.x, upper.y));

			lowerLeft = worldLowerLeft;

			DirectionMagnitude(worldLowerRight - lowerLeft, out right, out rightLength);
			DirectionMagnitude(worldUpperLeft - lowerLeft, out up, out upLength);
		}
		public Parallelogram(Vector3 lowerLeft, Vector3 lowerRight, Vector3 upperLeft)
		{
			this.lowerLeft = lowerLeft;

			DirectionMagnitude(lowerRight - lowerLeft, out right, out rightLength);
			DirectionMagnitude(upperLeft - lowerLeft, out up, out upLength);
		}
		#endregion Constructors

		#region Public Methods
		/// <summary>
		/// Keeps the center and axis directions and replaces the side lengths; with x and y axes,
		/// size (2, 1) around the origin gives corners (-1,-0.5), (1,-0.5) and (-1,0.5).
		/// </summary>
		public static Parallelogram WithSize(in Parallelogram value, float rightLength, float upLength)
		{
			var scaledRight = value.right * (rightLength * 0.5f);
			var scaledUp = value.up * (upLength * 0.5f);
			var center = value.center;

			return new Parallelogram(
				center - scaledRight - scaledUp,
				center + scaledRight - scaledUp,
				center - scaledRight + scaledUp
			);
		}
		public static Parallelogram Map(in Parallelogram value, in Parallelogram currentSpace, in Parallelogram newSpace)
		{
			//	keep the same relative coordinates in a new space
			return new Parallelogram(
				newSpace.UVToWorldPoint(currentSpace.WorldPointToUV(value.lowerLeft)),
				newSpace.UVToWorldPoint(currentSpace.WorldPointToUV(value.lowerRight)),
				newSpace.UVToWorldPoint(currentSpace.WorldPointToUV(value.upperLeft))
			);
		}
		public Vector2 WorldPointToUV(Vector3 worldPoint)
		{
			var offset = worldPoint - lowerLeft;
			// Solves offset = a·right + b·up for axes that need not be perpendicular: dotting with
			// each unit axis gives two equations whose solution divides by 1 - (right·up)², then a
			// and b are divided by the side lengths. A component along the plane's normal drops
			// out, so an off-plane point maps like its projection. Example: axes x and y, lengths
			// 2 and 4, lowerLeft + (1, 3) gives (0.5, 0.75).
			var alongRight = Vector3.Dot(offset, right);
			var alongUp = Vector3.Dot(offset, up);
			var axisDot = Vector3.Dot(right, up);
			var determinant = 1f - axisDot * axisDot;

			return new Vector2(
				(alongRight - axisDot * alongUp) / determinant / rightLength,
				(alongUp - axisDot * alongRight) / determinant / upLength
			);
		}
		public Vector3 UVToWorldPoint(Vector2 uv)
		{
			return lowerLeft + (right * (rightLength * uv.x) + up * (upLength * uv.y));
		}
		public bool Contains(Vector3 worldPoint)
		{
			var uv = WorldPointToUV(worldPoint);

			return (uv.x >= 0 && uv.x <= 1 && uv.y >= 0 && uv.y <= 1);
		}
		public bool Contains(Parallelogram parallelogram)
		{
			// Testing the four corners is enough for a coplanar parallelogram; edges count as
			// inside.
			return Contains(parallelogram.lowerLeft) && Contains(parallelogram.lowerRight) && Contains(parallelogram.upperLeft) && Contains(parallelogram.upperRight);
		}
		public Bounds GetBounds()
		{
			// Starts as a zero-size box at lowerLeft and grows to the axis-aligned box around all
			// four corners.
			var result = new Bounds(lowerLeft, default);

			result.Encapsulate(lowerRight);
			result.Encapsulate(upperLeft);
			result.Encapsulate(upperRight);

			return result;
		}
		#endregion Public Methods

		public override string ToString()
		{
			return $"lowerLeft {lowerLeft} lowerRight {lowerRight} upperLeft {upperLeft} upperRight {upperRight}";
		}

		#region Private Methods
		private static void DirectionMagnitude(Vector3 value , out Vector3 direction, out float magnitude)
		{
			magnitude = value.magnitude;
			// A zero-length side yields a zero axis and length 0.
			direction = magnitude > 0 ? value / magnitude : default;
		}
		#endregion Private Methods
	}
}
