/*
 * Observable collection whose Clear reports a Remove event carrying the removed items instead of a
 * Reset, so listeners can see what was cleared. Reset notifications are suppressed entirely, and
 * clearing an empty collection raises no collection event.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace ValdeDor.Common.Utilities
{
    public class ClearableObservableCollection<T> : ObservableCollection<T>
    {
        protected override void ClearItems()
        {
            int count;
            // The copy is taken before base.ClearItems, which empties the collection.
            var oldItems = new List<T>(this);

            base.ClearItems();
            count = oldItems.Count;

            if (count != 0)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, oldItems, 0));
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // Ignore, because ClearItems raises a Remove carrying the old items instead.
                return;
            }

            base.OnCollectionChanged(e);
        }
    }
}
