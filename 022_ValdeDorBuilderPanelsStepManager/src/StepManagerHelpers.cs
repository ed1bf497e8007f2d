/*
 * Shared helpers for the step manager panel: trimming text, parsing dropdown values into enums and
 * Guids, choosing outcome colours, and reading and writing a step's completion settings. The
 * completion getters all start from the first LegacyCompletion graph node in the step's
 * GraphNodes. With create true they add that node, and an outcome's settings entry, when either is
 * missing. The read-only getters return defaults and leave the step unchanged.
 * SyncLegacyCompletionEdges then turns the stored settings into LegacyCompletionOutput edges, so
 * it has to run again after the mode, the next step or the outcome lists change.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using ValdeDor.Common.Runtime.Steps;

namespace ValdeDor.Builder.Panels.StepManager
{
    internal static class StepManagerHelpers
    {
        /// <summary>
        /// Whitespace-only or null input becomes the empty string. Otherwise only the outer
        /// whitespace is trimmed, so "  a\nb  " becomes "a\nb" with its inner line break kept.
        /// </summary>
        internal static string NormalizeMultiLine(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.Trim();
        }

        /// <summary>
        /// Behaves exactly like NormalizeMultiLine. Trim removes only leading and trailing
        /// whitespace, so a line break inside the text is kept.
        /// </summary>
        internal static string NormalizeSingleLine(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.Trim();
        }

        /// <summary>
        /// Afterwards the outcome has a non-null ConditionGroup with at least one entry. Existing
        /// conditions are left as they are, and a null outcome is ignored.
        /// </summary>
        internal static void EnsurePrimaryCondition(LegacyOutcomeData outcome)
        {
            if (outcome == null)
            {
                return;
            }

            outcome.ConditionGroup ??= new List<ConditionDefinition>();
            if (outcome.ConditionGroup.Count == 0)
            {
                outcome.ConditionGroup.Add(new ConditionDefinition());
            }
        }

        /// <summary>
        /// The panel's completion settings (mode, step-level next step, and each outcome's object
        /// and conditions) live on the step's LegacyCompletion graph node, where the runtime reads
        /// them; an outcome's settings are the legacy outcome with the same id. With create false
        /// nothing is added and null means the step has no such node.
        /// </summary>
        internal static LegacyCompletionData GetLegacyCompletion(StepDefinition step, bool create)
        {
            // Only the first node that has the LegacyCompletion type and non-null data counts. Any
            // later node of the same type is ignored here and in SyncLegacyCompletionEdges.
            StepPlanGraphNode node = step?.GraphNodes?.Find(candidate => candidate != null && candidate.Type == StepPlanGraphNodeType.LegacyCompletion && candidate.LegacyCompletion != null);
            // Without create, or with a null step, this returns the node's data, or null when
            // there is no node. Nothing is added in that case.
            if (node != null || !create || step == null)
            {
                // When creating, an existing node with a null outcome list gets an empty list, so
                // callers can add entries right away.
                if (create && node != null)
                {
                    node.LegacyCompletion.LegacyOutcomes ??= new List<LegacyOutcomeData>();
                }

                return node?.LegacyCompletion;
            }

            // A new node gets a fresh id, no input ports, AnyOutcome mode and no next step. These
            // are the same defaults the read-only getters report when no node exists.
            node = new StepPlanGraphNode
            {
                NodeId = Guid.NewGuid(),
                Type = StepPlanGraphNodeType.LegacyCompletion,
                InputPortIds = new List<Guid>(),
                LegacyCompletion = new LegacyCompletionData
                {
                    CompletionMode = CompletionModes.AnyOutcome,
                    NextStepId = Guid.Empty,
                    LegacyOutcomes = new List<LegacyOutcomeData>()
                }
            };
            step.GraphNodes ??= new List<StepPlanGraphNode>();
            step.GraphNodes.Add(node);
            return node.LegacyCompletion;
        }

        internal static CompletionModes GetCompletionMode(StepDefinition step)
        {
            // Reads with create false, so asking for the mode never adds a node to the step.
            return GetLegacyCompletion(step, false)?.CompletionMode ?? CompletionModes.AnyOutcome;
        }

        internal static Guid GetNextStepId(StepDefinition step)
        {
            return GetLegacyCompletion(step, false)?.NextStepId ?? Guid.Empty;
        }

        /// <summary>
        /// Never null for a step. Without create, an outcome that has no settings yet gets a
        /// detached default (no object, one default condition) that is not stored.
        /// </summary>
        internal static LegacyOutcomeData GetLegacyOutcome(StepDefinition step, Guid outcomeId, bool create)
        {
            // With create true this may add the completion node itself before it searches for the
            // outcome.
            LegacyCompletionData completion = GetLegacyCompletion(step, create);
            LegacyOutcomeData legacyOutcome = completion?.LegacyOutcomes?.Find(candidate => candidate != null && candidate.OutcomeId == outcomeId);
            if (legacyOutcome != null)
            {
                return legacyOutcome;
            }

            // The default points at no object (an empty Guid with the Instance ref type) and holds
            // one blank condition, which matches what EnsurePrimaryCondition guarantees.
            legacyOutcome = new LegacyOutcomeData
            {
                OutcomeId = outcomeId,
                Target = new TargetRef { GuidId = Guid.Empty, RefType = RefTypes.Instance },
                ConditionGroup = new List<ConditionDefinition> { new() }
            };
            // The default is stored only when creating. With create true, completion is null only
            // for a null step, so a null step still gets a detached default back.
            if (create && completion != null)
            {
                completion.LegacyOutcomes ??= new List<LegacyOutcomeData>();
                completion.LegacyOutcomes.Add(legacyOutcome);
            }

            return legacyOutcome;
        }

        /// <summary>
        /// Rewires the LegacyCompletion node's outputs the way the version 1 reading does, so the
        /// runtime runs what the panel shows: in AnyOutcome output i goes to the outcome of legacy
        /// outcome i; in AllMust output 0 goes to one outcome (the one it went to before, else the
        /// first), which takes the step's next step. Other edges are left alone.
        /// </summary>
        internal static void SyncLegacyCompletionEdges(StepDefinition step)
        {
            StepPlanGraphNode node = step?.GraphNodes?.Find(candidate => candidate != null && candidate.Type == StepPlanGraphNodeType.LegacyCompletion && candidate.LegacyCompletion != null);
            // Without a completion node or an outcome list, the step's edges are left as they are.
            if (node == null || step.Outcomes == null)
            {
                return;
            }

            LegacyCompletionData completion = node.LegacyCompletion;
            completion.LegacyOutcomes ??= new List<LegacyOutcomeData>();
            step.GraphEdges ??= new List<StepPlanGraphEdge>();
            // Records which outcome output 0 fed before the edges are removed, so that AllMust
            // mode keeps the user's earlier choice of outcome.
            Guid previousTargetId = step.GraphEdges.Find(edge => edge != null && edge.SourceType == StepPlanGraphEdgeSourceType.LegacyCompletionOutput && edge.SourceNodeId == node.NodeId && edge.SourceOutputIndex == 0)?.TargetOutcomeId ?? Guid.Empty;
            // Removes every output edge of this node, including edges for indexes that no longer
            // exist. Edges from other sources are kept.
            step.GraphEdges.RemoveAll(edge => edge != null && edge.SourceType == StepPlanGraphEdgeSourceType.LegacyCompletionOutput && edge.SourceNodeId == node.NodeId);

            if (completion.CompletionMode == CompletionModes.AllMust)
            {
                StepOutcomeDefinition target = step.Outcomes.Find(outcome => outcome != null && outcome.OutcomeId == previousTargetId)
                    ?? step.Outcomes.Find(outcome => outcome != null);
                // With no non-null outcome, the method returns after the removal, so the node is
                // left with no outputs.
                if (target == null)
                {
                    return;
                }

                // In AllMust mode the step-level next step is copied onto the chosen outcome,
                // which overwrites that outcome's own NextStepId.
                target.NextStepId = completion.NextStepId;
                step.GraphEdges.Add(NewLegacyCompletionEdge(node.NodeId, 0, target.OutcomeId));
                return;
            }

            // Any mode other than AllMust is treated as AnyOutcome. The output index is the
            // position in LegacyOutcomes, and entries that are null or missing from step.Outcomes
            // are skipped. For example, [A, null, C] with A and C both present gives the edges 0→A
            // and 2→C.
            for (int i = 0; i < completion.LegacyOutcomes.Count; i++)
            {
                LegacyOutcomeData legacyOutcome = completion.LegacyOutcomes[i];
                if (legacyOutcome != null && step.Outcomes.Exists(outcome => outcome != null && outcome.OutcomeId == legacyOutcome.OutcomeId))
                {
                    step.GraphEdges.Add(NewLegacyCompletionEdge(node.NodeId, i, legacyOutcome.OutcomeId));
                }
            }
        }

        private static StepPlanGraphEdge NewLegacyCompletionEdge(Guid nodeId, int outputIndex, Guid outcomeId)
        {
            return new StepPlanGraphEdge
            {
                SourceType = StepPlanGraphEdgeSourceType.LegacyCompletionOutput,
                SourceNodeId = nodeId,
                SourceOutputIndex = outputIndex,
                TargetType = StepPlanGraphEdgeTargetType.Outcome,
                TargetOutcomeId = outcomeId
            };
        }

        /// <summary>
        /// Black or white, whichever reads better on the outcome colour.
        /// </summary>
        internal static Color GetOutcomeTextColor(Color background)
        {
            // The weights are the standard luma weights, and alpha is ignored. Pure red gives
            // 0.299 and therefore white text; yellow (1,1,0) gives 0.886 and therefore black text.
            float luminance = (0.299f * background.r) + (0.587f * background.g) + (0.114f * background.b);
            return luminance > 0.5f ? Color.black : Color.white;
        }

        internal static Color CreateOutcomeCardColor()
        {
            // Only the hue is random. With S 0.45 and V 0.75 each channel lies between 0.4125 and
            // 0.75, so some hues give black text and others white: a red hue scores about 0.513, a
            // blue hue about 0.451.
            return Color.HSVToRGB(UnityEngine.Random.value, 0.45f, 0.75f);
        }

        internal static void EnsureOutcomeCardColor(StepOutcomeDefinition outcome)
        {
            // An alpha of zero or less counts as "no colour assigned yet", which is what a default
            // Color has. The repository's backfill check uses the same test.
            if (outcome == null || outcome.Color.a > 0f)
            {
                return;
            }

            outcome.Color = CreateOutcomeCardColor();
        }

        internal static bool TryParseEnumValue<TEnum>(string value, out TEnum parsed) where TEnum : struct, Enum
        {
            parsed = default;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            // The match is case-sensitive. Null or empty text returns false with parsed left at
            // default.
            return Enum.TryParse(value, false, out parsed);
        }

        internal static Guid ParseGuidOrEmpty(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return Guid.Empty;
            }

            // The "(None)" dropdown label, empty text and unparseable text all give Guid.Empty, so
            // callers can't tell "no selection" apart from bad input.
            if (string.Equals(value, "(None)", StringComparison.Ordinal))
            {
                return Guid.Empty;
            }

            return Guid.TryParse(value, out Guid parsed) ? parsed : Guid.Empty;
        }

        internal static bool IsDropdownExpanded(TMP_Dropdown dropdown)
        {
            if (dropdown == null)
            {
                return false;
            }

            // The public instance IsExpanded bool is read by reflection. If the property is
            // missing or has another type, the dropdown is reported as closed.
            PropertyInfo property = dropdown.GetType().GetProperty("IsExpanded", BindingFlags.Instance | BindingFlags.Public);
            if (property == null || property.PropertyType != typeof(bool))
            {
                return false;
            }

            if (property.GetValue(dropdown, null) is bool expanded)
            {
                return expanded;
            }

            return false;
        }
    }
}
