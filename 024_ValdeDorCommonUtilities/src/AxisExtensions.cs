/*
 * Maps axis-aligned direction enum values to Unity unit vectors, with one overload for 2D and one
 * for 3D. Any value outside the named cases, such as an out-of-range integer cast to the enum,
 * falls back to up in 2D and forward in 3D.
 */
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public static class AxisExtensions
    {
        public static Vector2 ToDirection(this AADirection2d aaDirection) => aaDirection switch
        {
            AADirection2d.Left => Vector2.left,
            AADirection2d.Right => Vector2.right,
            AADirection2d.Down => Vector2.down,
            AADirection2d.Up => Vector2.up,
            _ => Vector2.up
        };

        public static Vector3 ToDirection(this AADirection3d aaDirection) => aaDirection switch
        {
            AADirection3d.Left => Vector3.left,
            AADirection3d.Right => Vector3.right,
            AADirection3d.Down => Vector3.down,
            AADirection3d.Up => Vector3.up,
            AADirection3d.Back => Vector3.back,
            AADirection3d.Forward => Vector3.forward,
            _ => Vector3.forward
        };
    }
}
