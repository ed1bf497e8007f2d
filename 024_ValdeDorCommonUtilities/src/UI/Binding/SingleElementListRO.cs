using System;
using System.Collections;
using System.Collections.Generic;

namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// A one-element read-only list that reads the wrapped value on every access, so it always
    /// shows the wrapper's current Value rather than a copy taken earlier.
    /// </summary>
    public class SingleElementListRO<T> : IReadOnlyList<T>
    {
        private readonly IValueWrapperRO<T> target;
        public int Count => 1;

        public T this[int index]
        {
            get
            {
                // Any index but 0 throws, including negative ones.
                if (index != 0)
                {
                    throw new IndexOutOfRangeException($"{nameof(SingleElementListRO<T>)}: Index may only be 0. You tried to use {index}");
                }
                return target.Value;
            }
        }
        public SingleElementListRO(IValueWrapperRO<T> target)
        {
            // Null is refused at construction, so the indexer and enumerator can read target
            // without a null check.
            this.target = target ?? throw new ArgumentNullException(nameof(target));
        }
        public IEnumerator<T> GetEnumerator() { yield return target.Value; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
