using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// A conversion bond that works specifically on collections.
    /// This takes in a source that implements INotifyCollectionChanged (including lists) and a destination that is
    /// a collection of any variety. Whenever the source list changes, the destination changes elements to reflect
    /// the change. The destination value is generated through the propertName of the objects in the source list.
    /// This is a one way bond. To change the source list, call Bind with the new source list.
    /// This does not work on bonding two lists IN THE SAME PROPERTY.
    /// </summary>
    /// <typeparam name="TObject">The type of object to bond on.</typeparam>
    /// <typeparam name="TProperty">The type of the porperty to bond on.</typeparam>
    public class PropertyCollectionBond1Way<TObject, TProperty> : IBond
        where TObject: class
    {
        /// <summary>
        /// Used to filter element change events, so only this property of each source element is
        /// mirrored.
        /// </summary>
        readonly string propertyName;
        readonly Func<TObject, TProperty> propertyGetter;

        IReadOnlyList<TObject> sourceList;
        /// <summary>
        /// Set by Bind and cleared by Dispose; it marks whether a source is bound.
        /// </summary>
        INotifyCollectionChanged sourceNotifier;
        IList<TProperty> destination;

        /// <summary>
        /// The destination.
        /// </summary>
        public IList<TProperty> Destination
        {
            get => destination;
            set 
            { 
                // Swapping the destination unbinds the current source and rebinds it, so the Reset
                // in Bind fills the new destination. A source must be bound before this is set.
                var source = sourceNotifier;

                Dispose();

                destination = value;

                Bind(source);
            }
        }

        /// <summary>
        /// Mirrors the source elements so removed or replaced ones can still be unsubscribed after
        /// the source list has changed.
        /// </summary>
        readonly List<TObject> notifiers = new List<TObject>();

        /// <summary>
        /// Create the bond but do not bind it to anything.
        /// </summary>
        /// <param name="destination">The destination to write to.</param>
        /// <param name="propertyName">The name of the property to get from the source to calculate the destination.</param>
        public PropertyCollectionBond1Way(IList<TProperty> destination, string propertyName)
        {
            this.destination = destination;
            this.propertyName = propertyName;

            PropertyDelegatesDictionary.GetOrCreateDelegatesRO(propertyName, out propertyGetter);
        }

        /// <summary>
        /// Create the bond and bind it to the given source and destination.
        /// </summary>
        /// <param name="source">The source to read from.</param>
        /// <param name="destination">The destination to write to.</param>
        /// <param name="propertyName">The name of the property to get from the source to calculate the destination.</param>
        public PropertyCollectionBond1Way(INotifyCollectionChanged source, IList<TProperty> destination,
            string propertyName)
        {
            this.destination = destination;
            this.propertyName = propertyName;
            PropertyDelegatesDictionary.GetOrCreateDelegatesRO(propertyName, out propertyGetter);

            Bind(source);
        }

        /// <summary>
        /// Binds to the given source collection to the existing destination.
        /// </summary>
        /// <param name="sourceObject">The newly bound source list.</param>
        public void Bind(object sourceObject)
        {
            Check.Null(sourceNotifier);
            Check.NotNull(sourceObject);

            // The source must be both INotifyCollectionChanged and IReadOnlyList<TObject>; the
            // same object fills both fields.
            sourceObject.CastOrThrow(out sourceNotifier, out sourceList);

            // A synthetic Reset copies the whole current source into the destination before live
            // changes are subscribed.
            HandleSourceChange(sourceNotifier, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

            sourceNotifier.CollectionChanged += HandleSourceChange;
        }

        public void Dispose()
        {
            Check.NotNull(sourceNotifier);

            sourceNotifier.CollectionChanged -= HandleSourceChange;

            // Unsubscribes every current source element from property changes.
            sourceList.DeInitializeElements(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset),  DeInitializeSourceNotifier);

            sourceNotifier = null;
            sourceList = null;
        }

        /// <summary>
        /// Responsible for updating the local caches when generating the destinations.
        /// Also, responsible for propagating the changes to the destination.
        /// </summary>
        void HandleSourceChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Need to deinitialize before we propagate the change because the destination can potentially invalidate the indices before we
            // have a chance to deinitialize the elements
            notifiers.DeInitializeElements(e, DeInitializeSourceNotifier);

            // Propagating using this value ensures that we are subscribing before writing back to any notifiers so we don't miss any events the handlers will change
            sourceList.PropagateChange(notifiers, e);
            sourceList.PropagateChange(destination, e, InitializeElement);
        }

        TProperty InitializeElement(TObject sourceObject)
        {
            if (sourceObject is INotifyPropertyChanged sourceObjectNotifier)
            {
                // Removing first keeps one subscription per element when the same object is
                // initialized again, as on a Reset or a property change.
                sourceObjectNotifier.PropertyChanged -= AssignPropertyValue;
                sourceObjectNotifier.PropertyChanged += AssignPropertyValue;
            }

            return propertyGetter(sourceObject);
        }
        
        void DeInitializeSourceNotifier(TObject item)
        {
            if (item is not INotifyPropertyChanged notifier)
            {
                return;
            }

            notifier.PropertyChanged -= AssignPropertyValue;
        }

        void AssignPropertyValue(object sender, PropertyChangedEventArgs e)
        {
            var notifier = sender as INotifyPropertyChanged;

            if (notifier is null)
            {
                return;
            }

            if (e.PropertyName != propertyName)
            {
                return;
            }

            // Matches by reference and takes the first position, so an object listed twice
            // refreshes only its first destination slot.
            var index = sourceList.FindIndex(n => (object)n == notifier);

            // We want the index of the object in the collection source of our objects on which which our notifier is a property
            destination[index] = InitializeElement(notifier as TObject);
        }
    }
}
