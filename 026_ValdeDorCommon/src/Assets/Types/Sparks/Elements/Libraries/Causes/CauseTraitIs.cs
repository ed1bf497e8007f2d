/*
 * Fires output 0 each time a configured trait condition changes from unmet to met. UtilTraitParam
 * reads the Trait, Condition and value parameters and evaluates the condition. An Update callback
 * registered with Lifecycle compares the result with the previous frame's result. Destroy
 * unregisters the callback and destroys the helper.
 */
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Utilities;
using System;
using UnityEngine;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Utilities;
using ValdeDor.Common.Assets.Types.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Causes
{
    [Guid("eccc70e1-ece6-482c-a8a6-261047c1a25f")]
    [DisplayName("Trait is...")]
    public class CauseTraitIs : Cause
    {
        private readonly UtilTraitParam _util;
        /// <summary>
        /// Result of the previous frame, used for edge detection. Example: results true, true,
        /// false, true fire on the first and fourth frames only.
        /// </summary>
        private bool _lastConditionMet;
        /// <summary>
        /// Makes Destroy safe to call more than once and stops an Update that is already queued.
        /// </summary>
        private bool _isDestroyed;

        public CauseTraitIs(Spark spark) : base(spark, 1,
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
            new Param<DynamicEnum>("Option", new DynamicEnum()))
        {
            _util = new UtilTraitParam(spark, GetParams(), this);
            Lifecycle.OnUpdate(Update);
        }

        public override void Destroy()
        {
            if (!_isDestroyed)
            {
                _isDestroyed = true;
                _lastConditionMet = false;
                Lifecycle.OnUpdateRemove(Update);
                _util.Destroy();
            }

            base.Destroy();
        }

        private void Update()
        {
            if (_isDestroyed)
            {
                return;
            }

            if (StateData.Instance.BehaviorsFrozen || AssetCache.Instance.IsLoadingChapter)
            {
                // Resetting to false means a condition that is still met after a freeze or chapter
                // load fires again on the next evaluated frame.
                _lastConditionMet = false;
                return;
            }

            var currentConditionMet = _util.IsConditionMet();
            if (currentConditionMet && !_lastConditionMet)
            {
                InvokeOutput(Spark, 0);
            }

            _lastConditionMet = currentConditionMet;
        }
    }
}
