using System.Collections.Generic;

namespace ValdeDor.Common.Assets.Packages
{
    /// <summary>
    /// Module that owns one family of .book member paths and translates
    /// those members into prepared data for the rest of the pipeline.
    /// </summary>
    public interface IBookDataModule
    {
        /// <summary>
        /// Returns true when this module owns the supplied member path.
        /// </summary>
        bool Owns(string memberPath);

        /// <summary>
        /// Translates the supplied member file contents, keyed by member path,
        /// into a PreparedBookData result.
        /// </summary>
        PreparedBookData Prepare(IReadOnlyDictionary<string, string> members);
    }
}
