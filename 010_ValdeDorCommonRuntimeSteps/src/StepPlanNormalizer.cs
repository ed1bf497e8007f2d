/*
 * Provides the blank plan and the in-place normalization that the serializer applies on every
 * write and read. Null strings become empty, null step collections become empty ones, outcomes
 * with non-positive alpha get a random color, and empty port ids are removed from graph nodes.
 * Normalize returns the same instance it was given.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValdeDor.Common.Runtime.Steps
{
    /// <summary>
    /// Applies deterministic defaults and side effects for StepPlans before validation,
    /// serialization, runtime activation, or editor synchronization.
    /// </summary>
    public static class StepPlanNormalizer
    {
        /// <summary>
        /// The only version that Serialize accepts, and the version that version 1 plans are raised
        /// to.
        /// </summary>
        public const int DEFAULT_VERSION = 2;

        public static StepPlan CreateBlankPlan()
        {
            return new StepPlan
            {
                PlanId = 0,
                Version = DEFAULT_VERSION,
                Steps = new System.Collections.ObjectModel.ObservableCollection<StepDefinition>(),
                Metadata = string.Empty
            };
        }

        internal static Color CreateOutcomeCardColor()
        {
            // Random hue with fixed saturation 0.45 and value 0.75, so the result differs between
            // calls.
            return Color.HSVToRGB(UnityEngine.Random.value, 0.45f, 0.75f);
        }

        public static StepPlan Normalize(StepPlan plan)
        {
            plan.Metadata ??= string.Empty;

            // A plan without steps gets an empty collection and skips the per-step pass.
            if (plan.Steps == null)
            {
                plan.Steps = new System.Collections.ObjectModel.ObservableCollection<StepDefinition>();
                return plan;
            }

            foreach (var step in plan.Steps)
            {
                if (step == null)
                    continue;

                step.DisplayName ??= string.Empty;
                step.Description ??= string.Empty;
                step.GraphNodes ??= new System.Collections.Generic.List<StepPlanGraphNode>();
                step.GraphEdges ??= new System.Collections.Generic.List<StepPlanGraphEdge>();
                step.Outcomes ??= new System.Collections.Generic.List<StepOutcomeDefinition>();

                foreach (var outcome in step.Outcomes)
                {
                    if (outcome == null)
                        continue;

                    outcome.Label ??= string.Empty;
                    EnsureOutcomeColor(outcome);
                }

                foreach (var node in step.GraphNodes)
                {
                    node?.InputPortIds?.RemoveAll(portId => portId == Guid.Empty);
                }
            }

            return plan;
        }

        /// <summary>
        /// True when any non-null outcome still has alpha at or below zero, which is exactly when
        /// Normalize would assign it a color.
        /// </summary>
        internal static bool RequiresOutcomeColorBackfill(StepPlan plan)
        {
            if (plan.Steps == null)
                return false;

            for (int stepIndex = 0; stepIndex < plan.Steps.Count; stepIndex++)
            {
                var step = plan.Steps[stepIndex];
                if (step?.Outcomes == null)
                    continue;

                for (int outcomeIndex = 0; outcomeIndex < step.Outcomes.Count; outcomeIndex++)
                {
                    var outcome = step.Outcomes[outcomeIndex];
                    if (outcome != null && outcome.a <= 0f)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only alpha decides: an outcome with RGB set but alpha 0 is still recolored.
        /// </summary>
        internal static void EnsureOutcomeColor(StepOutcomeDefinition outcome)
        {
            if (outcome == null)
                return;

            if (outcome.a > 0f)
                return;

            outcome.Color = CreateOutcomeCardColor();
        }
    }
}
