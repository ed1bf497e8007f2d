namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// A corner of a box. Bit 0 of the value is the x side (0 left, 1 right), bit 1 the y side
    /// (0 bottom, 1 top) and bit 2 the z side (0 back, 1 forward);
    /// <see cref="CornerUtilities.Crds(Corner3D)"/> reads them.
    /// </summary>
    public enum Corner3D
    {
        LeftBottomBack = 0,
        RightBottomBack = 1,
        LeftTopBack = 2,
        RightTopBack = 3,
        LeftBottomForward = 4,
        RightBottomForward = 5,
        LeftTopForward = 6,
        RightTopForward = 7,
    }
}
