using System.Collections.Generic;
using ValdeDor.Common.Assets.Types.Books;

namespace ValdeDor.Common.Assets.Packages
{
    /// <summary>
    /// Holds the session states applied for the loaded book. A state passed with a book commit
    /// is reserved when the switch starts and applied only when the switch commits; the states
    /// of a book are restored, newest first, when another book replaces it.
    /// </summary>
    internal static class SessionStateCache
    {
        private static readonly Stack<PreparedBookData> _committed = new();

        internal static Stack<PreparedBookData> ReserveForBookTransition(
            Book current,
            Book staged,
            PreparedBookData sessionState = null)
        {
            var reserved = new Stack<PreparedBookData>();
            if (sessionState != null)
                reserved.Push(sessionState);
            return reserved;
        }

        internal static void CommitReservedChapterSwitch(
            Book current,
            Book staged,
            Stack<PreparedBookData> reserved)
        {
            if (!ReferenceEquals(current, staged))
            {
                while (_committed.Count > 0)
                    _committed.Pop().Restore();
            }

            while (reserved.Count > 0)
            {
                var state = reserved.Pop();
                state.Apply();
                _committed.Push(state);
            }
        }
    }
}
