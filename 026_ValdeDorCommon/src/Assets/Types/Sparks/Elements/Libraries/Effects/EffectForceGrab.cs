/*
 * Makes the loaded player grab this spark's actor and blocks dropping it, but only when the spark
 * has a TraitGrabbable whose value is true. Output 0 fires in every case, including when there is
 * no transform.
 */
using System;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using UnityEngine;

// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects {
    [Guid("9b96ccf9-67a0-4ecf-b917-750a6b4087b8")]
    public class EffectForceGrab : Effect {
        public static Action<Spark> OnChange;
        
        private static Players.PlayerActions Actions => Singleton<AssetCache>.Instance.LoadedPlayer.Actions;

        private readonly Spark _spark;
        private readonly Transform _transform;

        public EffectForceGrab(Spark spark) : base(spark, 1) {
            _spark = spark;
            // Resolved once at construction; a missing spark or actor leaves it null, and OnEffect
            // then only logs an error.
            _transform = spark?.Actor ? spark.Actor.transform : null;
        }

        protected override void OnEffect(Param[] @params, ISpark invoker) {
            if (_transform != null) {
                var trait = _spark.GetTrait<TraitGrabbable>();
                if (trait is { Value: true }) {
                    // Dropping stays blocked until AllowDrop is set true again, for example by the
                    // force-drop effect.
                    Actions.AllowDrop = false;
                    if (!trait.IsGrabbed) {
                        Actions.ForceGrabOn(_transform);
                    }

                    // Checked again after the grab attempt, so listeners are told only when the
                    // actor really is grabbed.
                    if (trait is { Value: true, IsGrabbed: true}) {
                        OnChange?.Invoke(_spark);
                    }
                }
            } else {
                LogUtility.LogError("Target transform is null");
            }

            InvokeOutput(invoker, 0);
        }
    }
}
