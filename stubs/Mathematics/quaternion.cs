// Stand-in for Unity.Mathematics.quaternion (Unity is not available here): a rotation stored as a
// float4 (x, y, z, w), built from Euler angles in radians, and the conversions to and from
// UnityEngine.Quaternion.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    [Serializable]
    public struct quaternion : IEquatable<quaternion>
    {
        public float4 value;

        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public quaternion(float x, float y, float z, float w)
        {
            value = new float4(x, y, z, w);
        }

        public quaternion(float4 value)
        {
            this.value = value;
        }

        /// <summary>
        /// The rotation by xyz.x radians about x, xyz.y about y and xyz.z about z, applied in the
        /// given order about the fixed axes (ZXY: z first, then x, then y).
        /// </summary>
        public static quaternion Euler(float3 xyz, math.RotationOrder order = math.RotationOrder.ZXY)
        {
            quaternion x = Axis(new float3(1f, 0f, 0f), xyz.x);
            quaternion y = Axis(new float3(0f, 1f, 0f), xyz.y);
            quaternion z = Axis(new float3(0f, 0f, 1f), xyz.z);
            switch (order)
            {
                case math.RotationOrder.XYZ: return Mul(z, Mul(y, x));
                case math.RotationOrder.XZY: return Mul(y, Mul(z, x));
                case math.RotationOrder.YXZ: return Mul(z, Mul(x, y));
                case math.RotationOrder.YZX: return Mul(x, Mul(z, y));
                case math.RotationOrder.ZXY: return Mul(y, Mul(x, z));
                case math.RotationOrder.ZYX: return Mul(x, Mul(y, z));
                default: return identity;
            }
        }

        public static quaternion Euler(float x, float y, float z, math.RotationOrder order = math.RotationOrder.ZXY) =>
            Euler(new float3(x, y, z), order);

        static quaternion Axis(float3 axis, float angle)
        {
            float s = MathF.Sin(angle * 0.5f);
            return new quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(angle * 0.5f));
        }

        /// <summary>The rotation b followed by a.</summary>
        static quaternion Mul(quaternion a, quaternion b)
        {
            float4 p = a.value, q = b.value;
            return new quaternion(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y + p.y * q.w + p.z * q.x - p.x * q.z,
                p.w * q.z + p.z * q.w + p.x * q.y - p.y * q.x,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
        }

        public static implicit operator Quaternion(quaternion q) => new Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);

        public static implicit operator quaternion(Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);

        public bool Equals(quaternion other) => value.Equals(other.value);
        public override bool Equals(object o) => o is quaternion other && Equals(other);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => $"quaternion({value.x}, {value.y}, {value.z}, {value.w})";
    }
}
