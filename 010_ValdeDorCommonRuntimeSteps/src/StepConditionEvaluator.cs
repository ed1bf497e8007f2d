/*
 * Decides whether a legacy outcome has been reached: every condition in its group must hold for
 * the outcome's single target. Interacted, grabbed and collided conditions ask the shared
 * interaction tracker. A state condition resolves the target's instance spark through the target
 * resolver and compares that spark's current state.
 */
namespace ValdeDor.Common.Runtime.Steps
{
    using Assets.Types.Sparks.Configs;

    public sealed class StepConditionEvaluator
    {
        private readonly StepInteractionTracker _interactionTracker;
        private readonly StepRuntimeTargetResolver _targetResolver;

        public StepConditionEvaluator(StepInteractionTracker interactionTracker, StepRuntimeTargetResolver targetResolver)
        {
            _interactionTracker = interactionTracker;
            _targetResolver = targetResolver;
        }

        /// <summary>
        /// A missing or empty condition group counts as not satisfied, so an outcome without
        /// conditions never completes. The loop stops at the first failing condition.
        /// </summary>
        public bool IsOutcomeSatisfied(LegacyOutcomeData outcome)
        {
            if (outcome?.ConditionGroup is null || outcome.ConditionGroup.Count == 0)
            {
                return false;
            }

            for (var i = 0; i < outcome.ConditionGroup.Count; i++)
            {
                var condition = outcome.ConditionGroup[i];
                if (!IsConditionSatisfied(outcome.Target, condition))
                {
                    return false;
                }
            }

            return true;
        }

        private bool IsConditionSatisfied(TargetRef target, ConditionDefinition condition)
        {
            // Unknown condition types evaluate to false, which keeps the whole outcome
            // unsatisfied.
            return condition.ConditionType switch
            {
                ConditionTypes.Interacted => _interactionTracker.WasTargetInteracted(target),
                ConditionTypes.Grabbed => _interactionTracker.WasTargetGrabbed(target),
                ConditionTypes.Collided => _interactionTracker.WasTargetCollided(target),
                ConditionTypes.StateEquals => IsStateEqual(target, condition.Value),
                _ => false,
            };
        }

        private bool IsStateEqual(TargetRef target, string expectedValue)
        {
            if (string.IsNullOrWhiteSpace(expectedValue))
            {
                return false;
            }

            if (!_targetResolver.TryResolveInstanceSpark(target, out var spark))
            {
                return false;
            }

            // Only the expected value is trimmed, and the comparison is case-sensitive. Example:
            // expected " Open " matches a state named "Open" but not "open". An empty current
            // state never matches.
            var currentState = GetCurrentStateValue(spark);
            return !string.IsNullOrEmpty(currentState) &&
                   string.Equals(currentState, expectedValue.Trim(), System.StringComparison.Ordinal);
        }

        private static string GetCurrentStateValue(Assets.Types.Sparks.Spark spark)
        {
            if (spark is null)
            {
                return string.Empty;
            }

            // Checked before StateMachine, so a spark matching both reports its name. A plain
            // StateMachine reports its numeric id as text, for example "3".
            if (spark is StateMachineNamed namedStateMachine)
            {
                return namedStateMachine.CurrentStateName;
            }

            if (spark is StateMachine stateMachine)
            {
                return stateMachine.CurrentStateId.ToString();
            }

            return string.Empty;
        }
    }
}
