/*
 * Exposes the implementing object's name, read-only.
 */
namespace ValdeDor.Common.Utilities
{
    public interface IName
    {
        string Name { get; }
    }
}
