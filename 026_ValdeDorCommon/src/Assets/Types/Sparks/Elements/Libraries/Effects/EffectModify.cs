/*
 * Sets a chosen trait of the spark to one of several typed value inputs, then fires output 0. The
 * Trait input picks the trait. UtilTraitParam, built over this effect's own parameters, resolves
 * the trait and the value input to use for it, and OnEffect writes that input's value into the
 * trait. When either lookup returns null, nothing is set and no output fires.
 */
using ValdeDor.Common.Architecture.Components;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    [Guid("796661e7-0423-4a2e-b129-2f418337ae40")]
    public class EffectModify : Effect
    {
        private readonly UtilTraitParam _util;
        /// <summary>
        /// Makes Destroy release the helper only once, and makes OnEffect do nothing after destroy.
        /// </summary>
        private bool _isDestroyed;

        public EffectModify(Spark spark) : base(spark, 1, new Param<DynamicEnum>("Trait"),
            new Param<int>("Val. Int"), new Param<bool>("Val. Bool"), new Param<float>("Val. Float"), new Param<string>("Val. String"),
            new Param<Vector2>("Val. Vec2"), new Param<Vector3>("Val. Vec3"), new Param<Scale3>("Val. Scale3", Scale3.one),
            new Param<Vector4>("Val. Vec4"), new Param<Color32>("Val. Color"))
        {
            _util = new UtilTraitParam(spark, GetParams(), null);
        }

        public override void Destroy() {
            if (!_isDestroyed) {
                _isDestroyed = true;
                _util.Destroy();
            }
            base.Destroy();
        }

        protected override void OnEffect(Param[] @params, ISpark invoker) {
            if (_isDestroyed) {
                return;
            }
            ITrait trait = _util.GetTrait();
            if (trait == null) {
                return;
            }
            var valueParam = _util.GetParam(trait);
            if (valueParam == null) {
                return;
            }
            trait.SetValue(valueParam.ValueObject);
            InvokeOutput(invoker, 0);
        }
    }
}
