using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
    /// <summary>
    /// Bridges the runtime's native Cartesian vector toward Builder's
    /// established X/Z/Y ordering. Keeping the conversion at the UI boundary
    /// leaves authored behavior data and internal Unity computations untouched.
    /// </summary>
    public static class BuilderAxisConvention
    {
        /// <summary>
        /// Y is blue and Z green because the displayed Y and Z are swapped under Builder mapping.
        /// </summary>
        public static readonly Color XColor = Color.red;
        public static readonly Color YColor = Color.blue;
        public static readonly Color ZColor = Color.green;

        /// <summary>
        /// The swap is its own inverse, so the same call converts to and from Builder order:
        /// (1,2,3) becomes (1,3,2).
        /// </summary>
        public static Vector3 ConvertAxisOrder(Vector3 value, bool useBuilderAxisMapping)
            => useBuilderAxisMapping ? SwapYAndZ(value) : value;

        public static Architecture.Components.Scale3 ConvertAxisOrder(
            Architecture.Components.Scale3 value, bool useBuilderAxisMapping)
            => useBuilderAxisMapping ? SwapYAndZ(value) : value;

        static Vector3 SwapYAndZ(Vector3 value)
            => new(value.x, value.z, value.y);

        static Architecture.Components.Scale3 SwapYAndZ(Architecture.Components.Scale3 value)
            => new(value.x, value.z, value.y);
    }
}
