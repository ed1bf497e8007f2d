/*
 * Exposes whether the implementing object may be deleted, as a readable and settable flag.
 */
namespace ValdeDor.Common.Utilities
{
    public interface IDeletable
    {
        bool IsDeletable { get; set; }
    }
}
