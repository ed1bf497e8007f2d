/*
 * Replays or reverses on an IList a change described by NotifyCollectionChangedEventArgs. Do
 * reapplies a recorded Add, Remove or Move, and Undo applies its inverse; Replace and Reset match
 * no case and change nothing. Items are found by value, so each IList.Remove call takes out only
 * the first equal item.
 */
using System.Collections;
using System.Collections.Specialized;

namespace ValdeDor.Common.Manager.Utilities
{
    public class ModifyCollectionCommand : ICommand
    {
        private readonly IList _collection;
        private readonly NotifyCollectionChangedEventArgs _changeArguments;

        public ModifyCollectionCommand(IList collection, NotifyCollectionChangedEventArgs args)
        {
            _collection = collection;
            _changeArguments = args;
        }

        public void Do()
        {
            switch (_changeArguments.Action)
            {
                case NotifyCollectionChangedAction.Add:
                {
                    int index = _changeArguments.NewStartingIndex;
                    foreach (object itemAdded in _changeArguments.NewItems)
                    {
                        // Removing before inserting means a repeated Do moves the item rather than
                        // adding a second copy; for example, items A and B with NewStartingIndex 2
                        // end up at indexes 2 and 3.
                        _collection.Remove(itemAdded);
                        _collection.Insert(index, itemAdded);
                        index++;
                    }

                    break;
                }
                case NotifyCollectionChangedAction.Remove:
                {
                    foreach (object itemRemoved in _changeArguments.OldItems)
                    {
                        _collection.Remove(itemRemoved);
                    }

                    break;
                }
                case NotifyCollectionChangedAction.Move:
                {
                    // A move puts OldItems at NewStartingIndex; for example, moving X from index 0
                    // to 3 in a five-item list removes X, then inserts it at index 3.
                    int index = _changeArguments.NewStartingIndex;
                    foreach (object itemMoved in _changeArguments.OldItems)
                    {
                        _collection.Remove(itemMoved);
                        _collection.Insert(index, itemMoved);
                        index++;
                    }

                    break;
                }
            }
        }

        public void Undo()
        {
            switch (_changeArguments.Action)
            {
                case NotifyCollectionChangedAction.Add:
                {
                    foreach (object itemAdded in _changeArguments.NewItems)
                    {
                        _collection.Remove(itemAdded);
                    }

                    break;
                }
                case NotifyCollectionChangedAction.Remove:
                {
                    // Undoing a removal puts the old items back from OldStartingIndex onward, and
                    // the preceding Remove stops an item that is already present from being
                    // doubled.
                    int index = _changeArguments.OldStartingIndex;
                    foreach (object itemRemoved in _changeArguments.OldItems)
                    {
                        _collection.Remove(itemRemoved);
                        _collection.Insert(index, itemRemoved);
                        index++;
                    }

                    break;
                }
                case NotifyCollectionChangedAction.Move:
                {
                    // Undoing a move takes NewItems back to OldStartingIndex, mirroring the Move
                    // case in Do.
                    int index = _changeArguments.OldStartingIndex;
                    foreach (object itemMoved in _changeArguments.NewItems)
                    {
                        _collection.Remove(itemMoved);
                        _collection.Insert(index, itemMoved);
                        index++;
                    }

                    break;
                }
            }
        }
    }
}
