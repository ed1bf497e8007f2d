/*
 * Writable wrapper; new Value hides the read-only one and adds a setter.
 */
namespace ValdeDor.Common.Utilities
{
    public interface IValueWrapper<T> : IValueWrapper, IValueWrapperRO<T>
    {
        new T Value { get; set; }
    }
}
