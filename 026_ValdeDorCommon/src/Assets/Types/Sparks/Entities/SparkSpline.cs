/*
 * Draws a tube along a cubic Bezier curve between two other sparks. Trait fields hold the
 * endpoints, each end's stiffness, offset and extra rotation, plus the radius and segment density.
 * Every LateUpdate these values become a BezierCurve3d that is pushed to a CompSparkSpline
 * component, which is then told to update. Every Update, the spline's own altitude, position and
 * rotation return to zero and its scale to one. Destroy removes both per-frame callbacks that
 * Initialize registers.
 */
using ValdeDor.Common.Architecture.Components;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using Unity.Mathematics;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Entities
{
    public class SparkSpline : Entity
    {
        /// <summary>
        /// Trait objects are created with the instance and registered in Initialize; the properties
        /// below read their current values each time they are used.
        /// </summary>
        private readonly TraitAnonymous<SparkPtr> _start = new TraitAnonymous<SparkPtr>("Start", new SparkPtr());
        private readonly TraitAnonymous<SparkPtr> _end = new TraitAnonymous<SparkPtr>("End", new SparkPtr());
        private readonly TraitAnonymous<float> _startStiffness = new TraitAnonymous<float>("Start Stiffness", .5f);
        private readonly TraitAnonymous<float> _endStiffness = new TraitAnonymous<float>("End Stiffness", .5f);
        private readonly TraitAnonymous<Vector3> _startOffset = new TraitAnonymous<Vector3>("Start Offset", Vector3.zero);
        private readonly TraitAnonymous<Vector3> _endOffset = new TraitAnonymous<Vector3>("End Offset", Vector3.zero);
        private readonly TraitAnonymous<Vector3> _startRotation = new TraitAnonymous<Vector3>("Start Rotation", Vector3.zero);
        private readonly TraitAnonymous<Vector3> _endRotation = new TraitAnonymous<Vector3>("End Rotation", Vector3.zero);
        private readonly TraitAnonymous<float> _radius  = new TraitAnonymous<float>("Radius", .025f);
        private readonly TraitAnonymous<float> _segmentPerUnit  = new TraitAnonymous<float>("Segments Per Unit", 16f);
        
        /// <summary>
        /// The stored pointer is cast to Spark, and later tested as Entity, so an unset or
        /// non-entity target skips the curve update.
        /// </summary>
        private Spark Start => (Spark)_start.GetValue<SparkPtr>();
        private Spark End => (Spark)_end.GetValue<SparkPtr>();
        private float StartStiffness => _startStiffness.GetValue<float>();
        private float EndStiffness => _endStiffness.GetValue<float>();
        private Vector3 StartOffset => _startOffset.GetValue<Vector3>();
        private Vector3 EndOffset => _endOffset.GetValue<Vector3>();

        /// <summary>
        /// Unity's Quaternion.Euler takes degrees directly.
        /// </summary>
        private Quaternion StartRotation => Quaternion.Euler(_startRotation.GetValue<Vector3>());
        /// <summary>
        /// Start uses Unity's Euler order while end uses Unity.Mathematics with ZXY order; both take
        /// the angles in degrees, converted to radians for the end.
        /// </summary>
        private Quaternion EndRotation => quaternion.Euler(math.radians(_endRotation.GetValue<Vector3>()), math.RotationOrder.ZXY);
        private float Radius => _radius.GetValue<float>();
        private float SegmentsPerUnit => _segmentPerUnit.GetValue<float>();

        private CompSparkSpline _compSparkSpline;
        private TraitAltitude _traitAltitude;
        private TraitPosition _traitPosition;
        private TraitRotation3D _traitRotation;
        private TraitScale3D _traitScale3D;

        protected override void Initialize()
        {
            #region Add Traits
            
            // Needs to be done before base.Initialize() for legacy sparklets
            AddTrait(typeof(SparkSpline), _radius);
            AddTrait(typeof(SparkSpline), _segmentPerUnit);
            
            AddTrait(typeof(SparkSpline), _start);
            AddTrait(typeof(SparkSpline), _startStiffness);
            AddTrait(typeof(SparkSpline), _startOffset);
            AddTrait(typeof(SparkSpline), _startRotation);

            AddTrait(typeof(SparkSpline), _end);
            AddTrait(typeof(SparkSpline), _endStiffness);
            AddTrait(typeof(SparkSpline), _endOffset);
            AddTrait(typeof(SparkSpline), _endRotation);

            #endregion
            
            base.Initialize();

            #region Get Preset Traits
            
            // These preset traits are fetched only after base.Initialize; ResetTransform writes to
            // them every frame.
            _traitAltitude = GetTrait<TraitAltitude>();
            _traitPosition = GetTrait<TraitPosition>();
            _traitRotation = GetTrait<TraitRotation3D>();
            _traitScale3D = GetTrait<TraitScale3D>();

            #endregion
            #region Hide Traits
            
            // Scale stays visible even though ResetTransform also forces it back to one.
            _traitAltitude.IsVisible = false;
            _traitPosition.IsVisible = false;
            _traitRotation.IsVisible = false;

            #endregion
            #region Cache Components

            // Reuses a component already on the actor, or adds one.
            if (!Actor.TryGetComponent(out _compSparkSpline))
            {
                _compSparkSpline = Actor.AddComponent<CompSparkSpline>();
            }

            #endregion

            // Runs once right away so the curve and transform are set before the first frame
            // callbacks.
            UpdateBezierCurve3dMeshValues();
            ResetTransform();
            
            Lifecycle.OnLateUpdate(UpdateBezierCurve3dMeshValues);
            Lifecycle.OnUpdate(ResetTransform);
        }

        public override void Destroy()
        {
            // The callbacks are removed before base.Destroy, so neither runs against a destroyed
            // spline.
            Lifecycle.OnLateUpdateRemove(UpdateBezierCurve3dMeshValues);
            Lifecycle.OnUpdateRemove(ResetTransform);
            
            base.Destroy();
        }

        /// <summary>
        /// Each end point is the endpoint's position plus its offset, scaled and rotated by that
        /// endpoint. Each tangent is the endpoint's rotation times the extra rotation applied to
        /// forward, times stiffness. With identity rotations and stiffness 0.5, the start tangent
        /// is (0,0,0.5) and the end tangent is (0,0,-0.5).
        /// </summary>
        private void UpdateBezierCurve3dMeshValues()
        {
            var startEntity = Start as Entity;
            var endEntity = End as Entity;
            
            // Nothing is updated until both endpoints are entities; the last curve stays on the
            // component.
            if (startEntity == null || endEntity == null)
            {
                return;
            }
            
            // Can't use UnitySpace for Start and End as entities, grabbable mesh etc, has its own transform above the range
            var newCurve = new BezierCurve3d
            {
                start = (Vector3)startEntity.Position + ScaleRotate(startEntity, StartOffset),
                startTangent = (startEntity.Rotation.value * StartRotation * Vector3.forward) * StartStiffness,
                end = (Vector3)endEntity.Position + ScaleRotate(endEntity, EndOffset),
                endTangent = -(endEntity.Rotation.value * EndRotation * Vector3.forward) * EndStiffness
            };

            // The cached component may be missing or destroyed, so it is fetched again, and the
            // update is skipped if it is still absent.
            if (!_compSparkSpline)
            {
                _compSparkSpline = Actor.GetComponent<CompSparkSpline>();
            }
            
            if (!_compSparkSpline)
            {
                return;
            }
            
            _compSparkSpline.Curve = newCurve;
            _compSparkSpline.Radius = Radius;
            _compSparkSpline.SegmentsPerUnit = SegmentsPerUnit;
            // Radius and segment density are pushed every frame along with the curve before
            // UpdateCurve is called.
            _compSparkSpline.UpdateCurve();
        }

        /// <summary>
        /// Pins the spline's own transform every Update, undoing any move, turn or scale applied to
        /// it.
        /// </summary>
        private void ResetTransform()
        {
            _traitAltitude.SetValue(0f);
            _traitPosition.SetValue(Vector2.zero);
            _traitRotation.SetValue(Vector3.zero);
            _traitScale3D.SetValue((Scale3)Vector3.one);
        }

        /// <summary>
        /// Scales the offset component-wise, then rotates it. For example, offset (1,0,0) with
        /// scale (2,2,2) and identity rotation gives (2,0,0). A null entity returns the offset
        /// unchanged.
        /// </summary>
        private static Vector3 ScaleRotate(Entity entity, Vector3 value)
        {
            if (entity == null)
            {
                return value;
            }
                
            var startOffset = value;
            startOffset.Scale((Vector3)entity.Scale);
            startOffset = entity.Rotation.value * startOffset;

            return startOffset;
        }
    }
}
