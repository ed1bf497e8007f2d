// Stand-in for Unity Splines (namespace UnityEngine.Splines): cubic Bezier splines of knots, a container
// component holding them, and SplineExtrude, which builds a real tube mesh along the container's splines
// into the MeshFilter on its object. Knot tangents are kept as given (every knot is treated as Broken).
using System;
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    public enum TangentMode
    {
        Broken
    }

    /// <summary>A spline point: position, rotation, and the tangents into and out of it (in the knot's rotated frame).</summary>
    public struct BezierKnot
    {
        public float3 Position;
        public float3 TangentIn;
        public float3 TangentOut;
        public quaternion Rotation;
    }

    /// <summary>An open spline: one cubic Bezier curve between each pair of neighbouring knots.</summary>
    public class Spline
    {
        private const int LengthSamplesPerCurve = 32;

        private readonly List<BezierKnot> _knots = new List<BezierKnot>();

        public int Count => _knots.Count;

        public BezierKnot this[int index]
        {
            get => _knots[index];
            set => _knots[index] = value;
        }

        public void Add(BezierKnot knot, TangentMode mode)
        {
            _knots.Add(knot);
        }

        /// <summary>The arc length, from a polyline of the curves.</summary>
        public float GetLength()
        {
            float length = 0f;
            for (int curve = 0; curve < _knots.Count - 1; curve++)
            {
                Vector3 previous = EvaluateCurve(curve, 0f);
                for (int i = 1; i <= LengthSamplesPerCurve; i++)
                {
                    Vector3 point = EvaluateCurve(curve, i / (float)LengthSamplesPerCurve);
                    length += Vector3.Distance(previous, point);
                    previous = point;
                }
            }
            return length;
        }

        /// <summary>The point at <paramref name="t"/> (0..1) along the curve that starts at knot <paramref name="curve"/>.</summary>
        internal Vector3 EvaluateCurve(int curve, float t)
        {
            GetControlPoints(curve, out Vector3 p0, out Vector3 p1, out Vector3 p2, out Vector3 p3);
            float u = 1f - t;
            return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
        }

        /// <summary>The derivative at <paramref name="t"/> along the curve that starts at knot <paramref name="curve"/>.</summary>
        internal Vector3 EvaluateCurveTangent(int curve, float t)
        {
            GetControlPoints(curve, out Vector3 p0, out Vector3 p1, out Vector3 p2, out Vector3 p3);
            float u = 1f - t;
            return 3f * u * u * (p1 - p0) + 6f * u * t * (p2 - p1) + 3f * t * t * (p3 - p2);
        }

        private void GetControlPoints(int curve, out Vector3 p0, out Vector3 p1, out Vector3 p2, out Vector3 p3)
        {
            BezierKnot start = _knots[curve];
            BezierKnot end = _knots[curve + 1];
            p0 = start.Position;
            p1 = (Vector3)start.Position + (Quaternion)start.Rotation * (Vector3)start.TangentOut;
            p2 = (Vector3)end.Position + (Quaternion)end.Rotation * (Vector3)end.TangentIn;
            p3 = end.Position;
        }
    }

    public class SplineContainer : MonoBehaviour
    {
        private readonly List<Spline> _splines = new List<Spline>();

        public IReadOnlyList<Spline> Splines => _splines;

        /// <summary>The first spline, or null when there is none.</summary>
        public Spline Spline => _splines.Count > 0 ? _splines[0] : null;

        public Spline AddSpline()
        {
            var spline = new Spline();
            _splines.Add(spline);
            return spline;
        }

        public void RemoveSplineAt(int index)
        {
            _splines.RemoveAt(index);
        }
    }

    /// <summary>Builds a tube of <see cref="Sides"/> sides and <see cref="Radius"/> along the container's splines.</summary>
    [RequireComponent(typeof(MeshFilter))]
    public class SplineExtrude : MonoBehaviour
    {
        public SplineContainer Container;
        public bool Capped = true;
        public bool RebuildOnSplineChange = true;
        public int Sides = 8;
        public float Radius = 0.25f;
        public float SegmentsPerUnit = 4f;

        /// <summary>Rebuilds the tube mesh into the MeshFilter's shared mesh (one is made when there is none).</summary>
        public void Rebuild()
        {
            var filter = GetComponent<MeshFilter>();
            if (filter == null || Container == null) return;
            if (filter.sharedMesh == null) filter.sharedMesh = new Mesh { name = "Extruded Spline" };

            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            int sides = Math.Max(3, Sides);
            foreach (Spline spline in Container.Splines)
                if (spline != null && spline.Count > 1)
                    Extrude(spline, sides, vertices, normals, triangles);

            Mesh mesh = filter.sharedMesh;
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
        }

        private void Extrude(Spline spline, int sides, List<Vector3> vertices, List<Vector3> normals, List<int> triangles)
        {
            float length = spline.GetLength();
            int curves = spline.Count - 1;
            int segments = Math.Max(curves, (int)Math.Ceiling(length * Math.Max(0f, SegmentsPerUnit)));
            if (float.IsNaN(length) || segments <= 0) return;

            int firstRing = vertices.Count;
            Vector3 reference = Vector3.up;
            for (int i = 0; i <= segments; i++)
            {
                // Segments are spread evenly over the curves' parameter.
                float s = i * curves / (float)segments;
                int curve = Math.Min((int)s, curves - 1);
                float t = s - curve;
                Vector3 center = spline.EvaluateCurve(curve, t);
                Vector3 forward = spline.EvaluateCurveTangent(curve, t).normalized;
                if (forward == Vector3.zero) forward = Vector3.forward;
                if (Mathf.Abs(Vector3.Dot(forward, reference)) > 0.99f) reference = Vector3.right;
                Vector3 right = Vector3.Cross(reference, forward).normalized;
                Vector3 up = Vector3.Cross(forward, right);
                reference = up;
                for (int side = 0; side < sides; side++)
                {
                    float angle = side * 2f * Mathf.PI / sides;
                    Vector3 normal = Mathf.Cos(angle) * right + Mathf.Sin(angle) * up;
                    vertices.Add(center + normal * Radius);
                    normals.Add(normal);
                }
                if (i == 0) continue;
                int previous = firstRing + (i - 1) * sides;
                int current = firstRing + i * sides;
                for (int side = 0; side < sides; side++)
                {
                    int next = (side + 1) % sides;
                    triangles.AddRange(new[] { previous + side, current + side, current + next });
                    triangles.AddRange(new[] { previous + side, current + next, previous + next });
                }
            }

            if (!Capped) return;
            AddCap(spline.EvaluateCurve(0, 0f), -spline.EvaluateCurveTangent(0, 0f).normalized, firstRing, sides, false, vertices, normals, triangles);
            AddCap(spline.EvaluateCurve(curves - 1, 1f), spline.EvaluateCurveTangent(curves - 1, 1f).normalized, firstRing + segments * sides, sides, true, vertices, normals, triangles);
        }

        private static void AddCap(Vector3 center, Vector3 normal, int ring, int sides, bool end,
            List<Vector3> vertices, List<Vector3> normals, List<int> triangles)
        {
            int start = vertices.Count;
            vertices.Add(center);
            normals.Add(normal);
            for (int side = 0; side < sides; side++)
            {
                vertices.Add(vertices[ring + side]);
                normals.Add(normal);
            }
            for (int side = 0; side < sides; side++)
            {
                int a = start + 1 + side;
                int b = start + 1 + (side + 1) % sides;
                if (end) triangles.AddRange(new[] { start, a, b });
                else triangles.AddRange(new[] { start, b, a });
            }
        }
    }
}
