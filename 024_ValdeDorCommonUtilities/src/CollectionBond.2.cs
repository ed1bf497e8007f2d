/*
 * Mirrors an observable source list into a destination list of the same element type. Bind casts
 * the source to both INotifyCollectionChanged and IReadOnlyList, then hands subscription to an
 * inner untyped CollectionBond. That bond's handler, HandleChange, copies each change with
 * BindingFunctions.PropagateChange and then forwards the event to the optional handler. The inner
 * bond's first call is a Reset, so binding rebuilds destination from the whole source; Dispose
 * unsubscribes and clears destination.
 */
namespace ValdeDor.Common.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;

    public class CollectionBond<TValue> : IBond, IDisposable
    {
        private readonly NotifyCollectionChangedEventHandler handler;
        private INotifyCollectionChanged sourceNotifier;
        private IReadOnlyList<TValue> sourceList;
        private CollectionBond _subscriptionBond;
        private IList<TValue> destination;

        public CollectionBond(IList<TValue> destination, NotifyCollectionChangedEventHandler handler = null)
        {
            this.destination = destination;
            this.handler = handler;
        }

        public CollectionBond(INotifyCollectionChanged notifier, IList<TValue> destination, NotifyCollectionChangedEventHandler handler = null)
        {
            this.destination = destination;
            this.handler = handler;
            Bind(notifier);
        }

        public void Bind(object sourceObject)
        {
            Check.Null(sourceNotifier, "sourceNotifier");
            Check.NotNull(sourceObject, "sourceObject");
            BindingFunctions.CastOrThrow<INotifyCollectionChanged>(sourceObject, out sourceNotifier);
            BindingFunctions.CastOrThrow<IReadOnlyList<TValue>>(sourceObject, out sourceList);
            if (_subscriptionBond == null)
            {
                // The inner bond is created once and rebound on later Bind calls, so its
                // Generation keeps counting across rebinds.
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
            destination.Clear();
            sourceNotifier = null;
            sourceList = null;
        }

        /// <summary>
        /// Generation is read before propagating because editing destination can reach code that
        /// disposes or rebinds this bond. If the counter moved, the event belongs to an old binding
        /// and the handler is skipped.
        /// </summary>
        private void HandleChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            var generationCache = _subscriptionBond.Generation;
            BindingFunctions.PropagateChange(sourceList, destination, e);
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
