namespace ValdeDor.Common.Utilities.UI.Layout
{
    /// <summary>
    /// The value is the component index in a vector (x is 0, y is 1).
    /// </summary>
    public enum Axis
    {
        X = 0,
        Y = 1,
    }
}
