using System;
using System.Collections;

namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// A read-only list that reports its changes: Added after an element is in place, Removing
    /// while it is still there, and Modified after either.
    /// </summary>
    public interface IBindableListRO : IEnumerable, IWrappedType
    {
        object this[int index] { get; }
        int Count { get; }
        event EventHandler<BindableListEventArgs> Added;
        event EventHandler<BindableListEventArgs> Removing;
        event EventHandler Modified;
    }
}
