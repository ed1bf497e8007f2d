namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// An axis-aligned direction in space; <see cref="AxisExtensions"/> turns it into a vector.
    /// </summary>
    public enum AADirection3d
    {
        Left,
        Right,
        Down,
        Up,
        Back,
        Forward,
    }
}
