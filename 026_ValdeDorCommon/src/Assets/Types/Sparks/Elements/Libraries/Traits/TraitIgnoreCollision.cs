/*
 * Makes a spark's colliders ignore collisions with another spark's colliders, the target being
 * held as a SparkPtr. A set first ends ignoring against the previous target, then starts it
 * against the new one. While the spark is still being prepared, the value is stored and applied
 * once the spark is published. If the target isn't loaded while a chapter is loading, the change
 * waits until the chapter change is done.
 */
using System;
using System.Linq;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitIgnoreCollision : Common.Trait<SparkPtr>
    {
        private readonly Spark _spark;
        /// <summary>
        /// True while a publish callback is queued, so several sets during preparation queue only
        /// one callback, which applies whichever value was stored last.
        /// </summary>
        private bool _publicationPending;

        public override Guid Guid { get; } = new Guid("c6a00101-821b-4491-b644-17a7d59ce8e6");

        public TraitIgnoreCollision(Spark spark, string label = "Ignore Collisions", SparkPtr initialValue = default) : base(label, initialValue)
        {
            _spark = spark;
        }
        
        protected override SparkPtr OnGet()
        {
            return _value;
        }

        protected override void OnSet(SparkPtr value)
        {
            if (_spark != null)
            {
                DeferredActivation prepDeferred = _spark.PreparationActivation;
                if (prepDeferred is { IsCompleted: false })
                {
                    _value = value;
                    if (!_publicationPending)
                    {
                        _publicationPending = true;
                        _spark.WhenPublished(() =>
                        {
                            _publicationPending = false;
                            OnSet(_value);
                        });
                    }

                    return;
                }
            }

            // An empty Guid means no target and goes straight on. A Guid with no loaded spark
            // either waits for the chapter load or, when no chapter is loading, is dropped without
            // changing _value.
            if (value.Guid != default(Guid) &&
                Singleton<AssetCache>.Instance.LoadedSparks.All(x => x.GuidInstance != value.Guid))
            {
                if (Singleton<AssetCache>.Instance.IsLoadingChapter)
                {
                    Debug.LogWarning(
                        $"Failed to find spark {value.Guid} while chapter is loading. Waiting for chapter to finish loading.");
                    Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone += OnSelectedChapterChangeDone;

                    // A local function so it can unsubscribe itself after use; it captures the
                    // requested value.
                    void OnSelectedChapterChangeDone(object sender, Chapter chapter)
                    {
                        var newValueSpark =
                            Singleton<AssetCache>.Instance.LoadedSparks.FirstOrDefault(x => x.GuidInstance == value.Guid);
                        if (newValueSpark == null)
                        {
                            Debug.LogError(
                                $"Failed to find spark {value.Guid} after chapter finished loading.");
                            return;
                        }

                        Debug.Log($"Spark {newValueSpark.NameInstance} found");
                        // The found target is applied and stored into _value.
                        SetIgnore((Spark)_value, false);
                        SetIgnore((Spark)value, true);
                        _value = value;
                        Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -=
                            OnSelectedChapterChangeDone;
                    }
                }

                return;
            }

            SetIgnore((Spark)_value, false);
            SetIgnore((Spark)value, true);

            _value = value;
        }

        private void SetIgnore(Spark target, bool value)
        {
            // Nothing happens without this spark's actor, and a null target means there is nothing
            // to ignore.
            if (_spark == null || !_spark.Actor)
            {
                return;
            }

            if (target == null)
            {
                return;
            }
                
            if (!target.Actor)
            {
                LogUtility.LogError("The target spark has no actor.");
                return;
            }
                
            // Every pair is passed to Physics.IgnoreCollision, so 3 own colliders and 4 target
            // colliders make 12 calls.
            var targetColliders = target.Actor.GetCandidateComponentsInChildren<Collider>();
            var sparkColliders = _spark.Actor.GetCandidateComponentsInChildren<Collider>();
            foreach (var sparkCollider in sparkColliders)
            {
                foreach (var targetCollider in targetColliders)
                {
                    Physics.IgnoreCollision(sparkCollider, targetCollider, value);
                }
            }
        }
    }
}
