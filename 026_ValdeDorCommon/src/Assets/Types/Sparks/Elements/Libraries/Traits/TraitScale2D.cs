/*
 * Exposes the actor's local x and y scale as a Scale2 and leaves z alone. On entities it also
 * listens for transform updates and, while this trait is hidden, puts the whole local scale back
 * to (1, 1, 1).
 */
using System;
using ValdeDor.Common.Architecture.Components;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitScale2D : Trait<Scale2>
    {
        public Action OnChanged;

        private GameObject Actor;

        [NonSerialized]
        public bool shouldMaintainFixedRatio = true;
        
        public TraitScale2D(Spark spark) : base("Scale", new Scale2())
        {
            Actor = spark.Actor;
            if (spark is Entity entity)
            {
                entity.OnTransformUpdated += ConstrainScale;
            }
        }

        public override Guid Guid { get; } = new("9929a0a0-c84e-40d5-8f47-2773fd4aae2b");

        protected override Scale2 OnGet()
        {
            var scale = Actor.transform.localScale;
            // The Vector2 is converted to the Scale2 return type.
            return new Vector2(scale.x, scale.y);
        }

        protected override void OnSet(Scale2 value)
        {
            // Starts from the current scale so z is kept: (2, 3, 4) set to (5, 6) becomes (5, 6,
            // 4).
            var scale = Actor.transform.localScale;
            scale.x = value.x;
            scale.y = value.y;
            Actor.transform.localScale = scale;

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
            // z is checked too, so a hidden actor with a z of 4 is reset on that axis as well. The
            // tolerance check stops the transform from being rewritten on every update.
            if (!Mathf.Approximately(scale.x, 1) || !Mathf.Approximately(scale.y, 1) || !Mathf.Approximately(scale.z, 1))
            {
                Actor.transform.localScale = Vector3.one;
            }
        }
    }
}
