using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ValdeDor.Common.Utilities
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Add the given element to the collection only if the element is not already in the collection.
        /// This uses the EqualityComparer&lt;T&gt;.Default to push and pull from the collection.
        /// </summary>
        /// <typeparam name="T">The type being added and removed.</typeparam>
        /// <param name="collection">The collection to remove.</param>
        /// <param name="item">The element being added.</param>
        /// <returns>Whether the collection changed (should be used when dirtying a save file!).</returns>
        public static bool TryAdd<T>(this ICollection<T> collection, T item)
        {
            // Makes two passes on a list-backed collection, because Contains scans and then Add
            // appends. A duplicate returns false and leaves the collection untouched.
            if (!collection.Contains(item))
            {
                collection.Add(item);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tells whether the given enumerable contains the item.
        /// Uses EqualityComparer&lt;T&gt;.Default.
        /// </summary>
        /// <typeparam name="T">The type of the item.</typeparam>
        /// <param name="enumerable">The enumerable to search.</param>
        /// <param name="item">The item being searched for.</param>
        /// <returns>True if the enumerable contains the item, false otherwise.</returns>
        public static bool Contains<T>(this IEnumerable<T> enumerable, T item) => Enumerable.Contains(enumerable, item);

        /// <summary>
        /// Finds the first element in the enumerable that fulfills the whole provided predicate
        /// </summary>
        /// <typeparam name="T">The type of the element</typeparam>
        /// <param name="enumerable">The enumerable being searched</param>
        /// <param name="match">The predicate to search for</param>
        /// <returns>The element found or the default value</returns>
        public static T Find<T>(this IEnumerable<T> enumerable, Predicate<T> match)
        {
            foreach (var i in enumerable)
            {
                if (match(i))
                    return i;
            }

            // A match whose value is itself default looks the same as no match. Use FindIndex when
            // that matters.
            return default;
        }

        /// <summary>
        /// Finds the index of the first element in the list that satisfies the predicate.
        /// </summary>
        /// <typeparam name="T">The type of the element in the list.</typeparam>
        /// <param name="list">The list being searched.</param>
        /// <param name="match">The predicate.</param>
        /// <returns>The index of the first element satisfing the predicate.</returns>
        public static int FindIndex<T>(this IReadOnlyList<T> list, Predicate<T> match)
        {
            var count = list.Count;
            for (var i = 0; i < count; i++)
            {
                if (match(list[i]))
                {
                    return i;
                }
            }
            // Returns -1 when nothing matches, including on an empty list.
            return -1;
        }

        /// <summary>
        /// Gets the (first) index of the given item in the given list.
        /// </summary>
        /// <typeparam name="T">The type of the element in the list.</typeparam>
        /// <param name="list">The list being searched.</param>
        /// <param name="item">The element we want the index of.</param>
        /// <returns>The index of the given element.</returns>
        public static int IndexOf<T>(this IReadOnlyList<T> list, T item)
        {
            var count = list.Count;
            // The default comparer uses IEquatable<T> when implemented, otherwise Equals. A null
            // item matches a null search item.
            var comparer = EqualityComparer<T>.Default;
            for (var i = 0; i < count; i++)
            {
                if (comparer.Equals(list[i], item))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// A method that allows you to remove all keys that aren't in the given set of keys.
        /// </summary>
        /// <typeparam name="TKey">The key type of dictionary.</typeparam>
        /// <typeparam name="TValue">The value object in the dictionary.</typeparam>
        /// <param name="dictionary">The source dictionary that should be modified.</param>
        /// <param name="set">The set being used to filter the dictionary's contents.</param>
        /// <param name="preAllocatedSet">To avoid pressure on the garbage collector, pre-allocate a set and pass it in here.</param>
        public static void IntersectWith<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<TKey> set, ISet<TKey> preAllocatedSet = null)
        {
            // Keys are copied out first because removing from the dictionary while enumerating its
            // Keys would throw.
            preAllocatedSet ??= new HashSet<TKey>(dictionary.Count);
            preAllocatedSet.Clear();

            foreach (var key in dictionary.Keys)
            {
                preAllocatedSet.Add(key);
            }

            // Remove from our pre-allocated set the keys to keep
            preAllocatedSet.ExceptWith(set);

            // Example: keys {a, b, c} intersected with {b, x} leave only b, and a and c are
            // removed. A passed-in set is left holding the removed keys.
            dictionary.Remove(preAllocatedSet);
        }

        /// <summary>
        /// Concept: given an empty list you can turn that list into a list that looks identical to the provided source in Count and contents (if the types match).
        /// This function makes it so, at the end of the function the two collections look identical.
        /// The benefit to doing this over Clearimg the list and adding the items in the source into the list is that if you have a list of
        /// bound properties, there should never be any change attempted on the list. That means you don't need to modify the actual count of the list, just return the same data while ensuring your collections are identical.
        /// This then ensures the changes propagate where they are supposed to.
        /// </summary>
        /// <typeparam name="T">The type of the underlying items in the list.</typeparam>
        /// <param name="list">The list that will be modified so it can hold the information of the source.</param>
        /// <param name="source">The list that the list will become.</param>
        public static void MakeIdenticalWith<T>(this IList<T> list, IReadOnlyList<T> source) => list.MakeIdenticalWith(source, t => t);

        /// <summary>
        /// Concept: given an empty list you can turn that list into a list that looks identical to the provided source in Count and contents (if the types match).
        /// This function makes it so, at the end of the function the two collections look identical.
        /// The benefit to doing this over Clearimg the list and adding the items in the source into the list is that if you have a list of
        /// bound properties, there should never be any change attempted on the list. That means you don't need to modify the actual count of the list, just return the same data while ensuring your collections are identical.
        /// This then ensures the changes propagate where they are supposed to.
        /// </summary>
        /// <typeparam name="T">The type of the underlying items in the list.</typeparam>
        /// <param name="list">The list that will be modified so it can hold the information of the source.</param>
        /// <param name="source">The list that the list will become.</param>
        /// <param name="convert">A delegate to convert the source list to the new list.</param>
        public static void MakeIdenticalWith<T, U>(this IList<U> list, IReadOnlyList<T> source, Func<T, U> convert)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Means we don't have data to generate from
            if (source.Count == 0)
            {
                // With an empty source the list is cleared, and the loops below do nothing.
                list.Clear();
            }

            var equalityComparer = EqualityComparer<U>.Default;

            // Walks both lists together. Positions that already match are left untouched, so no
            // change is made there.
            for (var i = 0; i < source.Count && i < list.Count; i++)
            {
                var sourceItem = convert(source[i]);

                if (!equalityComparer.Equals(sourceItem, list[i]))
                {
                    // Means we might be inserting here instead of removing
                    if(i + 1 < source.Count && equalityComparer.Equals(convert(source[i + 1]), list[i]))
                    {
                        list.Insert(i, sourceItem);
                        i++;
                        continue;
                    }
                    
                    // Otherwise the list item is dropped and the same index is checked again.
                    // Example: list [A, B, C] against source [A, C] removes B at index 1, then
                    // finds C matching there.
                    list.RemoveAt(i);
                    i--;
                }
            }

            // Add in whatever is left
            for (var i = list.Count; i < source.Count; i++)
            {
                // Appends the source tail, since i starts at list.Count.
                list.Insert(i, convert(source[i]));
            }

            // Remove the rest
            for (var i = list.Count - 1;  i >= source.Count; i--)
            {
                // Trims from the end until list.Count equals source.Count.
                list.RemoveAt(i);
            }
        }
        
        public static void SetCount<T>(this List<T> list, int count)
        {
            // Shrinks from the end, then pads with default. Example: [a, b, c] with count 2 gives
            // [a, b]; with count 4 it gives [a, b, c, default]. A negative count empties the list.
            for (var i = list.Count - 1; i >= count; i--)
            {
                list.RemoveAt(i);
            }

            for (var i = list.Count; i < count; i++)
            {
                list.Add(default);
            }
        }

        public static void SetCount<T>(this ObservableCollection<T> list, int count)
        {
            // Same as the List version, but each removal and addition raises its own change event.
            for (var i = list.Count - 1; i >= count; i--)
            {
                list.RemoveAt(i);
            }

            for (var i = list.Count; i < count; i++)
            {
                list.Add(default);
            }
        }

        public static void Remove<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<TKey> keys)
        {
            foreach (var key in keys)
            {
                // Keys not in the dictionary are skipped, because IDictionary.Remove just returns
                // false for them.
                dictionary.Remove(key);
            }
        }

        public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
        {
            foreach (var t in enumerable)
            {
                action(t);
            }
        }
        
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> elements)
        {
            foreach (var e in elements)
            {
                // Adds one element at a time, so duplicates are kept unless the collection itself
                // rejects them.
                collection.Add(e);
            }
        }
    }
}
