using System;

namespace ValdeDor.Builder.Panels.StepManager
{
    /// <summary>
    /// Tracks the runtime's notion of the "active" step definition. This is purely a helper surface; it does not
    /// interact with the UI and agents should feel free to call it from arbitrary locations as needed.
    /// </summary>
    public static class StepPlanRuntimeState
    {
        /// <summary>Raised whenever the active step changes. Subscribers receive both the ID and resolved instance.</summary>
        public static event Action<Guid, StepDefinition> OnActiveStepChanged;

        /// <summary>Currently active step identifier within the loaded chapter, if any.</summary>
        public static Guid ActiveStepId { get; private set; } = Guid.Empty;

        /// <summary>Resolved active step definition from the current branch.</summary>
        public static StepDefinition ActiveStep { get; private set; }

        /// <summary>True when a step is currently active.</summary>
        public static bool HasActiveStep => ActiveStepId != Guid.Empty;

        /// <summary>
        /// Always raises the event, even when the same step is set again; a null step clears the
        /// id.
        /// </summary>
        public static void SetActiveStep(StepDefinition step)
        {
            ActiveStepId = step != null ? step.StepId : Guid.Empty;
            ActiveStep = step;
            OnActiveStepChanged?.Invoke(ActiveStepId, ActiveStep);
        }

        /// <summary>
        /// Raises the event only when something was actually active.
        /// </summary>
        public static void ClearActiveStep()
        {
            if (ActiveStepId == Guid.Empty && ActiveStep == null)
            {
                return;
            }
            
            ActiveStepId = Guid.Empty;
            ActiveStep = null;
            OnActiveStepChanged?.Invoke(ActiveStepId, ActiveStep);
        }
    }
}
