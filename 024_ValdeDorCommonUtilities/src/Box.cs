/*
 * Defines an immutable axis-aligned box stored as center plus half-size. It has factories that
 * build it from min and size, from min and max, or from a chosen corner, and helpers that grow a
 * box around a point or another box. Corner enums are encoded as bit indices: bit 0 selects x, bit
 * 1 selects y and bit 2 selects z. For example, corner index 5 maps to (1,0,1), and ToCorner maps
 * it back.
 */
using Unity.Mathematics;

namespace ValdeDor.Common.Utilities
{
    public readonly struct Box
    {
        public float3 Center { get; }
        public float3 Extents { get; }
        public float3 Size => Extents * 2f;
        public float3 Min => Center - Extents;
        public float3 Max => Center + Extents;
        public float Width => Size.x;
        public float Height => Size.y;
        public float Depth => Size.z;

        /// <summary>
        /// Unity's Bounds constructor takes center and full size, so the half-extents are doubled
        /// on the way out; Bounds.extents is half-size, so the reverse conversion copies them
        /// directly.
        /// </summary>
        public static implicit operator UnityEngine.Bounds(Box b) => new(b.Center, b.Size);

        public static implicit operator Box(UnityEngine.Bounds b) => new(b.center, b.extents);

        private Box(float3 center, float3 extents)
        {
            Center = center;
            Extents = extents;
        }

        public static Box CenterExtents(float3 center, float3 extents) => new(center, extents);

        public static Box MinSize(float3 min, float3 size) => new(min + size / 2f, size / 2f);

        public static Box MinMax(float3 min, float3 max)
        {
            var extents = (max - min) / 2f;
            return new Box(min + extents, extents);
        }

        /// <summary>
        /// Puts the given corner of the box at cornerPosition. For the corner with x coordinate 1,
        /// size x 4 and position x 10, min x is 10-4=6, so the max x lands at 10.
        /// </summary>
        public static Box CornerSize(float3 cornerPosition, float3 size, Corner3D corner) =>
            MinSize(cornerPosition - (size * corner.Crds()), size);

        public static Box CornerSize(Box rect, float3 size, Corner3D corner) => CornerSize(rect.Corner(corner), size, corner);

        /// <summary>
        /// Returns a new box covering both inputs; the struct is readonly, so the argument box is
        /// not changed.
        /// </summary>
        public static Box Encapsulate(Box box, float3 point) => MinMax(math.min(box.Min, point), math.max(box.Max, point));

        public static Box Encapsulate(Box a, Box b) => MinMax(math.min(a.Min, b.Min), math.max(a.Max, b.Max));

        /// <summary>
        /// Each corner coordinate is 0 or 1 per axis, so scaling Size by it picks Min or Max on
        /// each axis.
        /// </summary>
        public float3 Corner(Corner3D corner) => Min + Size * corner.Crds();
    }
    
    public static class CornerUtilities
    {
        public static int2 Crds(this Corner2D corner)
        {
            var i = (int)corner;
            return new int2(i % 2, i / 2);
        }
        
        public static int3 Crds(this Corner3D corner)
        {
            var i = (int)corner;
            return new int3(i % 2, (i / 2) % 2, i / 4);
        }

        public static Corner2D ToCorner(int2 crds) => (Corner2D)(crds.x + crds.y * 2);
        
        public static Corner3D ToCorner(int3 crds) => (Corner3D)(crds.x + crds.y * 2 + crds.z * 4);
    }
}
