/*
 * Holds a step runner's status: whether it is running, whether it is transitioning, and which step
 * is active, where Guid.Empty means none. Setters are internal, so outside code can only read it.
 */
using System;

namespace ValdeDor.Common.Runtime.Steps
{
    /// <summary>
    /// Tracks the currently active step instance.
    /// </summary>
    public sealed class StepRunnerState
    {
        public bool IsRunning { get; internal set; }

        public bool IsTransitioning { get; internal set; }

        public Guid ActiveStepId { get; internal set; }

        public bool HasActiveStep => ActiveStepId != Guid.Empty;

        internal void Reset()
        {
            ActiveStepId = Guid.Empty;
            IsRunning = false;
            IsTransitioning = false;
        }
    }
}
