/*
 * Feeds the step editor the steps of the current plan and the chapter objects that conditions can
 * select, and raises events when any of these may have changed. Observing a chapter subscribes to
 * its Sparks collection and to PropertyChanged on each spark. The observed sparks are tracked in a
 * set, so each one is hooked once and can be unhooked. Object options are built at call time from
 * AssetCache's selected chapter, whichever chapter is being observed. OptionsChanged fires for
 * plan, chapter, collection and instance-name changes; ObjectCollectionChanged fires for chapter
 * and collection changes only.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Runtime.Steps;

namespace ValdeDor.Builder.Panels.StepManager
{
    internal sealed class StepPlanOptionSource : IStepOptionSource, IDisposable
    {
        private StepPlan _plan;
        private readonly HashSet<Spark> _observedSparks = new HashSet<Spark>();
        private Chapter _observedChapter;

        public event Action OptionsChanged;
        public event Action ObjectCollectionChanged;

        /// <summary>
        /// A plan with no step list yields an empty sequence.
        /// </summary>
        public IEnumerable<StepDefinition> Steps =>
            (IEnumerable<StepDefinition>)_plan.Steps ?? Array.Empty<StepDefinition>();

        public void Dispose()
        {
            // Unhooks the chapter and spark handlers and clears the OptionsChanged subscribers.
            UnsubscribeObservedChapter();
            OptionsChanged = null;
        }

        public void SetPlan(StepPlan plan)
        {
            _plan = plan;
            OptionsChanged?.Invoke();
        }

        public void NotifyOptionsChanged()
        {
            OptionsChanged?.Invoke(); // notify all listeners that options changed
        }

        public void ObserveChapter(Chapter chapter)
        {
            // Passing the same chapter reference again does nothing and raises no events. Passing
            // null stops observing but still raises both events.
            if (ReferenceEquals(_observedChapter, chapter))
            {
                return;
            }

            UnsubscribeObservedChapter();
            _observedChapter = chapter;
            SubscribeObservedChapter();
            OptionsChanged?.Invoke();
            ObjectCollectionChanged?.Invoke();
        }

        public IEnumerable<StepObjectOption> GetObjectOptions(
            RefTypes refType,
            ConditionTypes conditionType)
        {
            AssetCache assetCache = Singleton<AssetCache>.Instance;
            if (assetCache == null)
            {
                return Array.Empty<StepObjectOption>();
            }

            Chapter selectedChapter = assetCache.SelectedChapter;
            if (selectedChapter == null || !selectedChapter.IsValid || selectedChapter.Sparks == null)
            {
                return Array.Empty<StepObjectOption>();
            }

            IEnumerable<Spark> chapterSparks = GetConditionFilteredSparks(selectedChapter.Sparks, conditionType);

            // Any ref type other than Instance lists sparks by asset Guid; Instance lists them by
            // instance Guid.
            if (refType != RefTypes.Instance)
            {
                return GetSparkGuidOptions(chapterSparks);
            }

            return GetInstanceOptions(chapterSparks);

            // Local function to get options for GUIDs
            IEnumerable<StepObjectOption> GetSparkGuidOptions(IEnumerable<Spark> sparks)
            {
                List<StepObjectOption> options = new List<StepObjectOption>();
                HashSet<Guid> seen = new HashSet<Guid>();

                foreach (Spark spark in sparks)
                {
                    Guid sparkGuid = spark.Guid;
                    // Sparks that share an asset Guid are listed once, carrying the first such
                    // spark's GuidInstance.
                    if (!seen.Add(sparkGuid))
                    {
                        continue;
                    }

                    // Falls back to the Guid text when the file name is blank.
                    string label = string.IsNullOrWhiteSpace(spark.NameFile) ? sparkGuid.ToString() : spark.NameFile;
                    options.Add(new StepObjectOption(label, sparkGuid.ToString(), sparkGuid, spark.GuidInstance, spark.GetType(), spark));
                }

                return options;
            }

            // Local function to get options for Instances
            IEnumerable<StepObjectOption> GetInstanceOptions(IEnumerable<Spark> sparks)
            {
                List<StepObjectOption> options = new List<StepObjectOption>();

                // Instances are not deduplicated: every spark gives an option, labelled with its
                // instance name or, if that is blank, its instance Guid.
                foreach (Spark spark in sparks)
                {
                    Guid instanceGuid = spark.GuidInstance;
                    string label = string.IsNullOrWhiteSpace(spark.NameInstance) ? instanceGuid.ToString() : spark.NameInstance;

                    options.Add(new StepObjectOption(label, instanceGuid.ToString(), spark.Guid, instanceGuid, spark.GetType(), spark));
                }

                return options;
            }

            IEnumerable<Spark> GetConditionFilteredSparks(IEnumerable<Spark> chapterSparks, ConditionTypes selectedConditionType)
            {
                if (chapterSparks == null)
                {
                    return Array.Empty<Spark>();
                }

                if (selectedConditionType == ConditionTypes.StateEquals) // Only state machines that have states have this condition as an option, so that is the only thing we want to display and allow selection of
                {
                    return chapterSparks
                        .Where(spark => spark is StateMachine || spark is StateMachineNamed);
                }

                // For every other condition type only Entity sparks are offered; Cast brings them
                // back to Spark for the shared return type.
                return chapterSparks.OfType<Entity>().Cast<Spark>();
            }
        }

        private void SubscribeObservedChapter()
        {
            if (_observedChapter == null || _observedChapter.Sparks == null)
            {
                return;
            }

            _observedChapter.Sparks.CollectionChanged += HandleObservedSparksCollectionChanged;
            foreach (Spark spark in _observedChapter.Sparks)
            {
                SubscribeObservedSpark(spark);
            }
        }

        private void UnsubscribeObservedChapter()
        {
            if (_observedChapter != null && _observedChapter.Sparks != null)
            {
                _observedChapter.Sparks.CollectionChanged -= HandleObservedSparksCollectionChanged;
            }

            // The set is copied first because UnsubscribeObservedSpark removes from it, and
            // changing a HashSet while enumerating it would throw.
            foreach (Spark spark in _observedSparks.ToArray())
            {
                UnsubscribeObservedSpark(spark);
            }

            _observedSparks.Clear();
            _observedChapter = null;
        }

        private void SubscribeObservedSpark(Spark spark)
        {
            // Add returns false for a spark already tracked, which stops a second handler from
            // being attached.
            if (spark == null || !_observedSparks.Add(spark))
            {
                return;
            }

            spark.PropertyChanged += HandleObservedSparkPropertyChanged;
        }

        private void UnsubscribeObservedSpark(Spark spark)
        {
            // Unhooks only sparks that are tracked, so a spark isn't unhooked twice.
            if (spark == null || !_observedSparks.Remove(spark))
            {
                return;
            }

            spark.PropertyChanged -= HandleObservedSparkPropertyChanged;
        }

        private void HandleObservedSparksCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args != null)
            {
                // Removals are handled before additions, so a Replace or Move that carries the
                // same spark in both lists leaves it subscribed.
                if (args.OldItems != null)
                {
                    foreach (object item in args.OldItems)
                    {
                        if (item is Spark spark)
                        {
                            UnsubscribeObservedSpark(spark);
                        }
                    }
                }

                if (args.NewItems != null)
                {
                    foreach (object item in args.NewItems)
                    {
                        if (item is Spark spark)
                        {
                            SubscribeObservedSpark(spark);
                        }
                    }
                }

                // A Reset carries no item lists, so every tracked spark is dropped and the current
                // contents of the collection are hooked again.
                if (args.Action == NotifyCollectionChangedAction.Reset)
                {
                    foreach (Spark spark in _observedSparks.ToArray())
                    {
                        UnsubscribeObservedSpark(spark);
                    }

                    if (_observedChapter is { Sparks: not null })
                    {
                        foreach (Spark spark in _observedChapter.Sparks)
                        {
                            SubscribeObservedSpark(spark);
                        }
                    }
                }
            }

            // Both events are raised for every collection change, even when args is null.
            OptionsChanged?.Invoke();
            ObjectCollectionChanged?.Invoke();
        }

        private void HandleObservedSparkPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            // Only instance-name changes matter, because they alter instance labels.
            // ObjectCollectionChanged is not raised for them.
            if (args.PropertyName != nameof(Spark.NameInstance))
            {
                return;
            }

            OptionsChanged?.Invoke();
        }
    }
}
