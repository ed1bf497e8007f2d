/*
 * A live view of a list from a fixed start index to its end: segment index i maps to source index
 * i + SourceStartIndex, and Count follows the source's current length. Reads, writes, inserts and
 * removals all go to the source, so changes through the view and directly on the source are seen
 * by both. E.g. a source of 5 items with start 2 gives Count 3 and segment[0] is source[2].
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ValdeDor.Common.Utilities.UI.Binding
{
    public class ListPostSegment<T> : IList<T>, IReadOnlyList<T>
    {
        private readonly IList<T> source;
        public int SourceStartIndex { get; }
        /// <summary>
        /// The start is fixed, so inserting into the source before it shifts a different element to
        /// segment index 0.
        /// </summary>
        public int Count => source.Count - SourceStartIndex;
        public bool IsReadOnly => source.IsReadOnly;
        public T this[int index]
        {
            get => source[GetSourceIndex(index)];
            set => source[GetSourceIndex(index)] = value;
        }
        public ListPostSegment(IList<T> source, int sourceStartIndex)
        {
            this.source = source;
            SourceStartIndex = sourceStartIndex;
        }
        /// <summary>
        /// index == Count is allowed and appends at the end of the source.
        /// </summary>
        public void Insert(int index, T item)
        {
            if (index < 0 || index > Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            source.Insert(GetSourceIndex(index), item);
        }

        public void RemoveAt(int index)
        {
            if (index < 0 || index >= Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            source.RemoveAt(GetSourceIndex(index));
        }
        public void Clear()
        {
            // Starts at source.Count - 1 and removes down to the start, so only the tail goes, and
            // removing from the end keeps every remaining index valid.
            for (var i = GetSourceIndex(Count) - 1; i >= SourceStartIndex; i--)
            {
                source.RemoveAt(i);
            }
        }
        /// <summary>
        /// Returns the segment index, not the source index, of the first equal element, or -1.
        /// </summary>
        public int IndexOf(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0, count = Count; i < count; i++)
            {
                var element = this[i];
                if (comparer.Equals(element, item))
                {
                    return i;
                }
            }
            return -1;
        }

        public bool Contains(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0, count = Count; i < count; i++)
            {
                if (comparer.Equals(this[i], item))
                {
                    return true;
                }
            }
            return false;
        }
        public void Add(T item) => Insert(Count, item);

        /// <summary>
        /// Removes only the first equal element in the segment; equal elements before the start
        /// index are never touched.
        /// </summary>
        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index >= 0)
            {
                RemoveAt(index);
            }

            return index >= 0;
        }
        /// <summary>
        /// Count is re-read on every step, so changes to the source during enumeration change how
        /// far it runs.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            for (var i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Same argument checks as List.CopyTo; e.g. Count 3 needs array.Length - arrayIndex to be
        /// at least 3.
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }

            if (arrayIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(arrayIndex));
            }

            if (array.Length - arrayIndex < Count)
            {
                throw new ArgumentException("The number of elements in the source List<T> is greater than the available space from arrayIndex to the end of the destination array.");
            }

            for (var i = 0; i < Count; i++)
            {
                array[i + arrayIndex] = this[i];
            }
        }

        private int GetSourceIndex(int segmentIndex) => segmentIndex + SourceStartIndex;
    }
}
