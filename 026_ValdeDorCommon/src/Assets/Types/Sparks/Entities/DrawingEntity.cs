/*
 * Lets a held pen-like actor draw flat ribbon strokes on drawable surfaces. Each frame OnUpdate
 * casts a ray from the metadata-named nib, or from the actor itself, against the Drawable layer. A
 * hit on a DrawableSurfaceSpark either starts a new stroke object under that spark's SplineHolder
 * or appends a point and regrows the stroke's mesh. A miss ends the stroke, so the next hit starts
 * another. Pen settings live in traits registered in Initialize.
 */
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI.Extensions;
using Unity.Mathematics;

namespace ValdeDor.Common.Assets.Types.Sparks.Entities
{
	public class DrawingEntity : Entity
	{
		/// <summary>
		/// Holds stroke points in SplineHolder local space. The list is cleared when a stroke
		/// starts, and a point is appended only when it lies at least MinDistanceBetweenPoints from
		/// the last one.
		/// </summary>
		[SerializeField] private List<float3> _rawPoints = new List<float3>();
		[SerializeField] private List<Vector3> _meshVertices = new List<Vector3>();
		[SerializeField] private List<Vector3> _meshNormals = new List<Vector3>();
		[SerializeField] private List<int> _triangleIndices = new List<int>();
		private TraitAnonymous<Color32> PenColorTrait;
		private TraitAnonymous<float> PenSizeTrait;
		private TraitAnonymous<float> MinDistanceBetweenPointsTrait;
		private TraitAnonymous<bool> RequireHeldTrait;
		private TraitAnonymous<float> MaxDrawingDistanceTrait;
		private bool _isHeld;
		private bool _isDrawing;
		private Vector3 _lastHitPosition;
		private Material _activeMaterial;
		private int _drawableMask;
		private Mesh _currentMesh;
		private MeshCollider _collider;
		private Transform _nibTransform;
		private float _penSize;
		public Color32 PenColor
		{
			get => PenColorTrait.Value;
			set => PenColorTrait.SetValue(value);
		}
		public float PenSize
		{
			// The stored size is divided by 20, so the default of 1 gives 0.05, and the clamped
			// range of 0.001 to 200 gives 0.00005 to 10.
			get => PenSizeTrait.Value / 20;
			set => PenSizeTrait.SetValue(value);
		}
		public float MinDistanceBetweenPoints
		{
			get => MinDistanceBetweenPointsTrait.Value;
			set => MinDistanceBetweenPointsTrait.SetValue(value);
		}

		protected override void Initialize()
		{
			base.Initialize();
			PenColorTrait = new TraitAnonymous<Color32>("Pen Color", Color.black);
			AddTrait(typeof(DrawingEntity), PenColorTrait);

			_penSize = 1f;
			PenSizeTrait = new TraitAnonymous<float>(
				"Pen Size", 
				() => _penSize, 
				(value) => { _penSize = Mathf.Clamp(value, 0.001f, 200f); },
				0
			);
			AddTrait(typeof(DrawingEntity), PenSizeTrait);

			MinDistanceBetweenPointsTrait = new TraitAnonymous<float>("Distance Between Points", 0.01f);
			AddTrait(typeof(DrawingEntity), MinDistanceBetweenPointsTrait);
			RequireHeldTrait = new TraitAnonymous<bool>("Require Held", true);
			AddTrait(typeof(DrawingEntity), RequireHeldTrait);
			MaxDrawingDistanceTrait = new TraitAnonymous<float>("Max Drawing Distance", 0.03f);
			AddTrait(typeof(DrawingEntity), MaxDrawingDistanceTrait);
			var grabbable = GetTrait<TraitGrabbable>();
			if (grabbable != null)
			{
				grabbable.Value = true;
			}
			Lifecycle.OnUpdate(OnUpdate);

			TraitGrabbable tg = GetTrait<TraitGrabbable>();
			tg.OnGrabbed += () => _isHeld = true;
			tg.OnDropped += () => _isHeld = false;
			// Re-runs once after the next chapter change, when a different set of drawable sparks
			// may be loaded; the callback then unsubscribes itself.
			AssetCache.Instance.OnSelectedChapterChangeDone += IgnoreCollisionWithBoardsCallback;
			IgnoreCollisionWithBoards();

			_drawableMask = LayerMask.GetMask("Drawable");
			string nibPath;
			if (Metadata.KeyVals.TryGetValue("Nib", out nibPath))
			{
				_nibTransform = Actor.transform.Find(nibPath);
			}

		}

        private void IgnoreCollisionWithBoardsCallback(object sender, Chapters.Chapter e)
        {
            IgnoreCollisionWithBoards();
            AssetCache.Instance.OnSelectedChapterChangeDone -= IgnoreCollisionWithBoardsCallback;
        }

        public override void Destroy()
		{
			base.Destroy();
			Lifecycle.OnUpdateRemove(OnUpdate);
			AssetCache.Instance.OnSelectedChapterChangeDone -= IgnoreCollisionWithBoardsCallback;
		}
		private void OnUpdate()
		{
			// With Require Held on, nothing happens until the grab trait reports a grab. A drop
			// leaves _isDrawing as it was.
			if (!_isHeld && RequireHeldTrait.Value) return;

			var upTransform = (_nibTransform != null ? _nibTransform : Actor.transform);

			// A missing trait or a value of 0 falls back to a distance of 0.15.
			float maxDistance = (MaxDrawingDistanceTrait == null || MaxDrawingDistanceTrait.Value == 0) ? 0.15f : MaxDrawingDistanceTrait.Value;
			
			if (!Physics.Raycast(upTransform.position, upTransform.forward, out var hitInfo, maxDistance, _drawableMask))
			{
				_isDrawing = false;
				return;
			}
			var spark = hitInfo.collider.GetComponentInParent<SparkRef>();
			if (spark == null || spark.Spark is not DrawableSurfaceSpark dss)
			{
				_isDrawing = false;
				return;
			}

			// calculate spline position relative to drawable spark
			float3 rawPosition = hitInfo.point + hitInfo.normal * 0.01f;
			// The hit point is lifted 0.01 along the surface normal and then stored relative to
			// SplineHolder, so the stroke stays attached to the surface's transform.
			rawPosition = dss.SplineHolder.InverseTransformPoint(rawPosition);

			// If we have never started to draw
			if (!_isDrawing)
			{
				// First contact only creates the stroke object and records one point; no mesh is
				// built until a second point exists.
				_isDrawing = true;
				CreateSplinePrefab(dss);
				_activeMaterial.color = PenColor;
				_rawPoints.Clear();
				_meshVertices.Clear();
				_triangleIndices.Clear();
				_meshNormals.Clear();
				_lastHitPosition = rawPosition;
				_rawPoints.Add(rawPosition);
				return;
			}

			if (Vector3.Distance(rawPosition, _lastHitPosition) < MinDistanceBetweenPoints) return;

			_lastHitPosition = rawPosition;
			_rawPoints.Add(rawPosition);
			var currentPoints = _rawPoints.ToArray();


			if (currentPoints.Length > 1)
			{
				// Each new segment adds four vertices of its own: two for the previous point and
				// two for the new one. Both pairs are offset by the same half-width vector, taken
				// from the latest direction.
				var tangent = CalculateTangent(hitInfo.normal) * PenSize / 2;
				_meshVertices.Add(currentPoints[^2] - tangent);
				_meshVertices.Add(currentPoints[^2] + tangent);

				_meshNormals.Add(hitInfo.normal);
				_meshNormals.Add(hitInfo.normal);
			}

			var p = currentPoints[^1];
			var newTangent = CalculateTangent(hitInfo.normal) * PenSize / 2;              // Tangent to the new point
			_meshVertices.Add(p - newTangent);
			_meshVertices.Add(p + newTangent);
			
			_meshNormals.Add(hitInfo.normal);
			_meshNormals.Add(hitInfo.normal);

			var count = _meshVertices.Count;

			// Worked trace: the second point gives count 4 and the quad 0,2,1 / 1,2,3. The third
			// point gives count 8 and the quad 4,6,5 / 5,6,7, plus the bridge 2,4,3 / 3,4,5 that
			// joins the previous segment's end pair to this segment's start pair.
			_triangleIndices.AddRange(new int[] { count - 4, count - 2, count - 3, count - 3, count - 2, count - 1 });

			if (count >= 8)
			{
				// If there are more then 2 dots make another triangle for the gaps
				var added = new int[] { count - 6, count - 4, count - 5, count - 5, count - 4, count - 3 };
				_triangleIndices.AddRange(added);
			}
			
			// Update the mesh
			_currentMesh.SetVertices(_meshVertices);
			_currentMesh.SetTriangles(_triangleIndices, 0);
			_currentMesh.SetNormals(_meshNormals);

			// Collider
			if (_collider != null && _currentMesh != null)
			{
				_collider.sharedMesh = _currentMesh;
			}
		}

		/// <summary>
		/// Needs at least two stored points, which OnUpdate guarantees. The result is the cross
		/// product of the normal and the stroke direction. If these are nearly parallel or the
		/// points coincide, the product is under 0.01 long and zero is returned, which collapses
		/// that vertex pair onto the point.
		/// </summary>
		private float3 CalculateTangent(Vector3 hitInfoNormal)
		{
			Vector3 lineTan = _rawPoints[^1] - _rawPoints[^2];
			Vector3 rot = Vector3.Cross(hitInfoNormal, lineTan.normalized);
			if (rot.magnitude < 0.01f)
				return float3.zero;
			return rot;
		}

		private GameObject CreateSplinePrefab(DrawableSurfaceSpark dss)
		{
			var go = new GameObject("Spline");
			go.transform.SetParent(dss.SplineHolder, false);
			go.GetOrAddComponent<Eraser.Erasable>();
			var filter = go.GetOrAddComponent<MeshFilter>();
			var rend = go.GetOrAddComponent<MeshRenderer>();
			// Erasable marks the stroke as something Eraser destroys on trigger contact, and the
			// collider is made a convex trigger.
			this._collider = go.GetOrAddComponent<MeshCollider>();

			this._collider.convex = true;
			this._collider.isTrigger = true;
			_currentMesh = new Mesh
			{
				name = "Bezier Curve",
			};
			filter.sharedMesh = _currentMesh;
			_activeMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit"))
			{
				color = UnityEngine.Random.ColorHSV()
			};
			rend.sharedMaterial = _activeMaterial;

			_collider.sharedMesh = _currentMesh;
			return go;
		}
		/// <summary>
		/// Pairs every collider under this actor with every collider under each loaded drawable
		/// spark, so physics contacts between the pen and the boards are ignored.
		/// </summary>
		private void IgnoreCollisionWithBoards()
		{
			var dsSparks = AssetCache.Instance.LoadedSparks.OfType<DrawableSurfaceSpark>();
			var myColliders = this.Actor.GetCandidateComponentsInChildren<Collider>();

			foreach (var dss in dsSparks)
			{
				var otherColliders = dss.Actor.GetCandidateComponentsInChildren<Collider>();
				foreach (var myCollider in myColliders)
				{
					foreach (var otherColider in otherColliders)
					{
						Physics.IgnoreCollision(myCollider, otherColider);
					}
				}
			}
		}
	}
}
