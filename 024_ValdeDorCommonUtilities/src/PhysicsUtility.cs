/*
 * Casts a ray into a caller-supplied hit buffer and returns the nearest hit whose collider's
 * GameObject has a component of type T, ignoring closer hits without one. RaycastNonAlloc stores
 * at most the buffer's length of hits, so any beyond that are never examined.
 */
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public static class PhysicsUtility
    {
        public static bool Raycast<T>(Ray ray, RaycastHit[] buffer, out RaycastHit nearestHit, out T nearestComponent, float maxDistance = Mathf.Infinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) where T : class
        {
            // With no match, the method returns false with a default hit and a null component.
            nearestComponent = null;
            nearestHit = default;
            var numOfHits = Physics.RaycastNonAlloc(ray, buffer, maxDistance, layerMask, queryTriggerInteraction);

            var nearestDistance = float.MaxValue;

            for (var i = 0; i < numOfHits; i++)
            {
                var hit = buffer[i];
                // Skips entries that have no collider.
                if (hit.colliderInstanceID == 0) continue;

                var gameObject = hit.collider.gameObject;
                T component;
                if (!gameObject.TryGetComponent(out component)) continue;

                // RaycastNonAlloc returns hits in no particular order, so every hit is compared by
                // distance; when a later hit ties with the current nearest, the earlier one is
                // kept.
                if (hit.distance >= nearestDistance) continue;

                nearestDistance = hit.distance;
                nearestComponent = component;
                nearestHit = hit;
            }

            return nearestComponent != null;
        }
    }
}
