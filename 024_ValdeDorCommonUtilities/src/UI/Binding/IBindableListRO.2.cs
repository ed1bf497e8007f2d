/*
 * Covariant read-only bindable list; its indexer and Count redeclare the inherited members with
 * new.
 */
using System.Collections.Generic;

namespace ValdeDor.Common.Utilities.UI.Binding
{
    public interface IBindableListRO<out T> : IBindableListRO, IReadOnlyList<T>
    {
        new T this[int index] { get; }
        new int Count { get; }
    }
}
