namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Hands out items and takes them back, for example a pool.
    /// </summary>
    public interface IGetRelease<T>
    {
        T Get();
        void Release(T item);
    }
}
