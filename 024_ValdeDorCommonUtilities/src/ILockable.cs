namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// A locked item cannot be moved, renamed or overwritten.
    /// </summary>
    public interface ILockable
    {
        bool IsLocked { get; set; }
    }
}
