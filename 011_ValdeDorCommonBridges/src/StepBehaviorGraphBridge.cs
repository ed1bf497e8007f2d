using System;
using System.Collections.Generic;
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
    /// Static bridge between the step runtime and the behaviour graph: it hands the runtime the
    /// live step bindings of the Builder's node graph (which behaviours sit in which step sub-graph,
    /// which effects hang on a step's enter and exit outputs). The runtime's StepRunnerService
    /// runs the enter/exit effects and the behaviour gate from them, once.
    /// </summary>
    public static class StepBehaviorGraphBridge
    {
        private static readonly LiveStepBindings _bindings = new LiveStepBindings();

        [RuntimeInitializeOnLoadMethod]
        private static void InitializeOnRuntimeLoad()
        {
            Initialize();
        }

        public static void Initialize()
        {
            StepRuntimeBootstrap.Initialize();
            // Setting the same provider again is harmless, so Initialize may run more than once.
            StepRuntimeBootstrap.SetBindingsProvider(_bindings);
        }

        public static void Shutdown()
        {
            // After this the runtime falls back to the bindings read from the book's UIData.json;
            // Initialize must run again to restore the live ones.
            StepRuntimeBootstrap.SetBindingsProvider(null);
        }

        /// <summary>
        /// Output index 0 picks the effects wired to the step node's enter output, index 1 those on
        /// its exit output. Empty or unset connections and targets that are not effects with a
        /// spark are skipped; one bad link does not stop the rest.
        /// </summary>
        private static IEnumerable<Guid> GetBoundaryEffectIds(Guid stepId, int outputIndex)
        {
            if (!TryResolveSelectedChapterData(out var chapter, out var chapterUI))
                yield break;

            if (!TryFindStepSubGraphGuid(chapterUI, stepId, out var stepSubGraphGuid))
                yield break;

            var connections = chapterUI.GetStepBoundaryConnections(stepSubGraphGuid, outputIndex);
            foreach (StepBoundaryConnectionDefinition connection in connections)
            {
                if (connection == null || connection.EffectGuid == Guid.Empty)
                    continue;

                IBehavior behavior = BuilderUIUtility.FindBehavior(chapter, connection.EffectGuid);
                if (!(behavior is IEffect targetEffect) || targetEffect.Spark == null)
                    continue;

                yield return connection.EffectGuid;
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

        /// <summary>
        /// A behaviour belongs to a step when its BehaviorUI sits in that step's sub-graph;
        /// behaviours in no step sub-graph are unrestricted.
        /// </summary>
        private static bool TryResolveBehaviorStepId(Chapter chapter, Guid behaviorId, out Guid stepId)
        {
            stepId = Guid.Empty;

            IBehavior behavior = chapter == null ? null : BuilderUIUtility.FindBehavior(chapter, behaviorId);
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

        private sealed class LiveStepBindings : IStepBehaviorBindingsProvider
        {
            public IEnumerable<Guid> GetBoundaryEffectIds(Chapter chapter, Guid stepId, int outputIndex)
            {
                return StepBehaviorGraphBridge.GetBoundaryEffectIds(stepId, outputIndex);
            }

            public bool TryGetBehaviorStepId(Chapter chapter, Guid behaviorId, out Guid stepId)
            {
                return TryResolveBehaviorStepId(chapter, behaviorId, out stepId);
            }
        }
    }
}
