/*
 * Maps each split direction to Unity's matching unit vector, with Top as up and Bottom as down;
 * any other enum value throws ArgumentOutOfRangeException.
 */
using System;

namespace ValdeDor.Common.Framework.Windowing.Generic
{
	public static class SplitDirectionExtensions
	{
		public static UnityEngine.Vector2 AsVector2Direction(this SplitDirection dir)
		{
			return dir switch
			{
				SplitDirection.Left => UnityEngine.Vector2.left,
				SplitDirection.Right => UnityEngine.Vector2.right,
				SplitDirection.Top => UnityEngine.Vector2.up,
				SplitDirection.Bottom => UnityEngine.Vector2.down,
				_ => throw new ArgumentOutOfRangeException(nameof(dir), dir, null)
			};
		}
	}
}
