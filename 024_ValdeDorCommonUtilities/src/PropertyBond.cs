/*
 * Watches one named property on a source object and rebinds child bonds to that property's current
 * value whenever it changes, so bonds can be chained along a path of properties. Bind calls the
 * handler once, subscribes to PropertyChanged when the source implements INotifyPropertyChanged,
 * then binds each child to the value read through a cached getter. A change of the watched
 * property calls the handler, then disposes every child and binds it again to the new value.
 * Dispose tears the children down in reverse order before unsubscribing.
 */
namespace ValdeDor.Common.Utilities
{
    using System;
    using System.ComponentModel;

    public class PropertyBond<TNotifier, TProperty> : IBond, IDisposable where TNotifier : class
    {
        private readonly string propertyName;
        private readonly Func<TNotifier, TProperty> getter;
        private readonly PropertyChangedEventHandler handler;
        private readonly IBond[] children;
        private TNotifier source;

        public PropertyBond(TNotifier source, string propertyName, PropertyChangedEventHandler handler = null, params IBond[] children)
        {
            this.propertyName = propertyName;
            // Every constructor resolves the getter before any binding, because BindChildren reads
            // the property through it.
            PropertyDelegatesDictionary.GetOrCreateDelegatesRO<TNotifier, TProperty>(propertyName, out this.getter);
            this.handler = handler;
            this.children = children;
            this.Bind(source);
        }

        public PropertyBond(string propertyName, PropertyChangedEventHandler handler = null, params IBond[] children)
        {
            this.propertyName = propertyName;
            PropertyDelegatesDictionary.GetOrCreateDelegatesRO<TNotifier, TProperty>(propertyName, out this.getter);
            this.handler = handler;
            this.children = children;
        }

        /// <summary>
        /// Overloads without a handler leave it null, so binding and change events only rebind the
        /// children.
        /// </summary>
        public PropertyBond(TNotifier source, string propertyName, params IBond[] children)
        {
            this.propertyName = propertyName;
            PropertyDelegatesDictionary.GetOrCreateDelegatesRO<TNotifier, TProperty>(propertyName, out this.getter);
            this.children = children;
            this.Bind(source);
        }

        public PropertyBond(string propertyName, params IBond[] children)
        {
            this.propertyName = propertyName;
            PropertyDelegatesDictionary.GetOrCreateDelegatesRO<TNotifier, TProperty>(propertyName, out this.getter);
            this.children = children;
        }

        /// <summary>
        /// The handler is called with the new source before subscribing, so it sees the starting
        /// value even if no change event ever follows. A source that does not implement
        /// INotifyPropertyChanged is bound once and never refreshed.
        /// </summary>
        public void Bind(object sourceObject)
        {
            Check.Null(source, "source");
            BindingFunctions.CastOrThrow(sourceObject, out source);

            if (handler != null)
            {
                handler(source, new PropertyChangedEventArgs(propertyName));
            }

            var notifier = source as INotifyPropertyChanged;
            if (notifier != null)
            {
                notifier.PropertyChanged += HandleChange;
            }

            BindChildren();
        }

        public void Dispose()
        {
            Check.NotNull(source, "source");
            DisposeChildren();
            var notifier = source as INotifyPropertyChanged;
            if (notifier != null)
            {
                notifier.PropertyChanged -= HandleChange;
            }

            source = default(TNotifier);
        }

        private void BindChildren()
        {
            if (children == null)
            {
                return;
            }

            // Every child receives the same value, which may be null. Each child's own Bind does
            // its cast and checks.
            var property = getter(source);
            foreach (var child in children)
            {
                child.Bind(property);
            }
        }

        private void DisposeChildren()
        {
            if (children == null)
            {
                return;
            }

            // Children are disposed in the reverse of their binding order.
            for (int i = children.Length - 1; i >= 0; i--)
            {
                children[i].Dispose();
            }
        }

        /// <summary>
        /// Matching uses exact string equality, so events for any other property name are ignored.
        /// </summary>
        private void HandleChange(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != propertyName)
            {
                return;
            }

            if (handler != null)
            {
                handler(sender, e);
            }

            // Children are disposed from the old value before being bound to the new one, so a
            // child never holds two sources at once.
            DisposeChildren();
            BindChildren();
        }
    }
}
