using System;

namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// A labelled value a param control shows and edits. Mutated is raised when the value or its
    /// display options change.
    /// </summary>
    public interface IBindableParam : IValueWrapper, ILabel
    {
        event EventHandler Mutated;
    }
}
