namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// The child side of a two-way link; see <see cref="ObjectGraphUtility"/>.
    /// </summary>
    public interface IChild<TParent>
    {
        TParent Parent { get; set; }
    }
}
