/*
 * Maps the trait value straight onto the actor's local scale as a Scale3. On entities, transform
 * updates run ConstrainScale, which snaps the local scale back to (1, 1, 1) while the trait is
 * hidden.
 */
using System;
using ValdeDor.Common.Architecture.Components;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitScale3D: Trait<Scale3>
    {
        public Action OnChanged;

        private GameObject Actor;

        [NonSerialized]
        public bool shouldMaintainFixedRatio = true;
        
        public TraitScale3D(Spark spark) : base("Scale", new Scale3())
        {
            Actor = spark.Actor;
            if (spark is Entity entity)
            {
                entity.OnTransformUpdated += ConstrainScale;
            }
        }

        public override Guid Guid { get; } = new("6e8d7cd9-e88a-47d3-9cab-fccbc954dac4");

        protected override Scale3 OnGet()
        {
            // Scale3 and Vector3 convert in both directions here, so get and set are direct copies
            // of localScale.
            return Actor.transform.localScale;
        }

        protected override void OnSet(Scale3 value)
        {
            Actor.transform.localScale = value;
            OnChanged?.Invoke();
        }

        private void ConstrainScale(Spark a)
        {
            if (!Actor)
            {
                return;
            }
            //Played mode transforms should not be forced to zero
            if (IsVisible)
            {
                return;
            }
            var scale = Actor.transform.localScale;
            // Each axis is compared with a tolerance, so the reset is written only when some axis
            // has moved away from 1, not on every update.
            if (!Mathf.Approximately(scale.x, 1) || !Mathf.Approximately(scale.y, 1) || !Mathf.Approximately(scale.z, 1))
            {
                Actor.transform.localScale = Vector3.one;
            }
        }
    }
}
