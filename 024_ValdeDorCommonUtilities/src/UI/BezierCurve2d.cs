/*
 * Represents a cubic Bezier curve in 2D. It evaluates points with de Casteljau interpolation,
 * gives its first three derivatives, and finds the nearest curve point to a query. That search
 * samples five parameter values, then repeatedly halves the bracket around the closest sample.
 * Distances stay squared until the final result.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;

namespace ValdeDor.Common.Utilities.UI
{
    [BurstCompile]
    public readonly struct BezierCurve2d
    {
        /// <summary>
        /// The curve passes through p0 at t = 0 and p3 at t = 1; p1 and p2 only pull it.
        /// </summary>
        public readonly float2 p0;
        public readonly float2 p1;
        public readonly float2 p2;
        public readonly float2 p3;

        public BezierCurve2d(float2 p0, float2 p1, float2 p2, float2 p3)
        {
            this.p0 = p0;
            this.p1 = p1;
            this.p2 = p2;
            this.p3 = p3;
        }

        /// <summary>
        /// Takes the four columns in order as p0..p3.
        /// </summary>
        public BezierCurve2d(float2x4 points) : this(points[0], points[1], points[2], points[3])
        {
        }

        /// <summary>
        /// Three lerps, then two, then one. Values of t outside 0..1 extrapolate beyond the
        /// endpoints.
        /// </summary>
        public float2 Position(float t)
        {
            var a01 = math.lerp(p0, p1, t);
            var a12 = math.lerp(p1, p2, t);
            var a23 = math.lerp(p2, p3, t);
            var b012 = math.lerp(a01, a12, t);
            var b123 = math.lerp(a12, a23, t);
            return math.lerp(b012, b123, t);
        }

        /// <summary>
        /// The derivative is a quadratic Bezier over 3(p1-p0), 3(p2-p1), 3(p3-p2). For evenly
        /// spaced collinear points (0,0),(1,0),(2,0),(3,0), every term is (3,0), so velocity is
        /// (3,0) for all t.
        /// </summary>
        public float2 Velocity(float t)
        {
            var d01 = (p1 - p0) * 3f;
            var d12 = (p2 - p1) * 3f;
            var d23 = (p3 - p2) * 3f;
            var a = math.lerp(d01, d12, t);
            var b = math.lerp(d12, d23, t);
            return math.lerp(a, b, t);
        }

        /// <summary>
        /// Linear between 6(p2-2p1+p0) and 6(p3-2p2+p1).
        /// </summary>
        public float2 Acceleration(float t)
        {
            var d01 = (p1 - p0) * 3f;
            var d12 = (p2 - p1) * 3f;
            var d23 = (p3 - p2) * 3f;
            var a = (d12 - d01) * 2f;
            var b = (d23 - d12) * 2f;
            return math.lerp(a, b, t);
        }

        /// <summary>
        /// The third derivative of a cubic is constant, so no t is needed.
        /// </summary>
        public float2 Jerk()
        {
            var d01 = (p1 - p0) * 3f;
            var d12 = (p2 - p1) * 3f;
            var d23 = (p3 - p2) * 3f;
            var a = (d12 - d01) * 2f;
            return (d23 - d12) * 2f - a;
        }

        /// <summary>
        /// Rotates the unit tangent 90 degrees counterclockwise. A zero velocity falls back to
        /// tangent (0,1), which gives normal (-1,0).
        /// </summary>
        public float2 Normal(float t)
        {
            var tangent = math.normalizesafe(Velocity(t), new float2(0f, 1f));
            return new float2(-tangent.y, tangent.x);
        }

        /// <summary>
        /// Samples evenly spaced t from 0 to 1 inclusive, so the array needs at least two elements.
        /// An empty array writes nothing.
        /// </summary>
        public void GetPositions(NativeArray<float2> positions)
        {
            for (int i = 0, count = positions.Length; i < count; i++)
            {
                var t = (float)i / (count - 1);
                positions[i] = Position(t);
            }
        }

        public void GetPositions(NativeArray<float3> positions, float z)
        {
            for (int i = 0, count = positions.Length; i < count; i++)
            {
                var t = (float)i / (count - 1);
                positions[i] = new float3(Position(t), z);
            }
        }

        [BurstCompile]
        public Rectangle GetBoundsOfPoints()
        {
            return Rectangle.Encapsulate(
                Rectangle.Encapsulate(
                    Rectangle.Encapsulate(Rectangle.CenterExtents(p0, float2.zero), p1),
                    p2),
                p3);
        }

        public bool IsPointWithinRadius(float2 point, float radius, out float2 projection, out float t, out float distance)
        {
            return IsPointWithinRadius(in point, in this, radius, out projection, out t, out distance);
        }

        public float2 ProjectPoint(float2 point, out float t, out float distance, int subdivisions = 5)
        {
            ProjectPoint(in point, in this, out var projection, out t, out distance, in subdivisions);
            return projection;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        internal static bool IsPointWithinRadius(in float2 point, in BezierCurve2d curve, float radius, out float2 projection, out float t, out float distance)
        {
            t = 0f;
            distance = 0f;
            projection = curve.p0;
            var bounds = curve.GetBoundsOfPoints();
            bounds = Rectangle.AddPadding(bounds, new Padding(radius));
            if (!bounds.Contains(point))
            {
                return false;
            }

            ProjectPoint(in point, in curve, out projection, out t, out distance);
            return distance < radius;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        internal static void ProjectPoint(in float2 point, in BezierCurve2d curve, out float2 projection, out float t, out float distance, in int subdivisions = 5)
        {
            var iterations = math.max(2, subdivisions);
            GetInitialValues(in point, in curve, out var times, out var distances);
            for (var i = 0; i < iterations; i++)
            {
                CalculateInBetweenValues(in point, in curve, ref times, ref distances);
                ZoomIn(ref times, ref distances);
            }

            var index = GetIndexOfMinDistance(in distances);
            distance = math.sqrt(distances[index]);
            t = times[index];
            projection = curve.Position(t);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        private static void GetInitialValues(in float2 point, in BezierCurve2d curve, out float5 times, out float5 distances)
        {
            times = default;
            times[0] = 0f;
            times[2] = 0.5f;
            times[4] = 1f;
            distances = default;
            distances[0] = math.distancesq(point, curve.p0);
            distances[2] = math.distancesq(point, curve.Position(0.5f));
            distances[4] = math.distancesq(point, curve.p3);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        private static void CalculateInBetweenValues(in float2 point, in BezierCurve2d curve, ref float5 times, ref float5 distances)
        {
            times[1] = (times[0] + times[2]) * 0.5f;
            times[3] = (times[2] + times[4]) * 0.5f;
            distances[1] = math.distancesq(point, curve.Position(times[1]));
            distances[3] = math.distancesq(point, curve.Position(times[3]));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        private static void ZoomIn(ref float5 times, ref float5 distances)
        {
            // Clamping keeps both neighbours in range. If index 0 is closest it is treated as 1,
            // so [0,0.5,1] becomes [0,0.25,0.5] and t = 0 stays reachable.
            var index = math.clamp(GetIndexOfMinDistance(in distances), 1, 3);
            distances[0] = distances[index - 1];
            distances[4] = distances[index + 1];
            distances[2] = distances[index];
            times[0] = times[index - 1];
            times[4] = times[index + 1];
            times[2] = times[index];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        private static int GetIndexOfMinDistance(in float5 distances)
        {
            // Comparisons are strict and start from the middle, so ties keep the earlier winner,
            // with index 2 winning over all ties.
            var index = 2;
            index = distances[0] < distances[index] ? 0 : index;
            index = distances[1] < distances[index] ? 1 : index;
            index = distances[3] < distances[index] ? 3 : index;
            index = distances[4] < distances[index] ? 4 : index;
            return index;
        }

        /// <summary>
        /// Five floats packed into a float3x2 with column i%2 and row i/2. For example, 3 maps to
        /// column 1, row 1, and 4 to column 0, row 2, leaving one slot unused. The setter copies
        /// the column, edits it, and writes it back, because the column is a value type.
        /// </summary>
        private struct float5
        {
            private float3x2 f;

            public float this[int i]
            {
                get => f[i % 2][i / 2];
                set
                {
                    var column = f[i % 2];
                    column[i / 2] = value;
                    f[i % 2] = column;
                }
            }
        }
    }
}
