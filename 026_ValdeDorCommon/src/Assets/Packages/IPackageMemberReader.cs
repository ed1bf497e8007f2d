using System.Collections.Generic;

namespace ValdeDor.Common.Assets.Packages
{
    /// <summary>
    /// The members of a package, read from an archive or from a staging folder.
    /// </summary>
    public interface IPackageMemberReader
    {
        /// <summary>
        /// File members only, with '/' separators, as stored.
        /// </summary>
        IReadOnlyList<string> MemberPaths { get; }

        bool TryReadText(string memberPath, out string contents, out string error);
    }
}
