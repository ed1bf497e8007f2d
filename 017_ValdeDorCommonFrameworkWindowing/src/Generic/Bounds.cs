using System;
using System.Linq;

using UnityEngine;

namespace ValdeDor.Common.Framework.Windowing.Generic
{
	[Serializable]
	public struct Bounds
	{
		/// <summary>The minimum point of the bounding box.</summary>
		public Vector2 min;

		/// <summary>The maximum point of the bounding box.</summary>
		public Vector2 max;

		/// <summary>
		/// Width and height are negative if min exceeds max, and size is then positive when both
		/// are negative.
		/// </summary>
		public float width => max.x - min.x;

		public float height => max.y - min.y;

		public float size => width * height;

		/// <summary>Creates a new Bounds.</summary>
		/// <param name="min">The minimum value this bounds can encapsulate.</param>
		/// <param name="max">The maximum value this bounds can encapsulate.</param>
		public Bounds(Vector2 min, Vector2 max)
		{
			this.min = min;
			this.max = max;
		}

		/// <summary>
		/// Edges count as inside.
		/// </summary>
		public bool Contains(Vector2 position) =>
			min.x <= position.x &&
			min.y <= position.y &&
			max.x >= position.x &&
			max.y >= position.y;

		public override string ToString() => $"{min} -> {max}";

		/// <summary>
		/// Returns every bounds that touches or intersects this one, including any equal to it;
		/// edges that only touch count as overlapping.
		/// </summary>
		public Bounds[] Overlaps(Bounds[] allBounds)
		{
			Vector2 boundsMin = min;
			Vector2 boundsMax = max;

			return allBounds.Where
			(
				bound => boundsMin.x <= bound.max.x &&
						 boundsMax.x >= bound.min.x &&
						 boundsMin.y <= bound.max.y &&
						 boundsMax.y >= bound.min.y
			)
			.ToArray();
		}
	}
}
