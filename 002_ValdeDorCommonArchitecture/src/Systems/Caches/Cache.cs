/*
 * Keeps unmanaged values, addressed by index, in one persistent NativeArray. Every add, insert or
 * remove copies the contents into a managed List, edits it, disposes the old native array and
 * allocates a new one. Each edit therefore costs time linear in the size, and indices after the
 * edit point shift. Reads check bounds and report misses through bool results or arrays of
 * rejected indices.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace ValdeDor.Common.Architecture.Systems.Caches
{
    public class Cache<T> where T : unmanaged
    {
        /// <summary>
        /// Uncreated, with length 0, until Initialize gets an array or a value is added; replaced
        /// rather than resized on every edit.
        /// </summary>
        NativeArray<T> _values;

        /// <summary>
        /// Releases the persistent native memory on collection if Dispose was not called first.
        /// </summary>
        ~Cache()
        {
            Dispose();
        }

        protected Cache()
        {
        }

        protected Cache(T[] values)
        {
            Initialize(values);
        }

        /// <summary>
        /// Frees any previous array first so re-initializing does not leak the old allocation; null
        /// leaves the cache empty.
        /// </summary>
        public void Initialize(T[] values = null)
        {
            Dispose();
            if (values == null)
            {
                _values = new NativeArray<T>();
                return;
            }

            _values = new NativeArray<T>(values, Allocator.Persistent);
        }

        public static Cache<T> CreateCache(T[] values = null)
        {
            return new Cache<T>(values);
        }

        #region generic

        public void Dispose()
        {
            if (_values.IsCreated)
                _values.Dispose();
        }

        public int AddValue(T val)
        {
            return SetValue(val);
        }


        public int[] AddValues(T[] vals)
        {
            return SetValues(vals);
        }

        /// <summary>
        /// Appends and returns the new index; a cache holding three values returns 3.
        /// </summary>
        public int SetValue(T val)
        {
            List<T> values = new List<T>(_values.IsCreated ? _values.ToArray() : Array.Empty<T>());
            values.Add(val);
            int index = values.Count - 1;
            if (_values.IsCreated)
                _values.Dispose();
            _values = new NativeArray<T>(values.ToArray(), Allocator.Persistent);
            return index;
        }

        /// <summary>
        /// Inserts rather than overwrites, so later values move up by one. An index of -1 appends,
        /// and an index above the count throws from List.Insert.
        /// </summary>
        public bool SetValue(T val, int index)
        {
            List<T> values = new List<T>(_values.IsCreated ? _values.ToArray() : Array.Empty<T>());
            if (index == -1)
            {
                values.Add(val);
                index = values.Count - 1;
            }
            else
            {
                values.Insert(index, val);
            }

            if (_values.IsCreated)
                _values.Dispose();

            _values = new NativeArray<T>(values.ToArray(), Allocator.Persistent);
            return true;
        }

        /// <summary>
        /// With null indices all vals are appended and an empty array is returned. Otherwise
        /// vals[i] goes in at indices[i], checked against the count as it grows. An index equal to
        /// the count is rejected, so inserting at 2 into two values returns [2].
        /// </summary>
        public int[] SetValues(T[] vals, int[] indices = null)
        {
            List<int> outOfRange = new List<int>();
            List<T> values = new List<T>();
            if (_values.IsCreated)
                values.AddRange(_values.ToArray());
            if (indices == null)
            {
                values.AddRange(vals);
            }
            else
            {
                for (int i = 0; i < indices.Length; i++)
                {
                    int index = indices[i];
                    if (index >= 0 && index < values.Count)
                    {
                        values.Insert(index, vals[i]);
                    }
                    else
                    {
                        outOfRange.Add(index);
                    }
                }
            }

            if (_values.IsCreated)
                _values.Dispose();

            _values = new NativeArray<T>(values.ToArray(), Allocator.Persistent);
            return outOfRange.ToArray();
        }

        /// <summary>
        /// Returns false and default(T) for any index outside 0..Length-1, including on an
        /// uncreated array.
        /// </summary>
        public bool GetValue(int index, out T value)
        {
            value = default;
            if (index < 0 || index >= _values.Length)
            {
                return false;
            }

            value = _values[index];
            return true;
        }

        /// <summary>
        /// validValues keeps hits in request order, so its positions stop matching indices once any
        /// index is rejected.
        /// </summary>
        public int[] GetValues(int[] indices, out T[] validValues)
        {
            List<int> outOfRange = new List<int>();
            List<T> values = new List<T>();
            for (int i = 0; i < indices.Length; i++)
            {
                int index = indices[i];
                if (index >= 0 && index < _values.Length)
                {
                    values.Add(_values[index]);
                }
                else
                {
                    outOfRange.Add(index);
                }
            }

            validValues = values.ToArray();
            return outOfRange.ToArray();
        }

        /// <summary>
        /// Views the current array; any later edit disposes it, so take a fresh slice after each
        /// change.
        /// </summary>
        public NativeSlice<T> GetValuesPtr()
        {
            return new NativeSlice<T>(_values);
        }

        public bool RemoveValue(int index)
        {
            if (!_values.IsCreated) return false;
            if (index < 0 || index >= _values.Length)
            {
                return false;
            }

            List<T> values = new List<T>(_values.ToArray());
            values.RemoveAt(index);
            _values.Dispose();
            _values = new NativeArray<T>(values.ToArray(), Allocator.Persistent);
            return true;
        }

        /// <summary>
        /// Works from the highest index down so removals do not shift pending targets, removing
        /// duplicates once and ignoring out-of-range indices. For [3,1,3] on five values it removes
        /// 3, skips the repeat, then removes 1.
        /// </summary>
        public bool RemoveValues(int[] indices)
        {
            if (!_values.IsCreated) return false;

            List<T> values = new List<T>(_values.ToArray());
            int[] sorted = (int[])indices.Clone();
            Array.Sort(sorted);
            for (int i = sorted.Length - 1; i >= 0; i--)
            {
                int index = sorted[i];
                if (i < sorted.Length - 1 && sorted[i + 1] == index)
                    continue;
                if (index >= 0 && index < values.Count)
                {
                    values.RemoveAt(index);
                }
            }

            _values.Dispose();
            _values = new NativeArray<T>(values.ToArray(), Allocator.Persistent);
            return true;
        }

        #endregion
    }
}
