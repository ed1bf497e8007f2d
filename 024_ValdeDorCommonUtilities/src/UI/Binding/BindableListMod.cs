/*
 * Base for binders that run per-element setup and teardown for every element of a bindable list,
 * kept in step as elements are added or removed. A mod binds either straight to a list, following
 * its Added and Removing events, or to another mod (its dependency), sharing that mod's Target and
 * following its Initialized and DeInitializing events instead. Because Initialized fires after an
 * element is set up and DeInitializing fires before it is torn down, a dependent mod sets up after
 * its dependency and tears down before it. Every Bind starts with Unbind, so rebinding first tears
 * down everything from the previous target.
 */
using System;

namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// A base class for binders which modify the elements of a <see cref="BindableList{TElement}"/>
    /// </summary>
    public abstract class BindableListMod<TElement> : IBind<IBindableListRO<TElement>>, IBind<BindableListMod<TElement>>
    {
        public virtual IBindableListRO<TElement> Target { get; private set; }
        public BindableListMod<TElement> Dependency { get; private set; }
        public event EventHandler<BindableListEventArgs> Initialized;
        public event EventHandler<BindableListEventArgs> DeInitializing;
        protected abstract void InitializeElement(object sender, BindableListEventArgs e);
        protected abstract void DeInitializeElement(object sender, BindableListEventArgs e);
        /// <summary>
        /// For the IBind of another mod, the bound target is the dependency, not the list.
        /// </summary>
        BindableListMod<TElement> IBind<BindableListMod<TElement>>.Target => Dependency;

        public virtual void Bind(IBindableListRO<TElement> target)
        {
            // Tears down the previous binding first; a null target therefore leaves the mod
            // unbound.
            Unbind();
            if (target == null) { return; }

            Target = target;
            // Existing elements are set up in ascending index order before subscribing, so
            // index-based work sees each element at the index it has in the list.
            for (int i = 0; i < Target.Count; i++)
            {
                InitializeElementWithEvents(this, new BindableListEventArgs(Target, i));
            }
            Target.Added += InitializeElementWithEvents;
            Target.Removing += DeInitializeElementWithEvents;
        }

        public virtual void Bind(BindableListMod<TElement> dependency)
        {
            Unbind();
            // Does nothing when the dependency is null or not bound itself, because there is no
            // list to follow.
            if (dependency?.Target == null) { return; }

            Dependency = dependency;
            Target = dependency.Target;
            for (int i = 0; i < Target.Count; i++)
            {
                InitializeElementWithEvents(this, new BindableListEventArgs(Target, i));
            }
            // Follows the dependency rather than the list, so this mod only reacts after the
            // dependency has handled an element.
            dependency.Initialized += InitializeElementWithEvents;
            dependency.DeInitializing += DeInitializeElementWithEvents;
        }

        /// <summary>
        /// Removing a handler that was never added is a no-op for C# events, so one path serves
        /// both kinds of binding.
        /// </summary>
        public virtual void Unbind()
        {
            if (Target == null) { return; }

            // Unbind from the target list
            Target.Removing -= DeInitializeElementWithEvents;
            Target.Added -= InitializeElementWithEvents;

            // Unbind from the dependency, if there is one
            if (Dependency != null)
            {
                Dependency.Initialized -= InitializeElementWithEvents;
                Dependency.DeInitializing -= DeInitializeElementWithEvents;
            }

            // Uninitialize each item in the list
            for (int i = Target.Count - 1; i >= 0; i--)
            {
                DeInitializeElementWithEvents(this, new BindableListEventArgs(Target, i));
            }

            Target = null;
            Dependency = null;
        }
        /// <summary>
        /// Setup runs before Initialized is raised, so mods that depend on this one only see
        /// elements that are ready.
        /// </summary>
        private void InitializeElementWithEvents(object sender, BindableListEventArgs e)
        {
            InitializeElement(sender, e);
            Initialized?.Invoke(sender, e);
        }
        /// <summary>
        /// DeInitializing is raised before teardown, so dependents let go of an element while this
        /// mod's work on it is still in place.
        /// </summary>
        private void DeInitializeElementWithEvents(object sender, BindableListEventArgs e)
        {
            DeInitializing?.Invoke(sender, e);
            DeInitializeElement(sender, e);
        }
    }
}
