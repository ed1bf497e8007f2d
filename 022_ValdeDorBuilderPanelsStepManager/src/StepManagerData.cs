/*
 * Keeps one step plan for the builder and tells listeners when it changes. The plan's steps
 * collection is watched, and the OnPlanStepsChanged event is raised with the current plan whenever
 * that collection changes and whenever ReplacePlan installs a new plan. Only the current plan's
 * collection is watched: the subscription moves when the plan is replaced and is removed on
 * dispose. Dispose also clears every listener.
 */
#nullable enable
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using ValdeDor.Common.Runtime.Steps;

namespace ValdeDor.Builder.Panels.StepManager
{
    /// <summary>
    /// Holds the runtime representation of a Step Manager plan for the active builder.
    /// </summary>
    public class StepManagerData : IDisposable
    {
        private StepPlan _stepPlan;
        private bool _disposedValue;

        public StepPlan StepPlan
        {
            get => _stepPlan;
        }

        public event Action<StepPlan>? OnPlanStepsChanged;

        public StepManagerData()
        {
            _stepPlan = GetBlankStepPlan();
            // The subscription belongs to this exact collection instance, so any code that swaps
            // the plan must move it, as ReplacePlan does.
            _stepPlan.Steps.CollectionChanged += HandlePlanStepsChanged;
            NotifyPlanStepsChanged();
        }

        /// <summary>
        /// Builds a new, separate plan on each call: id 0, the normalizer's default version, an
        /// empty observable steps list and empty metadata.
        /// </summary>
        public static StepPlan GetBlankStepPlan() => new StepPlan
        {
            PlanId = 0,
            Version = StepPlanNormalizer.DEFAULT_VERSION,
            Steps = new ObservableCollection<StepDefinition>(),
            Metadata = string.Empty
        };

        private void HandlePlanStepsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            NotifyPlanStepsChanged();
        }

        private void NotifyPlanStepsChanged()
        {
            OnPlanStepsChanged?.Invoke(_stepPlan);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // The null check keeps the unsubscribe from running against a plan that has no
                    // steps collection.
                    if (_stepPlan.Steps is not null)
                    {
                        _stepPlan.Steps.CollectionChanged -= HandlePlanStepsChanged;
                    }
                    _stepPlan = default;
                    OnPlanStepsChanged = null;
                }
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        internal void ReplacePlan(StepPlan plan)
        {
            // The old collection is detached first, so later edits to the previous plan's steps
            // stop raising events here.
            if (_stepPlan.Steps is not null)
            {
                _stepPlan.Steps.CollectionChanged -= HandlePlanStepsChanged;
            }

            // Null Steps or Metadata are replaced with empty values, so the subscription below
            // always has a collection to attach to.
            plan.Steps ??= new ObservableCollection<StepDefinition>();
            plan.Metadata ??= string.Empty;

            _stepPlan = plan;
            _stepPlan.Steps.CollectionChanged += HandlePlanStepsChanged;
            NotifyPlanStepsChanged();
        }
    }
}
