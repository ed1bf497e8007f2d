/*
 * Rotation cache over the generic cache; SetRotation inserts at id, moving later rotations up by
 * one, while -1 appends.
 */
using ValdeDor.Common.Architecture.Components;
using Unity.Collections;

namespace ValdeDor.Common.Architecture.Systems.Caches
{
    public class CacheRotation : Cache<Rotation>
    {
        public bool GetRotation(int id, out Rotation rot)
        {
            return GetValue(id, out rot);
        }

        public bool SetRotation(int id, Rotation rotation)
        {
            return SetValue(rotation, id);
        }
    }
}
