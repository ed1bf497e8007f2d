using System;

namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// Raises LabelChanged after its <see cref="ILabel.Label"/> has changed.
    /// </summary>
    public interface ILabelChangeNotifier
    {
        event EventHandler LabelChanged;
    }
}
