namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// An axis-aligned direction in the plane; <see cref="AxisExtensions"/> turns it into a vector.
    /// </summary>
    public enum AADirection2d
    {
        Left,
        Right,
        Down,
        Up,
    }
}
