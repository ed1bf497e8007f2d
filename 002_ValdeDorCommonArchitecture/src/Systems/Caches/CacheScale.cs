/*
 * Declares a scale cache type with only an empty parameterless constructor.
 */
using UnityEngine;
using ValdeDor.Common.Architecture.Components;
using Unity.Collections;

namespace ValdeDor.Common.Architecture.Systems.Caches
{
    public class CacheScale
    {
        public CacheScale()
        {
        }
    }
}
