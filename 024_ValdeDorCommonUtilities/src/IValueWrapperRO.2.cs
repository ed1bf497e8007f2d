/*
 * Read-only typed wrapper over the non-generic IValueWrapperRO.
 */
namespace ValdeDor.Common.Utilities
{
    public interface IValueWrapperRO<T> : IValueWrapperRO
    {
        T Value { get; }
    }
}
