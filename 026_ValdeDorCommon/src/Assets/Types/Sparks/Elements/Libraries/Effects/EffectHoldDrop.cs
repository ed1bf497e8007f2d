/*
 * Attaches this spark's actor to the loaded player's head or one hand, or lets it go, according to
 * the Action input, then fires output 0. Holding drives a ParentConstraint on the actor through
 * one source that this effect adds once and then updates. The actor's colliders are turned off
 * while it is held. Dropping deactivates the constraint and turns the colliders back on. The
 * source stays in the constraint after a drop, so the next hold reuses its index.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    [Guid("77ae495b-e097-44e7-8bd9-5c6b0317ca43")]
    [DisplayName("Hold and Drop")]
    public class EffectHoldDrop : Effect {
        private readonly Collider[] _colliders;
        private readonly ParentConstraint _constraint;
        /// <summary>
        /// Index of this effect's source in the constraint; -1 until the first hold adds it.
        /// </summary>
        private int _sourceIndex = -1;

        public EffectHoldDrop(Spark spark) : base(spark, 1, new Param<ActionType>("Action"),
            new Param<AttachType>("Attach to")) {
            // The collider list is taken once at construction, so colliders added to the actor
            // later are not toggled.
            _colliders = spark.Actor.GetCandidateComponentsInChildren<Collider>();
            _constraint = spark.Actor.GetOrAddComponent<ParentConstraint>();
        }

        protected override void OnEffect(Param[] @params, ISpark invoker) {
            var action = @params[0].GetValue<ActionType>();
            switch (action)
            {
                case ActionType.Drop:
                    Drop();
                    break;

                case ActionType.Hold:
                    Hold(@params[1].GetValue<AttachType>());
                    break;
            }

            InvokeOutput(invoker, 0);
        }

        private void Drop() {
            _constraint.constraintActive = false;
            foreach (var col in _colliders)
            {
                col.enabled = true;
            }
        }

        private void Hold(AttachType attach) {
            ConstraintSource constraintSource = new();

            switch (attach)
            {
                case AttachType.Head:
                    constraintSource.sourceTransform = Singleton<AssetCache>.Instance.LoadedPlayer.TransformHead;
                    break;

                case AttachType.Left_Hand:
                    constraintSource.sourceTransform = Singleton<AssetCache>.Instance.LoadedPlayer.TransformHandLeft;
                    break;
                case AttachType.Right_Hand:
                    constraintSource.sourceTransform = Singleton<AssetCache>.Instance.LoadedPlayer.TransformHandRight;
                    break;
            }

            // The first hold adds this effect's source at full weight; later holds replace it.
            constraintSource.weight = 1;
            if (_sourceIndex < 0)
            {
                _sourceIndex = _constraint.AddSource(constraintSource);
            }
            else
            {
                _constraint.SetSource(_sourceIndex, constraintSource);
            }
            _constraint.constraintActive = true;

            // While the actor is held, its disabled colliders take no part in physics or raycasts.
            foreach (var col in _colliders) {
                col.enabled = false;
            }
        }

        private enum ActionType {
            Hold,
            Drop
        }

        private enum AttachType {
            Head,
            Left_Hand,
            Right_Hand
        }
    }
}
