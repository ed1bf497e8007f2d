namespace ValdeDor.Common.Utilities.UI.Layout
{
    /// <summary>
    /// Extra space a layout leaves before this element.
    /// </summary>
    public interface IHaveLayoutSpacing
    {
        float SpacingBefore { get; }
    }
}
