/*
 * Prepares and checks step plans for the step manager. Normalize fills null names, descriptions,
 * graph lists, outcome lists, labels and condition values in place and calls
 * EnsureOutcomeCardColor on each outcome, returning the same plan. Validate makes two passes over
 * the steps: the first collects ids and names of steps with a non-empty id, and the second checks
 * each step's next-step routing, outcomes, legacy targets and conditions against them, gathering
 * warnings into a report. Target checks resolve objects against the chapter selected in the asset
 * cache and are suppressed while a chapter loads or play mode is active.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Runtime.Steps;

namespace ValdeDor.Builder.Panels.StepManager
{
  public class StepPlanValidator
  {
    public const string MESSAGE_DEFAULT = "No validation warnings.";

    #region Public Methods

    public static StepPlan Normalize( StepPlan plan )
    {
      plan.Metadata ??= "";

      if ( plan.Steps == null )
      {
        plan.Steps = new ObservableCollection<StepDefinition>();
        // A plan with no step list gets an empty one and needs no further work.
        return plan;
      }

      for ( int stepIndex = 0; stepIndex < plan.Steps.Count; stepIndex++ )
      {
        var step = plan.Steps[stepIndex];
        if ( step == null )
        {
          // Null steps and outcomes are skipped rather than removed, so indices stay as they were.
          continue;
        }

        step.DisplayName ??= string.Empty;
        step.Description ??= string.Empty;
        step.GraphNodes ??= new List<StepPlanGraphNode>();
        step.GraphEdges ??= new List<StepPlanGraphEdge>();

        if ( step.Outcomes == null )
        {
          step.Outcomes = new List<StepOutcomeDefinition>();
          // A step whose outcome list was null gets an empty one; there is nothing more to fill
          // for it.
          continue;
        }

        for ( int outcomeIndex = 0; outcomeIndex < step.Outcomes.Count; outcomeIndex++ )
        {
          var outcome = step.Outcomes[outcomeIndex];
          if ( outcome == null )
          {
            continue;
          }

          outcome.Label ??= string.Empty;
          StepManagerHelpers.EnsureOutcomeCardColor( outcome );
          // The outcome's object and conditions sit on the step's LegacyCompletion node; outcomes
          // that have none there are left without.
          var legacyOutcome = StepManagerHelpers.GetLegacyCompletion( step, false )?.LegacyOutcomes?.Find( candidate => candidate != null && candidate.OutcomeId == outcome.OutcomeId );
          if ( legacyOutcome == null )
          {
            continue;
          }

          if ( legacyOutcome.ConditionGroup == null || legacyOutcome.ConditionGroup.Count == 0 )
          {
            // An empty or missing condition group becomes a list holding a single default
            // condition, so the outcome always carries at least one condition entry.
            legacyOutcome.ConditionGroup = new List<ConditionDefinition>
                                     {
                                       default
                                     };
            continue;
          }

          for ( int conditionIndex = 0; conditionIndex < legacyOutcome.ConditionGroup.Count; conditionIndex++ )
          {
            var condition = legacyOutcome.ConditionGroup[conditionIndex];
            condition.Value ??= string.Empty;
            // The element is read into a local, filled and written back; for a value-type
            // condition, the change would otherwise be lost on the copy.
            legacyOutcome.ConditionGroup[conditionIndex] = condition;
          }
        }
      }

      return plan;
    }
    
    internal static StepPlanValidationReport Validate( StepPlan plan )
    {
      // A null or empty step list yields the shared empty report with no warnings.
      if ( plan.Steps == null || plan.Steps.Count == 0 )
      {
        return StepPlanValidationReport.Empty;
      }

      var validStepIds = new HashSet<Guid>();
      var stepNamesById = new Dictionary<Guid, string>();
      for ( int stepIndex = 0; stepIndex < plan.Steps.Count; stepIndex++ )
      {
        var step = plan.Steps[stepIndex];
        // Steps with an empty id cannot be routing targets, so they are left out of validStepIds
        // and skipped in the checks below.
        if ( step == null || step.StepId == Guid.Empty )
        {
          continue;
        }

        validStepIds.Add( step.StepId );
        // A duplicate id keeps the name of the later step.
        stepNamesById[ step.StepId ] = step.DisplayName ?? string.Empty;
      }

      var warnings = new List<StepPlanValidationWarning>();
      // Computed once per call, so every target check in this run sees the same decision.
      var suppressMissingTargetWarnings = ShouldSuppressMissingTargetWarnings();

      for ( int stepIndex = 0; stepIndex < plan.Steps.Count; stepIndex++ )
      {
        var step = plan.Steps[stepIndex];
        if ( step == null || step.StepId == Guid.Empty )
        {
          continue;
        }

        string stepName = step.DisplayName ?? string.Empty;
        var completionMode = StepManagerHelpers.GetCompletionMode( step );
        var stepNextStepId = StepManagerHelpers.GetNextStepId( step );
        if ( stepNextStepId == step.StepId )
        {
          AddWarning( step.StepId, Guid.Empty, $"Step '{stepName}' Next Step references itself.", warnings );
        }

        if ( stepNextStepId != Guid.Empty && !validStepIds.Contains( stepNextStepId ) )
        {
          AddWarning( step.StepId, Guid.Empty, $"Step '{stepName}' Next Step references a missing step.", warnings );
        }

        // Only AllMust steps use the step-level Next Step, and the last step may leave it empty:
        // in a three-step plan, indices 0 and 1 are warned when it is unset, index 2 is not.
        if ( completionMode == CompletionModes.AllMust && stepIndex < plan.Steps.Count - 1 && stepNextStepId == Guid.Empty )
        {
          AddWarning( step.StepId, Guid.Empty, $"Step '{stepName}' Next Step is not set.", warnings );
        }

        if ( step.Outcomes == null || step.Outcomes.Count == 0 )
        {
          AddWarning( step.StepId, Guid.Empty, $"Step '{stepName}' has no outcomes.", warnings );
          // Without outcomes there is nothing else to check for this step.
          continue;
        }

        // The routing counts exist only in AnyOutcome mode, where each outcome picks the next step, so
        // two outcomes leading to the same step are reported.
        var outcomeRoutingCounts = completionMode == CompletionModes.AnyOutcome ? new Dictionary<Guid, int>() : null;

        for ( int outcomeIndex = 0; outcomeIndex < step.Outcomes.Count; outcomeIndex++ )
        {
          var outcome = step.Outcomes[ outcomeIndex ];
          if ( outcome == null )
          {
            continue;
          }

          string outcomeName = outcome.Label ?? string.Empty;
          var legacyOutcome = StepManagerHelpers.GetLegacyOutcome( step, outcome.OutcomeId, false );
          // An empty target reports Object not set; a set target is looked up in the selected
          // chapter unless suppression is on.
          if ( legacyOutcome.Target.GuidId == Guid.Empty )
          {
            AddWarning( step.StepId, outcome.OutcomeId, $"Step '{stepName}' Outcome '{outcomeName}' Object is not set.", warnings );
          }
          else if ( !suppressMissingTargetWarnings && !TargetExistsInSelectedChapter( legacyOutcome.Target ) )
          {
            AddWarning( step.StepId, outcome.OutcomeId, $"Step '{stepName}' Outcome '{outcomeName}' Object references a missing {legacyOutcome.Target.RefType} target '{legacyOutcome.Target.GuidId}'.", warnings );
          }

          if ( legacyOutcome.ConditionGroup == null || legacyOutcome.ConditionGroup.Count == 0 )
          {
            AddWarning( step.StepId, outcome.OutcomeId, $"Step '{stepName}' Outcome '{outcomeName}' Condition is not set.", warnings );
          }
          else
          {
            bool interactableWarningAdded = false;
            for ( int conditionIndex = 0; conditionIndex < legacyOutcome.ConditionGroup.Count; conditionIndex++ )
            {
              var condition = legacyOutcome.ConditionGroup[ conditionIndex ];

              // StateEquals must point at one instance; a RefType of Guid or any other type draws
              // this warning once per such condition.
              if ( condition.ConditionType == ConditionTypes.StateEquals && legacyOutcome.Target.RefType != RefTypes.Instance )
              {
                AddWarning( step.StepId, outcome.OutcomeId, $"Step '{stepName}' Outcome '{outcomeName}' State condition must target a specific State Machine instance.", warnings );
              }

              if ( condition.ConditionType == ConditionTypes.StateEquals && string.IsNullOrWhiteSpace( condition.Value ) )
              {
                AddWarning( step.StepId, outcome.OutcomeId, $"Step '{stepName}' Outcome '{outcomeName}' State Value is not set.", warnings );
                // An empty State value ends the condition loop for this outcome, so later
                // conditions get no further warnings.
                break;
              }

              // The interactable warning needs a set target, an Interacted condition, none already
              // added for this outcome, and a resolved spark whose Interactable trait is missing
              // or false.
              if ( legacyOutcome.Target.GuidId == Guid.Empty ||
                   condition.ConditionType != ConditionTypes.Interacted ||
                   interactableWarningAdded ||
                   !TargetHasDisabledTrait<TraitInteractable>( legacyOutcome.Target ) )
              {
                continue;
              }

              // The target may become interactable while this chapter is running.
              interactableWarningAdded = true;
              AddWarning(
                step.StepId,
                outcome.OutcomeId,
                $"Step '{stepName}' Outcome '{outcomeName}' requires 'Is Interactable' to be enabled at interaction time. It is currently disabled at author time; enable it directly, from a previous step, or from this step's OnEnter behavior.",
                warnings );
            }
          }

          if ( outcome.NextStepId == step.StepId && outcome.NextStepId != Guid.Empty )
          {
            AddWarning( step.StepId, outcome.OutcomeId, $"Step '{stepName}' Outcome '{outcomeName}' Next Step references its own step.", warnings );
          }

          if ( outcome.NextStepId != Guid.Empty && !validStepIds.Contains( outcome.NextStepId ) )
          {
            AddWarning( step.StepId, outcome.OutcomeId, $"Step '{stepName}' Outcome '{outcomeName}' Next Step references a missing step.", warnings );
          }

          // In AnyOutcome mode every outcome chooses the next step, so each one needs a target.
          if ( completionMode == CompletionModes.AnyOutcome && outcome.NextStepId == Guid.Empty )
          {
            AddWarning( step.StepId, outcome.OutcomeId, $"Step '{stepName}' Outcome '{outcomeName}' Next Step is not set.", warnings );
          }

          if ( outcomeRoutingCounts != null )
          {
            Guid nextStepId = outcome.NextStepId;
            // Only routes to a real other step are counted; empty, self and missing targets
            // already drew their own warnings above.
            if ( nextStepId != Guid.Empty && nextStepId != step.StepId && validStepIds.Contains( nextStepId ) )
            {
              outcomeRoutingCounts[ nextStepId ] = outcomeRoutingCounts.TryGetValue( nextStepId, out int count )
                                                     ? count + 1
                                                     : 1;
            }
          }
        }

        if ( outcomeRoutingCounts == null )
        {
          continue;
        }

        foreach ( var outcomeRouting in outcomeRoutingCounts )
        {
          if ( outcomeRouting.Value <= 1 )
          {
            continue;
          }

          // Example: outcomes A and B both routing to step X give X a count of 2 and one warning
          // naming X's display name.
          string targetName = stepNamesById.TryGetValue( outcomeRouting.Key, out string resolvedName )
                                ? resolvedName
                                : outcomeRouting.Key.ToString();
          AddWarning( step.StepId, Guid.Empty, $"Step '{stepName}' has multiple outcomes routing to '{targetName}'.", warnings );
        }
      }

      // With no warnings the shared Empty report is returned instead of a new one.
      return warnings.Count > 0
               ? new StepPlanValidationReport( warnings.ToArray() )
               : StepPlanValidationReport.Empty;
    }

    private static bool TargetExistsInSelectedChapter( TargetRef target )
    {
      return TryResolveTargetSpark( target, out _ );
    }

    /// <summary>
    /// Returns true when a chapter is loading, play mode is active, or reading either singleton
    /// throws; a null singleton counts as not loading and not playing.
    /// </summary>
    private static bool ShouldSuppressMissingTargetWarnings()
    {
      try
      {
        if ( Singleton<AssetCache>.Instance?.IsLoadingChapter == true )
        {
          return true;
        }

        return Singleton<StateData>.Instance?.PlayModeActive == true;
      }
      catch ( Exception )
      {
        // Authoring validation must not throw during package or scene transitions.
        // Missing target checks are suppressed until the destination asset graph is stable.
        return true;
      }
    }

    private static bool TargetHasDisabledTrait<TTrait>( TargetRef target )
      where TTrait : Trait<bool>
    {
      if ( !TryResolveTargetSpark( target, out var spark ) )
      {
        return false;
      }

      // Example: a spark without the trait, or with it set to false, counts as disabled; an
      // unresolved target counts as not disabled, so it draws no interactable warning.
      return !spark.TryGetTrait( out TTrait trait ) || !trait.Value;
    }

    private static bool TryResolveTargetSpark( TargetRef target, out Spark spark )
    {
      spark = null;
      // An empty id never resolves, so both callers treat it as unresolved.
      if ( target.GuidId == Guid.Empty )
      {
        return false;
      }

      var chapter = GetSelectedChapterOrNull();
      if ( chapter?.Sparks == null )
      {
        return false;
      }

      for ( int sparkIndex = 0; sparkIndex < chapter.Sparks.Count; sparkIndex++ )
      {
        var candidate = chapter.Sparks[ sparkIndex ];
        if ( candidate == null )
        {
          continue;
        }

        // Guid refs match a spark's Guid and Instance refs its GuidInstance; any other RefType
        // never matches, so such a target is treated as missing. The first match in chapter order
        // wins.
        bool matches = target.RefType switch
        {
          RefTypes.Guid => candidate.Guid == target.GuidId,
          RefTypes.Instance => candidate.GuidInstance == target.GuidId,
          _ => false
        };
        if ( !matches )
        {
          continue;
        }

        spark = candidate;
        return true;
      }

      return false;
    }

    private static Chapter GetSelectedChapterOrNull()
    {
      try
      {
        // Any exception from the cache is turned into null, which leaves every target unresolved
        // for this call.
        return Singleton<AssetCache>.Instance?.SelectedChapter;
      }
      catch ( Exception )
      {
        return null;
      }
    }

    static void AddWarning( Guid stepId, Guid outcomeId, string message, List<StepPlanValidationWarning> warnings )
    {
      warnings.Add( new StepPlanValidationWarning( stepId, outcomeId, message ) );
    }
    
    #endregion
    
  }
}
