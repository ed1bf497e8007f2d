/*
 * Clones the owning spark asynchronously and places the clone according to Spawn Point. Current
 * leaves it where cloning put it. Custom moves it to the altitude, position and rotation in the
 * parameters. Original moves it to the values the spark's traits held when this effect was built.
 * The work runs as a tracked session task, and cancellation is checked after cloning and again
 * before output 0. A per-frame update shows the three placement parameters only while Custom is
 * selected, and Destroy removes that update.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    [GuidAttribute("9ef2678a-79a6-4c11-8177-4cff03839f17")]
    [AdvancedAttribute]
    public class EffectClone : Effect
    {
        /// <summary>
        /// Parameters are ordered spawn point, altitude, position, rotation, so these accessors use
        /// indices 1, 2, 3 and 0.
        /// </summary>
        private Param ParamAltitude => GetParams()[1];
        private Param ParamPosition => GetParams()[2];
        private Param ParamRotation => GetParams()[3];
        private Param ParamSpawnPoint => GetParams()[0];
        
        private float Altitude => ParamAltitude.GetValue<float>();
        private Vector2 Position => ParamPosition.GetValue<Vector2>();
        private Vector3 Rotation => ParamRotation.GetValue<Vector3>();
        private SpawnPointType SpawnPoint => ParamSpawnPoint.GetValue<SpawnPointType>();

        private readonly Spark _spark;
        /// <summary>
        /// Snapshot taken in the constructor. It keeps its defaults, 0 and zero vectors, when any
        /// of the three traits is missing.
        /// </summary>
        private readonly float _originalAltitude;
        private readonly Vector2 _originalPosition;
        private readonly Vector3 _originalRotation;
        
        public EffectClone(ISpark spark) : base(spark, new Param<SpawnPointType>("Spawn Point"),
            new Param<float>("Altitude (Z)", 0f, new[] { "Altitude" }), new Param<Vector2>("Position"), new Param<Vector3>("Rotation"))
        {
            _spark = spark as Spark;
            
            var altitudeTrait = _spark.GetTrait<TraitAltitude>();
            var positionTrait = _spark.GetTrait<TraitPosition>();
            var rotationTrait = _spark.GetTrait<TraitRotation3D>();
            
            // The snapshot is taken only when all three traits are present.
            if (altitudeTrait != null && positionTrait != null && rotationTrait != null)
            {
                _originalAltitude = altitudeTrait.GetValue<float>();
                _originalPosition = positionTrait.GetValue<Vector2>();
                _originalRotation = rotationTrait.GetValue<Vector3>();
            }
            
            // Registered here and removed in Destroy.
            Lifecycle.OnUpdate(OnUpdate);
        }

        public override void Destroy()
        {
            Lifecycle.OnUpdateRemove(OnUpdate);
            
            base.Destroy();
        }
        
        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            // The context is captured synchronously, before the async work starts.
            var executionContext = BehaviorExecutionSession.CaptureContext();

            // RunTracked supplies the cancellation token that the async body checks.
            BehaviorExecutionSession.RunTracked(cancellationToken => OnEffectAsync(@params, invoker, cancellationToken, executionContext));
        }

        private async Task OnEffectAsync(Param[] @params, ISpark invoker, CancellationToken cancellationToken, BehaviorExecutionContext executionContext)
        {
            var clone = await _spark.Clone(cancellationToken);
            // Stops before placement if the session was cancelled during cloning.
            cancellationToken.ThrowIfCancellationRequested();
            
            var altitudeTrait = clone.GetTrait<TraitAltitude>();
            var positionTrait = clone.GetTrait<TraitPosition>();
            var rotationTrait = clone.GetTrait<TraitRotation3D>();

            // Placement needs all three traits on the clone; without them, Custom and Original
            // leave it where Clone put it.
            var hasAllTraits = altitudeTrait != null && positionTrait != null && rotationTrait != null;
            
            switch (SpawnPoint)
            {
                case SpawnPointType.Current:
                    break;
                
                case SpawnPointType.Custom:
                    if (hasAllTraits)
                    {
                        altitudeTrait.SetValue(Altitude);
                        positionTrait.SetValue(Position);
                        rotationTrait.SetValue(Rotation);
                    }
                    
                    break;
                
                case SpawnPointType.Original:
                    if (hasAllTraits)
                    {
                        // Uses the constructor snapshot rather than the spark's current traits, so
                        // the clone goes to where the spark was when this effect was built.
                        altitudeTrait.SetValue(_originalAltitude);
                        positionTrait.SetValue(_originalPosition);
                        rotationTrait.SetValue(_originalRotation);
                    }
                    
                    break;
                
                default: throw new ArgumentOutOfRangeException();
            }

            // A cancel at this point suppresses output 0, but the clone and its placement remain.
            cancellationToken.ThrowIfCancellationRequested();
            InvokeOutput(invoker, cancellationToken, executionContext, 0);
        }
        
        private void OnUpdate()
        {
            // Runs every frame; Current and Original hide all three parameters.
            ParamAltitude.IsVisible = SpawnPoint == SpawnPointType.Custom;
            ParamPosition.IsVisible = SpawnPoint == SpawnPointType.Custom;
            ParamRotation.IsVisible = SpawnPoint == SpawnPointType.Custom;
        }
        
        private enum SpawnPointType
        {
            Current,
            Original,
            Custom
        }
    }
}
