/*
 * Shared singleton that passes an exit-book request, via SetExitBook, to every OnExitBook
 * subscriber.
 */
using System;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Utilities
{
    public class ChangeRequests : Singleton<ChangeRequests>
    {
        public event EventHandler OnExitBook;
        
        public void SetExitBook()
        {
            OnExitBook?.Invoke(this, EventArgs.Empty);
        }
    }
}
