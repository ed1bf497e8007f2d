namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// Whether a vector param is shown with the builder's axis mapping instead of Unity's axes.
    /// </summary>
    public interface IBuilderAxisMappingOptions
    {
        bool UseBuilderAxisMapping { get; set; }
    }
}
