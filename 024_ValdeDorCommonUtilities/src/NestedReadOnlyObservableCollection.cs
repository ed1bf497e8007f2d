/*
 * Exposes an observable list of observable lists as read-only wrappers, one level at a time. The
 * constructor wraps each inner source list in its own ReadOnlyObservableCollection and puts the
 * wrappers into the private list mid. The public value wraps mid. OnChange then mirrors each outer
 * change of source into mid, so value raises the matching event. Changes inside an inner list
 * reach readers through that list's own wrapper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// A read-only observable collection of nested read-only observable collections that can report when its contents change.
    /// The passed in collection needs to be an observable collection of observable collections.
    /// </summary>
    public class NestedReadOnlyObservableCollection<T> : INotifyCollectionChanged, IReadOnlyList<ReadOnlyObservableCollection<T>>, IReadOnlyList<INotifyCollectionChanged>
    {
        /// <summary>
        /// Read-only view over mid; indexing, counting, enumeration and the CollectionChanged event
        /// all pass through it.
        /// </summary>
        public readonly ReadOnlyObservableCollection<ReadOnlyObservableCollection<T>> value;
        /// <summary>
        /// Holds one read-only wrapper per inner list of source, at the same index; only OnChange
        /// and the constructor change it.
        /// </summary>
        private readonly ObservableCollection<ReadOnlyObservableCollection<T>> mid;
        private readonly ObservableCollection<ObservableCollection<T>> source;

        public ReadOnlyObservableCollection<T> this[int i] => value[i];

        /// <summary>
        /// Lets the outer list be read as a list of change sources without a copy, because each
        /// element already implements INotifyCollectionChanged.
        /// </summary>
        INotifyCollectionChanged IReadOnlyList<INotifyCollectionChanged>.this[int i] => value[i];

        public int Count => value.Count;

        public int Length => value.Count;

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            // The cast is needed because ReadOnlyObservableCollection exposes CollectionChanged
            // publicly only through the interface, so subscribers attach to value's event.
            add
            {
                ((INotifyCollectionChanged)this.value).CollectionChanged += value;
            }
            remove
            {
                ((INotifyCollectionChanged)this.value).CollectionChanged -= value;
            }
        }

        public NestedReadOnlyObservableCollection(ObservableCollection<ObservableCollection<T>> source)
        {
            this.source = source;
            mid = new ObservableCollection<ReadOnlyObservableCollection<T>>();
            for (int i = 0; i < source.Count; i++)
            {
                mid.Add(new ReadOnlyObservableCollection<T>(source[i]));
            }

            value = new ReadOnlyObservableCollection<ReadOnlyObservableCollection<T>>(mid);
            // Subscribed only after mid is filled, so the initial wrappers are not added a second
            // time.
            source.CollectionChanged += OnChange;
        }

        private void OnChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Only the first new item is wrapped and inserted; any further items in the
                    // same event are logged and not mirrored.
                    if (e.NewItems.Count > 1)
                    {
                        ValdeDor.Common.Utilities.LogUtility.LogError("Adding more than 1 item at a time is not supported.");
                    }

                    // The new inner list goes in at the event's index, keeping mid index-aligned
                    // with source.
                    mid.Insert(e.NewStartingIndex, new ReadOnlyObservableCollection<T>((ObservableCollection<T>)e.NewItems[0]));
                    break;
                case NotifyCollectionChangedAction.Move:
                    mid.Move(e.OldStartingIndex, e.NewStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    if (e.OldItems.Count > 1)
                    {
                        ValdeDor.Common.Utilities.LogUtility.LogError("Removing more than 1 item at a time is not supported.");
                    }

                    mid.RemoveAt(e.OldStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    if (e.NewItems.Count > 1)
                    {
                        ValdeDor.Common.Utilities.LogUtility.LogError("Adding more than 1 item at a time is not supported.");
                    }

                    // Swaps in a fresh wrapper, since the old one still reads the replaced inner
                    // list.
                    mid[e.NewStartingIndex] = new ReadOnlyObservableCollection<T>((ObservableCollection<T>)e.NewItems[0]);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    mid.Clear();
                    // A reset carries no item lists, so mid is rebuilt from the current contents
                    // of source.
                    for (int i = 0; i < source.Count; i++)
                    {
                        mid.Add(new ReadOnlyObservableCollection<T>(source[i]));
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public IEnumerator<ReadOnlyObservableCollection<T>> GetEnumerator()
        {
            return this.value.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.value.GetEnumerator();
        }

        /// <summary>
        /// Reuses the typed enumerator; IEnumerator&lt;T&gt; is covariant, so wrappers are yielded
        /// as INotifyCollectionChanged.
        /// </summary>
        IEnumerator<INotifyCollectionChanged> IEnumerable<INotifyCollectionChanged>.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
