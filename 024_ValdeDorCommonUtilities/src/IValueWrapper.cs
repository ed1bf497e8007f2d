namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Read and write access to a wrapped value whose type is only known at runtime.
    /// </summary>
    public interface IValueWrapper : IValueWrapperRO
    {
        new object ValueObject { get; set; }
        bool IsVisible { get; set; }
    }
}
