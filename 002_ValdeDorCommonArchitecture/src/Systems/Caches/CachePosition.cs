/*
 * Position cache that forwards to the generic index-based cache; AddPosition drops the appended
 * index, and SetPosition inserts at id, shifting later positions, with -1 appending.
 */
using ValdeDor.Common.Architecture.Components;
using Unity.Collections;
using UnityEngine;

namespace ValdeDor.Common.Architecture.Systems.Caches
{
    public sealed class CachePosition : Cache<Position>
    {
        public void AddPosition(Position pos)
        {
            SetValue(pos);
        }

        public bool GetPosition(int id, out Position value)
        {
            return GetValue(id, out value);
        }

        public bool SetPosition(int id, Position value)
        {
            return SetValue(value, id);
        }
    }
}
