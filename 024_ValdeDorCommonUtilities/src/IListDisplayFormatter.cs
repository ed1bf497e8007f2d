namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Tells a list control how to show the list's elements and whether it may edit them.
    /// </summary>
    public interface IListDisplayFormatter<T>
    {
        bool IsDisplayOnly { get; }
        string GetDisplayValue(T value);
    }
}
