namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Read access to a wrapped value whose type is only known at runtime.
    /// </summary>
    public interface IValueWrapperRO : IWrappedType
    {
        object ValueObject { get; }
    }
}
