using System;

namespace ValdeDor.Common.Utilities.UI
{
    /// <summary>
    /// Raised around a user's edit (typing, dragging), so a change spanning many value updates
    /// can be treated as one.
    /// </summary>
    public interface INotifyEditSession
    {
        event EventHandler EditSessionBeginning;
        event EventHandler EditSessionEnded;
    }
}
