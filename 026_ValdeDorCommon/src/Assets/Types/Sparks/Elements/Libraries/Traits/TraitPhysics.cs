/*
 * Switches a spark's actor between physics-driven and static. Turning it on hides the collidable
 * trait, makes non-trigger mesh colliders convex and disables trigger ones; turning it off undoes
 * these. A Rigidbody is simulated only while the trait is on and play mode is active, so the trait
 * follows play-mode changes until Destroy unhooks it.
 */
using System;
using ValdeDor.Common.Utilities;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitPhysics : Common.Trait<bool>
    {
        private readonly Spark _spark;
        private readonly UnityEngine.GameObject _actor;
        /// <summary>
        /// Null until physics has been turned on once; the restore steps skip anything that was
        /// never saved.
        /// </summary>
        private bool? _lastConvex;
        private bool? _lastCollidable;

        public TraitPhysics(Spark spark) : base("Use Physics", false)
        {
            _spark = spark;
            _actor = spark.Actor;
            IsVisible = _actor != null;
            Singleton<StateData>.Instance.OnPlayModeChanged += OnPlayModeChanged;
        }

        public override void Destroy()
        {
            Singleton<StateData>.Instance.OnPlayModeChanged -= OnPlayModeChanged;
            base.Destroy();
        }

        private void OnPlayModeChanged(object sender, bool isPlayModeActive)
        {
            ApplySimulationState(_value, isPlayModeActive);
        }

        private void ApplySimulationState(bool usePhysics, bool isPlayModeActive)
        {
            if (_actor == null)
            {
                return;
            }

            // Adds a Rigidbody if missing, even when physics is off. On with play mode active
            // gives a simulated body; any other combination leaves it kinematic.
            var rb = _actor.GetOrAddComponent<UnityEngine.Rigidbody>();
            rb.isKinematic = !(usePhysics && isPlayModeActive);
        }

        public override Guid Guid => new Guid("904b4cba-2f67-4e62-9285-918fc44b8419");
        
        protected override bool OnGet()
        {
            return _value;
        }

        protected override void OnSet(bool value)
        {
            if (value)
            {
                var collidableTrait = _spark.GetTrait<TraitCollidable>();
                if (collidableTrait != null)
                {
                    collidableTrait.IsVisible = false;

                    _lastCollidable = collidableTrait.Value;
                }
                
                var meshColliders = _spark.Actor.GetCandidateComponentsInChildren<UnityEngine.MeshCollider>();
                
                foreach (var collider in meshColliders)
                {
                    if (collider.isTrigger)
                    {
                        collider.enabled = false;
                        continue;
                    }
                    
                    // One field serves all colliders, so the convex flag restored later is the one
                    // from the last non-trigger collider seen.
                    _lastConvex = collider.convex;

                    // Physics doesn't work on non-convex mesh colliders, so enable this if we're going to be using physics
                    collider.convex = true;
                }
            }
            else
            {
                ApplySimulationState(value, Singleton<StateData>.Instance.PlayModeActive);
                
                // Passing true also includes mesh colliders on inactive objects.
                var meshColliders = _spark.Actor.GetComponentsInChildren<UnityEngine.MeshCollider>(true);
                
                foreach (var collider in meshColliders)
                {
                    if (collider.isTrigger)
                    {
                        collider.enabled = true;
                        continue;
                    }

                    if (_lastConvex.HasValue)
                    {
                        collider.convex = _lastConvex.Value;   
                    }
                }

                var collidableTrait = _spark.GetTrait<TraitCollidable>();
                if (collidableTrait != null && _lastCollidable.HasValue)
                {
                    collidableTrait.IsVisible = true;
                    collidableTrait.Value = _lastCollidable.Value;
                }
                
                // Returns early because this branch already applied the simulation state at its
                // start.
                return;
            }

            ApplySimulationState(value, Singleton<StateData>.Instance.PlayModeActive);
        }
    }
}
