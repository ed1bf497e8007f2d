namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// An element that knows the object containing it.
    /// </summary>
    public interface IElement<T>
    {
        T Container { get; }
    }
}
