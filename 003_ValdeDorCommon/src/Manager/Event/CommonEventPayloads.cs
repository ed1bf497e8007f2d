/*
 * Two generic structs that carry either one object or a sequence of objects in a public field.
 */
using System.Collections.Generic;

namespace ValdeDor.Common.Manager.Event
{

    public struct OnObjectChange<T>
    {
        public T Object;
    }
	
    public struct OnObjectsChange<T>
    {
        public IEnumerable<T> Objects;
    }
}
