/*
 * Linear-search helpers for read-only bindable lists, which offer only Count, an indexer and
 * enumeration.
 */
using System;
using System.Collections.Generic;

namespace ValdeDor.Common.Utilities.UI.Binding
{
    public static class IBindableListROExtensions
    {
        /// <summary>
        /// Uses the type's default equality and reads Count once; returns the first matching index,
        /// or -1 when there is none.
        /// </summary>
        public static int IndexOf<T>(this IBindableListRO<T> list, T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0, count = list.Count; i < count; i++)
            {
                var element = list[i];
                if (comparer.Equals(element, item))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the first match, or default(T) when none matches, so a matching default element
        /// cannot be told apart from a miss.
        /// </summary>
        public static T Find<T>(this IBindableListRO<T> list, Predicate<T> match)
        {
            foreach (var element in list)
            {
                if (match(element))
                {
                    return element;
                }
            }
            return default;
        }
    }
}
