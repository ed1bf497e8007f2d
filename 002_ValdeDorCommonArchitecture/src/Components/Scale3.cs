using UnityEngine;

namespace ValdeDor.Common.Architecture.Components
{
    /// <summary>
    /// Simple Vector3 scale.
    /// </summary>
    public struct Scale3
    {
        /// <summary>
        /// Scale amount on local X.
        /// </summary>
        public float x;

        /// <summary>
        /// Scale amount on local Y.
        /// </summary>
        public float y;

        /// <summary>
        /// Scale amount on local Z.
        /// </summary>
        public float z;

        /// <summary>
        /// Shortcut for a Scale with all values set to 1.0f.
        /// </summary>
        public static Scale3 one => Vector3.one;

        /// <summary>
        /// Constructs a new Scale3 from the given values.
        /// </summary>
        /// <param name="x">Scale amount on local x axis.</param>
        /// <param name="y">Scale amount on local y axis.</param>
        /// <param name="z">Scale amount on local z axis.</param>
        public Scale3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static implicit operator Vector3(Scale3 a) => new Vector3(a.x, a.y, a.z);
        public static implicit operator Scale3(Vector3 a) => new Scale3(a.x, a.y, a.z);

        public static Scale3 operator +(Scale3 a, Scale3 b) => new Scale3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Scale3 operator -(Scale3 a, Scale3 b) => new Scale3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Scale3 operator *(Scale3 a, Scale3 b) => new Scale3(a.x * b.x, a.y * b.y, a.z * b.z);

        /// <summary>
        /// Per-component division, e.g. (4, 6, 8) / (2, 3, 4) gives (2, 2, 2); a zero component
        /// gives infinity or NaN.
        /// </summary>
        public static Scale3 operator /(Scale3 a, Scale3 b) => new Scale3(a.x / b.x, a.y / b.y, a.z / b.z);

        /// <summary>
        /// Uniform scaling, e.g. (1, 2, 3) * 2f gives (2, 4, 6).
        /// </summary>
        public static Scale3 operator *(Scale3 a, float b) => new Scale3(a.x * b, a.y * b, a.z * b);
        public static Scale3 operator /(Scale3 a, float b) => new Scale3(a.x / b, a.y / b, a.z / b);
    }
}
