/*
 * Stores a sort order for a spark whose actor has a RectTransform and maps it to the actor's
 * sibling index. While a chapter is loading, sets only record the value. Registered traits wait in
 * a static list, and when the chapter change completes, InitializeToSavedValue applies their
 * recorded indices and empties the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits {
    public class TraitCanvasSorting : Trait<int> {
        private readonly Spark _spark;

        public TraitCanvasSorting(Spark spark, int initialValue = 0) : base("Sort Order", initialValue) {
            _spark = spark;
            // Actors without a RectTransform are not registered, so for them the value is only
            // stored.
            if (!HasLiveActor || _spark.Actor.transform is not RectTransform) {
                LogUtility.LogWarning("[Canvas Sorting Trait] Sparks that have actors that are not Rect Transforms cannot use Canvas Sorting.");
                return;
            }

            _traits.Add(this);

            // Will re-order siblings once chapter initialization is complete.
            AssetCache.Instance.OnSelectedChapterChangeDone -= InitializeToSavedValue;
            AssetCache.Instance.OnSelectedChapterChangeDone += InitializeToSavedValue;
        }

        public override void Destroy() {
            _traits.Remove(this);
            base.Destroy();
        }

        private bool HasLiveActor => _spark?.Actor != null;

        public override Guid Guid => new("55AFBC47-A949-4E9B-8A24-980918C1BF7A");

        /// <summary>
        /// Reads the live sibling index, so the result reflects any reordering done elsewhere.
        /// </summary>
        protected override int OnGet() {
            if (!HasLiveActor) {
                return _value;
            }
            return _spark.Actor.transform.GetSiblingIndex();
        }

        protected override void OnSet(int value) {
            _value = value;
            if (AssetCache.Instance.IsLoadingChapter) {
                return;
            }
            SetSiblingIndex(value);
        }

        private void SetSiblingIndex(int value) {
            if (!HasLiveActor) {
                return;
            }

            _spark.Actor.transform.SetSiblingIndex(value);
        }

        private static List<TraitCanvasSorting> _traits = new List<TraitCanvasSorting>();

        /// <summary>
        /// Entries that are null or lack an actor are dropped, and the rest are applied in
        /// ascending saved order. For example, saved values 2, 0, 1 are set as 0, then 1, then 2.
        /// The list is then cleared, so each trait is applied once per registration.
        /// </summary>
        public static void InitializeToSavedValue(System.Object? sender = null, Chapter? chapter = null) {
            _traits.RemoveAll(trait => trait == null || !trait.HasLiveActor);
            foreach (var trait in _traits.OrderBy(y => y._value)) {
                trait.SetSiblingIndex(trait._value);
            }
            _traits.Clear();
        }
    }
}
