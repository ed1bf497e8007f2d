namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Something shown to the user under a display name.
    /// </summary>
    public interface ILabel
    {
        string Label { get; }
    }
}
