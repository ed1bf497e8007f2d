// Stand-in for Unity.Mathematics.math (Unity is not available here): the component-wise functions
// the code calls, for float, int and their vectors.
using System;

namespace Unity.Mathematics
{
    public static class math
    {
        /// <summary>The order in which rotations about the axes are applied (Euler angles).</summary>
        public enum RotationOrder : byte { XYZ, XZY, YXZ, YZX, ZXY, ZYX, Default = ZXY }

        public static float3 back() => new float3(0f, 0f, -1f);

        public static float abs(float x) => Math.Abs(x);
        /// <summary>
        /// Math.Abs throws an OverflowException for int.MinValue in this stub. Unity's math.abs
        /// returns int.MinValue unchanged. The int2 and int3 overloads built on this one throw in
        /// the same case.
        /// </summary>
        public static int abs(int x) => Math.Abs(x);
        /// <summary>
        /// In this stub, Math.Min and Math.Max give NaN when either argument is NaN. Unity's float
        /// min and max return the other argument instead. So clamp and the float vector overloads
        /// built on these functions differ from Unity in the same way.
        /// </summary>
        public static float min(float x, float y) => Math.Min(x, y);
        public static int min(int x, int y) => Math.Min(x, y);
        public static float max(float x, float y) => Math.Max(x, y);
        public static int max(int x, int y) => Math.Max(x, y);
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static float lerp(float x, float y, float s) => x + s * (y - x);
        public static float select(float a, float b, bool c) => c ? b : a;
        public static int select(int a, int b, bool c) => c ? b : a;
        public static bool isfinite(float x) => float.IsFinite(x);
        public static float sign(float x) => x > 0f ? 1f : x < 0f ? -1f : 0f;
        public static float rcp(float x) => 1f / x;
        public static float round(float x) => MathF.Round(x, MidpointRounding.ToEven);
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float cos(float x) => MathF.Cos(x);
        public static float sin(float x) => MathF.Sin(x);
        public static float radians(float x) => x * (MathF.PI / 180f);

        public static float2 abs(float2 x) => new float2(abs(x.x), abs(x.y));
        public static float2 min(float2 x, float2 y) => new float2(min(x.x, y.x), min(x.y, y.y));
        public static float2 max(float2 x, float2 y) => new float2(max(x.x, y.x), max(x.y, y.y));
        public static float2 clamp(float2 x, float2 a, float2 b) => max(a, min(b, x));
        public static float2 lerp(float2 x, float2 y, float s) => x + s * (y - x);
        public static float2 select(float2 a, float2 b, bool c) => c ? b : a;
        public static float2 select(float2 a, float2 b, bool2 c) => new float2(c.x ? b.x : a.x, c.y ? b.y : a.y);
        public static bool2 isfinite(float2 x) => new bool2(isfinite(x.x), isfinite(x.y));
        public static float2 sign(float2 x) => new float2(sign(x.x), sign(x.y));
        public static float2 rcp(float2 x) => 1f / x;
        public static float2 round(float2 x) => new float2(round(x.x), round(x.y));
        public static float2 sqrt(float2 x) => new float2(sqrt(x.x), sqrt(x.y));
        public static float dot(float2 x, float2 y) => x.x * y.x + x.y * y.y;
        public static float lengthsq(float2 x) => dot(x, x);
        public static float distancesq(float2 x, float2 y) => lengthsq(y - x);
        public static float2 normalizesafe(float2 x, float2 defaultvalue = default)
        {
            float len = dot(x, x);
            return len > 1.17549435e-38f ? x * (1f / sqrt(len)) : defaultvalue;
        }

        public static float3 abs(float3 x) => new float3(abs(x.x), abs(x.y), abs(x.z));
        public static float3 min(float3 x, float3 y) => new float3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z));
        public static float3 max(float3 x, float3 y) => new float3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z));
        public static float3 clamp(float3 x, float3 a, float3 b) => max(a, min(b, x));
        public static float3 lerp(float3 x, float3 y, float s) => x + s * (y - x);
        public static float3 select(float3 a, float3 b, bool c) => c ? b : a;
        public static float3 select(float3 a, float3 b, bool3 c) => new float3(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z);
        public static bool3 isfinite(float3 x) => new bool3(isfinite(x.x), isfinite(x.y), isfinite(x.z));
        public static float3 sign(float3 x) => new float3(sign(x.x), sign(x.y), sign(x.z));
        public static float3 radians(float3 x) => new float3(radians(x.x), radians(x.y), radians(x.z));
        public static float3 rcp(float3 x) => 1f / x;
        public static float3 round(float3 x) => new float3(round(x.x), round(x.y), round(x.z));
        public static float3 sqrt(float3 x) => new float3(sqrt(x.x), sqrt(x.y), sqrt(x.z));
        public static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;
        public static float lengthsq(float3 x) => dot(x, x);
        public static float distancesq(float3 x, float3 y) => lengthsq(y - x);
        public static float3 normalizesafe(float3 x, float3 defaultvalue = default)
        {
            float len = dot(x, x);
            return len > 1.17549435e-38f ? x * (1f / sqrt(len)) : defaultvalue;
        }

        public static float4 abs(float4 x) => new float4(abs(x.x), abs(x.y), abs(x.z), abs(x.w));
        public static float4 min(float4 x, float4 y) => new float4(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z), min(x.w, y.w));
        public static float4 max(float4 x, float4 y) => new float4(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z), max(x.w, y.w));
        public static float4 clamp(float4 x, float4 a, float4 b) => max(a, min(b, x));
        public static float4 lerp(float4 x, float4 y, float s) => x + s * (y - x);
        public static float4 select(float4 a, float4 b, bool c) => c ? b : a;
        public static float4 select(float4 a, float4 b, bool4 c) => new float4(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z, c.w ? b.w : a.w);
        public static bool4 isfinite(float4 x) => new bool4(isfinite(x.x), isfinite(x.y), isfinite(x.z), isfinite(x.w));
        public static float4 sign(float4 x) => new float4(sign(x.x), sign(x.y), sign(x.z), sign(x.w));
        public static float4 rcp(float4 x) => 1f / x;
        public static float4 round(float4 x) => new float4(round(x.x), round(x.y), round(x.z), round(x.w));
        public static float4 sqrt(float4 x) => new float4(sqrt(x.x), sqrt(x.y), sqrt(x.z), sqrt(x.w));
        public static float dot(float4 x, float4 y) => x.x * y.x + x.y * y.y + x.z * y.z + x.w * y.w;
        public static float lengthsq(float4 x) => dot(x, x);
        public static float distancesq(float4 x, float4 y) => lengthsq(y - x);
        public static float4 normalizesafe(float4 x, float4 defaultvalue = default)
        {
            float len = dot(x, x);
            return len > 1.17549435e-38f ? x * (1f / sqrt(len)) : defaultvalue;
        }

        public static int2 abs(int2 x) => new int2(abs(x.x), abs(x.y));
        public static int2 min(int2 x, int2 y) => new int2(min(x.x, y.x), min(x.y, y.y));
        public static int2 max(int2 x, int2 y) => new int2(max(x.x, y.x), max(x.y, y.y));
        public static int2 clamp(int2 x, int2 a, int2 b) => max(a, min(b, x));
        public static int2 select(int2 a, int2 b, bool c) => c ? b : a;
        public static int2 select(int2 a, int2 b, bool2 c) => new int2(c.x ? b.x : a.x, c.y ? b.y : a.y);

        public static int3 abs(int3 x) => new int3(abs(x.x), abs(x.y), abs(x.z));
        public static int3 min(int3 x, int3 y) => new int3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z));
        public static int3 max(int3 x, int3 y) => new int3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z));
        public static int3 clamp(int3 x, int3 a, int3 b) => max(a, min(b, x));
        public static int3 select(int3 a, int3 b, bool c) => c ? b : a;
        public static int3 select(int3 a, int3 b, bool3 c) => new int3(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z);

        public static bool all(bool2 x) => x.x && x.y;

        public static bool all(bool3 x) => x.x && x.y && x.z;

        public static bool all(bool4 x) => x.x && x.y && x.z && x.w;
    }
}
