using System;

namespace ValdeDor.Common.Utilities.UI
{
    /// <summary>
    /// Raises RectTransformChanged when its rect transform has moved.
    /// </summary>
    public interface INotifyRectTransformChanged : IRectTransform
    {
        event EventHandler RectTransformChanged;
    }
}
