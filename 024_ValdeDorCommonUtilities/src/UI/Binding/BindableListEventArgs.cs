using System;

namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// Event arguments which are passed as the result of certain changes in an <see cref="IBindableListRO"/>
    /// </summary>
    public class BindableListEventArgs : EventArgs
    {
        public IBindableListRO List { get; }
        public int Index { get; }
        /// <summary>
        /// Read from the list on every access. After the list changes it may return a different
        /// element or throw.
        /// </summary>
        public object Element => List[Index];
        public BindableListEventArgs(IBindableListRO list, int index)
        {
            Index = index;
            List = list;
        }
        /// <summary>
        /// Returns default when the element is null or not a T.
        /// </summary>
        public T GetElement<T>() => Element is T element ? element : default;
    }
}
