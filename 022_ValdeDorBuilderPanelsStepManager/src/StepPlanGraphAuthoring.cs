/*
 * Makes behavior removal, rewiring and sub-graph flattening also drop the step-plan graph edges
 * whose source is one of the affected behaviors. Initialize sets a companion-command factory on
 * three command types, and each factory calls CreateRemoveSourcesCommand. That method scans the
 * chapter's plan once, records every matching edge with its step and index, and snapshots each
 * affected step's edge order. It returns a Command whose do removes the edges and whose undo puts
 * them back near their old neighbors. Both directions save the plan marked dirty and notify
 * listeners of the changed steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Runtime.Steps;
using ValdeDor.Common.Utilities;
using ValdeDor.Builder.UI;
using ValdeDor.Builder.UI.NodeGraph;

namespace ValdeDor.Builder.Panels.StepManager
{
    internal static class StepPlanGraphAuthoring
    {
        internal static void Initialize()
        {
            // With Guid.Empty as the retained step, only a step whose own id is empty is skipped,
            // so a destroyed behavior loses its edges in the other steps.
            BehaviorDestroyCommand.CompanionCommandFactory = behavior => CreateRemoveSourcesCommand(
                AssetCache.Instance.SelectedChapter.Guid,
                new[] { behavior.GuidInstance },
                Guid.Empty);

            // When the destination is a step sub-graph, edges on that step are kept. Otherwise
            // edges from every step are removed.
            BehaviorUIConnectCommand.CompanionCommandFactory = (behavior, destination) => CreateRemoveSourcesCommand(
                behavior.Chapter.Guid,
                new[] { behavior.Guid },
                destination?.IsStepSubGraph == true ? destination.StepId : Guid.Empty);

            SubGraphManager.FlattenCompanionCommandFactory = subGraph => CreateRemoveSourcesCommand(
                subGraph.Chapter.Guid,
                subGraph.Behaviors.Select(behavior => behavior.Guid),
                Guid.Empty);
        }

        private static ICommand CreateRemoveSourcesCommand(Guid chapterId, IEnumerable<Guid> behaviorIds, Guid retainedStepId)
        {
            // Returning null yields no companion command while recording is suspended, in play
            // mode, outside the Authoring state or while a chapter loads.
            if (UndoManager.IsRecordingSuspended ||
                StateData.Instance.PlayModeActive ||
                StateData.Instance.CurrentState != Constants.SystemState.Authoring ||
                AssetCache.Instance.IsLoadingChapter)
                return null;

            var plan = StepPlanDataHandler.GetOrCreatePlan(chapterId);
            // The set gives fast membership checks and ignores duplicate ids.
            var removedBehaviorIds = new HashSet<Guid>(behaviorIds);
            // Index is the edge's position at capture time, before any removal, and undo uses it
            // to rebuild the order.
            var removedEdges = new List<(StepDefinition Step, StepPlanGraphEdge Edge, int Index)>();
            // Taken once per step, on its first match, so the snapshot holds the full order before
            // anything is removed.
            var originalOrders = new Dictionary<StepDefinition, StepPlanGraphEdge[]>();
            foreach (var step in plan.Steps)
            {
                if (step == null || step.StepId == retainedStepId || step.GraphEdges == null)
                    continue;

                for (var i = 0; i < step.GraphEdges.Count; i++)
                {
                    var edge = step.GraphEdges[i];
                    // Only Behavior-sourced edges that point at a removed behavior match.
                    if (edge == null ||
                        edge.SourceType != StepPlanGraphEdgeSourceType.Behavior ||
                        !removedBehaviorIds.Contains(edge.SourceBehaviorGuidInstance))
                        continue;

                    removedEdges.Add((step, edge, i));
                    if (!originalOrders.ContainsKey(step))
                        originalOrders.Add(step, step.GraphEdges.ToArray());
                }
            }

            // No matching edges means no companion command.
            if (removedEdges.Count == 0)
                return null;

            var changedStepIds = removedEdges.Select(item => item.Step.StepId).Distinct().ToArray();

            void Move(bool remove)
            {
                // Does nothing if another chapter is selected or the plan's Steps list is a
                // different instance, because the captured steps and edges would then be stale.
                if (AssetCache.Instance.SelectedChapter.Guid != chapterId ||
                    !ReferenceEquals(plan.Steps, StepPlanDataHandler.GetOrCreatePlan(chapterId).Steps))
                    return;

                foreach (var item in removedEdges)
                {
                    // Undo skips edges already present, so reverting twice adds no duplicates.
                    if (remove)
                    {
                        item.Step.GraphEdges.Remove(item.Edge);
                    }
                    else if (!item.Step.GraphEdges.Contains(item.Edge))
                    {
                        // Undo inserts before the nearest later edge from the snapshot that is
                        // still present. For example, with snapshot [A,B,C], B removed at 1 and
                        // current [A,C], C is found at 1 and B goes in at 1, giving [A,B,C].
                        var originalOrder = originalOrders[item.Step];
                        var insertIndex = -1;
                        for (var i = item.Index + 1; i < originalOrder.Length; i++)
                        {
                            insertIndex = item.Step.GraphEdges.IndexOf(originalOrder[i]);
                            if (insertIndex >= 0)
                                break;
                        }

                        // If no later neighbor survives, the edge goes right after the nearest
                        // earlier survivor.
                        if (insertIndex < 0)
                        {
                            for (var i = item.Index - 1; i >= 0; i--)
                            {
                                var index = item.Step.GraphEdges.IndexOf(originalOrder[i]);
                                if (index < 0)
                                    continue;
                                insertIndex = index + 1;
                                break;
                            }
                        }

                        // If no neighbor survives, the original index is clamped to the list
                        // length.
                        item.Step.GraphEdges.Insert(insertIndex < 0 ? Math.Min(item.Index, item.Step.GraphEdges.Count) : insertIndex, item.Edge);
                    }
                }
                // Both directions write the plan back marked dirty and then notify about the
                // changed steps.
                StepPlanDataHandler.Repository.SetPlan(chapterId, plan, markDirty: true);
                StepPlanDataHandler.NotifyGraphEdgesChanged(chapterId, changedStepIds);
            }

            return new Command(() => Move(true), () => Move(false));
        }
    }
}
