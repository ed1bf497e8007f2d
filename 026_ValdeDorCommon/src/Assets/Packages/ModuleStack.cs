using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Types.Books;

namespace ValdeDor.Common.Assets.Packages
{
    /// <summary>
    /// Applies the data that the registered book-data modules prepared for an incoming book.
    /// </summary>
    internal static class ModuleStack
    {
        /// <summary>
        /// Only a change of book applies module data, in the order the modules prepared it, and
        /// each book's data is applied once. If one apply throws, those already applied are
        /// restored newest first and the exception is rethrown, so a failed transition leaves the
        /// modules as they were. A book opened without prepared data (the lenient path, a new
        /// empty book) leaves the modules untouched.
        /// </summary>
        internal static Task TransitionSessionAsync(Book current, Book staged, bool changeBook)
        {
            if (!changeBook || ReferenceEquals(current, staged) || staged.PreparedModules == null)
                return Task.CompletedTask;

            var applied = new Stack<PreparedBookData>();
            try
            {
                foreach (var module in staged.PreparedModules)
                {
                    module.Apply();
                    applied.Push(module);
                }
            }
            catch
            {
                while (applied.Count > 0)
                    applied.Pop().Restore();
                throw;
            }

            staged.PreparedModules = null;
            return Task.CompletedTask;
        }
    }
}
