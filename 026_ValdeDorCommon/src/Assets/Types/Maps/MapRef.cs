using ValdeDor.Common.Assets.Types.Common;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Maps
{
    public class MapRef : AssetRef<Map, MapRef>
    {
        /// <summary>
        /// Returns the map attached to this component by Attach.
        /// </summary>
        public Map Map => Asset;

        /// <summary>
        /// Returns the Map that is managing the given actor if it exists.
        /// </summary>
        public static Map AsMap(GameObject go)
        {
            return AsAsset(go);
        }
    }
}
