// Stand-in for Unity.Mathematics (Unity is not available here): the small matrices float2x2 to
// float4x4, stored as columns as in Unity.Mathematics.
using System;

namespace Unity.Mathematics
{
    /// <summary>
    /// Unlike Unity.Mathematics, these matrix stubs define no arithmetic, comparison or conversion
    /// operators and no constructors from single elements, a scalar or a quaternion. They have only
    /// the column constructor, the indexer, equality, hashing and text.
    /// </summary>
    [Serializable]
    public struct float2x2 : IEquatable<float2x2>
    {
        public float2 c0, c1;

        public static readonly float2x2 zero;

        public static readonly float2x2 identity = new float2x2(new float2(1f, 0f), new float2(0f, 1f));

        public float2x2(float2 c0, float2 c1)
        {
            this.c0 = c0;
            this.c1 = c1;
        }

        /// <summary>
        /// Returns a copy of the column, where Unity returns it by ref, so code like m[0].x = 1f
        /// does not compile here. An index outside 0..1 always throws ArgumentOutOfRangeException.
        /// Unity checks the index only in builds with collection checks, and there throws
        /// ArgumentException.
        /// </summary>
        public float2 this[int index]
        {
            get => index switch { 0 => c0, 1 => c1, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: c0 = value; break;
                    case 1: c1 = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        /// <summary>
        /// Compares columns with float2.Equals, which in this stub treats NaN components as equal.
        /// In Unity the comparison uses ==, so there a matrix holding NaN never equals itself.
        /// </summary>
        public bool Equals(float2x2 other) => c0.Equals(other.c0) && c1.Equals(other.c1);
        public override bool Equals(object o) => o is float2x2 other && Equals(other);
        /// <summary>
        /// HashCode.Combine is seeded per process, so this value differs from Unity's hash and
        /// changes from run to run.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(c0, c1);
        /// <summary>
        /// Prints each column as a float2. Unity instead lists the elements row by row, each with
        /// an f suffix.
        /// </summary>
        public override string ToString() => $"float2x2({c0}, {c1})";
    }

    [Serializable]
    public struct float2x3 : IEquatable<float2x3>
    {
        public float2 c0, c1, c2;

        public static readonly float2x3 zero;

        public float2x3(float2 c0, float2 c1, float2 c2)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
        }

        public float2 this[int index]
        {
            get => index switch { 0 => c0, 1 => c1, 2 => c2, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: c0 = value; break;
                    case 1: c1 = value; break;
                    case 2: c2 = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public bool Equals(float2x3 other) => c0.Equals(other.c0) && c1.Equals(other.c1) && c2.Equals(other.c2);
        public override bool Equals(object o) => o is float2x3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2);
        public override string ToString() => $"float2x3({c0}, {c1}, {c2})";
    }

    [Serializable]
    public struct float2x4 : IEquatable<float2x4>
    {
        public float2 c0, c1, c2, c3;

        public static readonly float2x4 zero;

        public float2x4(float2 c0, float2 c1, float2 c2, float2 c3)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
            this.c3 = c3;
        }

        public float2 this[int index]
        {
            get => index switch { 0 => c0, 1 => c1, 2 => c2, 3 => c3, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: c0 = value; break;
                    case 1: c1 = value; break;
                    case 2: c2 = value; break;
                    case 3: c3 = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public bool Equals(float2x4 other) => c0.Equals(other.c0) && c1.Equals(other.c1) && c2.Equals(other.c2) && c3.Equals(other.c3);
        public override bool Equals(object o) => o is float2x4 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2, c3);
        public override string ToString() => $"float2x4({c0}, {c1}, {c2}, {c3})";
    }

    [Serializable]
    public struct float3x2 : IEquatable<float3x2>
    {
        public float3 c0, c1;

        public static readonly float3x2 zero;

        public float3x2(float3 c0, float3 c1)
        {
            this.c0 = c0;
            this.c1 = c1;
        }

        public float3 this[int index]
        {
            get => index switch { 0 => c0, 1 => c1, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: c0 = value; break;
                    case 1: c1 = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public bool Equals(float3x2 other) => c0.Equals(other.c0) && c1.Equals(other.c1);
        public override bool Equals(object o) => o is float3x2 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(c0, c1);
        public override string ToString() => $"float3x2({c0}, {c1})";
    }

    [Serializable]
    public struct float3x3 : IEquatable<float3x3>
    {
        public float3 c0, c1, c2;

        public static readonly float3x3 zero;

        public static readonly float3x3 identity = new float3x3(new float3(1f, 0f, 0f), new float3(0f, 1f, 0f), new float3(0f, 0f, 1f));

        public float3x3(float3 c0, float3 c1, float3 c2)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
        }

        public float3 this[int index]
        {
            get => index switch { 0 => c0, 1 => c1, 2 => c2, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: c0 = value; break;
                    case 1: c1 = value; break;
                    case 2: c2 = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public bool Equals(float3x3 other) => c0.Equals(other.c0) && c1.Equals(other.c1) && c2.Equals(other.c2);
        public override bool Equals(object o) => o is float3x3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2);
        public override string ToString() => $"float3x3({c0}, {c1}, {c2})";
    }

    [Serializable]
    public struct float3x4 : IEquatable<float3x4>
    {
        public float3 c0, c1, c2, c3;

        public static readonly float3x4 zero;

        public float3x4(float3 c0, float3 c1, float3 c2, float3 c3)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
            this.c3 = c3;
        }

        public float3 this[int index]
        {
            get => index switch { 0 => c0, 1 => c1, 2 => c2, 3 => c3, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: c0 = value; break;
                    case 1: c1 = value; break;
                    case 2: c2 = value; break;
                    case 3: c3 = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public bool Equals(float3x4 other) => c0.Equals(other.c0) && c1.Equals(other.c1) && c2.Equals(other.c2) && c3.Equals(other.c3);
        public override bool Equals(object o) => o is float3x4 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2, c3);
        public override string ToString() => $"float3x4({c0}, {c1}, {c2}, {c3})";
    }

    [Serializable]
    public struct float4x2 : IEquatable<float4x2>
    {
        public float4 c0, c1;

        public static readonly float4x2 zero;

        public float4x2(float4 c0, float4 c1)
        {
            this.c0 = c0;
            this.c1 = c1;
        }

        public float4 this[int index]
        {
            get => index switch { 0 => c0, 1 => c1, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: c0 = value; break;
                    case 1: c1 = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public bool Equals(float4x2 other) => c0.Equals(other.c0) && c1.Equals(other.c1);
        public override bool Equals(object o) => o is float4x2 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(c0, c1);
        public override string ToString() => $"float4x2({c0}, {c1})";
    }

    [Serializable]
    public struct float4x3 : IEquatable<float4x3>
    {
        public float4 c0, c1, c2;

        public static readonly float4x3 zero;

        public float4x3(float4 c0, float4 c1, float4 c2)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
        }

        public float4 this[int index]
        {
            get => index switch { 0 => c0, 1 => c1, 2 => c2, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: c0 = value; break;
                    case 1: c1 = value; break;
                    case 2: c2 = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public bool Equals(float4x3 other) => c0.Equals(other.c0) && c1.Equals(other.c1) && c2.Equals(other.c2);
        public override bool Equals(object o) => o is float4x3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2);
        public override string ToString() => $"float4x3({c0}, {c1}, {c2})";
    }

    [Serializable]
    public struct float4x4 : IEquatable<float4x4>
    {
        public float4 c0, c1, c2, c3;

        public static readonly float4x4 zero;

        public static readonly float4x4 identity = new float4x4(new float4(1f, 0f, 0f, 0f), new float4(0f, 1f, 0f, 0f), new float4(0f, 0f, 1f, 0f), new float4(0f, 0f, 0f, 1f));

        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
            this.c3 = c3;
        }

        public float4 this[int index]
        {
            get => index switch { 0 => c0, 1 => c1, 2 => c2, 3 => c3, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: c0 = value; break;
                    case 1: c1 = value; break;
                    case 2: c2 = value; break;
                    case 3: c3 = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public bool Equals(float4x4 other) => c0.Equals(other.c0) && c1.Equals(other.c1) && c2.Equals(other.c2) && c3.Equals(other.c3);
        public override bool Equals(object o) => o is float4x4 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2, c3);
        public override string ToString() => $"float4x4({c0}, {c1}, {c2}, {c3})";
    }
}
