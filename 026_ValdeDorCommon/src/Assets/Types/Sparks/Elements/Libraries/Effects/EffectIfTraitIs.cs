/*
 * Implements a spark effect node with two outputs. On each invocation it asks its UtilTraitParam
 * helper whether the selected trait meets the condition, then routes the invoker to the true or
 * the false output. The helper is destroyed only once, and invocations after that are ignored.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    /// <summary>
    /// The effect counterpart of CauseTraitIs: when invoked it tests the chosen trait against the
    /// condition and fires output 0 when it holds, output 1 when it does not.
    /// </summary>
    [Guid("eccf56f1-62d0-4eac-8806-5e7161c2105f")]
    [DisplayName("If Trait is...")]
    public class EffectIfTraitIs : Effect
    {
        private const int TRUE_OUTPUT_INDEX = 0;
        private const int FALSE_OUTPUT_INDEX = 1;

        private readonly UtilTraitParam _util;
        private bool _isDestroyed;

        /// <summary>
        /// The parameters are the trait, the condition, one value slot per supported type and the
        /// helper's option list; the 2 matches the two output indexes.
        /// </summary>
        public EffectIfTraitIs(Spark spark) : base(spark, 2,
            new Param<DynamicEnum>("Trait", new DynamicEnum()),
            new Param<DynamicEnum>("Condition", new DynamicEnum()),
            new Param<int>("Val. Int"),
            new Param<bool>("Val. Bool"),
            new Param<float>("Val. Float"),
            new Param<string>("Val. String"),
            new Param<Vector2>("Val. Vec2"),
            new Param<Vector3>("Val. Vec3"),
            new Param<Vector4>("Val. Vec4"),
            new Param<Color32>("Val. Color"),
            new Param<DynamicEnum>(UtilTraitParam.OPTION_PARAM_LABEL, new DynamicEnum()))
        {
            _util = new UtilTraitParam(spark, GetParams(), this);

            SetTooltip(TRUE_OUTPUT_INDEX, "True");
            SetTooltip(FALSE_OUTPUT_INDEX, "False");
        }

        public override void Destroy()
        {
            // The flag makes the helper's teardown run only once even if Destroy is called again;
            // the base teardown still runs on every call.
            if (!_isDestroyed)
            {
                _isDestroyed = true;
                _util.Destroy();
            }

            base.Destroy();
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            if (_isDestroyed)
            {
                return;
            }

            InvokeOutput(invoker, _util.IsConditionMet() ? TRUE_OUTPUT_INDEX : FALSE_OUTPUT_INDEX);
        }
    }
}
