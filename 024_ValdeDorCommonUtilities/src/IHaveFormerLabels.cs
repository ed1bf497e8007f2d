using System.Collections.Generic;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Labels an item was known by before it was renamed, so saved data that still uses an old
    /// label can find it.
    /// </summary>
    public interface IHaveFormerLabels
    {
        IReadOnlyList<string> FormerLabels { get; }
    }
}
