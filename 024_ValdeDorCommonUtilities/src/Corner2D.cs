namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// A corner of a rectangle. Bit 0 of the value is the x side (0 left, 1 right) and bit 1 the y
    /// side (0 bottom, 1 top); <see cref="CornerUtilities.Crds(Corner2D)"/> reads them.
    /// </summary>
    public enum Corner2D
    {
        LeftBottom = 0,
        RightBottom = 1,
        LeftTop = 2,
        RightTop = 3,

        BottomLeft = LeftBottom,
    }
}
