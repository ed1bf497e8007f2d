using System;

namespace ValdeDor.Common.Runtime.Steps {
    public sealed partial class StepRunner {
        /// <summary>
        /// Routes the behavior outputs queued while a step was being entered, once the transition
        /// has ended. An output whose context is no longer current (a later transition moved on) is
        /// dropped. A transition started by a routed output flushes again on its way out; that
        /// nested call returns at once and this loop carries on with whatever was queued for the
        /// new step.
        /// </summary>
        private void FlushDeferredOutputs() {
            if (_flushingDeferredOutputs) {
                return;
            }

            _flushingDeferredOutputs = true;
            try {
                while (_deferredOutputs.Count > 0 && !_state.IsTransitioning) {
                    var output = _deferredOutputs.Dequeue();
                    if (!IsCurrentContext(output.Context)) {
                        continue;
                    }

                    DispatchEdges(CurrentStep, StepPlanGraphEdgeSourceType.BehaviorOutput, output.BehaviorId, Guid.Empty, output.OutputIndex, output.Invoker, output.Context.StepEntryGeneration);
                }
            } finally {
                _flushingDeferredOutputs = false;
            }
        }
    }
}
