/*
 * Static helpers that keep a destination list in step with an observable source list, replaying
 * each NotifyCollectionChangedEventArgs as inserts, removals, moves or replacements by index, with
 * an optional initialize function that maps source items and an optional deInitialize callback for
 * removed items. The collection bonds call PropagateChange from their change handlers, and
 * CollectionBond pushes ResetArgs once when it binds so the first sync is a full rebuild. Other
 * helpers run setup or teardown callbacks over the items an event names, empty a list item by
 * item, and turn a property name into a PropertyInfo and then into getter and setter delegates
 * bound to an object. The event's indices are applied as given, so the destination must mirror the
 * source before each event.
 */
namespace ValdeDor.Common.Utilities
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Reflection;
    using UnityEngine;
    using Debug = UnityEngine.Debug;

    public static class BindingFunctions
    {
        /// <summary>
        /// One Reset event instance shared by all callers; CollectionBond.Bind sends it so a newly
        /// bound handler treats the whole source as new.
        /// </summary>
        public static readonly NotifyCollectionChangedEventArgs ResetArgs =
            new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);

        /// <summary>
        /// Casts obj to T or throws ArgumentException. The is test is false for null, so a null obj
        /// throws even when T is a reference type.
        /// </summary>
        public static void CastOrThrow<T>(this object obj, out T cast)
        {
            T result;
            if (obj is T)
            {
                result = (T) obj;
            }
            else
            {
                throw new ArgumentException(string.Format("{0} must be of type {1}.", "obj", typeof(T)));
            }

            cast = result;
        }

        /// <summary>
        /// One object seen as two types at once, for example a list that is both
        /// INotifyCollectionChanged and IReadOnlyList.
        /// </summary>
        public static void CastOrThrow<T1, T2>(this object obj, out T1 cast1, out T2 cast2)
        {
            obj.CastOrThrow(out cast1);
            obj.CastOrThrow(out cast2);
        }

        /// <summary>
        /// Applies one change event from source to destination. Add and Replace read the new items
        /// from source at their indices, not from e.NewItems, so source must already hold the
        /// change. For example, an Add at index 2 with 3 new items inserts initialize(source[2]),
        /// initialize(source[3]) and initialize(source[4]) at destination positions 2, 3 and 4.
        /// Remove, Replace and Reset pass each outgoing destination item to deInitialize when one
        /// is given.
        /// </summary>
        public static void PropagateChange<TSourceValue, TDestinationValue>(this IReadOnlyList<TSourceValue> source, IList<TDestinationValue> destination, NotifyCollectionChangedEventArgs e, Func<TSourceValue, TDestinationValue> initialize, Action<TDestinationValue> deInitialize = null)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                {
                    for (int i = e.NewStartingIndex; i < e.NewStartingIndex + e.NewItems.Count; i++)
                    {
                        destination.Insert(i, initialize(source[i]));
                    }

                    break;
                }
                case NotifyCollectionChangedAction.Move:
                {
                    // ObservableCollection has its own Move, which raises a single Move event to
                    // its listeners. Other lists get a remove and then an insert of the same
                    // instance. Neither path calls initialize or deInitialize.
                    var observableCollection = destination as ObservableCollection<TDestinationValue>;
                    if (observableCollection != null)
                    {
                        observableCollection.Move(e.OldStartingIndex, e.NewStartingIndex);
                    }
                    else
                    {
                        var instance = destination[e.OldStartingIndex];
                        destination.RemoveAt(e.OldStartingIndex);
                        destination.Insert(e.NewStartingIndex, instance);
                    }

                    break;
                }
                case NotifyCollectionChangedAction.Remove:
                {
                    // Each RemoveAt shifts the later items down, so every removed item is taken
                    // from the same index. Example: removing 2 items at index 3 takes out positions
                    // 3 and 4.
                    for (int n = 0; n < e.OldItems.Count; n++)
                    {
                        var instance = destination[e.OldStartingIndex];
                        destination.RemoveAt(e.OldStartingIndex);
                        if (deInitialize != null)
                        {
                            deInitialize(instance);
                        }
                    }

                    break;
                }
                case NotifyCollectionChangedAction.Replace:
                {
                    for (int i = e.NewStartingIndex; i < e.NewStartingIndex + e.NewItems.Count; i++)
                    {
                        // The old instance is read before it is overwritten, so it can be
                        // de-initialized after the new one is in place.
                        var instance = destination[i];
                        destination[i] = initialize(source[i]);
                        if (deInitialize != null)
                        {
                            deInitialize(instance);
                        }
                    }

                    break;
                }
                case NotifyCollectionChangedAction.Reset:
                {
                    // Reset empties destination from the end, so no RemoveAt shifts the items
                    // still to be visited. It then rebuilds destination from every current source
                    // item.
                    for (int i = destination.Count - 1; i >= 0; i--)
                    {
                        var instance = destination[i];
                        destination.RemoveAt(i);
                        if (deInitialize != null)
                        {
                            deInitialize(instance);
                        }
                    }

                    for (int i = 0; i < source.Count; i++)
                    {
                        destination.Insert(i, initialize(source[i]));
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Same-type version: initialize is the identity, so destination receives the source items
        /// themselves and nothing is de-initialized.
        /// </summary>
        public static void PropagateChange<TValue>(this IReadOnlyList<TValue> source, IList<TValue> destination, NotifyCollectionChangedEventArgs e)
        {
            PropagateChange(source, destination, e, value => value);
        }

        /// <summary>
        /// Runs initialize on the items present after an event, read from list at the new indices,
        /// so list must already contain the change. Reset covers every item, while Remove and Move
        /// do nothing.
        /// </summary>
        public static void InitializeElements<TElement>(this IReadOnlyList<TElement> list, NotifyCollectionChangedEventArgs e, Action<TElement> initialize)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Replace:
                {
                    for (int i = e.NewStartingIndex; i < e.NewStartingIndex + e.NewItems.Count; i++)
                    {
                        initialize(list[i]);
                    }

                    break;
                }
                case NotifyCollectionChangedAction.Reset:
                {
                    foreach (var element in list)
                    {
                        initialize(element);
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Runs deInitialize on the items an event removes, read from list at the old indices. It
        /// must therefore be called before list applies the change, while those items are still
        /// there. Reset walks the whole list from the end, while Add and Move do nothing.
        /// </summary>
        public static void DeInitializeElements<TElement>(this IReadOnlyList<TElement> list, NotifyCollectionChangedEventArgs e, Action<TElement> deInitialize)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                {
                    for (int i = e.OldStartingIndex; i < e.OldStartingIndex + e.OldItems.Count; i++)
                    {
                        deInitialize(list[i]);
                    }

                    break;
                }
                case NotifyCollectionChangedAction.Reset:
                {
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        deInitialize(list[i]);
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Removes from list the items a Remove event names, de-initializing each one after its
        /// removal. Reset clears the whole list the same way, and other actions leave the list
        /// unchanged.
        /// </summary>
        public static void RemoveThenDeInitializeElements<TElement>(this IList<TElement> list, NotifyCollectionChangedEventArgs e, Action<TElement> deInitialize)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                {
                    // Each RemoveAt shifts the later items down, so every item is taken from the
                    // same index.
                    for (int n = 0; n < e.OldItems.Count; n++)
                    {
                        var instance = list[e.OldStartingIndex];
                        list.RemoveAt(e.OldStartingIndex);
                        deInitialize(instance);
                    }

                    break;
                }
                case NotifyCollectionChangedAction.Reset:
                {
                    Clear(list, deInitialize);
                    break;
                }
            }
        }

        /// <summary>
        /// Empties list from the last index down, calling deInitialize on each item after removing
        /// it. deInitialize must not be null.
        /// </summary>
        public static void Clear<TElement>(IList<TElement> list, Action<TElement> deInitialize)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var instance = list[i];
                list.RemoveAt(i);
                deInitialize(instance);
            }
        }

        /// <summary>
        /// Adds the items one at a time, so an ObservableCollection raises one Add event per item.
        /// </summary>
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> range)
        {
            foreach (var entry in range)
            {
                collection.Add(entry);
            }
        }

        /// <summary>
        /// Looks up a public property by the exact name given, on the runtime type of obj. Throws
        /// if obj is null or if no property has that name.
        /// </summary>
        public static PropertyInfo GetPropertyInfo(this object obj, string propertyPath)
        {
            Type type;
            PropertyInfo property;
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            type = obj.GetType();
            property = type.GetProperty(propertyPath);
            if (property == null)
            {
                throw new ArgumentException("No property was found at path " + propertyPath + " for object of type " + string.Format("{0}.", type));
            }

            return property;
        }

        /// <summary>
        /// Builds a Func bound to obj that calls the property's public getter, or returns null when
        /// there is none. CreateDelegate throws if T does not match the property type.
        /// </summary>
        public static Func<T> GetPropertyGetter<T>(this object obj, PropertyInfo propertyInfo)
        {
            var getterMethod = propertyInfo.GetGetMethod();
            if (getterMethod != null)
            {
                return (Func<T>) Delegate.CreateDelegate(typeof(Func<T>), obj, getterMethod);
            }

            return null;
        }

        /// <summary>
        /// Works like the getter version, returning null when the property has no public setter.
        /// </summary>
        public static Action<T> GetPropertySetter<T>(this object obj, PropertyInfo propertyInfo)
        {
            var setterMethod = propertyInfo.GetSetMethod();
            if (setterMethod != null)
            {
                return (Action<T>) Delegate.CreateDelegate(typeof(Action<T>), obj, setterMethod);
            }

            return null;
        }
    }
}
