using UnityEngine;

namespace ValdeDor.Common.Architecture.Components
{
    /// <summary>
    /// Simple Vector2 scale.
    /// </summary>
    public struct Scale2
    {
        /// <summary>
        /// Horizontal scale.
        /// </summary>
        public float x;

        /// <summary>
        /// Vertical scale.
        /// </summary>
        public float y;

        /// <summary>
        /// Shorthand for writing new Scale2(1.0f, 1.0f).
        /// </summary>
        public static Scale2 one => Vector2.one;

        /// <summary>
        /// Constructs a new Scale2 from the given values.
        /// </summary>
        /// <param name="x">Scale amount on local x axis.</param>
        /// <param name="y">Scale amount on local y axis.</param>
        public Scale2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator Vector2(Scale2 a) => new Vector2(a.x, a.y);
        public static implicit operator Scale2(Vector2 a) => new Scale2(a.x, a.y);

        public static Scale2 operator +(Scale2 a, Scale2 b) => new Scale2(a.x + b.x, a.y + b.y);

        public static Scale2 operator -(Scale2 a, Scale2 b) => new Scale2(a.x - b.x, a.y - b.y);

        public static Scale2 operator *(Scale2 a, Scale2 b) => new Scale2(a.x * b.x, a.y * b.y);

        /// <summary>
        /// Division is per component, so a zero component in b yields infinity or NaN in that axis,
        /// not an exception.
        /// </summary>
        public static Scale2 operator /(Scale2 a, Scale2 b) => new Scale2(a.x / b.x, a.y / b.y);

        /// <summary>
        /// Scales both axes uniformly, e.g. (2, 3) * 0.5f gives (1, 1.5).
        /// </summary>
        public static Scale2 operator *(Scale2 a, float b) => new Scale2(a.x * b, a.y * b);
        public static Scale2 operator /(Scale2 a, float b) => new Scale2(a.x / b, a.y / b);
    }
}
