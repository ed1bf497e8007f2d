using System;

namespace ValdeDor.Common.Runtime.Steps
{
    /// <summary>
    /// Runtime-only StepPlan session state. The book runtime may read or update it, but StepPlans
    /// remain the authored source of truth.
    /// </summary>
    public static class StepPlanRuntimeState
    {
        /// <summary>
        /// Guid.Empty means no step is active.
        /// </summary>
        public static Guid ActiveStepId { get; private set; } = Guid.Empty;
        public static StepDefinition ActiveStep { get; private set; }
        public static bool HasActiveStep => ActiveStepId != Guid.Empty;

        public static event Action<Guid, StepDefinition> OnActiveStepChanged;

        public static void SetActiveStep(StepDefinition step)
        {
            // A null step clears the state but still raises the event, unlike ClearActiveStep.
            ActiveStepId = step != null ? step.StepId : Guid.Empty;
            ActiveStep = step;
            OnActiveStepChanged?.Invoke(ActiveStepId, ActiveStep);
        }

        public static void ClearActiveStep()
        {
            // Skipped when already clear, so listeners hear no repeated clear.
            if (ActiveStepId == Guid.Empty && ActiveStep == null)
                return;

            ActiveStepId = Guid.Empty;
            ActiveStep = null;
            OnActiveStepChanged?.Invoke(ActiveStepId, ActiveStep);
        }

    }
}
