/*
 * Tests whether two rectangles overlap on every axis; delta widens each by half its value, so
 * touching edges count as overlapping only when delta is positive.
 */
using Unity.Mathematics;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public static class IntersectionMethods
    {
        public static bool Intersects(this Rectangle a, Rectangle b, float delta = 0)
        {
            var d2 = delta / 2;
            return math.all((a.Max + d2 > b.Min - d2) & (a.Min - d2 < b.Max + d2));
        }
    }
}
