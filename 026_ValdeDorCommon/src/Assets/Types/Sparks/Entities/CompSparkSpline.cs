/*
 * Turns one cubic Bezier curve into a capped tube mesh using Unity's SplineExtrude. Init builds a
 * container holding a single spline with two knots taken from Curve, then sets up the extruder.
 * UpdateCurve later writes changed knots, radius and segment density into that same spline and
 * extruder. Automatic rebuilding is switched off, so UpdateCurve is the only path that regenerates
 * the mesh. It does so only when some value has moved by at least 0.001.
 */
using UnityEngine;
using UnityEngine.Splines;
using ValdeDor.Common.Utilities;
using Unity.Mathematics;

namespace ValdeDor.Common.Assets.Types.Sparks.Entities
{
    [RequireComponent(typeof(SplineContainer))]
    [RequireComponent(typeof(SplineExtrude))]
    [RequireComponent(typeof(MeshRenderer))]
    [RequireComponent(typeof(MeshFilter))]
    public class CompSparkSpline : MonoBehaviour
    {
        public BezierCurve3d Curve;
        public float Radius = 0.025f;
        public float SegmentsPerUnit = 16f;
        public float MaxSegments = 256f;

        private SplineExtrude _extrude;
        private SplineContainer _container;
        private MeshRenderer _rend;
        private MeshFilter _filter;
        /// <summary>
        /// This is the only spline in the container after Init, and UpdateCurve edits its knots 0
        /// and 1 in place.
        /// </summary>
        private Spline _spline;
        private bool _isDirty;

        public void Awake()
        {
            Init();
        }

        private void Init()
        {
            _rend = GetComponent<MeshRenderer>();
            _filter = GetComponent<MeshFilter>();
            InitMesh(_filter);
            InitMaterial(_rend);
            _container = GetComponent<SplineContainer>();
            // Clearing first makes sure the container holds exactly the spline added next, which
            // ClampSegmentsPerUnit reads through _container.Spline.
            RemoveExistingSplines(_container);

            _spline = _container.AddSpline();
            GetKnots(Curve, out var startKnot, out var endKnot);
            // Broken mode keeps each knot's in and out tangents exactly as given rather than
            // letting the spline realign them.
            _spline.Add(startKnot, TangentMode.Broken);
            _spline.Add(endKnot, TangentMode.Broken);
            _extrude = GetComponent<SplineExtrude>();
            _extrude.Container = _container;
            _extrude.Capped = true;
            // With automatic rebuilds off, the mesh changes only through the explicit Rebuild in
            // UpdateCurve.
            _extrude.RebuildOnSplineChange = false;
            _extrude.Sides = 8;
            _extrude.Radius = Radius;
            // This runs after both knots are added, so the length it divides by is that of Curve.
            _extrude.SegmentsPerUnit = ClampSegmentsPerUnit();
        }

        public void UpdateCurve()
        {
            // Unity's overloaded checks treat destroyed components as missing. A lost extruder or
            // container therefore triggers a full Init, which discards and recreates the spline.
            if (!_extrude || !_extrude.Container)
            {
                Init();
            }

            if (!_extrude.Container)
            {
                LogUtility.LogError("Spline does not have a valid SplineContainer.");
                return;
            }

            GetKnots(Curve, out var startKnot, out var endKnot);
            
            // Every comparison uses the 0.001 tolerance, so changes smaller than that leave the
            // mesh untouched.
            if (!NearlyEqual(startKnot, _spline[0]))
            {
                _spline[0] = startKnot;
                _isDirty = true;
            }
            if (!NearlyEqual(endKnot, _spline[1]))
            {
                _spline[1] = endKnot;
                _isDirty = true;
            }
            if (!NearlyEqual(_extrude.Radius, Radius))
            {
                _extrude.Radius = Radius;
                _isDirty = true;
            }
            // The clamped value is kept apart from SegmentsPerUnit, so the configured density
            // stays the same for later curves.
            var segmentsPerUnit = ClampSegmentsPerUnit();
            // This is computed after the knots were written, so the clamp uses the new curve's
            // length.
            if (!NearlyEqual(_extrude.SegmentsPerUnit, segmentsPerUnit))
            {
                _extrude.SegmentsPerUnit = segmentsPerUnit;
                _isDirty = true;
            }

            if (_isDirty)
            {
                _extrude.Rebuild();
                _isDirty = false;
            }
        }

        /// <summary>
        /// With identity rotation the tangents are in spline space, so the segment's inner control
        /// points sit at start + startTangent and end + endTangent.
        /// </summary>
        private static void GetKnots(BezierCurve3d curve, out BezierKnot startKnot, out BezierKnot endKnot)
        {
            startKnot = new BezierKnot() {
                Position = curve.start,
                Rotation = Unity.Mathematics.quaternion.identity,
                TangentIn = -curve.startTangent,
                TangentOut = curve.startTangent
            };
            endKnot = new BezierKnot() {
                Position = curve.end,
                Rotation = Unity.Mathematics.quaternion.identity,
                TangentIn = curve.endTangent,
                TangentOut = -curve.endTangent
            };
        }

        /// <summary>
        /// Caps the total segment count at MaxSegments. For example, length 20 at 16 per unit gives
        /// 320, which is clamped to 256, so 256 / 20 = 12.8 per unit. A zero-length spline keeps
        /// SegmentsPerUnit as it is.
        /// </summary>
        private float ClampSegmentsPerUnit()
        {
            var spline = _container.Spline;
            var length = spline.GetLength();
            if (length <= 0f)
            {
                return SegmentsPerUnit;
            }
            var min = Mathf.Clamp(length * SegmentsPerUnit, 0, MaxSegments);
            return min / length;
        }

        private static void InitMesh(MeshFilter filter)
        {
            // An existing shared mesh is kept, so only an empty filter gets a new "Bezier Curve"
            // mesh.
            if (!filter || filter.sharedMesh)
            {
                return;
            }
            var mesh = new Mesh
            {
                name = "Bezier Curve",
            };
            filter.sharedMesh = mesh;
        }

        private static void InitMaterial(MeshRenderer rend)
        {
            if (!rend || rend.sharedMaterial)
            {
                return;
            }
            var mat = new Material(Shader.Find("Universal Render Pipeline/Simple Lit"));
            rend.sharedMaterial = mat;
        }

        private static void RemoveExistingSplines(SplineContainer container)
        {
            // The loop walks backward so a removal never shifts an index still to be visited. A
            // null Splines list yields -1, and the loop body never runs.
            for (var i = container.Splines?.Count - 1 ?? -1; i >= 0; i--)
            {
                container.RemoveSplineAt(i);
            }
        }

        /// <summary>
        /// Returns true only when the difference is strictly below delta: values 0.0009 apart are
        /// equal, values 0.001 apart are not.
        /// </summary>
        private static bool NearlyEqual(float a, float b, float delta = 0.001f) {
            return Mathf.Abs(a - b) < delta;
        }

        private static bool NearlyEqual(Vector3 a, Vector3 b, float delta = 0.001f)
        {
            return NearlyEqual(a.x, b.x, delta) && NearlyEqual(a.y, b.y, delta) && NearlyEqual(a.z, b.z, delta);
        }

        /// <summary>
        /// Only position and both tangents are compared; rotation is ignored, and GetKnots sets it
        /// to identity for both knots anyway.
        /// </summary>
        private static bool NearlyEqual(in BezierKnot a, in BezierKnot b, float delta = 0.001f)
        {
            return NearlyEqual(a.Position, b.Position, delta) &&
                NearlyEqual(a.TangentIn, b.TangentIn, delta) &&
                NearlyEqual(a.TangentOut, b.TangentOut, delta);
        }
    }
}
