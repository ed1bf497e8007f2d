/*
 * Keeps a list of per-element binders that mirrors a source bindable list index for index.
 * ListBinder, as a BindableListMod, gets a setup call for each element added to the source and
 * inserts a binder at the same index, and a teardown call before each removal, where it takes out
 * and disposes the binder at that index. The binder list is itself exposed as a read-only bindable
 * list, with events forwarded to it, so other code can bind to the binders. The static Create
 * overloads differ only in how a binder is obtained and released; each binds the new binder to its
 * element on creation and unbinds it before release.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ValdeDor.Common.Utilities.UI.Binding
{
    public static class ListBinder
    {
        /// <summary>
        /// Binders come from the parameterless constructor and are only unbound on removal; a null
        /// target leaves the ListBinder unbound until Bind is called.
        /// </summary>
        public static ListBinder<TElement, TElementBinder> Create<TElement, TElementBinder>(IBindableListRO<TElement> target = default)
            where TElement : class
            where TElementBinder : class, IBind<TElement>, new()
        {
            var listBinder = new ListBinder<TElement, TElementBinder>
            (
                element =>
                {
                    var elementBinder = new TElementBinder();
                    elementBinder.Bind(element);
                    return elementBinder;
                },
                (element, binder) => { binder.Unbind(); }
            );
            listBinder.Bind(target);
            return listBinder;
        }

        /// <summary>
        /// create gives an empty binder that is then bound to the element; dispose, when given,
        /// gets the binder after it has been unbound, e.g. to return it to a pool.
        /// </summary>
        public static ListBinder<TElement, TElementBinder> Create<TElement, TElementBinder>(Func<TElementBinder> create, Action<TElementBinder> dispose, IBindableListRO<TElement> target = default)
            where TElement : class
            where TElementBinder : class, IBind<TElement>
        {
            var listBinder = new ListBinder<TElement, TElementBinder>
            (
                element =>
                {
                    var elementBinder = create();
                    elementBinder.Bind(element);
                    return elementBinder;
                },
                (element, binder) =>
                {
                    binder.Unbind();
                    dispose?.Invoke(binder);
                }
            );
            listBinder.Bind(target);
            return listBinder;
        }

        /// <summary>
        /// Uses the pool's Get and Release as the create and dispose steps of the overload above.
        /// </summary>
        public static ListBinder<TElement, TElementBinder> Create<TElement, TElementBinder>(IGetRelease<TElementBinder> getRelease, IBindableListRO<TElement> target = default)
            where TElement : class
            where TElementBinder : class, IBind<TElement>
        {
            return Create<TElement, TElementBinder>(
                getRelease.Get,
                getRelease.Release,
                target
            );
        }


        /// <summary>
        /// Like the create and dispose overload, but the factory receives the element, so the
        /// binder type can depend on it; it is still bound to the element afterwards.
        /// </summary>
        public static ListBinder<TElement, TElementBinder> Create<TElement, TElementBinder>(Func<TElement, TElementBinder> create, Action<TElementBinder> dispose, IBindableListRO<TElement> target = default)
            where TElement : class
            where TElementBinder : class, IBind<TElement>
        {
            var listBinder = new ListBinder<TElement, TElementBinder>
            (
                element =>
                {
                    var elementBinder = create(element);
                    elementBinder.Bind(element);
                    return elementBinder;
                },
                (element, binder) =>
                {
                    binder.Unbind();
                    dispose?.Invoke(binder);
                }
            );
            listBinder.Bind(target);
            return listBinder;
        }
    }

    /// <summary>
    /// Binds an <see cref="IBindableListRO{TElement}"/> to a managed <see cref="IBindableListRO"/> of 
    /// corresponding <see cref="IBind{T}"/>
    /// </summary>
    public class ListBinder<TElement, TElementBinder> : BindableListMod<TElement>, IBindableListRO<TElementBinder>, IPoll
        where TElement : class
        where TElementBinder : class
    {

        #region Instance Interface
        /// <summary>
        /// Initializes the given element and returns a corresponding element binder
        /// </summary>
        protected readonly Func<TElement, TElementBinder> initialize;
        /// <summary>
        /// Deinitializes the given element and its binder
        /// </summary>
        protected readonly Action<TElement, TElementBinder> deInitialize;
        /// <summary>
        /// A list of element binders that correspond to the bound list
        /// </summary>
        protected readonly BindableList<TElementBinder> binders = new BindableList<TElementBinder>();
        /// <summary>
        /// Leaves initialize null, so InitializeElement inserts null binders but keeps the binder
        /// list aligned with the source.
        /// </summary>
        protected ListBinder() { }
        public ListBinder(Func<TElement, TElementBinder> initialize, Action<TElement, TElementBinder> deInitialize = null, IBindableListRO<TElement> target = null)
        {
            // initialize must be set before Bind, because Bind immediately sets up every existing
            // element through it.
            this.initialize = initialize ?? throw new ArgumentNullException();
            this.deInitialize = deInitialize;
            Bind(target);
        }
        protected override void InitializeElement(object sender, BindableListEventArgs args)
        {
            // GetElement returns null when the source element is not a TElement, and initialize
            // receives that null.
            var element = initialize?.Invoke(args.GetElement<TElement>());
            // Inserting at the source index keeps binders[i] paired with Target[i]; elements are
            // set up in ascending order, so each insert lands where it should.
            binders.Insert(args.Index, element);
        }
        protected override void DeInitializeElement(object sender, BindableListEventArgs args)
        {
            // Runs before the source removes the element, so both the binder at args.Index and the
            // element read by GetElement still belong together.
            var element = binders[args.Index];
            // The binder leaves the list before deInitialize runs, so listeners on the binder list
            // see it removed before it is unbound or released.
            binders.RemoveAt(args.Index);
            deInitialize?.Invoke(args.GetElement<TElement>(), element);
        }
        /// <summary>
        /// Polls the source first, so any elements it adds or removes get or lose their binders
        /// before the binders themselves are polled.
        /// </summary>
        public void Poll()
        {
            (Target as IPoll)?.Poll();
            BindingMethods.PullElements(binders);
        }
        #endregion

        #region IBindableListRO<TElementBinder> Implementation
        public Type WrappedType => typeof(TElementBinder);

        public IEnumerator<TElementBinder> GetEnumerator() => binders.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public int Count => binders.Count;
        public TElementBinder this[int index] => binders[index];
        object IBindableListRO.this[int index] => this[index];
        public TElementBinder Find(Predicate<TElementBinder> match) => binders.Find(match);
        public int FindIndex(Predicate<TElementBinder> match) => binders.FindIndex(match);
        public bool Contains(TElementBinder item) => binders.Contains(item);
        /// <summary>
        /// Subscriptions go straight to the internal binder list, so Added fires after a binder is
        /// inserted and Removing fires while it is still present.
        /// </summary>
        public event EventHandler<BindableListEventArgs> Added
        {
            add => binders.Added += value;
            remove => binders.Added -= value;
        }
        public event EventHandler<BindableListEventArgs> Removing
        {
            add => binders.Removing += value;
            remove => binders.Removing -= value;
        }
        public event EventHandler Modified
        {
            add => binders.Modified += value;
            remove => binders.Modified -= value;
        }
        #endregion
    }
}
