/*
 * A full 3D rotation trait that reads and writes the actor's world rotation as Euler angles. On
 * entities it hooks transform updates to ConstrainRotation, which checks this trait and the
 * spark's single-angle rotation trait before touching the local rotation.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitRotation3D : Trait<Vector3>
    {
        public Action OnChanged;

        private GameObject Actor;
        public TraitRotation3D(Spark spark) : base("Rotation", new Vector3())
        {
            Actor = spark.Actor;
            if (spark is Entity entity)
            {
                entity.OnTransformUpdated += ConstrainRotation;
            }
        }

        public override Guid Guid { get; } = new("ef7b34d6-3743-460b-b730-6f872f4738d4");

        protected override Vector3 OnGet()
        {
            // These are world-space angles in the 0 to 360 range, while the constraint below works
            // on localRotation.
            return Actor.transform.rotation.eulerAngles;
        }

        protected override void OnSet(Vector3 value)
        {
            // Unity's null check also catches an actor whose GameObject has been destroyed, and
            // then both the write and OnChanged are skipped.
            if (Actor == null)
            {
                return;
            }
            Actor.transform.rotation = Quaternion.Euler(value);
            OnChanged?.Invoke();
        }
        /// <summary>
        ///Reset Rotation to identity 
        ///while neither rotation trait is visible
        /// </summary>
        /// <param name="spark"></param>
        private void ConstrainRotation(Spark spark)
        {
            if (spark == null)
            {
                return;
            }
            if (!Actor)
            {
                return;
            }

            //Played mode transforms should not be forced to zero
            if (IsVisible)
            {
                return;
            }

            // A visible single-angle trait constrains the rotation itself, so identity is not
            // forced here.
            TraitRotation1D otherRotationTrait = spark.GetTrait<TraitRotation1D>();
            if (otherRotationTrait != null && otherRotationTrait.IsVisible)
            {
                return;
            }

            var rotation = Actor.transform.localRotation;
            var identity = Quaternion.identity;
            // Each component is compared with a tolerance so the transform is written only when it
            // has drifted from identity.
            if (!Mathf.Approximately(rotation.x, identity.x) || !Mathf.Approximately(rotation.y, identity.y) || !Mathf.Approximately(rotation.z, identity.z) || !Mathf.Approximately(rotation.w, identity.w))
            {
                Actor.transform.localRotation = identity;
            }
        }
    }
}
