namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// Whether a vector param's fields are tinted with the builder's axis colours.
    /// </summary>
    public interface IBuilderAxisColorOptions
    {
        bool UseBuilderAxisColors { get; set; }
    }
}
