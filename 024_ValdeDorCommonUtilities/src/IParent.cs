using System.Collections.Generic;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// The parent side of a two-way link; see <see cref="ObjectGraphUtility"/>.
    /// </summary>
    public interface IParent<TChild>
    {
        ICollection<TChild> Children { get; }
    }
}
