/*
 * Draws a cubic Bezier curve as a UGUI ribbon mesh and accepts raycasts near the curve. The
 * control points are kept in parent space. Dirty sets a flag; LateUpdate then resizes the rect and
 * marks vertices dirty, which leads UGUI to call OnPopulateMesh. That method runs the mesh job
 * synchronously and copies its vertices and triangles into the VertexHelper. The job's native
 * buffers live from Awake until OnDestroy.
 */
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class BezierCurve2dGraphic : MaskableGraphic, ICanvasRaycastFilter
    {
        /// <summary>
        /// Read only in Awake to size the job buffers, so later changes do not resize the mesh.
        /// </summary>
        [SerializeField] [Min(1)] private int segmentCount = 32;
        /// <summary>
        /// The job offsets each side of the curve by this value, so the ribbon is twice as wide.
        /// </summary>
        [SerializeField] protected float width = 2;
        [SerializeField] protected float rayCastRadius = 3;
        [SerializeField]
        private Vector2 p0;
        [SerializeField]
        private Vector2 p1;
        [SerializeField]
        private Vector2 p2;
        [SerializeField]
        private Vector2 p3;

        public RectTransform RT { get; private set; }

        public BezierCurve2d BezierCurve2d => new BezierCurve2d(p0, p1, p2, p3);

        public Vector2 P0 => p0;

        public Vector2 P1 => p1;

        public Vector2 P2 => p2;

        public Vector2 P3 => p3;

        private BezierCurve2dMeshJob job;
        private bool isDirty;

        protected override void Awake()
        {
            base.Awake();
            RT = transform as RectTransform;
            // The curve passed here is a placeholder; RunJob replaces it before every execution.
            job = new BezierCurve2dMeshJob(segmentCount, Allocator.Persistent, default, width, 0);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            RT = transform as RectTransform;
            // Anchors are pinned to the parent's center each time the component is enabled.
            RT.anchorMin = Vector2.one * 0.5f;
            RT.anchorMax = Vector2.one * 0.5f;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            job.Dispose();
        }

        /// <summary>
        /// Several Dirty calls in one frame collapse into one rebuild.
        /// </summary>
        private void LateUpdate()
        {
            if (isDirty)
            {
                RenderWork();
                isDirty = false;
            }
        }

        /// <summary>
        /// Does not mark the graphic dirty; call Dirty afterwards to redraw.
        /// </summary>
        public void SetControlPointsInParentSpace(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
        {
            this.p0 = p0;
            this.p1 = p1;
            this.p2 = p2;
            this.p3 = p3;
            ValidatePoints();
        }

        public virtual void Dirty()
        {
            isDirty = true;
        }

        protected virtual void RenderWork()
        {
            UpdateRect();
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Vertices are read only after RunJob has completed the job.
            RunJob();
            var vertex = UIVertex.simpleVert;
            vertex.color = color;

            for (var i = 0; i < job.vertexPositions.Length; i++)
            {
                vertex.position = job.vertexPositions[i];
                vertex.uv0 = (Vector2)job.uvs[i];
                vertex.normal = job.normals[i];
                vh.AddVert(vertex);
            }

            for (var i = 0; i < job.indices.Length; i+=3)
            {
                vh.AddTriangle(job.indices[i], job.indices[i + 1], job.indices[i + 2]);
            }
        }

        private void RunJob()
        {
            job.width = width;
            var parent = UIHelper.GetParentSpaceRect(transform as RectTransform);
            // The mesh is built with points shifted by the center of the rectangle that
            // UIHelper.GetParentSpaceRect returns for this transform.
            job.bezierCurve2d = new BezierCurve2d(
                p0 - parent.center,
                p1 - parent.center,
                p2 - parent.center,
                p3 - parent.center
            );

            // The copy shares the same NativeArray buffers, so its results appear in job's fields.
            // Complete blocks until they are written.
            BezierCurve2dMeshJob tempJob = job;
            JobHandle jobHandle = tempJob.Schedule();
            jobHandle.Complete();
        }

        private void UpdateRect()
        {
            ValidatePoints();
            // The box is built only from the endpoints padded by width, so the handles p1 and p2
            // can bend the curve outside it. For p0=(0,0), p3=(100,50) and width 2, the box runs
            // from (-2,-2) to (102,52).
            var bounds = Rectangle.MinMax(
                math.min(p0, p3) - width,
                math.max(p0, p3) + width
            );

            if ( math.all(bounds.Extents <= 0f) )
            {
                // When no extent is positive, the rect falls back to one unit on each side of the
                // center.
                bounds = Rectangle.CenterExtents(bounds.Center, 1);
            }

            UIHelper.SetParentSpaceRect(RT, bounds);
        }

        private void ValidatePoints()
        {
            // If any other point lies within squared distance 0.1 of p0, p0 moves +0.1 and p3
            // moves -0.1 on both axes. This runs once per call and is not repeated until the
            // points separate.
            var d01 = Vector2.SqrMagnitude(p0 - p1);
            var d02 = Vector2.SqrMagnitude(p0 - p2);
            var d03 = Vector2.SqrMagnitude(p0 - p3);
            var d = d01 < 0.1f | d02 < 0.1f | d03 < 0.1f;

            if ( !d )
            {
                return;
            }

            p0 += Vector2.one * 0.1f;
            p3 -= Vector2.one * 0.1f;
        }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            // Tests the stored control points directly, not the offset copy built in RunJob.
            var lp = UIHelper.ScreenPointToPointInParentSpace(sp, RT, eventCamera);
            var r = width / 2 + rayCastRadius;
            return BezierCurve2d.IsPointWithinRadius(lp, r, out _, out _, out _);
        }
    }
}
