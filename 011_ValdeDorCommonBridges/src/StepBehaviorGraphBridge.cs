using System;
using ValdeDor.Builder.Panels.StepManager;
using ValdeDor.Builder.UI;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Runtime.Steps;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Bridges
{
    /// <summary>
    /// Static bridge between the step runtime and the behaviour graph, holding at most one
    /// StepRunnerService subscription at a time.
    /// </summary>
    public static class StepBehaviorGraphBridge
    {
        private const int OUTPUT_INDEX_ON_ENTER = 0;
        private const int OUTPUT_INDEX_ON_EXIT = 1;

        private static StepRunnerService _service;

        [RuntimeInitializeOnLoadMethod]
        private static void InitializeOnRuntimeLoad()
        {
            Initialize();
        }

        public static void Initialize()
        {
            StepRuntimeBootstrap.Initialize();
            // The resolver is set before the service null check, so the execution gate is
            // installed even when no service exists yet.
            BehaviorExecutionGate.SetCanExecuteResolver(CanExecuteBehavior);

            StepRunnerService service = StepRuntimeBootstrap.Service;
            if (service == null)
                return;

            // Calling Initialize again with the same service returns here, so handlers are never
            // subscribed twice.
            if (ReferenceEquals(_service, service))
                return;

            // Detaches from any earlier service first, so a replaced service no longer drives step
            // events.
            Unsubscribe();
            _service = service;
            _service.StepEntered += HandleStepEntered;
            _service.StepExited += HandleStepExited;
        }

        private static void Unsubscribe()
        {
            if (_service == null)
                return;

            _service.StepEntered -= HandleStepEntered;
            _service.StepExited -= HandleStepExited;
            _service = null;
        }

        public static void Shutdown()
        {
            Unsubscribe();
            // After this the gate has no resolver from this bridge; Initialize must run again to
            // restore it.
            BehaviorExecutionGate.ClearCanExecuteResolver();
        }

        private static void HandleStepEntered(StepDefinition step)
        {
            DispatchStepBoundary(step, OUTPUT_INDEX_ON_ENTER);
        }

        private static void HandleStepExited(StepDefinition step)
        {
            DispatchStepBoundary(step, OUTPUT_INDEX_ON_EXIT);
        }

        private static void DispatchStepBoundary(StepDefinition step, int outputIndex)
        {
            if (step == null)
                return;

            if (!TryResolveSelectedChapterData(out var chapter, out var chapterUI))
                return;

            if (!TryFindStepSubGraphGuid(chapterUI, step.StepId, out var stepSubGraphGuid))
                return;

            // Output index 0 picks the connections wired to the step node's enter output, index 1
            // those on its exit output.
            var connections = chapterUI.GetStepBoundaryConnections(stepSubGraphGuid, outputIndex);
            foreach (StepBoundaryConnectionDefinition connection in connections)
            {
                // Empty or unset connections are skipped, and so are targets that are not effects
                // or have no spark; one bad link does not stop the rest.
                if (connection == null || connection.EffectGuid == Guid.Empty)
                    continue;

                IBehavior behavior = BuilderUIUtility.FindBehavior(chapter, connection.EffectGuid);
                if (!(behavior is IEffect targetEffect))
                    continue;

                ISpark spark = targetEffect.Spark;
                if (spark == null)
                    continue;

                // Each linked effect is fired with its own spark as input.
                targetEffect.InvokeInput(spark);
            }
        }

        private static bool TryResolveSelectedChapterData(out Chapter chapter, out ChapterUI chapterUI)
        {
            chapter = Singleton<AssetCache>.Instance.SelectedChapter;
            chapterUI = null;
            if (chapter == null)
                return false;

            if (Singleton<UIData>.Instance == null)
                return false;

            chapterUI = Singleton<UIData>.Instance.GetOrCreateSelectedChapterUI();
            return chapterUI != null;
        }

        private static bool TryFindStepSubGraphGuid(ChapterUI chapterUI, Guid stepId, out Guid stepSubGraphGuid)
        {
            stepSubGraphGuid = Guid.Empty;
            if (chapterUI == null)
                return false;
            if (stepId == Guid.Empty)
                return false;

            for (int i = 0; i < chapterUI.SubGraphs.Count; i++)
            {
                SubGraph subGraph = chapterUI.SubGraphs[i];
                if (subGraph == null || !subGraph.IsStepSubGraph || subGraph.StepId != stepId)
                    continue;

                stepSubGraphGuid = subGraph.Guid;
                return true;
            }

            return false;
        }

        private static bool CanExecuteBehavior(IBehavior behavior)
        {
            if (behavior == null)
                return false;

            // Behaviours that belong to no step subgraph are never restricted here.
            if (!TryResolveBehaviorStepId(behavior, out var behaviorStepId))
                return true;

            StepRunner runner = StepRuntimeBootstrap.CurrentRunner;
            // With no runner, or no active step, every behaviour may run; the rule applies only
            // while a step is active.
            if (runner == null)
                return true;

            StepRunnerState state = runner.State;
            if (state == null || !state.HasActiveStep)
                return true;

            // A step behaviour runs only when its step is the active one.
            return state.ActiveStepId == behaviorStepId;
        }

        private static bool TryResolveBehaviorStepId(IBehavior behavior, out Guid stepId)
        {
            stepId = Guid.Empty;

            if (behavior == null)
                return false;

            if (Singleton<UIData>.Instance == null)
                return false;

            // This may create a BehaviorUI as a side effect of a permission check.
            BehaviorUI behaviorUI = Singleton<UIData>.Instance.GetOrCreateBehaviorUI(behavior);
            if (behaviorUI == null)
                return false;

            SubGraph subGraph = behaviorUI.SubGraph;
            if (subGraph == null)
                return false;

            if (!subGraph.IsStepSubGraph)
                return false;

            if (subGraph.StepId == Guid.Empty)
                return false;

            stepId = subGraph.StepId;
            return true;
        }
    }
}
