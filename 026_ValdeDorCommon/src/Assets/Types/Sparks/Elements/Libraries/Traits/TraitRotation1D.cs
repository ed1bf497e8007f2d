/*
 * A single-angle rotation trait: symbols turn about their local z axis and every other spark turns
 * about local y. For entities it also subscribes to transform updates and, while the trait is
 * visible, flattens the world x and z angles to zero so only the heading remains.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using UnityEngine;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Utilities;
using UnityEngine.Serialization;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitRotation1D: Trait<float>
    {
        public Action OnChanged;

        private GameObject Actor;

        private bool isSymbol;
        
        public TraitRotation1D(Spark spark) : base("Rotation", 0)
        {
            Actor = spark.Actor;
            isSymbol = spark is Symbol;
            if (spark is Entity entity)
            {
                entity.OnTransformUpdated += ConstrainRotation;
            }
        }

        public override Guid Guid { get; } = new ("7856d9e1-9fca-4458-b377-c8ef6192e985");

        protected override float OnGet()
        {
            // eulerAngles come back in Unity's 0 to 360 range, so a value set as -90 reads back as
            // 270.
            Vector3 rotation = Actor.transform.localRotation.eulerAngles;

            if (isSymbol)
            {
                return rotation.z;
            }
            return rotation.y;
        }

        protected override void OnSet(float value)
        {
            // Reads the current angles and replaces only one axis, so the other two axes keep
            // whatever values they had.
            var rotation = Actor.transform.localRotation.eulerAngles;

            if (isSymbol)
            {
                rotation.z = value;
            }
            else
            {
                rotation.y = value;
            }

            Actor.transform.localRotation = Quaternion.Euler(rotation);

            OnChanged?.Invoke();
        }

        private void ConstrainRotation(Spark _)
        {
            if (!Actor)
            {
                return;
            }

            //Played mode transforms should not be forced to zero
            if (!IsVisible)
            {
                return;
            }

            // The write is skipped when both angles are already near zero, which avoids changing
            // the transform on every update.
            var euler = Actor.transform.eulerAngles;
            if (!Mathf.Approximately(euler.x, 0) || !Mathf.Approximately(euler.z, 0))
            {
                euler.x = 0;
                euler.z = 0;
                Actor.transform.eulerAngles = euler;
            }
        }
    }
}
