/*
 * Enumerations shared by the builder's content editing: camera viewpoints, a plain axis choice,
 * and two flag sets for gizmo handles and for the eight octants around a point.
 */
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.Modalities.Content
{
    /// <summary>
    /// The DisplayName attributes give each camera mode a spaced, readable label.
    /// </summary>
    public enum MapEditorCameraMode
    {
        [DisplayName("Top Down")]
        TopDown,

        [DisplayName("Bottom Up")]
        BottomUp,

        [DisplayName("North To South")]
        NorthToSouth,

        [DisplayName("South To North")]
        SouthToNorth,

        [DisplayName("East To West")]
        EastToWest,

        [DisplayName("West To East")]
        WestToEast,

        [DisplayName("Fly Cam")]
        FlyCam
    }

    public enum Axis
    {
        X, Y, Z
    }

    /// <summary>
    /// Each handle has its own bit, so any mix of handles can be combined into one value with
    /// bitwise OR.
    /// </summary>
    [System.Flags]
    public enum TransformHandles
    {
        None = 0,

        TranslationX = 1 << 0,
        TranslationY = 1 << 1,
        TranslationZ = 1 << 2,
        TranslationPlaneYZ = 1 << 3,
        TranslationPlaneXZ = 1 << 4,
        TranslationPlaneXY = 1 << 5,
        TranslationPlaneCamera = 1 << 6,

        RotationX = 1 << 7,
        RotationY = 1 << 8,
        RotationZ = 1 << 9,
        RotationAxisCamera = 1 << 10,
        RotationFree = 1 << 11,

        ScaleX = 1 << 12,
        ScaleY = 1 << 13,
        ScaleZ = 1 << 14,
        ScaleUniform = 1 << 15,

        /// <summary>
        /// The grouped masks cover contiguous bit ranges: Translation is bits 0–6 (127), Rotation
        /// is bits 7–11 (3968) and Scale is bits 12–15 (61440).
        /// </summary>
        Translation = TranslationX | TranslationY | TranslationZ | TranslationPlaneYZ | TranslationPlaneXZ | TranslationPlaneXY | TranslationPlaneCamera,
        Rotation = RotationX | RotationY | RotationZ | RotationAxisCamera | RotationFree,
        Scale = ScaleUniform | ScaleX | ScaleY | ScaleZ
    }

    /// <summary>
    /// Bits 0–3 are Back and bits 4–7 are Forward. Within each group, bit 0 selects Right over Left
    /// and bit 1 selects Upper over Lower, so RightUpperForward is 1&lt;&lt;7 = 128. No member has
    /// the value 0.
    /// </summary>
    [System.Flags]
    public enum Octants
    {
        LeftLowerBack = 1 << 0,
        RightLowerBack = 1 << 1,
        LeftUpperBack = 1 << 2,
        RightUpperBack = 1 << 3,

        LeftLowerForward = 1 << 4,
        RightLowerForward = 1 << 5,
        LeftUpperForward = 1 << 6,
        RightUpperForward = 1 << 7,
    }
}
