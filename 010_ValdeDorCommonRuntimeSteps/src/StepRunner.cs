/*
 * Runs a step plan as a state machine with one active step at a time, entering the first listed
 * step on Start and moving between steps through TryTransition. While running, it listens to the
 * static Cause output events and pairs each dispatch start with its invoke through a per-Cause
 * stack of captured execution contexts. Each context is stamped with the run id and the step entry
 * generation, so outputs raised under an earlier step or run are dropped. Accepted outputs are
 * matched against the active step's graph edges and routed either to an outcome, which triggers a
 * transition, or to an AllInputs node, which fires once all its ports are reached.
 * LegacyCompletionRuntime polls completion conditions every frame and feeds its outputs into the
 * same edge routing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Runtime.Steps {
    public sealed partial class StepRunner : IDisposable {
        private const string LOG_PREFIX = "[StepRunner]";

        /// <summary>
        /// Normalized in the constructor, so Steps is never null afterwards.
        /// </summary>
        private readonly StepPlan _stepPlan;
        /// <summary>
        /// Steps keyed by StepId; null steps and empty ids are left out, and for duplicate ids the
        /// later step wins.
        /// </summary>
        private readonly Dictionary<Guid, StepDefinition> _stepsById;
        private readonly StepRunnerState _state;
        private readonly LegacyCompletionRuntime _legacyCompletion;
        /// <summary>
        /// Contexts are pushed when a Cause starts dispatching an output and popped when it is
        /// invoked, so nested dispatches of the same Cause pair up in LIFO order.
        /// </summary>
        private readonly Dictionary<Cause, Stack<BehaviorExecutionContext>> _outputDispatchSteps;
        /// <summary>
        /// Port ids are shared across all AllInputs nodes of the active step; the set is cleared on
        /// every step entry and exit.
        /// </summary>
        private readonly HashSet<Guid> _reachedInputPorts;
        /// <summary>
        /// Lets each AllInputs node fire at most once per step entry.
        /// </summary>
        private readonly HashSet<Guid> _firedAllInputsNodes;
        /// <summary>
        /// Outputs raised by OnStepEntered handlers for the step being entered are held here until
        /// the transition ends.
        /// </summary>
        private readonly Queue<DeferredOutput> _deferredOutputs;
        /// <summary>
        /// A null filter accepts every edge.
        /// </summary>
        private readonly Func<StepDefinition, StepPlanGraphEdge, bool> _isSourceValid;
        /// <summary>
        /// Set only while OnStepEntered handlers run, and Guid.Empty otherwise.
        /// </summary>
        private Guid _enteringStepId;
        private Guid _runId;
        /// <summary>
        /// Incremented on each entry and not reset by Stop. Because it starts at 0, a context
        /// carrying 0 means no step was active when it was captured.
        /// </summary>
        private long _stepEntryGeneration;
        private long _enteringGeneration;
        private bool _flushingDeferredOutputs;
        private bool _disposedValue;

        public event Action<StepDefinition> OnStepEntered;

        public event Action<StepDefinition> OnStepExited;

        public StepRunnerState State => _state;
        /// <summary>
        /// Returns null when no step is active or the active id is missing from the lookup.
        /// </summary>
        public StepDefinition CurrentStep => _state.HasActiveStep && _stepsById.TryGetValue(_state.ActiveStepId, out var step) ? step : null;

        /// <summary>
        /// stepPlan must not be null, because NormalizePlan dereferences it.
        /// </summary>
        public StepRunner(
            StepPlan stepPlan,
            Func<StepDefinition, StepPlanGraphEdge, bool> isSourceValid = null) {
            _isSourceValid = isSourceValid;
            _stepPlan = NormalizePlan(stepPlan);
            _stepsById = BuildStepLookup(_stepPlan.Steps);
            _state = new StepRunnerState();
            _outputDispatchSteps = new Dictionary<Cause, Stack<BehaviorExecutionContext>>();
            _reachedInputPorts = new HashSet<Guid>();
            _firedAllInputsNodes = new HashSet<Guid>();
            _deferredOutputs = new Queue<DeferredOutput>();
            // Legacy completion outputs come back through DispatchLegacyOutput, so they share the
            // edge routing used for behavior outputs.
            _legacyCompletion = new LegacyCompletionRuntime(DispatchLegacyOutput);
        }

        /// <summary>
        /// A second call while running does nothing. With an empty plan the runner stays running
        /// but has no active step.
        /// </summary>
        public void Start() {
            if (_state.IsRunning) {
                return;
            }

            _state.IsRunning = true;
            _runId = Guid.NewGuid();
            Cause.OutputDispatchStarted += HandleOutputDispatchStarted;
            Cause.OutputInvoked += HandleOutputInvoked;
            // The resolver is keyed by this run's id, which is what lets IsCurrentContext reject
            // contexts from other runs.
            BehaviorExecutionSession.SetContextResolver(_runId, CaptureExecutionContext);
            // The legacy runtime must be started before the first step is entered, or PrepareStep
            // would skip it.
            _legacyCompletion.Start();
            var initialStep = ResolveInitialStep();
            if (initialStep == null) {
                return;
            }

            // Marking the start as a transition makes outputs raised during OnStepEntered go to
            // the deferred queue instead of routing mid-entry.
            _state.IsTransitioning = true;
            try {
                EnterStep(initialStep);
            } finally {
                _state.IsTransitioning = false;
                FlushDeferredOutputs();
            }
        }

        public void Stop() {
            if (!_state.IsRunning) {
                return;
            }

            // The runner unsubscribes before OnStepExited runs, so outputs raised by exit handlers
            // never reach it.
            Cause.OutputDispatchStarted -= HandleOutputDispatchStarted;
            Cause.OutputInvoked -= HandleOutputInvoked;
            BehaviorExecutionSession.ClearContextResolver(_runId);
            // All cleanup runs in finally, so the runner stops fully even if an exit handler
            // throws.
            try {
                var currentStep = CurrentStep;
                if (currentStep != null) {
                    OnStepExited?.Invoke(currentStep);
                }
            } finally {
                _legacyCompletion.Stop();
                _outputDispatchSteps.Clear();
                _reachedInputPorts.Clear();
                _firedAllInputsNodes.Clear();
                _deferredOutputs.Clear();
                _enteringStepId = Guid.Empty;
                _enteringGeneration = 0;
                _runId = Guid.Empty;
                _state.Reset();
            }
        }

        /// <summary>
        /// Returns false when not running, when the id is empty, unknown or already active, or when
        /// another transition is in progress. The last case means routing triggered from
        /// OnStepEntered or OnStepExited handlers cannot start a nested transition.
        /// </summary>
        public bool TryTransition(Guid nextStepId) {
            if (!_state.IsRunning) {
                return false;
            }

            if (nextStepId == Guid.Empty) {
                return false;
            }

            if (!_stepsById.TryGetValue(nextStepId, out var nextStep)) {
                return false;
            }

            if (_state.ActiveStepId == nextStepId) {
                return false;
            }

            if (_state.IsTransitioning) {
                return false;
            }

            _state.IsTransitioning = true;
            // If an exit or entry handler throws, the exception propagates, but the flag is still
            // cleared and deferred outputs are still flushed.
            try {
                ExitCurrentStep();
                EnterStep(nextStep);
                return true;
            } finally {
                _state.IsTransitioning = false;
                FlushDeferredOutputs();
            }
        }

        /// <summary>
        /// Capturing the context when dispatch starts ties the output to the step that was active
        /// then, not the one active when the invoke arrives.
        /// </summary>
        private void HandleOutputDispatchStarted(Cause cause, int outputIndex, ISpark invoker) {
            if (!_outputDispatchSteps.TryGetValue(cause, out var contexts)) {
                contexts = new Stack<BehaviorExecutionContext>();
                _outputDispatchSteps.Add(cause, contexts);
            }

            contexts.Push(BehaviorExecutionSession.CaptureContext());
        }

        /// <summary>
        /// The popped context is matched to this invoke. Empty stacks are removed so the dictionary
        /// does not keep one entry per Cause ever seen.
        /// </summary>
        private void HandleOutputInvoked(Cause cause, int outputIndex, ISpark invoker) {
            if (!_outputDispatchSteps.TryGetValue(cause, out var contexts) || contexts.Count == 0) {
                return;
            }

            var context = contexts.Pop();
            if (contexts.Count == 0) {
                _outputDispatchSteps.Remove(cause);
            }

            if (!IsCurrentContext(context) || cause == null) {
                return;
            }

            // During a transition, an output is kept only if it was raised for the step now being
            // entered, inside its OnStepEntered handlers. Outputs raised while the old step's
            // OnStepExited runs fail this test and are discarded.
            if (_state.IsTransitioning) {
                if (_enteringStepId == _state.ActiveStepId && _enteringGeneration == context.StepEntryGeneration) {
                    // The Cause is cast to Behavior so its GuidInstance can serve as the source id
                    // that edges are matched against.
                    _deferredOutputs.Enqueue(new DeferredOutput(context, ((Behavior)cause).GuidInstance, outputIndex, invoker));
                }

                return;
            }

            DispatchEdges(CurrentStep, StepPlanGraphEdgeSourceType.BehaviorOutput, ((Behavior)cause).GuidInstance, Guid.Empty, outputIndex, invoker, context.StepEntryGeneration);
        }

        /// <summary>
        /// Outside a running, active step the generation is 0, which IsCurrentContext always
        /// rejects.
        /// </summary>
        private BehaviorExecutionContext CaptureExecutionContext() {
            return new BehaviorExecutionContext(_runId, _state.IsRunning && _state.HasActiveStep ? _stepEntryGeneration : 0);
        }

        private bool IsCurrentContext(BehaviorExecutionContext context) {
            return _state.IsRunning &&
                context.RunId == _runId &&
                context.StepEntryGeneration != 0 &&
                context.StepEntryGeneration == _stepEntryGeneration;
        }

        /// <summary>
        /// Legacy outputs arriving during a transition are dropped rather than deferred, because
        /// the legacy runtime polls again on the next frame.
        /// </summary>
        private void DispatchLegacyOutput(Guid nodeId, int outputIndex) {
            if (!_state.IsRunning || _state.IsTransitioning) {
                return;
            }

            DispatchEdges(CurrentStep, StepPlanGraphEdgeSourceType.LegacyCompletionOutput, Guid.Empty, nodeId, outputIndex, null, _stepEntryGeneration);
        }

        /// <summary>
        /// An edge matches on source type and output index, plus behavior guid for behavior outputs
        /// or node id for every other source type. Only the first edge whose routing returns true
        /// is acted on. For example, if behavior X's output 1 has edges to outcomes A and B, only
        /// the earlier edge in the list is taken.
        /// </summary>
        private bool DispatchEdges(
            StepDefinition step,
            StepPlanGraphEdgeSourceType sourceType,
            Guid behaviorId,
            Guid nodeId,
            int outputIndex,
            ISpark invoker,
            long generation) {
            if (step?.GraphEdges == null) return false;
            if (generation != _stepEntryGeneration || step.StepId != _state.ActiveStepId) return false;
            for (var i = 0; i < step.GraphEdges.Count; i++) {
                var edge = step.GraphEdges[i];
                if (edge == null ||
                    edge.SourceType != sourceType ||
                    edge.SourceOutputIndex != outputIndex ||
                    (sourceType == StepPlanGraphEdgeSourceType.BehaviorOutput &&
                    edge.SourceBehaviorGuidInstance != behaviorId) ||
                    (sourceType != StepPlanGraphEdgeSourceType.BehaviorOutput && edge.SourceNodeId != nodeId)) continue;
                if (_isSourceValid != null && !_isSourceValid(step, edge)) continue;
                // Rechecked before each route, because the validity callback or an earlier routing
                // can run arbitrary code that changes the active step.
                if (generation != _stepEntryGeneration || step.StepId != _state.ActiveStepId || _state.IsTransitioning) return false;
                if (RouteEdge(step, edge, invoker, generation)) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the output has been consumed. Outcome edges always count as consumed,
        /// even when the outcome is missing, has no destination or the transition is refused.
        /// </summary>
        private bool RouteEdge(StepDefinition step, StepPlanGraphEdge edge, ISpark invoker, long generation) {
            if (edge.TargetType == StepPlanGraphEdgeTargetType.Outcome) {
                if (step.Outcomes == null) return true;
                for (var i = 0; i < step.Outcomes.Count; i++) {
                    var o = step.Outcomes[i];
                    if (o == null || o.OutcomeId != edge.TargetOutcomeId) continue;
                    if (o.NextStepId == Guid.Empty) {
                        Debug.LogWarning($"Outcome '{o.Label}' has no destination. Step {step.StepId} remains active.");
                        return true;
                    }

                    // The result is ignored. If the transition is refused, the current step stays
                    // active while the edge still counts as handled.
                    TryTransition(o.NextStepId);
                    return true;
                }

                return true;
            }

            // Example: an AllInputs node with ports P1 and P2 receives an edge to P1, so the
            // reached set is {P1}. P2 is still missing, so this returns false. A later edge to P2
            // completes the set, marks the node fired and dispatches the node's output 0 edges
            // recursively under the same generation.
            if (edge.TargetType != StepPlanGraphEdgeTargetType.AllInputsInput || step.GraphNodes == null) return false;
            for (var i = 0; i < step.GraphNodes.Count; i++) {
                var n = step.GraphNodes[i];
                if (n == null || n.NodeId != edge.TargetNodeId || n.Type != StepPlanGraphNodeType.AllInputs || n.InputPortIds == null || n.InputPortIds.Count == 0 || !n.InputPortIds.Contains(edge.TargetInputPortId) || _firedAllInputsNodes.Contains(n.NodeId)) continue;
                _reachedInputPorts.Add(edge.TargetInputPortId);
                for (var j = 0; j < n.InputPortIds.Count; j++) if (!_reachedInputPorts.Contains(n.InputPortIds[j])) return false;
                _firedAllInputsNodes.Add(n.NodeId);
                return DispatchEdges(step, StepPlanGraphEdgeSourceType.AllInputsOutput, Guid.Empty, n.NodeId, 0, invoker, generation);
            }

            return false;
        }

        /// <summary>
        /// If the first entry is null, Start leaves the runner with no active step.
        /// </summary>
        private StepDefinition ResolveInitialStep() {
            if (_stepPlan.Steps == null || _stepPlan.Steps.Count == 0) {
                return null;
            }

            return _stepPlan.Steps[0];
        }

        /// <summary>
        /// Bumping the generation invalidates every context captured under the previous step. The
        /// legacy runtime is prepared before OnStepEntered, so its tracking is already bound when
        /// handlers run.
        /// </summary>
        private void EnterStep(StepDefinition step) {
            if (step == null) {
                return;
            }

            _reachedInputPorts.Clear();
            _firedAllInputsNodes.Clear();
            _stepEntryGeneration += 1;
            _state.ActiveStepId = step.StepId;
            _legacyCompletion.PrepareStep(step);
            // The entering markers are restored in finally, so the deferral window covers only the
            // OnStepEntered callbacks, even if one of them throws.
            var previousEnteringStepId = _enteringStepId;
            var previousEnteringGeneration = _enteringGeneration;
            _enteringStepId = step.StepId;
            _enteringGeneration = _stepEntryGeneration;
            try {
                OnStepEntered?.Invoke(step);
            } finally {
                _enteringStepId = previousEnteringStepId;
                _enteringGeneration = previousEnteringGeneration;
            }
        }

        private void ExitCurrentStep() {
            var currentStep = CurrentStep;
            if (currentStep == null) {
                return;
            }

            // Legacy polling stops before the exit handlers run. ActiveStepId is cleared last, so
            // CurrentStep still returns the exiting step inside those handlers.
            _legacyCompletion.ExitStep();
            OnStepExited?.Invoke(currentStep);
            _reachedInputPorts.Clear();
            _firedAllInputsNodes.Clear();
            _state.ActiveStepId = Guid.Empty;
        }

        /// <summary>
        /// Mutates the caller's plan in place rather than copying it.
        /// </summary>
        private static StepPlan NormalizePlan(StepPlan stepPlan) {
            stepPlan.Steps ??= new ObservableCollection<StepDefinition>();
            stepPlan.Metadata ??= string.Empty;
            return stepPlan;
        }

        private static Dictionary<Guid, StepDefinition> BuildStepLookup(ObservableCollection<StepDefinition> steps) {
            var lookup = new Dictionary<Guid, StepDefinition>();
            if (steps == null) {
                return lookup;
            }

            for (var i = 0; i < steps.Count; i++) {
                var step = steps[i];
                if (step == null || step.StepId == Guid.Empty) {
                    continue;
                }

                lookup[step.StepId] = step;
            }

            return lookup;
        }

        /// <summary>
        /// Calls to this method are compiled only in editor and development builds.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        [System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
        private static void Log(string message) {
            LogUtility.Log("[StepRunner] " + message);
        }

        /// <summary>
        /// Stops the runner before disposing the legacy runtime; any call after the first returns
        /// immediately.
        /// </summary>
        private void Dispose(bool disposing) {
            if (_disposedValue) {
                return;
            }

            if (disposing) {
                Stop();
                _legacyCompletion.Dispose();
            }

            _disposedValue = true;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Holds an output raised during step entry together with its captured context, so the
        /// generation can still be checked once the transition ends.
        /// </summary>
        private readonly struct DeferredOutput {
            public readonly BehaviorExecutionContext Context;
            public readonly Guid BehaviorId;
            public readonly int OutputIndex;
            public readonly ISpark Invoker;
            public DeferredOutput(BehaviorExecutionContext context, Guid behaviorId, int outputIndex, ISpark invoker) { Context = context; BehaviorId = behaviorId; OutputIndex = outputIndex; Invoker = invoker; }
        }
    }

    /// <summary>
    /// Polls LegacyCompletion nodes of the active step every frame and reports satisfied outcomes
    /// as (node id, output index) pairs. The tracker and the evaluator share one target resolver.
    /// </summary>
    internal sealed class LegacyCompletionRuntime : IDisposable {
        private readonly StepInteractionTracker _interactionTracker;
        private readonly StepConditionEvaluator _conditionEvaluator;
        private readonly Action<Guid, int> _dispatchOutput;
        /// <summary>
        /// Non-null exactly while the per-frame update callback is registered.
        /// </summary>
        private StepDefinition _activeStep;
        private bool _started;
        private bool _isUpdateRegistered;

        public LegacyCompletionRuntime(Action<Guid, int> dispatchOutput) {
            _dispatchOutput = dispatchOutput;
            var targetResolver = new StepRuntimeTargetResolver();
            _interactionTracker = new StepInteractionTracker(targetResolver);
            _conditionEvaluator = new StepConditionEvaluator(_interactionTracker, targetResolver);
        }

        /// <summary>
        /// Only sets the flag; PrepareStep registers nothing until Start has been called.
        /// </summary>
        public void Start() {
            if (_started) {
                return;
            }

            _started = true;
        }

        public void Stop() {
            if (!_started) {
                return;
            }

            ExitStep();
            _started = false;
        }

        /// <summary>
        /// Always clears the previous step first, so at most one update registration exists at a
        /// time. A step with no LegacyCompletion node registers nothing.
        /// </summary>
        public void PrepareStep(StepDefinition step) {
            ExitStep();
            if (!_started || step?.GraphNodes == null || !step.GraphNodes.Exists(node => node != null && node.Type == StepPlanGraphNodeType.LegacyCompletion)) return;
            _activeStep = step;
            _interactionTracker.ConfigureStep(step);
            // Binding is attempted here and again on every update, so targets that are not yet
            // available can bind on a later frame.
            _interactionTracker.TryBind();
            Lifecycle.OnUpdate(HandleUpdate);
            _isUpdateRegistered = true;
        }

        /// <summary>
        /// Clears tracker state and removes the update hook; repeated calls only repeat the tracker
        /// reset.
        /// </summary>
        public void ExitStep() {
            _activeStep = null;
            if (_isUpdateRegistered) {
                Lifecycle.OnUpdateRemove(HandleUpdate);
                _isUpdateRegistered = false;
            }

            _interactionTracker.ConfigureStep(null);
            _interactionTracker.Unbind();
            _interactionTracker.Clear();
        }

        private void HandleUpdate() {
            if (_activeStep == null) {
                return;
            }

            _interactionTracker.TryBind();
            Evaluate();
        }

        /// <summary>
        /// Nodes are checked in list order, and the first dispatch ends the frame's evaluation. If
        /// a satisfied outcome routes without leaving the step, it is dispatched again on every
        /// following frame.
        /// </summary>
        private void Evaluate() {
            if (_activeStep?.GraphNodes == null) return;
            for (var i = 0; i < _activeStep.GraphNodes.Count; i++) {
                var node = _activeStep.GraphNodes[i];
                var completion = node?.LegacyCompletion;
                if (node == null || node.Type != StepPlanGraphNodeType.LegacyCompletion || completion?.LegacyOutcomes == null || completion.LegacyOutcomes.Count == 0) continue;
                if (completion.CompletionMode == CompletionModes.AnyOutcome) {
                    for (var j = 0; j < completion.LegacyOutcomes.Count; j++) {
                        // In AnyOutcome mode, outcomes are checked in list order, and only those wired
                        // to an edge count. At most one output is dispatched per frame across all
                        // nodes.
                        if (!HasConnectedLegacyOutput(node.NodeId, j) || !_conditionEvaluator.IsOutcomeSatisfied(completion.LegacyOutcomes[j])) continue;
                        _dispatchOutput(node.NodeId, j);
                        return;
                    }
                } else if (completion.CompletionMode == CompletionModes.AllMust) {
                    var allSatisfied = true;
                    for (var j = 0; j < completion.LegacyOutcomes.Count; j++) {
                        if (_conditionEvaluator.IsOutcomeSatisfied(completion.LegacyOutcomes[j])) continue;
                        allSatisfied = false;
                        break;
                    }

                    if (!allSatisfied) continue;
                    _dispatchOutput(node.NodeId, 0);
                    return;
                }
            }
        }

        /// <summary>
        /// Linear scan of the active step's edges; any matching legacy edge counts as wired.
        /// </summary>
        private bool HasConnectedLegacyOutput(Guid nodeId, int outputIndex) {
            if (_activeStep?.GraphEdges == null) return false;
            foreach (var edge in _activeStep.GraphEdges) if (edge != null && edge.SourceType == StepPlanGraphEdgeSourceType.LegacyCompletionOutput && edge.SourceNodeId == nodeId && edge.SourceOutputIndex == outputIndex) return true;
            return false;
        }

        /// <summary>
        /// Dispose only stops polling; the tracker and evaluator are left as they are.
        /// </summary>
        public void Dispose() {
            Stop();
        }
    }
}
