/*
 * Subscribes a handler to an INotifyCollectionChanged source, first calling it once with a Reset
 * so the handler can sync with the current contents. A generation counter, raised on every Bind
 * and Dispose, lets each subscription closure tell whether it still belongs to the current
 * binding. Closures from an older binding return without calling the handler. The typed
 * CollectionBond classes wrap this one and read Generation around their own work.
 */
namespace ValdeDor.Common.Utilities
{
    using System;
    using System.Collections.Specialized;

    public class CollectionBond : IBond, IDisposable
    {
        private readonly NotifyCollectionChangedEventHandler handler;
        private INotifyCollectionChanged sourceNotifier;
        private NotifyCollectionChangedEventHandler _subscription;
        /// <summary>
        /// Counts binds and disposes. Each closure compares it with the value captured when that
        /// closure was made.
        /// </summary>
        private int _generation;

        internal int Generation
        {
            get
            {
                return _generation;
            }
        }

        public CollectionBond(NotifyCollectionChangedEventHandler handler)
        {
            this.handler = handler;
        }

        public CollectionBond(INotifyCollectionChanged notifier, NotifyCollectionChangedEventHandler handler)
        {
            this.handler = handler;
            Bind(notifier);
        }

        public void Bind(object sourceObject)
        {
            Check.Null(sourceNotifier, "sourceNotifier");
            Check.NotNull(sourceObject, "sourceObject");
            BindingFunctions.CastOrThrow<INotifyCollectionChanged>(sourceObject, out sourceNotifier);
            // Example: the first Bind sets _generation to 1 and captures 1. A later Dispose raises
            // it to 2, so any further call of the old closure returns early.
            var generationCache = _generation += 1;

            _subscription = (sender, args) =>
            {
                if (generationCache != _generation)
                {
                    return;
                }

                HandleChange(sender, args);
            };
            // If the initial Reset handler disposed or rebound this bond, the generation has moved
            // and this closure is already out of date. Returning here keeps it off the notifier.
            _subscription(sourceNotifier, BindingFunctions.ResetArgs);
            if (generationCache != _generation)
            {
                return;
            }

            sourceNotifier.CollectionChanged += _subscription;
        }

        public void Dispose()
        {
            Check.NotNull(sourceNotifier, "sourceNotifier");

            // Raising the generation before unsubscribing silences the old closure even if the
            // notifier is in the middle of raising an event.
            _generation++;
            sourceNotifier.CollectionChanged -= _subscription;
            _subscription = null;
            sourceNotifier = null;
        }

        private void HandleChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}
