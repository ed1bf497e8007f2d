using System.Collections.Generic;

namespace ValdeDor.Common.Utilities.UI
{
    /// <summary>
    /// Something a search box can find by its keywords; see <see cref="IMatchableUtility"/>.
    /// </summary>
    public interface IMatchable
    {
        IEnumerable<string> GetKeywords();
    }
}
