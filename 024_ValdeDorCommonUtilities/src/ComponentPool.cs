/*
 * Reuses instances of a component prefab. Get pops a pooled instance or instantiates a new one
 * under the requested parent, then activates it. Release deactivates it, moves it under the
 * inactive parent and pushes it back for reuse. Clear destroys only released instances, since
 * handed-out ones are not tracked. CheckDependencies passes each serialized reference to
 * Check.Dependency.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Utilities
{
    [Serializable]
    public class ComponentPool<T> : IGetReleaseComponent<T> where T : Component
    {
        private readonly Stack<T> pool = new Stack<T>();

        public T componentPrefab;
        public Transform activeParent;
        public Transform deActiveParent;

        public void CheckDependencies(Object owner)
        {
            Check.Dependency(owner, componentPrefab, nameof(componentPrefab));
            Check.Dependency(owner, activeParent, nameof(activeParent));
            Check.Dependency(owner, deActiveParent, nameof(deActiveParent));
        }

        public T Get()
        {
            return Get(activeParent);
        }

        public T Get(Transform parent)
        {
            T component;
            if (pool.TryPop(out component))
            {
                component.transform.SetParent(parent);
            }
            else
            {
                component = Object.Instantiate(componentPrefab, parent);
            }
            component.gameObject.SetActive(true);
            return component;
        }

        public void Release(T component)
        {
            component.gameObject.SetActive(false);
            component.transform.SetParent(deActiveParent);
            // Releasing the same component twice pushes it twice, so two later Get calls would
            // return the same object.
            pool.Push(component);
        }

        public void Clear()
        {
            while (pool.TryPop(out T component))
            {
                component.gameObject.SetActive(false);
                // Detaches first because Object.Destroy takes effect at the end of the frame,
                // while SetParent removes it from the hierarchy immediately.
                component.transform.SetParent(null);
                Object.Destroy(component.gameObject);
            }
        }
    }
}
