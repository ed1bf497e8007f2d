/*
 * A lightweight handle that stores only a map's guid and converts implicitly to and from Map.
 * Converting to a Map searches the chapters loaded in AssetCache for one whose map carries that
 * guid.
 */
using System;
using System.Linq;
using UnityEngine;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Types.Chapters;

namespace ValdeDor.Common.Assets.Types.Maps
{
    public struct MapPtr : IGuid
    {
        public Guid Guid { get; set; }

        public static implicit operator Map(MapPtr ptr)
        {
            var all = Singleton<AssetCache>.Instance.LoadedChapters;
            // This is a deferred query, so Any, Count and First each enumerate LoadedChapters
            // again. Exactly one match returns its map; no match or several matches log an error
            // and return null.
            var matches = all.Where(x => x.Map.Guid == ptr.Guid);

            if (matches.Any())
            {
                if (matches.Count() == 1)
                {
                    return matches.First().Map;
                }
                else
                {
                    Debug.LogError($"Found multiple matches for given MapPtr: {ptr}");
                    return null;
                }
            }
            else
            {
                Debug.LogError($"Failed to locate asset for given MapPtr: {ptr}");
                return null;
            }
        }

        public static implicit operator MapPtr(Map ptr)
        {
            // Only the guid is kept, so the pointer resolves only while a loaded chapter's map has
            // that guid.
            return new MapPtr() { Guid = ptr.Guid };
        }
    }
}
