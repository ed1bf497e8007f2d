/*
 * Exposes the height of a spark's actor as a float trait. Reading returns the actor transform's Y
 * position, and writing replaces only Y, keeping X and Z, then raises OnChanged. FormerLabels
 * reports the earlier label through IHaveFormerLabels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits {
    [CustomTooltip("The distance above the ground plane")]
    public class TraitAltitude : Trait<float>, IHaveFormerLabels {
        public const string LABEL = "Altitude (Z)";
        public const string FORMER_LABEL = "Altitude";
        public Action? OnChanged = null;
        private static readonly IReadOnlyList<string> FORMER_LABELS = new[] { FORMER_LABEL }.ToList().AsReadOnly();
        public IReadOnlyList<string> FormerLabels => FORMER_LABELS;

        private GameObject? Actor;

        public TraitAltitude(Spark spark) : base(LABEL) {
            // The actor is captured once here, and OnGet and OnSet both assume it is non-null.
            Actor = spark.Actor;
        }

        public override Guid Guid => new("c0c4a4de-7e95-4b9a-bcdc-21fc020f24cb");

        protected override float OnGet() {
            return Actor!.transform.position.y;
        }

        protected override void OnSet(float value) {
            var pos = Actor!.transform.position;
            // Transform.position returns a copy, so Y is changed on that copy and the whole vector
            // is written back.
            pos.y = value;
            Actor.transform.position = pos;

            OnChanged?.Invoke();
        }
    }
}
