/*
 * Boolean trait that starts or stops the Animation components found under a spark's actor. It
 * starts false and hidden, and OnGet returns the stored value rather than reading the components.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits {
    public class TraitAnimation : Trait<bool> {
        private const bool initialValue = false;

        private readonly GameObject? actor;

        /// <summary>
        /// Queried anew on every access, so the loop in OnSet sees the components present at that
        /// moment. It is null only when there is no actor.
        /// </summary>
        private IEnumerable<Animation>? Animations => actor?.GetCandidateComponentsInChildren<Animation>();

        public TraitAnimation(Spark spark) : base("Do Animation", initialValue) {
            actor = spark.Actor;
            IsVisible = false;
            // Applying false at construction stops every animation found and clears its
            // playAutomatically flag.
            OnSet(initialValue);
        }

        public override Guid Guid => new("47dc9ec2-37a0-4524-9118-b2e66adfc13b");

        protected override bool OnGet() {
            return _value;
        }

        protected override void OnSet(bool value) {
            if (Animations == null) {
                return;
            }

            foreach (var animation in Animations) {
                animation.playAutomatically = value;
                if (value) {
                    // Skips an Animation that has no clip assigned.
                    var name = animation.clip?.name;
                    if (!string.IsNullOrEmpty(name)) {
                        animation.Play(name);
                    }
                }
                else {
                    animation.Stop();
                }
            }
        }
    }
}
