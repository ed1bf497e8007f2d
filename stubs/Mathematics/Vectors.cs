// Stand-in for Unity.Mathematics (Unity is not available here): the vector types float2/3/4, int2/3
// and bool2/3/4 with component-wise operators, and the conversions to and from UnityEngine's vectors.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    /// <summary>
    /// Unlike Unity.Mathematics, this stub has no swizzle properties such as xy or yx and only a
    /// few of Unity's constructors. Its arithmetic, comparison and conversion operators behave as
    /// Unity's do.
    /// </summary>
    [Serializable]
    public struct float2 : IEquatable<float2>, IFormattable
    {
        public float x, y;

        public static readonly float2 zero;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float2(float v)
        {
            x = v;
            y = v;
        }

        /// <summary>
        /// Returns and sets by value, as in Unity, but an index outside 0..1 always throws
        /// ArgumentOutOfRangeException. Unity checks only in builds with collection checks, and
        /// there throws ArgumentException.
        /// </summary>
        public float this[int index]
        {
            get => index switch { 0 => x, 1 => y, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public static implicit operator float2(float v) => new float2(v);
        public static float2 operator +(float2 l, float2 r) => new float2(l.x + r.x, l.y + r.y);
        public static float2 operator +(float2 l, float r) => new float2(l.x + r, l.y + r);
        public static float2 operator +(float l, float2 r) => new float2(l + r.x, l + r.y);
        public static float2 operator -(float2 l, float2 r) => new float2(l.x - r.x, l.y - r.y);
        public static float2 operator -(float2 l, float r) => new float2(l.x - r, l.y - r);
        public static float2 operator -(float l, float2 r) => new float2(l - r.x, l - r.y);
        public static float2 operator *(float2 l, float2 r) => new float2(l.x * r.x, l.y * r.y);
        public static float2 operator *(float2 l, float r) => new float2(l.x * r, l.y * r);
        public static float2 operator *(float l, float2 r) => new float2(l * r.x, l * r.y);
        public static float2 operator /(float2 l, float2 r) => new float2(l.x / r.x, l.y / r.y);
        public static float2 operator /(float2 l, float r) => new float2(l.x / r, l.y / r);
        public static float2 operator /(float l, float2 r) => new float2(l / r.x, l / r.y);
        public static float2 operator %(float2 l, float2 r) => new float2(l.x % r.x, l.y % r.y);
        public static float2 operator %(float2 l, float r) => new float2(l.x % r, l.y % r);
        public static float2 operator %(float l, float2 r) => new float2(l % r.x, l % r.y);
        public static float2 operator -(float2 v) => new float2(-v.x, -v.y);
        public static float2 operator +(float2 v) => v;
        public static float2 operator ++(float2 v) => v + 1;
        public static float2 operator --(float2 v) => v - 1;
        public static bool2 operator <(float2 l, float2 r) => new bool2(l.x < r.x, l.y < r.y);
        public static bool2 operator <(float2 l, float r) => new bool2(l.x < r, l.y < r);
        public static bool2 operator <(float l, float2 r) => new bool2(l < r.x, l < r.y);
        public static bool2 operator >(float2 l, float2 r) => new bool2(l.x > r.x, l.y > r.y);
        public static bool2 operator >(float2 l, float r) => new bool2(l.x > r, l.y > r);
        public static bool2 operator >(float l, float2 r) => new bool2(l > r.x, l > r.y);
        public static bool2 operator <=(float2 l, float2 r) => new bool2(l.x <= r.x, l.y <= r.y);
        public static bool2 operator <=(float2 l, float r) => new bool2(l.x <= r, l.y <= r);
        public static bool2 operator <=(float l, float2 r) => new bool2(l <= r.x, l <= r.y);
        public static bool2 operator >=(float2 l, float2 r) => new bool2(l.x >= r.x, l.y >= r.y);
        public static bool2 operator >=(float2 l, float r) => new bool2(l.x >= r, l.y >= r);
        public static bool2 operator >=(float l, float2 r) => new bool2(l >= r.x, l >= r.y);
        public static bool2 operator ==(float2 l, float2 r) => new bool2(l.x == r.x, l.y == r.y);
        public static bool2 operator ==(float2 l, float r) => new bool2(l.x == r, l.y == r);
        public static bool2 operator ==(float l, float2 r) => new bool2(l == r.x, l == r.y);
        public static bool2 operator !=(float2 l, float2 r) => new bool2(l.x != r.x, l.y != r.y);
        public static bool2 operator !=(float2 l, float r) => new bool2(l.x != r, l.y != r);
        public static bool2 operator !=(float l, float2 r) => new bool2(l != r.x, l != r.y);
        public static implicit operator float2(int2 v) => new float2(v.x, v.y);
        public static implicit operator Vector2(float2 v) => new Vector2(v.x, v.y);
        public static implicit operator float2(Vector2 v) => new float2(v.x, v.y);

        /// <summary>
        /// Uses float.Equals, which counts NaN as equal to NaN. Unity compares with ==, so in this
        /// stub new float2(float.NaN).Equals(itself) is true, where in Unity it is false.
        /// </summary>
        public bool Equals(float2 other) => x.Equals(other.x) && y.Equals(other.y);
        public override bool Equals(object o) => o is float2 other && Equals(other);
        /// <summary>
        /// HashCode.Combine is seeded per process, so this value differs from Unity's hash and
        /// changes between runs.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y);
        /// <summary>
        /// Prints components without the f suffix that Unity's ToString adds: "float2(1, 2)" here,
        /// against "float2(1f, 2f)" in Unity. The IFormattable overload below does add the suffix.
        /// </summary>
        public override string ToString() => $"float2({x}, {y})";
        public string ToString(string format, IFormatProvider formatProvider) => $"float2({x.ToString(format, formatProvider)}f, {y.ToString(format, formatProvider)}f)";
    }

    /// <summary>
    /// As with float2, there are no swizzles such as xy or xz, so code must take parts apart by
    /// field or with the constructors below.
    /// </summary>
    [Serializable]
    public struct float3 : IEquatable<float3>, IFormattable
    {
        public float x, y, z;

        public static readonly float3 zero;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float3(float v)
        {
            x = v;
            y = v;
            z = v;
        }

        public float3(float2 xy, float z) : this(xy.x, xy.y, z) { }

        public float3(float x, float2 yz) : this(x, yz.x, yz.y) { }

        /// <summary>
        /// An index outside 0..2 always throws ArgumentOutOfRangeException, where Unity checks only
        /// in builds with collection checks and throws ArgumentException.
        /// </summary>
        public float this[int index]
        {
            get => index switch { 0 => x, 1 => y, 2 => z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public static implicit operator float3(float v) => new float3(v);
        public static float3 operator +(float3 l, float3 r) => new float3(l.x + r.x, l.y + r.y, l.z + r.z);
        public static float3 operator +(float3 l, float r) => new float3(l.x + r, l.y + r, l.z + r);
        public static float3 operator +(float l, float3 r) => new float3(l + r.x, l + r.y, l + r.z);
        public static float3 operator -(float3 l, float3 r) => new float3(l.x - r.x, l.y - r.y, l.z - r.z);
        public static float3 operator -(float3 l, float r) => new float3(l.x - r, l.y - r, l.z - r);
        public static float3 operator -(float l, float3 r) => new float3(l - r.x, l - r.y, l - r.z);
        public static float3 operator *(float3 l, float3 r) => new float3(l.x * r.x, l.y * r.y, l.z * r.z);
        public static float3 operator *(float3 l, float r) => new float3(l.x * r, l.y * r, l.z * r);
        public static float3 operator *(float l, float3 r) => new float3(l * r.x, l * r.y, l * r.z);
        public static float3 operator /(float3 l, float3 r) => new float3(l.x / r.x, l.y / r.y, l.z / r.z);
        public static float3 operator /(float3 l, float r) => new float3(l.x / r, l.y / r, l.z / r);
        public static float3 operator /(float l, float3 r) => new float3(l / r.x, l / r.y, l / r.z);
        public static float3 operator %(float3 l, float3 r) => new float3(l.x % r.x, l.y % r.y, l.z % r.z);
        public static float3 operator %(float3 l, float r) => new float3(l.x % r, l.y % r, l.z % r);
        public static float3 operator %(float l, float3 r) => new float3(l % r.x, l % r.y, l % r.z);
        public static float3 operator -(float3 v) => new float3(-v.x, -v.y, -v.z);
        public static float3 operator +(float3 v) => v;
        public static float3 operator ++(float3 v) => v + 1;
        public static float3 operator --(float3 v) => v - 1;
        public static bool3 operator <(float3 l, float3 r) => new bool3(l.x < r.x, l.y < r.y, l.z < r.z);
        public static bool3 operator <(float3 l, float r) => new bool3(l.x < r, l.y < r, l.z < r);
        public static bool3 operator <(float l, float3 r) => new bool3(l < r.x, l < r.y, l < r.z);
        public static bool3 operator >(float3 l, float3 r) => new bool3(l.x > r.x, l.y > r.y, l.z > r.z);
        public static bool3 operator >(float3 l, float r) => new bool3(l.x > r, l.y > r, l.z > r);
        public static bool3 operator >(float l, float3 r) => new bool3(l > r.x, l > r.y, l > r.z);
        public static bool3 operator <=(float3 l, float3 r) => new bool3(l.x <= r.x, l.y <= r.y, l.z <= r.z);
        public static bool3 operator <=(float3 l, float r) => new bool3(l.x <= r, l.y <= r, l.z <= r);
        public static bool3 operator <=(float l, float3 r) => new bool3(l <= r.x, l <= r.y, l <= r.z);
        public static bool3 operator >=(float3 l, float3 r) => new bool3(l.x >= r.x, l.y >= r.y, l.z >= r.z);
        public static bool3 operator >=(float3 l, float r) => new bool3(l.x >= r, l.y >= r, l.z >= r);
        public static bool3 operator >=(float l, float3 r) => new bool3(l >= r.x, l >= r.y, l >= r.z);
        public static bool3 operator ==(float3 l, float3 r) => new bool3(l.x == r.x, l.y == r.y, l.z == r.z);
        public static bool3 operator ==(float3 l, float r) => new bool3(l.x == r, l.y == r, l.z == r);
        public static bool3 operator ==(float l, float3 r) => new bool3(l == r.x, l == r.y, l == r.z);
        public static bool3 operator !=(float3 l, float3 r) => new bool3(l.x != r.x, l.y != r.y, l.z != r.z);
        public static bool3 operator !=(float3 l, float r) => new bool3(l.x != r, l.y != r, l.z != r);
        public static bool3 operator !=(float l, float3 r) => new bool3(l != r.x, l != r.y, l != r.z);
        public static implicit operator float3(int3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);
        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);

        /// <summary>
        /// The same NaN difference as float2.Equals applies: a NaN component matches NaN here but
        /// not in Unity.
        /// </summary>
        public bool Equals(float3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        public override bool Equals(object o) => o is float3 other && Equals(other);
        /// <summary>
        /// Seeded per process, unlike Unity's hash.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        /// <summary>
        /// Omits the f suffix that Unity's parameterless ToString puts after each component.
        /// </summary>
        public override string ToString() => $"float3({x}, {y}, {z})";
        public string ToString(string format, IFormatProvider formatProvider) => $"float3({x.ToString(format, formatProvider)}f, {y.ToString(format, formatProvider)}f, {z.ToString(format, formatProvider)}f)";
    }

    /// <summary>
    /// There are no swizzles, and of Unity's many float4 constructors only the component, scalar,
    /// xyz-plus-w and xy-plus-zw forms exist.
    /// </summary>
    [Serializable]
    public struct float4 : IEquatable<float4>, IFormattable
    {
        public float x, y, z, w;

        public static readonly float4 zero;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float4(float v)
        {
            x = v;
            y = v;
            z = v;
            w = v;
        }

        public float4(float3 xyz, float w) : this(xyz.x, xyz.y, xyz.z, w) { }

        public float4(float2 xy, float2 zw) : this(xy.x, xy.y, zw.x, zw.y) { }

        /// <summary>
        /// An index outside 0..3 always throws ArgumentOutOfRangeException, where Unity checks only
        /// in builds with collection checks and throws ArgumentException.
        /// </summary>
        public float this[int index]
        {
            get => index switch { 0 => x, 1 => y, 2 => z, 3 => w, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public static implicit operator float4(float v) => new float4(v);
        public static float4 operator +(float4 l, float4 r) => new float4(l.x + r.x, l.y + r.y, l.z + r.z, l.w + r.w);
        public static float4 operator +(float4 l, float r) => new float4(l.x + r, l.y + r, l.z + r, l.w + r);
        public static float4 operator +(float l, float4 r) => new float4(l + r.x, l + r.y, l + r.z, l + r.w);
        public static float4 operator -(float4 l, float4 r) => new float4(l.x - r.x, l.y - r.y, l.z - r.z, l.w - r.w);
        public static float4 operator -(float4 l, float r) => new float4(l.x - r, l.y - r, l.z - r, l.w - r);
        public static float4 operator -(float l, float4 r) => new float4(l - r.x, l - r.y, l - r.z, l - r.w);
        public static float4 operator *(float4 l, float4 r) => new float4(l.x * r.x, l.y * r.y, l.z * r.z, l.w * r.w);
        public static float4 operator *(float4 l, float r) => new float4(l.x * r, l.y * r, l.z * r, l.w * r);
        public static float4 operator *(float l, float4 r) => new float4(l * r.x, l * r.y, l * r.z, l * r.w);
        public static float4 operator /(float4 l, float4 r) => new float4(l.x / r.x, l.y / r.y, l.z / r.z, l.w / r.w);
        public static float4 operator /(float4 l, float r) => new float4(l.x / r, l.y / r, l.z / r, l.w / r);
        public static float4 operator /(float l, float4 r) => new float4(l / r.x, l / r.y, l / r.z, l / r.w);
        public static float4 operator %(float4 l, float4 r) => new float4(l.x % r.x, l.y % r.y, l.z % r.z, l.w % r.w);
        public static float4 operator %(float4 l, float r) => new float4(l.x % r, l.y % r, l.z % r, l.w % r);
        public static float4 operator %(float l, float4 r) => new float4(l % r.x, l % r.y, l % r.z, l % r.w);
        public static float4 operator -(float4 v) => new float4(-v.x, -v.y, -v.z, -v.w);
        public static float4 operator +(float4 v) => v;
        public static float4 operator ++(float4 v) => v + 1;
        public static float4 operator --(float4 v) => v - 1;
        public static bool4 operator <(float4 l, float4 r) => new bool4(l.x < r.x, l.y < r.y, l.z < r.z, l.w < r.w);
        public static bool4 operator <(float4 l, float r) => new bool4(l.x < r, l.y < r, l.z < r, l.w < r);
        public static bool4 operator <(float l, float4 r) => new bool4(l < r.x, l < r.y, l < r.z, l < r.w);
        public static bool4 operator >(float4 l, float4 r) => new bool4(l.x > r.x, l.y > r.y, l.z > r.z, l.w > r.w);
        public static bool4 operator >(float4 l, float r) => new bool4(l.x > r, l.y > r, l.z > r, l.w > r);
        public static bool4 operator >(float l, float4 r) => new bool4(l > r.x, l > r.y, l > r.z, l > r.w);
        public static bool4 operator <=(float4 l, float4 r) => new bool4(l.x <= r.x, l.y <= r.y, l.z <= r.z, l.w <= r.w);
        public static bool4 operator <=(float4 l, float r) => new bool4(l.x <= r, l.y <= r, l.z <= r, l.w <= r);
        public static bool4 operator <=(float l, float4 r) => new bool4(l <= r.x, l <= r.y, l <= r.z, l <= r.w);
        public static bool4 operator >=(float4 l, float4 r) => new bool4(l.x >= r.x, l.y >= r.y, l.z >= r.z, l.w >= r.w);
        public static bool4 operator >=(float4 l, float r) => new bool4(l.x >= r, l.y >= r, l.z >= r, l.w >= r);
        public static bool4 operator >=(float l, float4 r) => new bool4(l >= r.x, l >= r.y, l >= r.z, l >= r.w);
        public static bool4 operator ==(float4 l, float4 r) => new bool4(l.x == r.x, l.y == r.y, l.z == r.z, l.w == r.w);
        public static bool4 operator ==(float4 l, float r) => new bool4(l.x == r, l.y == r, l.z == r, l.w == r);
        public static bool4 operator ==(float l, float4 r) => new bool4(l == r.x, l == r.y, l == r.z, l == r.w);
        public static bool4 operator !=(float4 l, float4 r) => new bool4(l.x != r.x, l.y != r.y, l.z != r.z, l.w != r.w);
        public static bool4 operator !=(float4 l, float r) => new bool4(l.x != r, l.y != r, l.z != r, l.w != r);
        public static bool4 operator !=(float l, float4 r) => new bool4(l != r.x, l != r.y, l != r.z, l != r.w);
        public static implicit operator Vector4(float4 v) => new Vector4(v.x, v.y, v.z, v.w);
        public static implicit operator float4(Vector4 v) => new float4(v.x, v.y, v.z, v.w);

        /// <summary>
        /// Treats a NaN component as equal to NaN, whereas Unity's == comparison does not.
        /// </summary>
        public bool Equals(float4 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        public override bool Equals(object o) => o is float4 other && Equals(other);
        /// <summary>
        /// Seeded per process, unlike Unity's hash.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        /// <summary>
        /// Omits the f suffix that Unity's parameterless ToString adds.
        /// </summary>
        public override string ToString() => $"float4({x}, {y}, {z}, {w})";
        public string ToString(string format, IFormatProvider formatProvider) => $"float4({x.ToString(format, formatProvider)}f, {y.ToString(format, formatProvider)}f, {z.ToString(format, formatProvider)}f, {w.ToString(format, formatProvider)}f)";
    }

    /// <summary>
    /// Unlike Unity's int2, this stub has no bitwise operators (&amp;, |, ^, ~), no shifts and no
    /// swizzles.
    /// </summary>
    [Serializable]
    public struct int2 : IEquatable<int2>, IFormattable
    {
        public int x, y;

        public static readonly int2 zero;

        public int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public int2(int v)
        {
            x = v;
            y = v;
        }

        /// <summary>
        /// Out-of-range indices always throw ArgumentOutOfRangeException here, where Unity checks
        /// only in builds with collection checks and throws ArgumentException.
        /// </summary>
        public int this[int index]
        {
            get => index switch { 0 => x, 1 => y, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public static implicit operator int2(int v) => new int2(v);
        public static int2 operator +(int2 l, int2 r) => new int2(l.x + r.x, l.y + r.y);
        public static int2 operator +(int2 l, int r) => new int2(l.x + r, l.y + r);
        public static int2 operator +(int l, int2 r) => new int2(l + r.x, l + r.y);
        public static int2 operator -(int2 l, int2 r) => new int2(l.x - r.x, l.y - r.y);
        public static int2 operator -(int2 l, int r) => new int2(l.x - r, l.y - r);
        public static int2 operator -(int l, int2 r) => new int2(l - r.x, l - r.y);
        public static int2 operator *(int2 l, int2 r) => new int2(l.x * r.x, l.y * r.y);
        public static int2 operator *(int2 l, int r) => new int2(l.x * r, l.y * r);
        public static int2 operator *(int l, int2 r) => new int2(l * r.x, l * r.y);
        public static int2 operator /(int2 l, int2 r) => new int2(l.x / r.x, l.y / r.y);
        public static int2 operator /(int2 l, int r) => new int2(l.x / r, l.y / r);
        public static int2 operator /(int l, int2 r) => new int2(l / r.x, l / r.y);
        public static int2 operator %(int2 l, int2 r) => new int2(l.x % r.x, l.y % r.y);
        public static int2 operator %(int2 l, int r) => new int2(l.x % r, l.y % r);
        public static int2 operator %(int l, int2 r) => new int2(l % r.x, l % r.y);
        public static int2 operator -(int2 v) => new int2(-v.x, -v.y);
        public static int2 operator +(int2 v) => v;
        public static int2 operator ++(int2 v) => v + 1;
        public static int2 operator --(int2 v) => v - 1;
        public static bool2 operator <(int2 l, int2 r) => new bool2(l.x < r.x, l.y < r.y);
        public static bool2 operator <(int2 l, int r) => new bool2(l.x < r, l.y < r);
        public static bool2 operator <(int l, int2 r) => new bool2(l < r.x, l < r.y);
        public static bool2 operator >(int2 l, int2 r) => new bool2(l.x > r.x, l.y > r.y);
        public static bool2 operator >(int2 l, int r) => new bool2(l.x > r, l.y > r);
        public static bool2 operator >(int l, int2 r) => new bool2(l > r.x, l > r.y);
        public static bool2 operator <=(int2 l, int2 r) => new bool2(l.x <= r.x, l.y <= r.y);
        public static bool2 operator <=(int2 l, int r) => new bool2(l.x <= r, l.y <= r);
        public static bool2 operator <=(int l, int2 r) => new bool2(l <= r.x, l <= r.y);
        public static bool2 operator >=(int2 l, int2 r) => new bool2(l.x >= r.x, l.y >= r.y);
        public static bool2 operator >=(int2 l, int r) => new bool2(l.x >= r, l.y >= r);
        public static bool2 operator >=(int l, int2 r) => new bool2(l >= r.x, l >= r.y);
        public static bool2 operator ==(int2 l, int2 r) => new bool2(l.x == r.x, l.y == r.y);
        public static bool2 operator ==(int2 l, int r) => new bool2(l.x == r, l.y == r);
        public static bool2 operator ==(int l, int2 r) => new bool2(l == r.x, l == r.y);
        public static bool2 operator !=(int2 l, int2 r) => new bool2(l.x != r.x, l.y != r.y);
        public static bool2 operator !=(int2 l, int r) => new bool2(l.x != r, l.y != r);
        public static bool2 operator !=(int l, int2 r) => new bool2(l != r.x, l != r.y);
        public static explicit operator int2(float2 v) => new int2((int)v.x, (int)v.y);

        public bool Equals(int2 other) => x.Equals(other.x) && y.Equals(other.y);
        public override bool Equals(object o) => o is int2 other && Equals(other);
        /// <summary>
        /// Seeded per process, so it neither matches Unity's hash nor stays the same between runs.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"int2({x}, {y})";
        public string ToString(string format, IFormatProvider formatProvider) => $"int2({x.ToString(format, formatProvider)}, {y.ToString(format, formatProvider)})";
    }

    /// <summary>
    /// As with int2, there are no bitwise operators, shifts or swizzles, unlike Unity's int3.
    /// </summary>
    [Serializable]
    public struct int3 : IEquatable<int3>, IFormattable
    {
        public int x, y, z;

        public static readonly int3 zero;

        public int3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public int3(int v)
        {
            x = v;
            y = v;
            z = v;
        }

        public int3(int2 xy, int z) : this(xy.x, xy.y, z) { }

        public int3(int x, int2 yz) : this(x, yz.x, yz.y) { }

        /// <summary>
        /// Out-of-range indices always throw ArgumentOutOfRangeException here, where Unity checks
        /// only in builds with collection checks and throws ArgumentException.
        /// </summary>
        public int this[int index]
        {
            get => index switch { 0 => x, 1 => y, 2 => z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public static implicit operator int3(int v) => new int3(v);
        public static int3 operator +(int3 l, int3 r) => new int3(l.x + r.x, l.y + r.y, l.z + r.z);
        public static int3 operator +(int3 l, int r) => new int3(l.x + r, l.y + r, l.z + r);
        public static int3 operator +(int l, int3 r) => new int3(l + r.x, l + r.y, l + r.z);
        public static int3 operator -(int3 l, int3 r) => new int3(l.x - r.x, l.y - r.y, l.z - r.z);
        public static int3 operator -(int3 l, int r) => new int3(l.x - r, l.y - r, l.z - r);
        public static int3 operator -(int l, int3 r) => new int3(l - r.x, l - r.y, l - r.z);
        public static int3 operator *(int3 l, int3 r) => new int3(l.x * r.x, l.y * r.y, l.z * r.z);
        public static int3 operator *(int3 l, int r) => new int3(l.x * r, l.y * r, l.z * r);
        public static int3 operator *(int l, int3 r) => new int3(l * r.x, l * r.y, l * r.z);
        public static int3 operator /(int3 l, int3 r) => new int3(l.x / r.x, l.y / r.y, l.z / r.z);
        public static int3 operator /(int3 l, int r) => new int3(l.x / r, l.y / r, l.z / r);
        public static int3 operator /(int l, int3 r) => new int3(l / r.x, l / r.y, l / r.z);
        public static int3 operator %(int3 l, int3 r) => new int3(l.x % r.x, l.y % r.y, l.z % r.z);
        public static int3 operator %(int3 l, int r) => new int3(l.x % r, l.y % r, l.z % r);
        public static int3 operator %(int l, int3 r) => new int3(l % r.x, l % r.y, l % r.z);
        public static int3 operator -(int3 v) => new int3(-v.x, -v.y, -v.z);
        public static int3 operator +(int3 v) => v;
        public static int3 operator ++(int3 v) => v + 1;
        public static int3 operator --(int3 v) => v - 1;
        public static bool3 operator <(int3 l, int3 r) => new bool3(l.x < r.x, l.y < r.y, l.z < r.z);
        public static bool3 operator <(int3 l, int r) => new bool3(l.x < r, l.y < r, l.z < r);
        public static bool3 operator <(int l, int3 r) => new bool3(l < r.x, l < r.y, l < r.z);
        public static bool3 operator >(int3 l, int3 r) => new bool3(l.x > r.x, l.y > r.y, l.z > r.z);
        public static bool3 operator >(int3 l, int r) => new bool3(l.x > r, l.y > r, l.z > r);
        public static bool3 operator >(int l, int3 r) => new bool3(l > r.x, l > r.y, l > r.z);
        public static bool3 operator <=(int3 l, int3 r) => new bool3(l.x <= r.x, l.y <= r.y, l.z <= r.z);
        public static bool3 operator <=(int3 l, int r) => new bool3(l.x <= r, l.y <= r, l.z <= r);
        public static bool3 operator <=(int l, int3 r) => new bool3(l <= r.x, l <= r.y, l <= r.z);
        public static bool3 operator >=(int3 l, int3 r) => new bool3(l.x >= r.x, l.y >= r.y, l.z >= r.z);
        public static bool3 operator >=(int3 l, int r) => new bool3(l.x >= r, l.y >= r, l.z >= r);
        public static bool3 operator >=(int l, int3 r) => new bool3(l >= r.x, l >= r.y, l >= r.z);
        public static bool3 operator ==(int3 l, int3 r) => new bool3(l.x == r.x, l.y == r.y, l.z == r.z);
        public static bool3 operator ==(int3 l, int r) => new bool3(l.x == r, l.y == r, l.z == r);
        public static bool3 operator ==(int l, int3 r) => new bool3(l == r.x, l == r.y, l == r.z);
        public static bool3 operator !=(int3 l, int3 r) => new bool3(l.x != r.x, l.y != r.y, l.z != r.z);
        public static bool3 operator !=(int3 l, int r) => new bool3(l.x != r, l.y != r, l.z != r);
        public static bool3 operator !=(int l, int3 r) => new bool3(l != r.x, l != r.y, l != r.z);
        public static explicit operator int3(float3 v) => new int3((int)v.x, (int)v.y, (int)v.z);

        public bool Equals(int3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        public override bool Equals(object o) => o is int3 other && Equals(other);
        /// <summary>
        /// Seeded per process, unlike Unity's hash.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"int3({x}, {y}, {z})";
        public string ToString(string format, IFormatProvider formatProvider) => $"int3({x.ToString(format, formatProvider)}, {y.ToString(format, formatProvider)}, {z.ToString(format, formatProvider)})";
    }

    /// <summary>
    /// Unity's bool2 also offers swizzles, which this stub lacks.
    /// </summary>
    [Serializable]
    public struct bool2 : IEquatable<bool2>
    {
        public bool x, y;

        public bool2(bool x, bool y)
        {
            this.x = x;
            this.y = y;
        }

        public bool2(bool v)
        {
            x = v;
            y = v;
        }

        /// <summary>
        /// Out-of-range indices always throw ArgumentOutOfRangeException here, where Unity checks
        /// only in builds with collection checks and throws ArgumentException.
        /// </summary>
        public bool this[int index]
        {
            get => index switch { 0 => x, 1 => y, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public static implicit operator bool2(bool v) => new bool2(v);
        public static bool2 operator &(bool2 l, bool2 r) => new bool2(l.x & r.x, l.y & r.y);
        public static bool2 operator &(bool2 l, bool r) => new bool2(l.x & r, l.y & r);
        public static bool2 operator &(bool l, bool2 r) => new bool2(l & r.x, l & r.y);
        public static bool2 operator |(bool2 l, bool2 r) => new bool2(l.x | r.x, l.y | r.y);
        public static bool2 operator |(bool2 l, bool r) => new bool2(l.x | r, l.y | r);
        public static bool2 operator |(bool l, bool2 r) => new bool2(l | r.x, l | r.y);
        public static bool2 operator ^(bool2 l, bool2 r) => new bool2(l.x ^ r.x, l.y ^ r.y);
        public static bool2 operator ^(bool2 l, bool r) => new bool2(l.x ^ r, l.y ^ r);
        public static bool2 operator ^(bool l, bool2 r) => new bool2(l ^ r.x, l ^ r.y);
        public static bool2 operator !(bool2 v) => new bool2(!v.x, !v.y);
        public static bool2 operator ==(bool2 l, bool2 r) => new bool2(l.x == r.x, l.y == r.y);
        public static bool2 operator ==(bool2 l, bool r) => new bool2(l.x == r, l.y == r);
        public static bool2 operator ==(bool l, bool2 r) => new bool2(l == r.x, l == r.y);
        public static bool2 operator !=(bool2 l, bool2 r) => new bool2(l.x != r.x, l.y != r.y);
        public static bool2 operator !=(bool2 l, bool r) => new bool2(l.x != r, l.y != r);
        public static bool2 operator !=(bool l, bool2 r) => new bool2(l != r.x, l != r.y);

        public bool Equals(bool2 other) => x.Equals(other.x) && y.Equals(other.y);
        public override bool Equals(object o) => o is bool2 other && Equals(other);
        /// <summary>
        /// Seeded per process, unlike Unity's hash.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"bool2({x}, {y})";
    }

    [Serializable]
    public struct bool3 : IEquatable<bool3>
    {
        public bool x, y, z;

        public bool3(bool x, bool y, bool z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool3(bool v)
        {
            x = v;
            y = v;
            z = v;
        }

        public bool this[int index]
        {
            get => index switch { 0 => x, 1 => y, 2 => z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public static implicit operator bool3(bool v) => new bool3(v);
        public static bool3 operator &(bool3 l, bool3 r) => new bool3(l.x & r.x, l.y & r.y, l.z & r.z);
        public static bool3 operator &(bool3 l, bool r) => new bool3(l.x & r, l.y & r, l.z & r);
        public static bool3 operator &(bool l, bool3 r) => new bool3(l & r.x, l & r.y, l & r.z);
        public static bool3 operator |(bool3 l, bool3 r) => new bool3(l.x | r.x, l.y | r.y, l.z | r.z);
        public static bool3 operator |(bool3 l, bool r) => new bool3(l.x | r, l.y | r, l.z | r);
        public static bool3 operator |(bool l, bool3 r) => new bool3(l | r.x, l | r.y, l | r.z);
        public static bool3 operator ^(bool3 l, bool3 r) => new bool3(l.x ^ r.x, l.y ^ r.y, l.z ^ r.z);
        public static bool3 operator ^(bool3 l, bool r) => new bool3(l.x ^ r, l.y ^ r, l.z ^ r);
        public static bool3 operator ^(bool l, bool3 r) => new bool3(l ^ r.x, l ^ r.y, l ^ r.z);
        public static bool3 operator !(bool3 v) => new bool3(!v.x, !v.y, !v.z);
        public static bool3 operator ==(bool3 l, bool3 r) => new bool3(l.x == r.x, l.y == r.y, l.z == r.z);
        public static bool3 operator ==(bool3 l, bool r) => new bool3(l.x == r, l.y == r, l.z == r);
        public static bool3 operator ==(bool l, bool3 r) => new bool3(l == r.x, l == r.y, l == r.z);
        public static bool3 operator !=(bool3 l, bool3 r) => new bool3(l.x != r.x, l.y != r.y, l.z != r.z);
        public static bool3 operator !=(bool3 l, bool r) => new bool3(l.x != r, l.y != r, l.z != r);
        public static bool3 operator !=(bool l, bool3 r) => new bool3(l != r.x, l != r.y, l != r.z);

        public bool Equals(bool3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        public override bool Equals(object o) => o is bool3 other && Equals(other);
        /// <summary>
        /// Seeded per process, unlike Unity's hash.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"bool3({x}, {y}, {z})";
    }

    [Serializable]
    public struct bool4 : IEquatable<bool4>
    {
        public bool x, y, z, w;

        public bool4(bool x, bool y, bool z, bool w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public bool4(bool v)
        {
            x = v;
            y = v;
            z = v;
            w = v;
        }

        public bool this[int index]
        {
            get => index switch { 0 => x, 1 => y, 2 => z, 3 => w, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public static implicit operator bool4(bool v) => new bool4(v);
        public static bool4 operator &(bool4 l, bool4 r) => new bool4(l.x & r.x, l.y & r.y, l.z & r.z, l.w & r.w);
        public static bool4 operator &(bool4 l, bool r) => new bool4(l.x & r, l.y & r, l.z & r, l.w & r);
        public static bool4 operator &(bool l, bool4 r) => new bool4(l & r.x, l & r.y, l & r.z, l & r.w);
        public static bool4 operator |(bool4 l, bool4 r) => new bool4(l.x | r.x, l.y | r.y, l.z | r.z, l.w | r.w);
        public static bool4 operator |(bool4 l, bool r) => new bool4(l.x | r, l.y | r, l.z | r, l.w | r);
        public static bool4 operator |(bool l, bool4 r) => new bool4(l | r.x, l | r.y, l | r.z, l | r.w);
        public static bool4 operator ^(bool4 l, bool4 r) => new bool4(l.x ^ r.x, l.y ^ r.y, l.z ^ r.z, l.w ^ r.w);
        public static bool4 operator ^(bool4 l, bool r) => new bool4(l.x ^ r, l.y ^ r, l.z ^ r, l.w ^ r);
        public static bool4 operator ^(bool l, bool4 r) => new bool4(l ^ r.x, l ^ r.y, l ^ r.z, l ^ r.w);
        public static bool4 operator !(bool4 v) => new bool4(!v.x, !v.y, !v.z, !v.w);
        public static bool4 operator ==(bool4 l, bool4 r) => new bool4(l.x == r.x, l.y == r.y, l.z == r.z, l.w == r.w);
        public static bool4 operator ==(bool4 l, bool r) => new bool4(l.x == r, l.y == r, l.z == r, l.w == r);
        public static bool4 operator ==(bool l, bool4 r) => new bool4(l == r.x, l == r.y, l == r.z, l == r.w);
        public static bool4 operator !=(bool4 l, bool4 r) => new bool4(l.x != r.x, l.y != r.y, l.z != r.z, l.w != r.w);
        public static bool4 operator !=(bool4 l, bool r) => new bool4(l.x != r, l.y != r, l.z != r, l.w != r);
        public static bool4 operator !=(bool l, bool4 r) => new bool4(l != r.x, l != r.y, l != r.z, l != r.w);

        public bool Equals(bool4 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        public override bool Equals(object o) => o is bool4 other && Equals(other);
        /// <summary>
        /// Seeded per process, unlike Unity's hash.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"bool4({x}, {y}, {z}, {w})";
    }
}
