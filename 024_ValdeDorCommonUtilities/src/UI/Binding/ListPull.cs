/*
 * Gives an IReadOnlyList, which has no change events, a bindable face by keeping a BindableList
 * copy of it that is brought in line with the source through MakeIdenticalWith on Bind and on each
 * Poll. Listeners subscribe to the copy's events, so they only hear about source changes when Poll
 * runs. When built with a fetch function, each Poll fetches the source again and rebinds to it, so
 * the source itself may change between polls.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ValdeDor.Common.Utilities.UI.Binding
{
    public class ListPull<TElement> : IBindableListRO<TElement>, IPoll, IBind<IReadOnlyList<TElement>>
    {
        /// <summary>
        /// When set, Poll takes the source from this each time instead of reusing Target.
        /// </summary>
        private readonly Func<IReadOnlyList<TElement>> fetchTarget;
        public IReadOnlyList<TElement> Target { get; private set; }
        private readonly BindableList<TElement> list = new BindableList<TElement>();

        #region Constructors
        public ListPull() { }
        public ListPull(IReadOnlyList<TElement> target)
        {
            Bind(target);
        }

        public ListPull(Func<IReadOnlyList<TElement>> fetchTarget)
        {
            this.fetchTarget = fetchTarget;
            // A null function or a null result leaves the ListPull unbound with an empty copy.
            Bind(fetchTarget?.Invoke());
        }
        #endregion

        #region Implementations
        public void Bind(IReadOnlyList<TElement> target)
        {
            Unbind();
            // A null target leaves the copy as it was; Unbind drops only the reference and never
            // clears the copy.
            if (target == null) { return; }
            Target = target;
            // Any Added, Removing or Modified events come from the internal list during this sync.
            list.MakeIdenticalWith(Target);
        }

        public void Unbind()
        {
            if (Target == null) { return; }
            Target = null;
        }

        public void Poll()
        {
            // The fetch path rebinds, and Bind syncs the copy, so no separate sync is needed
            // before returning.
            if (fetchTarget != null)
            {
                Bind(fetchTarget.Invoke());
                return;
            }
            list.MakeIdenticalWith(Target);
        }
        #endregion

        public IEnumerator<TElement> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
        public int Count => list.Count;
        public TElement this[int index] => list[index];
        object IBindableListRO.this[int index] => this[index];
        public Type WrappedType => list.WrappedType;

        public event EventHandler<BindableListEventArgs> Added
        {
            add => list.Added += value;
            remove => list.Added -= value;
        }
        public event EventHandler<BindableListEventArgs> Removing
        {
            add => list.Removing += value;
            remove => list.Removing -= value;
        }
        public event EventHandler Modified
        {
            add => list.Modified += value;
            remove => list.Modified -= value;
        }
        public bool Contains(TElement item) => list.Contains(item);
    }
}
