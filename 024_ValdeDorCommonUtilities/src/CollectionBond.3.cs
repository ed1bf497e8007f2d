/*
 * Mirrors an observable source list into a destination list of another element type. Each source
 * item becomes a destination item through initialize, and each destination item that leaves the
 * list is passed to deInitialize. Subscription lives in an inner untyped CollectionBond, whose
 * first Reset fills destination when Bind runs and whose later events reach HandleChange. Dispose
 * unsubscribes first so no event arrives during teardown, then empties destination from the end,
 * de-initializing each item after its removal.
 */
namespace ValdeDor.Common.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;

    public class CollectionBond<TSourceValue, TDestinationValue> : IBond, IDisposable
    {
        private readonly Func<TSourceValue, TDestinationValue> initialize;
        private readonly Action<TDestinationValue> deInitialize;
        private readonly NotifyCollectionChangedEventHandler handler;
        private INotifyCollectionChanged sourceNotifier;
        private IReadOnlyList<TSourceValue> sourceList;
        private CollectionBond _subscriptionBond;
        private IList<TDestinationValue> destination;

        /// <summary>
        /// Creates an unbound bond, so Bind must run before any change reaches destination.
        /// initialize must be non-null because every Add, Replace and Reset calls it. deInitialize
        /// may be null, in which case removed items are simply dropped.
        /// </summary>
        public CollectionBond(IList<TDestinationValue> destination, Func<TSourceValue, TDestinationValue> initialize, Action<TDestinationValue> deInitialize, NotifyCollectionChangedEventHandler handler = null)
        {
            this.destination = destination;
            this.initialize = initialize;
            this.deInitialize = deInitialize;
            this.handler = handler;
        }

        public CollectionBond(INotifyCollectionChanged notifier, IList<TDestinationValue> destination, Func<TSourceValue, TDestinationValue> initialize, Action<TDestinationValue> deInitialize, NotifyCollectionChangedEventHandler handler = null)
        {
            this.destination = destination;
            this.initialize = initialize;
            this.deInitialize = deInitialize;
            this.handler = handler;
            Bind(notifier);
        }

        /// <summary>
        /// Casts the same source object to both required interfaces and throws ArgumentException if
        /// it lacks either. A second Bind without Dispose logs an error through Check.Null, but the
        /// method still continues.
        /// </summary>
        public void Bind(object sourceObject)
        {
            Check.Null(sourceNotifier, "sourceNotifier");
            Check.NotNull(sourceObject, "sourceObject");
            BindingFunctions.CastOrThrow<INotifyCollectionChanged>(sourceObject, out sourceNotifier);
            BindingFunctions.CastOrThrow<IReadOnlyList<TSourceValue>>(sourceObject, out sourceList);
            if (_subscriptionBond == null)
            {
                _subscriptionBond = new CollectionBond(HandleChange);
            }

            _subscriptionBond.Bind(sourceNotifier);
        }

        public void Dispose()
        {
            Check.NotNull(sourceNotifier, "sourceNotifier");
            Check.NotNull(sourceList, "sourceList");
            Check.NotNull(destination, "destination");

            _subscriptionBond.Dispose();
            for (int i = destination.Count - 1; i >= 0; i--)
            {
                var instance = destination[i];
                destination.RemoveAt(i);
                if (deInitialize != null)
                {
                    deInitialize(instance);
                }
            }

            sourceNotifier = null;
            sourceList = null;
        }

        /// <summary>
        /// The Generation check stops the outer handler when PropagateChange caused this bond to be
        /// disposed or rebound, whether through initialize, deInitialize or listeners on
        /// destination.
        /// </summary>
        private void HandleChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            var generationCache = _subscriptionBond.Generation;
            BindingFunctions.PropagateChange(sourceList, destination, e, initialize, deInitialize);
            if (generationCache != _subscriptionBond.Generation)
            {
                return;
            }

            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}
