/*
 * Finds ground height by raycasting straight down onto the map layers.
 */
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class Utilities
    {
        /// <summary>
        /// Raycast the elevation at a coordinate on the ground map.
        /// </summary>
        public static float GetElevation(Vector2 position)
        {
            // The 2D y coordinate becomes world z, the same mapping TraitPosition uses.
            return GetElevation(new Vector3(position.x, 0, position.y));
        }

        public static float GetElevation(Vector3 position)
        {
            // The ray starts at height 1000 and runs 2000 units, reaching down to -1000. A miss
            // returns 0.
            var ray = new Ray(new (position.x, 1000, position.z), Vector3.down);
            if (Physics.Raycast(ray, out 
                    var hit, 
                    2000f, 
                    Constants.Layers.MapMask))
            {
                return hit.point.y;
            }
            return 0f;
        }
    }
}
