/*
 * Keeps one StepRunner alive while play mode is on and a loaded chapter whose plan has steps is
 * selected. It rebuilds the runner when play mode starts or the selected chapter changes, and
 * tears it down when play mode ends. Initialize must run first. It installs the behavior execution
 * gate and subscribes to state and cache events. On each step enter or exit, the runner's events
 * reach DispatchStepBoundary, which fires the bound boundary effects before StepEntered or
 * StepExited is raised. Dispose stops the runner and undoes every subscription.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Runtime.Steps
{
    /// <summary>
    /// Owns the play-mode-scoped step runner instance.
    /// </summary>
    public sealed class StepRunnerService : IDisposable
    {
        private const string LOG_PREFIX = "[StepRunner]";
        /// <summary>
        /// These are the output indexes handed to the bindings provider: 0 selects effects bound to
        /// a step's enter boundary, 1 those bound to its exit.
        /// </summary>
        private const int OUTPUT_INDEX_ON_ENTER = 0;
        private const int OUTPUT_INDEX_ON_EXIT = 1;

        private StepRunner _currentRunner;
        /// <summary>
        /// Set and cleared together with _currentRunner; DispatchStepBoundary resolves boundary
        /// effects against this chapter rather than re-reading the selection.
        /// </summary>
        private Chapter _currentChapter;
        private bool _isInitialized;
        private bool _disposedValue;

        public event Action<StepDefinition> StepEntered;
        public event Action<StepDefinition> StepExited;

        /// <summary>
        /// Current play-mode runner, or null while inactive.
        /// </summary>
        public StepRunner CurrentRunner => _currentRunner;

        /// <summary>
        /// A second call returns early, so the handlers are never subscribed twice. The runner
        /// starts here only if play mode is already active; otherwise HandlePlayModeChanged starts
        /// it later.
        /// </summary>
        public void Initialize()
        {
            if (_isInitialized)
            {
                return;
            }

            BehaviorExecutionGate.SetCanExecuteResolver(CanExecuteBehavior);
            StateData.Instance.OnPlayModeChanged += HandlePlayModeChanged;
            AssetCache.Instance.OnSelectedChapterChangeDone += HandleSelectedChapterChangeDone;
            _isInitialized = true;

            if (!StateData.Instance.PlayModeActive)
            {
                return;
            }

            RestartRunner();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void HandlePlayModeChanged(object sender, bool isPlayModeActive)
        {
            if (!isPlayModeActive)
            {
                StopRunner();
                return;
            }

            RestartRunner();
        }

        /// <summary>
        /// Chapter changes outside play mode are ignored; the next play-mode start uses
        /// AssetCache's selected chapter instead.
        /// </summary>
        private void HandleSelectedChapterChangeDone(object sender, Chapter chapter)
        {
            if (!StateData.Instance.PlayModeActive)
            {
                return;
            }

            RestartRunner(chapter);
        }

        /// <summary>
        /// Stops any current runner and clears the active step first, so every early return below
        /// leaves the service idle with no runner. A null argument means the cache's selected
        /// chapter. A chapter that is not loaded, or a plan with no steps, starts nothing.
        /// </summary>
        private void RestartRunner(Chapter chapter = null)
        {
            StopRunner();
            StepPlanRuntimeState.ClearActiveStep();

            Chapter targetChapter = chapter ?? AssetCache.Instance.SelectedChapter;
            if (!IsRealChapter(targetChapter))
            {
                return;
            }

            StepPlan plan = StepPlanDataHandler.GetOrCreatePlan(targetChapter.Guid);
            if (plan.Steps == null)
            {
                return;
            }

            if (plan.Steps == null || plan.Steps.Count == 0)
            {
                return;
            }

            _currentChapter = targetChapter;
            // The runner is given a callback that treats an edge as valid only while the selected
            // chapter is still the one this runner was built for. It also requires the edge source
            // to pass IsValidGraphSource.
            _currentRunner = new StepRunner(plan, (step, edge) =>
            {
                Chapter currentChapter = AssetCache.Instance.SelectedChapter;
                return currentChapter != null && currentChapter.Guid == targetChapter.Guid && IsValidGraphSource(step, edge, targetChapter, IsBehaviorOwnedByStep);
            });
            _currentRunner.OnStepEntered += HandleStepEntered;
            _currentRunner.OnStepExited += HandleStepExited;
            _currentRunner.Start();
        }

        /// <summary>
        /// Public, with the ownership check injected by the caller. Example: a behavior-output edge
        /// with SourceOutputIndex 2 passes only if the behavior belongs to the step and the
        /// matching cause or effect has at least 3 outputs.
        /// </summary>
        public static bool IsValidGraphSource(StepDefinition step, StepPlanGraphEdge edge, Chapter chapter, Func<Chapter, Guid, Guid, bool> isBehaviorOwnedByStep)
        {
            if (step == null || edge == null || edge.SourceOutputIndex < 0)
            {
                return false;
            }

            switch (edge.SourceType)
            {
                case StepPlanGraphEdgeSourceType.BehaviorOutput:
                    if (chapter == null || edge.SourceBehaviorGuidInstance == Guid.Empty || isBehaviorOwnedByStep == null || !isBehaviorOwnedByStep(chapter, edge.SourceBehaviorGuidInstance, step.StepId))
                    {
                        return false;
                    }

                    // Within each spark, causes are searched before effects, and the first
                    // GuidInstance match decides the result; an id found nowhere makes the edge
                    // invalid.
                    foreach (Spark spark in chapter.Sparks)
                    {
                        foreach (ICause cause in spark.CauseInstances)
                        {
                            if (cause.GuidInstance == edge.SourceBehaviorGuidInstance)
                            {
                                return edge.SourceOutputIndex < cause.Outputs.Count;
                            }
                        }

                        foreach (IEffect effect in spark.EffectInstances)
                        {
                            if (effect.GuidInstance == edge.SourceBehaviorGuidInstance)
                            {
                                return edge.SourceOutputIndex < effect.Outputs.Count;
                            }
                        }
                    }

                    return false;

                case StepPlanGraphEdgeSourceType.AllInputsOutput:
                    StepPlanGraphNode allInputsNode = step.GraphNodes?.Find(candidate => candidate != null && candidate.NodeId == edge.SourceNodeId);
                    // An AllInputs node has a single output, so only index 0 is accepted.
                    return allInputsNode != null && allInputsNode.Type == StepPlanGraphNodeType.AllInputs && edge.SourceOutputIndex == 0;

                case StepPlanGraphEdgeSourceType.LegacyCompletionOutput:
                    StepPlanGraphNode legacyCompletionNode = step.GraphNodes?.Find(candidate => candidate != null && candidate.NodeId == edge.SourceNodeId);
                    if (legacyCompletionNode == null || legacyCompletionNode.Type != StepPlanGraphNodeType.LegacyCompletion || legacyCompletionNode.LegacyCompletion == null)
                    {
                        return false;
                    }

                    // AllMust completion exposes one output. AnyOutcome exposes one output per
                    // legacy outcome, so 3 outcomes allow indexes 0 to 2, and a null outcome list
                    // allows none.
                    int legacyOutputCount = legacyCompletionNode.LegacyCompletion.CompletionMode == CompletionModes.AllMust
                        ? 1
                        : legacyCompletionNode.LegacyCompletion.LegacyOutcomes?.Count ?? 0;
                    return edge.SourceOutputIndex < legacyOutputCount;
            }

            return false;
        }

        /// <summary>
        /// A behavior with no recorded owner counts as not owned here. In CanExecuteBehavior, the
        /// same case lets the behavior run freely.
        /// </summary>
        private static bool IsBehaviorOwnedByStep(Chapter chapter, Guid behaviorId, Guid stepId)
        {
            return StepRuntimeBootstrap.BindingsProvider.TryGetBehaviorStepId(chapter, behaviorId, out Guid ownerStepId) && ownerStepId == stepId;
        }

        /// <summary>
        /// Does nothing when no runner exists. Handlers are removed before Dispose so the runner
        /// being torn down cannot call back into this service.
        /// </summary>
        private void StopRunner()
        {
            if (_currentRunner == null)
            {
                return;
            }

            _currentRunner.OnStepEntered -= HandleStepEntered;
            _currentRunner.OnStepExited -= HandleStepExited;
            _currentRunner.Dispose();
            _currentRunner = null;
            _currentChapter = null;
            StepPlanRuntimeState.ClearActiveStep();
        }

        private void HandleStepEntered(StepDefinition step)
        {
            if (step == null)
            {
                return;
            }

            // The active step is recorded before the enter effects fire and before StepEntered
            // subscribers are told.
            StepPlanRuntimeState.SetActiveStep(step);
            DispatchStepBoundary(step, OUTPUT_INDEX_ON_ENTER);
            StepEntered?.Invoke(step);
        }

        private void HandleStepExited(StepDefinition step)
        {
            if (step == null)
            {
                return;
            }

            // Exit effects and StepExited listeners run while StepPlanRuntimeState still holds the
            // step; it is cleared only afterwards.
            DispatchStepBoundary(step, OUTPUT_INDEX_ON_EXIT);
            StepExited?.Invoke(step);
            StepPlanRuntimeState.ClearActiveStep();
        }

        /// <summary>
        /// Gate rule: execution is allowed when there is no runner or no active step, or when the
        /// behavior has no owning step. Otherwise only behaviors owned by the active step may run.
        /// Ownership is looked up in the currently selected chapter.
        /// </summary>
        private bool CanExecuteBehavior(IBehavior behavior)
        {
            if (behavior == null)
            {
                return false;
            }

            StepRunnerState runnerState = _currentRunner?.State;
            if (runnerState == null || !runnerState.HasActiveStep)
            {
                return true;
            }

            Chapter chapter = AssetCache.Instance.SelectedChapter;
            if (!StepRuntimeBootstrap.BindingsProvider.TryGetBehaviorStepId(chapter, behavior.GuidInstance, out Guid stepId))
            {
                return true;
            }

            return runnerState.ActiveStepId == stepId;
        }

        /// <summary>
        /// Each bound effect is invoked with its own spark as the input. A missing effect, or one
        /// that throws, is logged and skipped, so one failure does not stop the remaining effects.
        /// </summary>
        private void DispatchStepBoundary(StepDefinition step, int outputIndex)
        {
            Chapter chapter = _currentChapter;
            if (chapter == null)
            {
                return;
            }

            IEnumerable<Guid> boundaryEffectIds = StepRuntimeBootstrap.BindingsProvider.GetBoundaryEffectIds(chapter, step.StepId, outputIndex);
            foreach (Guid effectId in boundaryEffectIds)
            {
                IEffect effect = FindEffect(chapter, effectId);
                if (effect == null || effect.Spark == null)
                {
                    LogUtility.LogWarning($"{LOG_PREFIX} Skipped missing boundary effect {effectId} for step {step.StepId} in chapter {chapter.Guid}.");
                    continue;
                }

                try
                {
                    effect.InvokeInput(effect.Spark);
                }
                catch (Exception exception)
                {
                    LogUtility.LogWarning($"{LOG_PREFIX} Could not invoke boundary effect {effectId} for step {step.StepId}. {exception}");
                }
            }
        }

        /// <summary>
        /// Linear search over every spark's effects that returns the first GuidInstance match, or
        /// null.
        /// </summary>
        private static IEffect FindEffect(Chapter chapter, Guid effectId)
        {
            foreach (Spark spark in chapter.Sparks)
            {
                foreach (IEffect effect in spark.EffectInstances)
                {
                    if (effect.GuidInstance == effectId)
                    {
                        return effect;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Only chapters present in AssetCache.LoadedChapters count, so a reference to a chapter
        /// that is not loaded keeps the runner from starting.
        /// </summary>
        private static bool IsRealChapter(Chapter chapter)
        {
            if (chapter == null)
            {
                return false;
            }

            ObservableCollection<Chapter> loadedChapters = AssetCache.Instance.LoadedChapters;
            if (loadedChapters == null)
            {
                return false;
            }

            return loadedChapters.Contains(chapter);
        }

        /// <summary>
        /// Because of these attributes, calls to Log are compiled out unless UNITY_EDITOR or
        /// DEVELOPMENT_BUILD is defined.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        [System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
        private static void Log(string message)
        {
            LogUtility.Log($"{LOG_PREFIX} {message}");
        }

        /// <summary>
        /// Later calls do nothing. Events are unhooked and the gate resolver cleared only if
        /// Initialize had run.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposedValue)
            {
                return;
            }

            if (disposing)
            {
                StopRunner();

                if (_isInitialized)
                {
                    StateData.Instance.OnPlayModeChanged -= HandlePlayModeChanged;
                    AssetCache.Instance.OnSelectedChapterChangeDone -= HandleSelectedChapterChangeDone;
                    BehaviorExecutionGate.ClearCanExecuteResolver();
                    _isInitialized = false;
                }
            }

            _disposedValue = true;
        }
    }
}
