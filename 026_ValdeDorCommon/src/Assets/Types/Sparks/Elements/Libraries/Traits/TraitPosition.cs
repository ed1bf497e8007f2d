/*
 * Exposes the actor's ground-plane position as a Vector2: x maps to world x and y maps to world z,
 * while height is left untouched.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.Serialization;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitPosition: Trait<Vector2>
    {
        public Action OnChanged;
        
        protected GameObject Actor;
        
        public TraitPosition(Spark spark) : base("Position", new Vector2())
        {
            Actor = spark.Actor;
        }

        public override Guid Guid { get; } = new ("308d6256-e78a-49d7-a493-572be1bcda15");

        protected override Vector2 OnGet()
        {
            var position = Actor.transform.position;
            return new Vector2(position.x, position.z);
        }

        /// <summary>
        /// Only x and z are replaced. With the actor at (3, 5, 7), setting (1, 2) moves it to (1,
        /// 5, 2), and then OnChanged listeners are told.
        /// </summary>
        protected override void OnSet(Vector2 value)
        {
            var position = Actor.transform.position;
            position.x = value.x;
            position.z = value.y;
            Actor.transform.position = position;
            
            OnChanged?.Invoke();
        }
    }
}
