/*
 * Checks whether a step-plan graph edge is a valid source by passing
 * StepRunnerService.IsValidGraphSource an ownership test based on the builder's chapter UI. A
 * behavior belongs to a step when any non-null step sub-graph with that StepId holds a non-null
 * behavior with that Guid.
 */
using System;
using System.Linq;
using ValdeDor.Common.Runtime.Steps;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.Panels.StepManager
{
    public static class StepPlanGraphSource
    {
        /// <summary>
        /// Only Behavior-sourced edges get the selected chapter. Other edge types, including a null
        /// edge, pass a null chapter.
        /// </summary>
        public static bool IsValid(StepDefinition step, StepPlanGraphEdge edge) =>
            IsValid(step, edge, edge?.SourceType == StepPlanGraphEdgeSourceType.Behavior ? AssetCache.Instance.SelectedChapter : null);

        public static bool IsValid(StepDefinition step, StepPlanGraphEdge edge, Chapter chapter)
        {
            return StepRunnerService.IsValidGraphSource(step, edge, chapter, IsBehaviorOwnedByStep);
        }

        private static bool IsBehaviorOwnedByStep(Chapter chapter, Guid behaviorId, Guid stepId)
        {
            // The chapter's UI data is fetched or created on each check and then searched through
            // its sub-graphs.
            var chapterUI = UIData.Instance.GetOrCreateChapterUI(chapter);
            return chapterUI.SubGraphs.Any(subGraph =>
                subGraph != null &&
                subGraph.IsStepSubGraph &&
                subGraph.StepId == stepId &&
                subGraph.Behaviors.Any(behavior => behavior != null && behavior.Guid == behaviorId));
        }
    }
}
