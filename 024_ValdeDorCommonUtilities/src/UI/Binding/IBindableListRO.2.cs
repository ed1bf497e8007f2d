using System.Collections.Generic;

namespace ValdeDor.Common.Utilities.UI.Binding
{
    public interface IBindableListRO<T> : IBindableListRO, IReadOnlyList<T>
    {
        new T this[int index] { get; }
        new int Count { get; }
        bool Contains(T item);
    }
}
