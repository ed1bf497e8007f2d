namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Marks a class that <see cref="Initializer"/> creates once when the application starts.
    /// </summary>
    public interface IInitialize
    {
    }
}
