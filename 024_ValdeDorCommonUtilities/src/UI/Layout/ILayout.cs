using System;

namespace ValdeDor.Common.Utilities.UI.Layout
{
    /// <summary>
    /// Arranges its children when asked, then raises LayoutPerformed so layouts depending on it
    /// can follow (see <see cref="ILayoutExtensions"/>).
    /// </summary>
    public interface ILayout
    {
        event EventHandler LayoutPerformed;
        void PerformLayout();
    }
}
