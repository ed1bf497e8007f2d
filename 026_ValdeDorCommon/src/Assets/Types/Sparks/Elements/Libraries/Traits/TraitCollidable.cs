/*
 * Boolean trait that decides whether a spark's actor blocks movement by enabling or disabling its
 * solid colliders. The value reported is the stored one, and the trait is hidden when the spark
 * has no actor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits {
    public class TraitCollidable : Trait<bool>, IHaveFormerLabels {
        public const string LABEL = "Blocks Movement";
        public const string FORMER_LABEL = "Is Collidable";
        private static readonly IReadOnlyList<string> FORMER_LABELS = new[] { FORMER_LABEL }.ToList().AsReadOnly();
        public IReadOnlyList<string> FormerLabels => FORMER_LABELS;

        private readonly GameObject _actor;

        /// <summary>
        /// Defaults to true, meaning the actor blocks movement.
        /// </summary>
        public TraitCollidable(Spark spark) : base(LABEL, true) {
            _actor = spark.Actor;
            IsVisible = _actor != null;
        }

        public override Guid Guid => new("64d20ea9-85bd-4a92-8db1-98b600c57d55");

        protected override bool OnGet() {
            return _value;
        }

        protected override void OnSet(bool value) {
            // CharacterController and trigger colliders are left untouched, so only blocking
            // colliders follow the value.
            foreach (var collider in _actor.GetCandidateComponentsInChildren<Collider>()) {
                if (collider is CharacterController) {
                    continue;
                }
                if (collider.isTrigger) {
                    continue;
                }

                if (value) {
                    collider.enabled = true;
                } else {
                    collider.enabled = false;
                }
            }
            
            // NOTE: If this isn't here it may result in calls to Awake or Enable on
            // animators marked to play on awake/enable. This can cause an undesired flicker/jump
            // when the collider is disabled/enabled.
            _actor.SetActive(!_actor.activeSelf);
            // Toggling twice leaves activeSelf where it started, after one change and back.
            _actor.SetActive(!_actor.activeSelf);
        }
    }
}
