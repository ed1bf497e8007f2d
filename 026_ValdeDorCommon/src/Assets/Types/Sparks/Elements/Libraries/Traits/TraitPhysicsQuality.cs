/*
 * A boolean trait that switches the spark's rigidbodies between continuous and discrete collision
 * detection. A per-frame callback finds the spark's TraitPhysics and, once it is found, copies
 * that trait's value into this trait's visibility every frame.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitPhysicsQuality: Trait<bool>
    {
        private readonly Spark _spark;
        public TraitPhysicsQuality(Spark spark) : base("Use High-Quality Physics", false)
        {
            _spark = spark;

            // Every run of the update callback shares this variable, and the lookup repeats each
            // frame until the spark has a TraitPhysics.
            Trait traitPhysics = null;

            Lifecycle.OnUpdate(delegate
            { 
                if (traitPhysics == null)
                {
                    traitPhysics = spark.GetTrait<TraitPhysics>();
                }

                if (traitPhysics != null)
                {
                    IsVisible = traitPhysics.GetValue<bool>();
                }
            });   
        }

        public override Guid Guid { get; } = new("63e71704-4d62-49a3-aa5c-e7c8412ac8fe");

        protected override bool OnGet()
        {
            return _value;
        }

        protected override void OnSet(bool value)
        {
            // true gives Continuous and false gives Discrete on each candidate Rigidbody under the
            // actor. OnGet does not read these back and returns the stored _value instead.
            foreach (var candidateComponent in _spark.Actor.GetCandidateComponentsInChildren<Rigidbody>())
            {
                candidateComponent.collisionDetectionMode = value ? CollisionDetectionMode.Continuous : CollisionDetectionMode.Discrete;
            }
        }
    }
}
