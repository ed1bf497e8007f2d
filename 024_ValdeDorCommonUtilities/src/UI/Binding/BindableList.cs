/*
 * Keeps a private List and wraps every change in events: Removing fires while the old element is
 * still in place, Added fires once the new one is stored, and Modified follows each change.
 * Insert, Add, AddRange and the indexer setter first ask IsItemValid and silently drop rejected
 * items. Remove and Clear go through RemoveAt, and all storage changes go through the NoNotify
 * hooks, so a subclass that overrides these sees every change.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// A list which raises events when its elements are added, removed or modified
    /// </summary>
    public class BindableList<TElement> : IBindableListRO<TElement>, IList<TElement>
    {
        public Type WrappedType => typeof(TElement);

        /// <summary>
        /// A set is reported as a removal then an addition at the same index, so listeners that
        /// track elements by index can tear down the old one and build the new one.
        /// </summary>
        public virtual TElement this[int index]
        {
            get => items[index];
            set
            {
                if (!IsItemValid(value))
                {
                    return;
                }

                // Removing must fire before the store: BindableListEventArgs.Element reads
                // List[Index], so handlers still see the outgoing element here and the incoming
                // one at Added.
                this.InvokeRemoving(index);
                AssignValueNoNotify(index, value);
                this.InvokeAdded(index);
                this.InvokeModified();
            }
        }

        object IBindableListRO.this[int index] => items[index];

        public virtual int Count => items.Count;

        public bool IsReadOnly => false;
        public void CopyTo(TElement[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        public int IndexOf(TElement item) => items.IndexOf(item);

        public virtual bool Contains(TElement item) => items.Contains(item);

        public virtual IEnumerator<TElement> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Backing store; only the NoNotify hooks write to it.
        /// </summary>
        private readonly List<TElement> items = new List<TElement>();
        public event EventHandler<BindableListEventArgs> Added;
        public event EventHandler<BindableListEventArgs> Removing;
        public event EventHandler Modified;
        protected virtual void InvokeAdded(int index) => Added?.Invoke(this, new BindableListEventArgs(this, index));
        protected virtual void InvokeRemoving(int index) => Removing?.Invoke(this, new BindableListEventArgs(this, index));
        protected virtual void InvokeModified() => Modified?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// Hook for subclasses to refuse items; the base accepts everything, and a refused item
        /// produces no event and no error.
        /// </summary>
        public virtual bool IsItemValid(in TElement item)
        {
            return true;
        }

        public TElement Find(Predicate<TElement> match) => items.Find(match);
        public int FindIndex(Predicate<TElement> match) => items.FindIndex(match);

        /// <summary>
        /// Appends through Insert, so validation and events are the same as for any insert.
        /// </summary>
        public void Add(TElement item) => Insert(Count, item);

        /// <summary>
        /// Adds one element at a time, so each one raises its own Added and Modified pair.
        /// </summary>
        public void AddRange(IEnumerable<TElement> enumerable)
        {
            foreach (var element in enumerable)
            {
                Add(element);
            }
        }
        /// <summary>
        /// The index is not checked here; a bad index makes List.Insert throw after validation and
        /// before any event fires.
        /// </summary>
        public virtual void Insert(int index, TElement item)
        {
            if (!IsItemValid(in item))
            {
                return;
            }
            InsertNoNotify(index, item);
            this.InvokeAdded(index);
            this.InvokeModified();
        }

        /// <summary>
        /// Removes only the first equal element, found with the list's default equality; returns
        /// false and raises nothing when there is none.
        /// </summary>
        public bool Remove(TElement item)
        {
            int index = items.IndexOf(item);
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }
        /// <summary>
        /// Unlike List.RemoveAt, an out-of-range index is logged and ignored rather than thrown. A
        /// removal raises Removing and Modified but no Added.
        /// </summary>
        public virtual void RemoveAt(int index)
        {
            if (index < 0 || index >= items.Count)
            {
                LogUtility.LogError($"Index {index} is out of range for list with count {items.Count}");
                return;
            }
            this.InvokeRemoving(index);
            RemoveAtNoNotify(index);
            this.InvokeModified();
        }
        public void Clear()
        {
            // Removes from the last index down, so every Removing index is still valid and no
            // later element shifts; n elements give n Removing and n Modified events.
            for (var i = items.Count - 1; i >= 0; i--)
            {
                RemoveAt(i);
            }
        }
        /// <summary>
        /// Raw storage changes with no validation or events; subclasses can override them to store
        /// elsewhere while keeping the event order above.
        /// </summary>
        protected virtual void AssignValueNoNotify(int index, TElement item) => items[index] = item;
        protected virtual void InsertNoNotify(int index, TElement item) => items.Insert(index, item);
        protected virtual void RemoveAtNoNotify(int i) => items.RemoveAt(i);

    }
}
