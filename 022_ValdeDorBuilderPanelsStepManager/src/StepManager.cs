/*
 * Holds the step plan edited in the builder panel inside a StepManagerData and applies each step,
 * outcome and step-graph edit as a command recorded with UndoManager. After each edit it writes
 * the whole plan to the repository under the selected chapter, when one is selected. Step-list
 * edits store a pending selection that HandlePlanStepsChanged consumes when the plan's steps
 * change; that handler then raises OnPlanChanged and OnSelectionChanged. Edits inside a step
 * resync the step's completion-node edges and are folded into one OnStepChanged per frame by a
 * coroutine. Validation runs one frame after any plan change, or a change to the selected
 * chapter's sparks or their interactable traits, and reports only when its signature changes or a
 * plan change forces it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Runtime.Steps;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Builder.Panels.StepManager
{
    /// <summary>
    /// RequireComponent makes Unity add both components alongside this one, so the GetComponent
    /// calls in Awake find them.
    /// </summary>
    [RequireComponent(typeof(StepManagerUI), typeof(StepPlanSerializer))]
    public class StepManager : MonoBehaviour
    {
        private const string DEFAULT_NEW_STEP_NAME = "New Step";
        /// <summary>
        /// Also used as the undo action name of NewStepOutcome.
        /// </summary>
        private const string DEFAULT_NEW_OUTCOME_NAME = "New Outcome";
        /// <summary>
        /// New outcomes start with no next step and a new card colour; their object and conditions
        /// (empty target, one default condition) are read as defaults until first edited.
        /// </summary>
        private static StepOutcomeDefinition GetNewStepOutcome()
        {
            // Each call draws a fresh random id, so outcomes created this way never share an id.
            return GetNewStepOutcome(Guid.NewGuid());
        }

        /// <summary>
        /// Callers that need the id before the outcome exists pass it in, as NewStepOutcome does,
        /// so its undo can later find the outcome by that id.
        /// </summary>
        private static StepOutcomeDefinition GetNewStepOutcome(Guid newOutcomeId)
        {
            // Each new outcome gets its own colour from the helper, so two new outcomes are told
            // apart on their cards.
            return new StepOutcomeDefinition
            {
                OutcomeId = newOutcomeId,
                Label = DEFAULT_NEW_OUTCOME_NAME,
                NextStepId = Guid.Empty,
                Color = StepManagerHelpers.CreateOutcomeCardColor()
            };
        }

        /// <summary>
        /// OnPlanChanged fires after the step list changes, OnStepChanged after an edit inside one
        /// step, at most once per frame.
        /// </summary>
        public event Action<StepPlan> OnPlanChanged;
        public event Action<StepDefinition> OnStepChanged;
        /// <summary>
        /// Carries the selected id and its definition; the definition is null when the id is
        /// Guid.Empty.
        /// </summary>
        public event Action<Guid, StepDefinition> OnSelectionChanged;
        public event Action<StepPlanValidationReport> OnValidationChanged;

        /// <summary>
        /// Created in Awake; null before it runs, which CurrentPlan and OnDestroy both check for.
        /// </summary>
        private StepManagerData _data;
        private StepPlanSerializer _serializer;
        private StepManagerUI _ui;
        /// <summary>
        /// Guid.Empty means no step is selected.
        /// </summary>
        private Guid _selectedStepId = Guid.Empty;
        /// <summary>
        /// Set by InsertStepAt, RemoveStepAt and MoveStep just before they change the list, and
        /// read once by HandlePlanStepsChanged; the flag separates "select nothing" (a pending
        /// Guid.Empty) from "no request".
        /// </summary>
        private bool _hasPendingSelection;
        private Guid _pendingSelectionStepId = Guid.Empty;
        /// <summary>
        /// While the flag is true a NotifyStepChangedNextFrame coroutine is expected to run; the id
        /// is the step it will report, overwritten by each later request in the same frame.
        /// </summary>
        private bool _isStepChangedQueued;
        private Guid _queuedStepChangedStepId = Guid.Empty;
        /// <summary>
        /// _isValidationQueued blocks a second validation coroutine in the same frame;
        /// _hasPendingValidation records that validation was asked for while the component was
        /// inactive.
        /// </summary>
        private bool _isValidationQueued;
        private bool _hasPendingValidation;
        /// <summary>
        /// Set by NotifyPlanChanged so the next validation reports even when its signature is
        /// unchanged.
        /// </summary>
        private bool _forceValidationNotification;
        /// <summary>
        /// Signature of the last report computed, starting at zero; compared to decide whether
        /// OnValidationChanged fires.
        /// </summary>
        private int _validationSignatureHash;
        /// <summary>
        /// Kept so OnDisable can stop the scheduled validation.
        /// </summary>
        private Coroutine _validationCoroutine;
        /// <summary>
        /// The chapter whose Sparks collection currently has
        /// HandleValidationSparksCollectionChanged attached.
        /// </summary>
        private Chapter _validationObservedChapter;
        /// <summary>
        /// Sparks that currently have a trait handler attached, or were checked for one; the set
        /// keeps subscriptions one per spark and lets UnobserveValidationChapter detach them all.
        /// </summary>
        private readonly HashSet<global::ValdeDor.Common.Assets.Types.Sparks.Spark> _validationObservedSparks = new();

        public Guid SelectedStepId => _selectedStepId;

        /// <summary>
        /// Returns the default StepPlan value when Awake has not yet created the data.
        /// </summary>
        internal StepPlan CurrentPlan => _data == null ? default : _data.StepPlan;

        private void Awake()
        {
            // The data, serializer and UI must be ready before the UI is given this manager, since
            // edits from the UI read _data directly.
            _data = new StepManagerData();
            _serializer = GetComponent<StepPlanSerializer>();
            _ui = GetComponent<StepManagerUI>();
            _ui.Init(this);

            // Both handlers are detached in OnDestroy; GraphEdgesChanged is a static event, so
            // leaving it attached would keep this component referenced after it is destroyed.
            _data.OnPlanStepsChanged += HandlePlanStepsChanged;
            StepPlanDataHandler.GraphEdgesChanged += HandleGraphEdgesChanged;
            StepPlanGraphAuthoring.Initialize();
        }

        private void OnEnable()
        {
            // OnDisable detaches from the asset cache, so each enable attaches again and picks up
            // the chapter selected in the meantime.
            SubscribeValidationAssetCache();

            // Any validation missed while inactive is covered by the QueueValidation call at the
            // end of this method, so the flag only needs clearing.
            if (_hasPendingValidation)
            {
                _hasPendingValidation = false;
            }

            // A step notification still marked as queued lost its coroutine when the object was
            // deactivated, so it is started again here.
            if (_isStepChangedQueued)
            {
                StartCoroutine(NotifyStepChangedNextFrame());
            }

            // Validates once on every enable, so the report reflects changes made while the panel
            // was inactive.
            QueueValidation();
        }

        private void OnDisable()
        {
            // Detached so chapter and spark changes while disabled do not keep calling into this
            // component.
            UnsubscribeValidationAssetCache();

            // With no scheduled validation there is nothing to stop, and the flags stay as they
            // are.
            if (_validationCoroutine == null)
            {
                return;
            }

            // The stopped coroutine's validation is lost, so it is marked as pending and the
            // queued flag cleared; otherwise QueueValidation would treat it as still scheduled and
            // never start another.
            StopCoroutine(_validationCoroutine);
            _validationCoroutine = null;
            _isValidationQueued = false;
            _hasPendingValidation = true;
        }

        private void OnDestroy()
        {
            // _data is null if Awake never ran, for example when the object was never active.
            if (_data != null)
            {
                _data.OnPlanStepsChanged -= HandlePlanStepsChanged;
            }

            StepPlanDataHandler.GraphEdgesChanged -= HandleGraphEdgesChanged;
            // Removes the asset cache handler and every chapter and spark handler, which would
            // otherwise outlive this component.
            UnsubscribeValidationAssetCache();
        }

        public void LoadPlan(StepPlan plan)
        {
            // Clears selection state and any queued step notification so ids from the previous
            // plan are not carried over; with no pending selection and an empty current selection,
            // HandlePlanStepsChanged falls back to the new plan's first step.
            _selectedStepId = Guid.Empty;
            _hasPendingSelection = false;
            _pendingSelectionStepId = Guid.Empty;
            _isStepChangedQueued = false;
            _queuedStepChangedStepId = Guid.Empty;
            // Replacing the plan is not recorded with UndoManager and does not mark the chapter's
            // plan dirty.
            _data.ReplacePlan(plan);
            QueueValidation();
        }

        [ContextMenu("Load Plan")]
        public void LoadPlan()
        {
            // Loads the plan of a freshly made StepManagerData, which is whatever that class
            // starts with.
            LoadPlan(new StepManagerData().StepPlan);
        }

        internal void SelectStep(Guid stepId)
        {
            // Reselecting the current id raises no event; this also covers clearing a selection
            // that is already empty.
            if (_selectedStepId == stepId)
            {
                return;
            }

            // An id not in the plan clears the selection rather than selecting a missing step.
            if (stepId != Guid.Empty && !PlanContainsStep(stepId))
            {
                stepId = Guid.Empty;
            }

            _selectedStepId = stepId;

            StepDefinition selectedDefinition = null;
            // Looks the step up again to get its definition; if that fails the selection is
            // cleared, so the event never pairs an id with a null definition.
            if (_selectedStepId != Guid.Empty && !TryGetStep(_selectedStepId, out selectedDefinition))
            {
                _selectedStepId = Guid.Empty;
                selectedDefinition = null;
            }

            OnSelectionChanged?.Invoke(_selectedStepId, selectedDefinition);
        }

        /// <summary>
        /// A second call before the steps-changed handler runs replaces the earlier request.
        /// </summary>
        private void QueuePendingSelection(Guid stepId)
        {
            _hasPendingSelection = true;
            _pendingSelectionStepId = stepId;
        }

        /// <summary>
        /// Returns the pending request once and clears it, so a later plan change falls back to the
        /// current selection instead of reusing a stale request.
        /// </summary>
        private Guid ConsumePendingSelectionOrCurrent()
        {
            if (!_hasPendingSelection)
            {
                return _selectedStepId;
            }

            var pending = _pendingSelectionStepId;
            _hasPendingSelection = false;
            _pendingSelectionStepId = Guid.Empty;
            return pending;
        }

        private void PublishSelection()
        {
            // Unlike SelectStep this always raises the event, even when the id is unchanged,
            // because listeners need the selection republished after the plan itself changed.
            StepDefinition selectedDefinition = null;
            if (_selectedStepId != Guid.Empty && !TryGetStep(_selectedStepId, out selectedDefinition))
            {
                _selectedStepId = Guid.Empty;
                selectedDefinition = null;
            }

            OnSelectionChanged?.Invoke(_selectedStepId, selectedDefinition);
        }

        private Guid GetFallbackSelection(StepPlan plan)
        {
            // A null or empty step list yields no selection; otherwise the first step is chosen.
            if (plan.Steps == null || plan.Steps.Count == 0)
            {
                return Guid.Empty;
            }

            return plan.Steps[0].StepId;
        }

        private void SubscribeValidationAssetCache()
        {
            // With no asset cache nothing is observed until the next enable, and validation runs
            // only on plan and step edits.
            var assetCache = Singleton<global::ValdeDor.Common.Assets.Types.Utilities.AssetCache>.Instance;
            if (assetCache == null)
            {
                return;
            }

            // Detaching before attaching keeps exactly one subscription even when this runs on
            // repeated enables.
            assetCache.PropertyChanged -= HandleValidationAssetCachePropertyChanged;
            assetCache.PropertyChanged += HandleValidationAssetCachePropertyChanged;

            // Starts observing the currently selected chapter straight away rather than waiting
            // for a property change.
            var chapter = GetSelectedChapterOrNull(assetCache);
            ObserveValidationChapter(chapter);
        }

        private void UnsubscribeValidationAssetCache()
        {
            if (Singleton<global::ValdeDor.Common.Assets.Types.Utilities.AssetCache>.Instance != null)
            {
                // The instance is read twice; if it is gone there is no handler left to detach
                // from it.
                Singleton<global::ValdeDor.Common.Assets.Types.Utilities.AssetCache>.Instance.PropertyChanged -=
                    HandleValidationAssetCachePropertyChanged;
            }

            // Runs even without an asset cache, so chapter and spark handlers are always released.
            UnobserveValidationChapter();
        }

        private void HandleValidationAssetCachePropertyChanged(object sender,
            global::System.ComponentModel.PropertyChangedEventArgs args)
        {
            // A null argument carries no property name and is ignored.
            if (args == null)
            {
                return;
            }

            // Only a change of the selected chapter or of the loaded sparks can change what
            // validation sees; other properties are ignored.
            if (args.PropertyName != nameof(global::ValdeDor.Common.Assets.Types.Utilities.AssetCache.SelectedChapter) &&
                args.PropertyName != nameof(global::ValdeDor.Common.Assets.Types.Utilities.AssetCache.LoadedSparks))
            {
                return;
            }

            var assetCache = Singleton<global::ValdeDor.Common.Assets.Types.Utilities.AssetCache>.Instance;
            if (assetCache == null)
            {
                return;
            }

            // Re-observing is a no-op when the chapter is the same reference, but validation is
            // queued either way, since a LoadedSparks change keeps the chapter and still alters
            // the sparks.
            ObserveValidationChapter(GetSelectedChapterOrNull(assetCache));
            QueueValidation();
        }

        private void ObserveValidationChapter(Chapter chapter)
        {
            // Comparing by reference skips a full unsubscribe and resubscribe when the same
            // chapter is reported again.
            if (ReferenceEquals(_validationObservedChapter, chapter))
            {
                return;
            }

            // Detaches everything from the previous chapter before switching, so sparks of two
            // chapters are never observed at once.
            UnobserveValidationChapter();
            _validationObservedChapter = chapter;
            // A null chapter, or one without Sparks, is remembered but nothing is subscribed.
            if (_validationObservedChapter?.Sparks == null)
            {
                return;
            }

            // The collection handler keeps per-spark subscriptions in step as sparks are added to
            // or removed from the chapter.
            _validationObservedChapter.Sparks.CollectionChanged += HandleValidationSparksCollectionChanged;
            foreach (var spark in _validationObservedChapter.Sparks)
            {
                SubscribeValidationSpark(spark);
            }
        }

        private void UnobserveValidationChapter()
        {
            if (_validationObservedChapter?.Sparks != null)
            {
                _validationObservedChapter.Sparks.CollectionChanged -= HandleValidationSparksCollectionChanged;
            }

            // Iterates over a copy because UnsubscribeValidationSpark removes each spark from the
            // set, and changing a HashSet while enumerating it throws.
            foreach (var spark in _validationObservedSparks.ToArray())
            {
                UnsubscribeValidationSpark(spark);
            }

            _validationObservedSparks.Clear();
            // Cleared so the next ObserveValidationChapter call does not treat a chapter as
            // already observed.
            _validationObservedChapter = null;
        }

        private void HandleValidationSparksCollectionChanged(object sender,
            global::System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            // With no event data the changed items are unknown, so subscriptions are left alone
            // and only validation is queued.
            if (args == null)
            {
                QueueValidation();
                return;
            }

            // A Reset event carries no list of removed items, so every tracked spark is detached
            // and the current collection is subscribed again from scratch.
            if (args.Action == global::System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                foreach (var staleSpark in _validationObservedSparks.ToArray())
                {
                    UnsubscribeValidationSpark(staleSpark);
                }

                _validationObservedSparks.Clear();
                if (_validationObservedChapter?.Sparks != null)
                {
                    foreach (var spark in _validationObservedChapter.Sparks)
                    {
                        SubscribeValidationSpark(spark);
                    }
                }

                QueueValidation();
                return;
            }

            // Detaching removed sparks first means a Replace or Move, which lists the same spark
            // as both old and new, ends with that spark subscribed once.
            if (args.OldItems != null)
            {
                foreach (var oldItem in args.OldItems)
                {
                    if (oldItem is global::ValdeDor.Common.Assets.Types.Sparks.Spark oldSpark)
                    {
                        UnsubscribeValidationSpark(oldSpark);
                    }
                }
            }

            // Non-spark items are skipped by the pattern match.
            if (args.NewItems != null)
            {
                foreach (var newItem in args.NewItems)
                {
                    if (newItem is global::ValdeDor.Common.Assets.Types.Sparks.Spark newSpark)
                    {
                        SubscribeValidationSpark(newSpark);
                    }
                }
            }

            // Any add, remove, replace or move can change the validation result.
            QueueValidation();
        }

        private void SubscribeValidationSpark(global::ValdeDor.Common.Assets.Types.Sparks.Spark spark)
        {
            // A null spark is ignored, and HashSet.Add returns false for one already tracked,
            // which prevents attaching the trait handler twice.
            if (spark == null || !_validationObservedSparks.Add(spark))
            {
                return;
            }

            // Only sparks that have an interactable trait get a handler; others are tracked in the
            // set but raise nothing.
            if (spark.TryGetTrait<global::ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits.TraitInteractable>(
                    out var interactableTrait))
            {
                interactableTrait.OnValueChanged += HandleValidationTraitChanged;
            }
        }

        private void UnsubscribeValidationSpark(global::ValdeDor.Common.Assets.Types.Sparks.Spark spark)
        {
            // Only sparks this component tracks are detached, so a spark never subscribed here is
            // left untouched.
            if (spark == null || !_validationObservedSparks.Remove(spark))
            {
                return;
            }

            if (spark.TryGetTrait<global::ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits.TraitInteractable>(
                    out var interactableTrait))
            {
                interactableTrait.OnValueChanged -= HandleValidationTraitChanged;
            }
        }

        /// <summary>
        /// The new trait value is not used; any change simply schedules a new validation.
        /// </summary>
        private void HandleValidationTraitChanged(
            global::ValdeDor.Common.Assets.Types.Sparks.Elements.Common.Trait<bool>.OnValueChangedStruct _)
        {
            QueueValidation();
        }

        private static Chapter GetSelectedChapterOrNull(
            global::ValdeDor.Common.Assets.Types.Utilities.AssetCache assetCache)
        {
            // Any exception while reading SelectedChapter is treated as no chapter selected, so
            // observation and validation go on with nothing observed.
            try
            {
                return assetCache?.SelectedChapter;
            }
            catch (global::System.Exception)
            {
                return null;
            }
        }

        internal void AddStep()
        {
            // The new step starts with one default outcome and empty graph lists, so graph
            // commands and outcome lookups never see null lists on it.
            var step = new StepDefinition
            {
                StepId = Guid.NewGuid(),
                DisplayName = DEFAULT_NEW_STEP_NAME,
                Description = string.Empty,
                Outcomes = new List<StepOutcomeDefinition> { GetNewStepOutcome() },
                GraphNodes = new List<StepPlanGraphNode>(),
                GraphEdges = new List<StepPlanGraphEdge>()
            };
            // The completion settings (AnyOutcome, no step-level next step) sit on the step's
            // LegacyCompletion node, wired to the first outcome.
            StepManagerHelpers.GetLegacyOutcome(step, step.Outcomes[0].OutcomeId, true);
            // Wires the completion node's edges to the step's outcome before the step enters the
            // plan.
            StepManagerHelpers.SyncLegacyCompletionEdges(step);
            // Captured before the command runs, so redo always reinserts at the position the step
            // was first added, the end of the list at that time.
            var originalIndex = _data.StepPlan.Steps.Count;
            // Redo inserts this same step object and selects it; undo finds it by id, because
            // other edits may have moved it since.
            ExecuteUndoCommand("Add Step", new Command(
                () => InsertStepAt(originalIndex, step, step.StepId),
                () =>
                {
                    if (!TryGetStepIndex(step.StepId, out var currentIndex))
                    {
                        return;
                    }

                    // Before removal, selection moves to a neighbour of the step being removed, as
                    // in RemoveStep.
                    var selectionStepId = GetNextSelectedStepIdAfterRemoval(currentIndex);
                    RemoveStepAt(currentIndex, selectionStepId);
                }));
        }

        internal void RemoveStep(Guid stepId)
        {
            // Guid.Empty and ids not in the plan are ignored, and no undo entry is recorded.
            if (stepId == Guid.Empty)
            {
                return;
            }

            if (!TryGetStepIndex(stepId, out var originalIndex))
            {
                return;
            }

            var steps = _data.StepPlan.Steps;
            if (steps == null || steps.Count == 0)
            {
                return;
            }

            // The removed step object is kept by the undo closure, so undo restores the same
            // instance with all its outcomes and graph data.
            var removedStep = steps[originalIndex];
            ExecuteUndoCommand("Remove Step", new Command(
                () =>
                {
                    // Redo looks the step up by id again, since its index may differ from the one
                    // captured.
                    if (!TryGetStepIndex(stepId, out var currentIndex))
                    {
                        return;
                    }

                    var selectionStepId = GetNextSelectedStepIdAfterRemoval(currentIndex);
                    RemoveStepAt(currentIndex, selectionStepId);
                },
                () => InsertStepAt(originalIndex, removedStep, removedStep.StepId)));
        }

        internal void ReorderSteps(int fromIndex, int toIndex)
        {
            // Out-of-range or equal indices are rejected here so that no undo entry is recorded
            // for a move that does nothing.
            var steps = _data.StepPlan.Steps;
            if (steps == null || steps.Count == 0)
            {
                return;
            }

            if (fromIndex < 0 || fromIndex >= steps.Count)
            {
                return;
            }

            if (toIndex < 0 || toIndex >= steps.Count)
            {
                return;
            }

            if (fromIndex == toIndex)
            {
                return;
            }

            // The current selection is captured and reapplied after each move and its undo, so the
            // selected step stays selected.
            var selectionStepId = _selectedStepId;
            // Undo moves the step back from toIndex to fromIndex.
            ExecuteUndoCommand("Reorder Steps", new Command(
                () => MoveStep(fromIndex, toIndex, selectionStepId),
                () => MoveStep(toIndex, fromIndex, selectionStepId)));
        }

        internal void SetStepDisplayName(Guid stepId, string displayName)
        {
            // Unknown ids are logged and ignored.
            if (!TryGetStep(stepId, out var step))
            {
                LogUtility.LogWarning($"No step definition found for step id: {stepId}");
                return;
            }

            // Names are single-line normalised before comparing, so an input that normalises to
            // the current name records no undo entry.
            var normalized = StepManagerHelpers.NormalizeSingleLine(displayName);
            if (string.Equals(step.DisplayName, normalized, StringComparison.Ordinal))
            {
                return;
            }

            // Old and new values are captured now; the setter looks the step up by id each time it
            // runs, so it works on the step the plan holds at that point rather than a reference
            // captured earlier.
            var oldValue = step.DisplayName;
            var newValue = normalized;
            ExecuteUndoCommand(
                "Edit Step Name",
                new ModifyValueCommand<string>(oldValue, newValue, value =>
                {
                    if (!TryGetStep(stepId, out var target))
                    {
                        return;
                    }

                    target.DisplayName = value;
                    // Goes through the step notification path, which also resyncs completion edges
                    // and later triggers validation.
                    QueueStepChangedNotification(stepId);
                }));
        }

        internal void SetStepDescription(Guid stepId, string description)
        {
            if (!TryGetStep(stepId, out var step))
            {
                LogUtility.LogWarning($"No step definition found for step id: {stepId}");
                return;
            }

            // Descriptions keep multiple lines, unlike step names, and the same no-change check
            // applies.
            var normalized = StepManagerHelpers.NormalizeMultiLine(description);
            if (string.Equals(step.Description, normalized, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = step.Description;
            var newValue = normalized;
            ExecuteUndoCommand(
                "Edit Step Description",
                new ModifyValueCommand<string>(oldValue, newValue, value =>
                {
                    if (!TryGetStep(stepId, out var target))
                    {
                        return;
                    }

                    target.Description = value;
                    QueueStepChangedNotification(stepId);
                }));
        }

        internal void SetStepCompletionMode(Guid stepId, string completionModeValue)
        {
            // Unknown step ids and unparsable mode strings are each logged and ignored.
            if (!TryGetStep(stepId, out var step))
            {
                LogUtility.LogWarning($"No step definition found for step id: {stepId}");
                return;
            }

            if (!StepManagerHelpers.TryParseEnumValue(completionModeValue, out CompletionModes completionMode))
            {
                LogUtility.LogWarning($"Invalid CompletionModes value '{completionModeValue}' for step id: {stepId}");
                return;
            }

            // The current mode is read through the helper, so a step without completion data is
            // compared against whatever the helper reports for it.
            if (StepManagerHelpers.GetCompletionMode(step) == completionMode)
            {
                return;
            }

            var oldValue = StepManagerHelpers.GetCompletionMode(step);
            var newValue = completionMode;
            ExecuteUndoCommand(
                "Edit Step Completion Mode",
                new ModifyValueCommand<CompletionModes>(oldValue, newValue, value =>
                {
                    if (!TryGetStep(stepId, out var target))
                    {
                        return;
                    }

                    // Passing true creates the step's completion data if it is missing, so the
                    // setter never writes to null.
                    StepManagerHelpers.GetLegacyCompletion(target, true).CompletionMode = value;
                    QueueStepChangedNotification(stepId);
                }));
        }

        internal void SetStepNextStepId(Guid stepId, string nextStepIdValue)
        {
            // Unknown step ids are logged and ignored.
            if (!TryGetStep(stepId, out var step))
            {
                LogUtility.LogWarning($"No step definition found for step id: {stepId}");
                return;
            }

            // An unparsable or empty string yields Guid.Empty, meaning no next step.
            var nextStepId = StepManagerHelpers.ParseGuidOrEmpty(nextStepIdValue);
            // Unlike SetStepOutcomeNextStepId, an id not in the plan is cleared silently without a
            // warning.
            if (nextStepId != Guid.Empty && !PlanContainsStep(nextStepId))
            {
                nextStepId = Guid.Empty;
            }

            if (StepManagerHelpers.GetNextStepId(step) == nextStepId)
            {
                return;
            }

            var oldValue = StepManagerHelpers.GetNextStepId(step);
            var newValue = nextStepId;
            ExecuteUndoCommand(
                "Edit Step Next Step",
                new ModifyValueCommand<Guid>(oldValue, newValue, value =>
                {
                    if (!TryGetStep(stepId, out var target))
                    {
                        return;
                    }

                    // The step-level next step lives on the completion data, created if missing.
                    StepManagerHelpers.GetLegacyCompletion(target, true).NextStepId = value;
                    QueueStepChangedNotification(stepId);
                }));
        }

        internal void NewStepOutcome(Guid outcomeId)
        {
            // The outcome id only locates the step; the new outcome is appended after that step's
            // existing ones.
            if (!TryGetOutcome(outcomeId, out var stepId, out _))
            {
                return;
            }

            if (!TryGetStep(stepId, out var step))
            {
                return;
            }

            if (step.Outcomes == null)
            {
                return;
            }

            // The id is fixed before the command exists so undo can find this exact outcome later.
            var newOutcomeId = Guid.NewGuid();
            var newOutcome = GetNewStepOutcome(newOutcomeId);

            // No object or condition data is added here; per the helper summary those stay
            // defaults until first edited.
            ExecuteUndoCommand(
                DEFAULT_NEW_OUTCOME_NAME,
                new Command(() =>
                {
                    if (!TryGetStep(stepId, out var targetStep) || targetStep.Outcomes == null)
                    {
                        return;
                    }

                    // Redo adds the same outcome instance that undo removed.
                    targetStep.Outcomes.Add(newOutcome);
                    QueueStepChangedNotification(stepId);
                },
                () =>
                {
                    if (!TryGetStep(stepId, out var targetStep) || targetStep.Outcomes == null)
                    {
                        return;
                    }

                    // Undo searches by id rather than reusing a stored index, because outcomes may
                    // have been added or removed since.
                    var index = -1;
                    for (var i = 0; i < targetStep.Outcomes.Count; i++)
                    {
                        if (targetStep.Outcomes[i].OutcomeId != newOutcomeId)
                        {
                            continue;
                        }

                        index = i;
                        break;
                    }

                    if (index < 0)
                    {
                        return;
                    }

                    targetStep.Outcomes.RemoveAt(index);
                    QueueStepChangedNotification(stepId);
                }));
        }

        internal void DuplicateStepOutcome(Guid outcomeId)
        {
            // The source outcome's step is found first, so the copy lands in the same step.
            if (!TryGetOutcome(outcomeId, out var stepId, out var sourceOutcome))
            {
                return;
            }

            if (!TryGetStep(stepId, out var step))
            {
                return;
            }

            if (step.Outcomes == null)
            {
                return;
            }

            var newOutcomeId = Guid.NewGuid();
            // The label and next step are copied but the colour is fresh, so the copy's card can
            // be told from the source.
            var duplicatedOutcome = new StepOutcomeDefinition
            {
                OutcomeId = newOutcomeId,
                Label = sourceOutcome.Label ?? string.Empty,
                NextStepId = sourceOutcome.NextStepId,
                Color = StepManagerHelpers.CreateOutcomeCardColor()
            };
            // Reads the source's object and conditions without creating them, so duplicating
            // leaves the source outcome unchanged.
            var sourceLegacyOutcome = StepManagerHelpers.GetLegacyOutcome(step, outcomeId, false);
            // The target and condition list are cloned, so editing the copy's conditions never
            // changes the source's; an empty or missing source condition list becomes one default
            // condition.
            var duplicatedLegacyOutcome = new LegacyOutcomeData
            {
                OutcomeId = newOutcomeId,
                Label = duplicatedOutcome.Label,
                Target = CloneTarget(sourceLegacyOutcome.Target),
                ConditionGroup = CloneConditionGroup(sourceLegacyOutcome.ConditionGroup),
                NextStepId = duplicatedOutcome.NextStepId
            };

            ExecuteUndoCommand(
                "Duplicate Outcome",
                new Command(() =>
                {
                    if (!TryGetStep(stepId, out var targetStep) || targetStep.Outcomes == null)
                    {
                        return;
                    }

                    targetStep.Outcomes.Add(duplicatedOutcome);
                    // The copy's object and conditions are stored alongside it on the step's
                    // completion data, created if missing.
                    StepManagerHelpers.GetLegacyCompletion(targetStep, true).LegacyOutcomes.Add(duplicatedLegacyOutcome);
                    QueueStepChangedNotification(stepId);
                },
                () =>
                {
                    if (!TryGetStep(stepId, out var targetStep) || targetStep.Outcomes == null)
                    {
                        return;
                    }

                    var index = -1;
                    for (var i = 0; i < targetStep.Outcomes.Count; i++)
                    {
                        if (targetStep.Outcomes[i].OutcomeId != newOutcomeId)
                        {
                            continue;
                        }

                        index = i;
                        break;
                    }

                    if (index < 0)
                    {
                        return;
                    }

                    targetStep.Outcomes.RemoveAt(index);
                    // Undo removes the same data instance it added, found by reference.
                    StepManagerHelpers.GetLegacyCompletion(targetStep, true).LegacyOutcomes.Remove(duplicatedLegacyOutcome);
                    QueueStepChangedNotification(stepId);
                }));
        }

        internal void RemoveStepOutcome(Guid outcomeId)
        {
            // The outcome's index is recorded so undo can restore it where it was.
            if (!TryGetOutcomeIndex(outcomeId, out var stepId, out var originalIndex))
            {
                return;
            }

            if (!TryGetStep(stepId, out var step))
            {
                return;
            }

            // A step's last outcome can never be removed; the check is repeated inside the command
            // because redo may run when the step is down to one outcome.
            if (step.Outcomes == null || step.Outcomes.Count <= 1)
            {
                return;
            }

            // The removed outcome object is kept so undo restores the same instance.
            var removedOutcome = step.Outcomes[originalIndex];
            // The outcome's object and conditions are removed and restored with it.
            var removedLegacyOutcome = StepManagerHelpers.GetLegacyCompletion(step, false)?.LegacyOutcomes?.Find(legacyOutcome => legacyOutcome != null && legacyOutcome.OutcomeId == outcomeId);
            // When the outcome has no stored object data, its index defaults to 0 and undo puts
            // nothing back.
            var removedLegacyIndex = removedLegacyOutcome == null ? 0 : StepManagerHelpers.GetLegacyCompletion(step, false).LegacyOutcomes.IndexOf(removedLegacyOutcome);

            ExecuteUndoCommand(
                "Remove Outcome",
                new Command(() =>
                {
                    // The outcome is looked up again by id because its position may have changed
                    // before redo.
                    if (!TryGetStep(stepId, out var targetStep) || targetStep.Outcomes == null || targetStep.Outcomes.Count <= 1)
                    {
                        return;
                    }

                    var index = -1;
                    for (var i = 0; i < targetStep.Outcomes.Count; i++)
                    {
                        if (targetStep.Outcomes[i].OutcomeId != outcomeId)
                        {
                            continue;
                        }

                        index = i;
                        break;
                    }

                    if (index < 0)
                    {
                        return;
                    }

                    targetStep.Outcomes.RemoveAt(index);
                    // The null checks allow for a step that has no completion data.
                    StepManagerHelpers.GetLegacyCompletion(targetStep, false)?.LegacyOutcomes?.Remove(removedLegacyOutcome);
                    QueueStepChangedNotification(stepId);
                },
                () =>
                {
                    if (!TryGetStep(stepId, out var targetStep) || targetStep.Outcomes == null)
                    {
                        return;
                    }

                    // The saved index is clamped to the current list, for example index 3 into a
                    // list now holding 2 outcomes becomes 2, an append.
                    var insertIndex = originalIndex;
                    if (insertIndex < 0)
                    {
                        insertIndex = 0;
                    }

                    if (insertIndex > targetStep.Outcomes.Count)
                    {
                        insertIndex = targetStep.Outcomes.Count;
                    }

                    targetStep.Outcomes.Insert(insertIndex, removedOutcome);
                    // Completion data is created only if there is data to restore.
                    var legacyOutcomes = removedLegacyOutcome == null ? null : StepManagerHelpers.GetLegacyCompletion(targetStep, true).LegacyOutcomes;
                    if (legacyOutcomes != null && !legacyOutcomes.Contains(removedLegacyOutcome))
                    {
                        // The data is not reinserted if it is already present, and its index is
                        // clamped the same way as the outcome's.
                        legacyOutcomes.Insert(Math.Min(removedLegacyIndex, legacyOutcomes.Count), removedLegacyOutcome);
                    }

                    QueueStepChangedNotification(stepId);
                }));
        }

        internal void SetStepOutcomeDisplayName(Guid outcomeId, string displayName)
        {
            // Unknown outcome ids are logged and ignored.
            if (!TryGetOutcome(outcomeId, out _, out var outcome))
            {
                LogUtility.LogWarning($"No step outcome definition found for outcome id: {outcomeId}");
                return;
            }

            // Outcome labels use multi-line normalisation, the same as step descriptions rather
            // than step names.
            var normalized = StepManagerHelpers.NormalizeMultiLine(displayName);
            if (string.Equals(outcome.Label, normalized, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = outcome.Label;
            var newValue = normalized;
            ExecuteUndoCommand(
                "Edit Outcome Name",
                new ModifyValueCommand<string>(oldValue, newValue, value =>
                {
                    // The setter finds the outcome and its owning step by id again, so the
                    // notification goes to whichever step holds the outcome now.
                    if (!TryGetOutcome(outcomeId, out var stepGuid, out var target))
                    {
                        return;
                    }

                    target.Label = value;
                    QueueStepChangedNotification(stepGuid);
                }));
        }

        internal void SetStepOutcomeTargetGuid(Guid outcomeId, string targetGuid)
        {
            if (!TryGetOutcome(outcomeId, out _, out var outcome))
            {
                LogUtility.LogWarning($"No step outcome definition found for outcome id: {outcomeId}");
                return;
            }

            // A null or blank string clears the target to Guid.Empty; any other string must parse
            // as a Guid or the edit is logged and dropped.
            var normalized = targetGuid ?? string.Empty;
            var parsedTargetGuid = Guid.Empty;
            if (!string.IsNullOrWhiteSpace(normalized) && !Guid.TryParse(normalized, out parsedTargetGuid))
            {
                LogUtility.LogWarning($"Invalid target guid '{normalized}' for outcome id: {outcomeId}");
                return;
            }

            // The current target is read without creating data, so an edit that changes nothing
            // adds no stored data either.
            var target = GetLegacyOutcome(outcomeId, false).Target;

            if (target.GuidId == parsedTargetGuid)
            {
                return;
            }

            var oldValue = target.GuidId;
            var newValue = parsedTargetGuid;
            ExecuteUndoCommand(
                "Edit Outcome Target Guid",
                new ModifyValueCommand<Guid>(oldValue, newValue, guidValue =>
                {
                    if (!TryGetOutcome(outcomeId, out var stepGuid, out _))
                    {
                        return;
                    }

                    // The target is read, changed and assigned back as a whole, with the data
                    // created if missing, so the new Guid is stored on the outcome's data.
                    var actualTarget = GetLegacyOutcome(outcomeId, true).Target;
                    actualTarget.GuidId = guidValue;
                    GetLegacyOutcome(outcomeId, true).Target = actualTarget;
                    QueueStepChangedNotification(stepGuid);
                }));
        }

        internal void SetStepOutcomeTargetRefType(Guid outcomeId, string refTypeValue)
        {
            // Unknown outcome ids and unparsable RefTypes strings are each logged and ignored.
            if (!TryGetOutcome(outcomeId, out _, out var outcome))
            {
                LogUtility.LogWarning($"No step outcome definition found for outcome id: {outcomeId}");
                return;
            }

            if (!StepManagerHelpers.TryParseEnumValue(refTypeValue, out RefTypes refType))
            {
                LogUtility.LogWarning($"Invalid RefTypes value '{refTypeValue}' for outcome id: {outcomeId}");
                return;
            }

            // Compared against the stored target without creating data, so a no-change edit stays
            // a no-op.
            var target = GetLegacyOutcome(outcomeId, false).Target;

            if (target.RefType == refType)
            {
                return;
            }

            var oldValue = target.RefType;
            var newValue = refType;
            ExecuteUndoCommand(
                "Edit Outcome Ref Type",
                new ModifyValueCommand<RefTypes>(oldValue, newValue, value =>
                {
                    if (!TryGetOutcome(outcomeId, out var stepGuid, out _))
                    {
                        return;
                    }

                    // Only the reference type changes; the target's Guid is carried over before
                    // the whole target is assigned back.
                    var actualTarget = GetLegacyOutcome(outcomeId, true).Target;
                    actualTarget.RefType = value;
                    GetLegacyOutcome(outcomeId, true).Target = actualTarget;
                    QueueStepChangedNotification(stepGuid);
                }));
        }

        /// <summary>
        /// Builds a new TargetRef with both fields copied, so the copy and the source can be edited
        /// independently.
        /// </summary>
        private static TargetRef CloneTarget(TargetRef source)
        {
            return new TargetRef
            {
                RefType = source.RefType,
                GuidId = source.GuidId
            };
        }

        private static ConditionDefinition CloneCondition(ConditionDefinition source)
        {
            // A null condition value becomes an empty string in the copy.
            return new ConditionDefinition
            {
                ConditionType = source.ConditionType,
                Operator = source.Operator,
                Value = source.Value ?? string.Empty
            };
        }

        private static List<ConditionDefinition> CloneConditionGroup(List<ConditionDefinition> source)
        {
            // A null or empty group is replaced by a single default condition, so a copied outcome
            // always has a primary condition at index 0.
            if (source == null || source.Count == 0)
            {
                return new List<ConditionDefinition> { new() };
            }

            // Each condition is copied one by one, keeping their order.
            var clone = new List<ConditionDefinition>(source.Count);
            for (var i = 0; i < source.Count; i++)
            {
                clone.Add(CloneCondition(source[i]));
            }

            return clone;
        }

        internal void SetStepOutcomeConditionType(Guid outcomeId, string conditionTypeValue)
        {
            // Unknown outcome ids and unparsable ConditionTypes strings are each logged and
            // ignored.
            if (!TryGetOutcome(outcomeId, out _, out var outcome))
            {
                LogUtility.LogWarning($"No step outcome definition found for outcome id: {outcomeId}");
                return;
            }

            if (!StepManagerHelpers.TryParseEnumValue(conditionTypeValue, out ConditionTypes conditionType))
            {
                LogUtility.LogWarning($"Invalid ConditionTypes value '{conditionTypeValue}' for outcome id: {outcomeId}");
                return;
            }

            // These condition edits only touch the first condition in the group; the helper runs
            // before index 0 is read.
            var legacyOutcome = GetLegacyOutcome(outcomeId, false);
            StepManagerHelpers.EnsurePrimaryCondition(legacyOutcome);
            var condition = legacyOutcome.ConditionGroup[0];

            if (condition.ConditionType == conditionType)
            {
                return;
            }

            var oldValue = condition.ConditionType;
            var newValue = conditionType;
            ExecuteUndoCommand(
                "Edit Outcome Condition Type",
                new ModifyValueCommand<ConditionTypes>(oldValue, newValue, value =>
                {
                    if (!TryGetOutcome(outcomeId, out var stepGuid, out _))
                    {
                        return;
                    }

                    // Inside the setter the data is created if missing, then the first condition
                    // is read, changed and written back to index 0.
                    var outcomeCondition = GetLegacyOutcome(outcomeId, true);
                    StepManagerHelpers.EnsurePrimaryCondition(outcomeCondition);
                    var actualCondition = outcomeCondition.ConditionGroup[0];
                    actualCondition.ConditionType = value;
                    outcomeCondition.ConditionGroup[0] = actualCondition;
                    QueueStepChangedNotification(stepGuid);
                }));
        }

        internal void SetStepOutcomeOperator(Guid outcomeId, string operatorValue)
        {
            // Same flow as SetStepOutcomeConditionType, applied to the operator of the first
            // condition.
            if (!TryGetOutcome(outcomeId, out _, out var outcome))
            {
                LogUtility.LogWarning($"No step outcome definition found for outcome id: {outcomeId}");
                return;
            }

            if (!StepManagerHelpers.TryParseEnumValue(operatorValue, out Operators operatorType))
            {
                LogUtility.LogWarning($"Invalid Operators value '{operatorValue}' for outcome id: {outcomeId}");
                return;
            }

            var legacyOutcome = GetLegacyOutcome(outcomeId, false);
            StepManagerHelpers.EnsurePrimaryCondition(legacyOutcome);
            var condition = legacyOutcome.ConditionGroup[0];

            if (condition.Operator == operatorType)
            {
                return;
            }

            var oldValue = condition.Operator;
            var newValue = operatorType;
            ExecuteUndoCommand(
                "Edit Outcome Operator",
                new ModifyValueCommand<Operators>(oldValue, newValue, value =>
                {
                    if (!TryGetOutcome(outcomeId, out var stepGuid, out _))
                    {
                        return;
                    }

                    // The operator is changed on a copy of the first condition, which is then
                    // stored back at index 0.
                    var outcomeCondition = GetLegacyOutcome(outcomeId, true);
                    StepManagerHelpers.EnsurePrimaryCondition(outcomeCondition);
                    var actualCondition = outcomeCondition.ConditionGroup[0];
                    actualCondition.Operator = value;
                    outcomeCondition.ConditionGroup[0] = actualCondition;
                    QueueStepChangedNotification(stepGuid);
                }));
        }

        internal void SetStepOutcomeConditionValue(Guid outcomeId, string value)
        {
            // Any string is accepted as a condition value; unknown outcome ids are logged and
            // ignored.
            if (!TryGetOutcome(outcomeId, out _, out var outcome))
            {
                LogUtility.LogWarning($"No step outcome definition found for outcome id: {outcomeId}");
                return;
            }

            var legacyOutcome = GetLegacyOutcome(outcomeId, false);
            StepManagerHelpers.EnsurePrimaryCondition(legacyOutcome);
            // Null becomes an empty string, so clearing the field and passing null compare as the
            // same value.
            var normalizedValue = value ?? string.Empty;
            var condition = legacyOutcome.ConditionGroup[0];

            if (string.Equals(condition.Value, normalizedValue, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = condition.Value;
            var newValue = normalizedValue;
            ExecuteUndoCommand(
                "Edit Outcome Value",
                new ModifyValueCommand<string>(oldValue, newValue, conditionValue =>
                {
                    if (!TryGetOutcome(outcomeId, out var stepGuid, out _))
                    {
                        return;
                    }

                    // The first condition's value is replaced and the condition written back to
                    // index 0.
                    var outcomeCondition = GetLegacyOutcome(outcomeId, true);
                    StepManagerHelpers.EnsurePrimaryCondition(outcomeCondition);
                    var actualCondition = outcomeCondition.ConditionGroup[0];
                    actualCondition.Value = conditionValue;
                    outcomeCondition.ConditionGroup[0] = actualCondition;
                    QueueStepChangedNotification(stepGuid);
                }));
        }

        internal void SetStepOutcomeNextStepId(Guid outcomeId, string nextStepIdValue)
        {
            // Unknown outcome ids are logged and ignored.
            if (!TryGetOutcome(outcomeId, out _, out var outcome))
            {
                LogUtility.LogWarning($"No step outcome definition found for outcome id: {outcomeId}");
                return;
            }

            // An empty or unparsable string means no next step.
            var nextStepId = StepManagerHelpers.ParseGuidOrEmpty(nextStepIdValue);

            // An id not in the plan is logged and cleared to Guid.Empty rather than rejected, so
            // the outcome ends up with no next step.
            if (nextStepId != Guid.Empty && !PlanContainsStep(nextStepId))
            {
                LogUtility.LogWarning($"Next step id '{nextStepId}' does not exist in the plan. Outcome id: {outcomeId}");
                nextStepId = Guid.Empty;
            }

            if (outcome.NextStepId == nextStepId)
            {
                return;
            }

            var oldValue = outcome.NextStepId;
            var newValue = nextStepId;
            ExecuteUndoCommand(
                "Edit Outcome Next Step",
                new ModifyValueCommand<Guid>(oldValue, newValue, value =>
                {
                    if (!TryGetOutcome(outcomeId, out var stepGuid, out var outcomeDefinition))
                    {
                        return;
                    }

                    // The outcome-level next step is stored on the outcome definition itself, not
                    // on its completion data.
                    outcomeDefinition.NextStepId = value;
                    QueueStepChangedNotification(stepGuid);
                }));
        }

        /// <summary>
        /// Adds an All Inputs join with the minimum of two input ports to a step's graph.
        /// </summary>
        internal void AddAllInputsNode(Guid stepId)
        {
            // Going through ExecuteStepGraphCommand makes the addition undoable and queues the
            // step notification; the join carries no completion data of its own.
            ExecuteStepGraphCommand("Add All Inputs Node", stepId, step => step.GraphNodes.Add(new StepPlanGraphNode
            {
                NodeId = Guid.NewGuid(),
                Type = StepPlanGraphNodeType.AllInputs,
                InputPortIds = new List<Guid> { Guid.NewGuid(), Guid.NewGuid() },
                LegacyCompletion = null
            }));
        }

        /// <summary>
        /// Removes an All Inputs join and every edge into or out of it.
        /// </summary>
        internal void RemoveAllInputsNode(Guid stepId, Guid nodeId)
        {
            // Only an existing All Inputs node can be removed; other node types and unknown ids
            // record nothing.
            if (!TryGetStep(stepId, out var step) || step.GraphNodes == null ||
                !step.GraphNodes.Exists(node => node != null && node.NodeId == nodeId && node.Type == StepPlanGraphNodeType.AllInputs))
            {
                return;
            }

            ExecuteStepGraphCommand("Remove All Inputs Node", stepId, target =>
            {
                // Edges leaving the join's output or entering any of its inputs are removed in the
                // same command, so none is left pointing at a node that no longer exists.
                target.GraphNodes.RemoveAll(node => node != null && node.NodeId == nodeId);
                target.GraphEdges.RemoveAll(edge => edge != null &&
                    ((edge.SourceType == StepPlanGraphEdgeSourceType.AllInputsOutput && edge.SourceNodeId == nodeId) ||
                     (edge.TargetType == StepPlanGraphEdgeTargetType.AllInputsInput && edge.TargetNodeId == nodeId)));
            });
        }

        /// <summary>
        /// Sets how many input ports an All Inputs join has (at least two): new ports are appended,
        /// ports are removed from the end together with the edges into them.
        /// </summary>
        internal void SetStepPlanInputPortCount(Guid stepId, Guid nodeId, int count)
        {
            // Counts below two are raised to two, for example a request of 1 or 0 sets two ports.
            count = Math.Max(2, count);
            if (!TryGetStep(stepId, out var step) || step.GraphNodes == null)
            {
                return;
            }

            var joinNode = step.GraphNodes.Find(node => node != null && node.NodeId == nodeId && node.Type == StepPlanGraphNodeType.AllInputs);
            // A missing node, or one already at the requested count, records no command; a null
            // port list counts as zero and is created inside the change.
            if (joinNode == null || (joinNode.InputPortIds?.Count ?? 0) == count)
            {
                return;
            }

            ExecuteStepGraphCommand("Edit All Inputs Count", stepId, target =>
            {
                joinNode.InputPortIds ??= new List<Guid>();
                // Growing appends fresh port ids, leaving existing ports and their edges in place.
                while (joinNode.InputPortIds.Count < count)
                {
                    joinNode.InputPortIds.Add(Guid.NewGuid());
                }

                // After growing the range is empty; when shrinking, for example from 4 ports to 2,
                // it holds the last two ports, which are then dropped.
                var removedPortIds = joinNode.InputPortIds.GetRange(count, joinNode.InputPortIds.Count - count);
                joinNode.InputPortIds.RemoveRange(count, removedPortIds.Count);
                // Only edges into the dropped ports of this node are removed.
                target.GraphEdges.RemoveAll(edge => edge != null && edge.TargetType == StepPlanGraphEdgeTargetType.AllInputsInput &&
                    edge.TargetNodeId == nodeId && removedPortIds.Contains(edge.TargetInputPortId));
            });
        }

        /// <summary>
        /// Stores (connected) or removes a graph edge of a step. An edge is stored only when its
        /// source is valid for the step; returns whether the plan now matches the request.
        /// </summary>
        internal bool SetStepPlanGraphEdge(Guid stepId, StepPlanGraphEdge edge, bool connected)
        {
            // Returns false for a null edge or an unknown step.
            if (edge == null || !TryGetStep(stepId, out var step))
            {
                return false;
            }

            // Edges are matched by their fields, not by reference, so a newly built edge finds a
            // stored one with the same endpoints.
            var existing = step.GraphEdges?.Find(candidate => IsSameGraphEdge(candidate, edge));
            if (connected)
            {
                // Connecting an edge that already exists reports success without recording a
                // command.
                if (existing != null)
                {
                    return true;
                }

                // An edge whose source is not valid for the step is refused and nothing is
                // recorded.
                if (!StepPlanGraphSource.IsValid(step, edge))
                {
                    return false;
                }

                ExecuteStepGraphCommand("Connect Step Graph", stepId, target => target.GraphEdges.Add(edge));
                return true;
            }

            if (existing == null)
            {
                return false;
            }

            // Removes the stored instance found above, not the passed edge, since they may be
            // different objects with equal fields.
            ExecuteStepGraphCommand("Disconnect Step Graph", stepId, target => target.GraphEdges.Remove(existing));
            return true;
        }

        private static bool IsSameGraphEdge(StepPlanGraphEdge a, StepPlanGraphEdge b)
        {
            // Two edges match only when every source and target field is equal; a null on either
            // side never matches.
            return a != null && b != null &&
                a.SourceType == b.SourceType &&
                a.SourceBehaviorGuidInstance == b.SourceBehaviorGuidInstance &&
                a.SourceNodeId == b.SourceNodeId &&
                a.SourceOutputIndex == b.SourceOutputIndex &&
                a.TargetType == b.TargetType &&
                a.TargetNodeId == b.TargetNodeId &&
                a.TargetInputPortId == b.TargetInputPortId &&
                a.TargetOutcomeId == b.TargetOutcomeId;
        }

        /// <summary>
        /// Applies a change to a step's graph nodes, ports and edges as one undoable command: the
        /// graph is captured before and after, and undo or redo puts the captured lists back.
        /// </summary>
        private void ExecuteStepGraphCommand(string actionName, Guid stepId, Action<StepDefinition> change)
        {
            // Unknown steps are ignored and the change is never run.
            if (!TryGetStep(stepId, out var step))
            {
                return;
            }

            // Missing lists are created first so the change and the captures can use them without
            // null checks.
            step.GraphNodes ??= new List<StepPlanGraphNode>();
            step.GraphEdges ??= new List<StepPlanGraphEdge>();
            var before = CaptureStepGraph(step);
            // The change runs once here so the after-state can be captured; ExecuteUndoCommand
            // then runs Do, which restores that same state and queues the step notification.
            change(step);
            var after = CaptureStepGraph(step);
            ExecuteUndoCommand(actionName, new Command(() => RestoreStepGraph(stepId, after), () => RestoreStepGraph(stepId, before)));
        }

        private static (StepPlanGraphNode[] Nodes, Guid[][] Ports, StepPlanGraphEdge[] Edges) CaptureStepGraph(StepDefinition step)
        {
            var nodes = step.GraphNodes.ToArray();
            // The node objects are shared between captures, so each node's port ids are copied
            // into their own array; undo can then restore port lists that the change altered in
            // place.
            return (nodes, nodes.Select(node => node?.InputPortIds?.ToArray()).ToArray(), step.GraphEdges.ToArray());
        }

        private void RestoreStepGraph(Guid stepId, (StepPlanGraphNode[] Nodes, Guid[][] Ports, StepPlanGraphEdge[] Edges) graph)
        {
            // A step removed since the capture is ignored.
            if (!TryGetStep(stepId, out var step))
            {
                return;
            }

            step.GraphNodes ??= new List<StepPlanGraphNode>();
            step.GraphEdges ??= new List<StepPlanGraphEdge>();
            // The lists are refilled in place rather than replaced, so code holding these list
            // objects keeps seeing current contents.
            step.GraphNodes.Clear();
            step.GraphNodes.AddRange(graph.Nodes);
            for (var i = 0; i < graph.Nodes.Length; i++)
            {
                if (graph.Nodes[i] != null && graph.Ports[i] != null)
                {
                    // Each node gets a new list built from its captured ports; a node captured
                    // without ports keeps whatever list it has now.
                    graph.Nodes[i].InputPortIds = new List<Guid>(graph.Ports[i]);
                }
            }

            step.GraphEdges.Clear();
            step.GraphEdges.AddRange(graph.Edges);
            // Queues the notification, which also resyncs completion edges and schedules
            // validation.
            QueueStepChangedNotification(stepId);
        }

        /// <summary>
        /// Edges removed or restored outside the panel (behaviour delete, move, flatten) are
        /// published as step changes of the selected chapter, so its step graphs redraw them.
        /// </summary>
        private void HandleGraphEdgesChanged(Guid chapterId, IReadOnlyList<Guid> stepIds)
        {
            // Changes for a chapter other than the selected one, or arriving while this component
            // is inactive, are ignored.
            var chapter = Singleton<global::ValdeDor.Common.Assets.Types.Utilities.AssetCache>.Instance?.SelectedChapter;
            if (chapter == null || chapter.Guid != chapterId || !isActiveAndEnabled)
            {
                return;
            }

            foreach (var stepId in stepIds)
            {
                QueueStepChangedNotification(stepId);
            }
        }

        private void HandlePlanStepsChanged(StepPlan plan)
        {
            // A pending request from an insert, remove or move wins over the current selection.
            var selectionCandidate = ConsumePendingSelectionOrCurrent();

            // For example, after removing the selected step with no request, its id is no longer
            // in the plan, so the selection falls back to the first step, or to none when the plan
            // is empty.
            if (selectionCandidate != Guid.Empty && !PlanContainsStep(selectionCandidate))
            {
                selectionCandidate = Guid.Empty;
            }

            if (selectionCandidate == Guid.Empty)
            {
                selectionCandidate = GetFallbackSelection(plan);
            }

            // Stored before listeners run, so SelectedStepId already matches when OnPlanChanged
            // fires.
            _selectedStepId = selectionCandidate;

            // Plan listeners are told first and the selection published after, so the selection
            // refers to the plan they have just received.
            NotifyPlanChanged(plan);
            PublishSelection();
        }

        private void NotifyPlanChanged(StepPlan plan)
        {
            // Each plan change is passed to the serializer to be logged.
            _serializer.LogSerializedPlanData(plan);
            // Forces a report even if the validation signature is unchanged, so listeners of the
            // new plan get one.
            _forceValidationNotification = true;
            OnPlanChanged?.Invoke(plan);
            QueueValidation();
        }

        private void QueueStepChangedNotification(Guid stepId)
        {
            // Every edit and its undo pass through here, so the completion node's wiring follows
            // the outcomes and mode the panel shows.
            if (TryGetStep(stepId, out var changedStep))
            {
                StepManagerHelpers.SyncLegacyCompletionEdges(changedStep);
            }

            // While a notification is queued, later requests only replace the id; one coroutine
            // serves them all and reports the id set last.
            if (_isStepChangedQueued)
            {
                _queuedStepChangedStepId = stepId;
                return;
            }

            _isStepChangedQueued = true;
            _queuedStepChangedStepId = stepId;
            // Delaying to the next frame lets several edits in one frame share a single
            // notification.
            StartCoroutine(NotifyStepChangedNextFrame());
        }

        private IEnumerator NotifyStepChangedNextFrame()
        {
            // Waits one frame before notifying.
            yield return null;

            // The flag is cleared before listeners run, so an edit made inside a handler queues a
            // new notification instead of being lost.
            _isStepChangedQueued = false;
            var targetStep = _queuedStepChangedStepId;
            _queuedStepChangedStepId = Guid.Empty;
            NotifyStepChanged(targetStep);
        }

        private void NotifyStepChanged(Guid stepId)
        {
            // A step removed before the frame ended is skipped silently.
            if (!TryGetStep(stepId, out var step))
            {
                return;
            }

            // The whole plan is logged, not only the changed step.
            _serializer.LogSerializedPlanData(_data.StepPlan);
            OnStepChanged?.Invoke(step);
            QueueValidation();
        }

        private void QueueValidation()
        {
            // Coroutines cannot start on an inactive component, so the request is recorded as
            // pending and OnEnable schedules a validation.
            if (!isActiveAndEnabled)
            {
                _hasPendingValidation = true;
                _isValidationQueued = false;
                return;
            }

            // One scheduled validation covers every request in the same frame.
            if (_isValidationQueued)
            {
                return;
            }

            _isValidationQueued = true;
            _validationCoroutine = StartCoroutine(NotifyValidationNextFrame());
        }

        private IEnumerator NotifyValidationNextFrame()
        {
            // Waits one frame so a burst of edits is validated once.
            yield return null;

            // Flags are cleared before validating, so a request raised by a listener schedules a
            // fresh pass.
            _isValidationQueued = false;
            _validationCoroutine = null;

            var report = StepPlanValidator.Validate(_data.StepPlan);
            // For example, an edit and its undo in the same frame yield the same signature and
            // raise nothing, unless a plan change has set the force flag.
            var shouldNotify = _forceValidationNotification || report.SignatureHash != _validationSignatureHash;
            _forceValidationNotification = false;
            // The signature is stored even when no event fires, so the next comparison is against
            // the latest report.
            _validationSignatureHash = report.SignatureHash;

            if (!shouldNotify)
            {
                yield break;
            }

            OnValidationChanged?.Invoke(report);
        }

        private void ExecuteUndoCommand(string actionName, ICommand command)
        {
            // A null command is neither run nor recorded.
            if (command == null)
            {
                return;
            }

            // The command is run before it is recorded, so an exception from Do propagates and
            // leaves nothing recorded.
            command.Do();
            UndoManager.RecordChange(actionName, command);
            // Every applied edit writes the plan back to the repository for the selected chapter.
            MarkActiveChapterStepPlanDirty();
        }

        private void MarkActiveChapterStepPlanDirty()
        {
            // With no asset cache or no selected chapter the edit stays only in this panel's data.
            if (Singleton<global::ValdeDor.Common.Assets.Types.Utilities.AssetCache>.Instance == null)
            {
                return;
            }

            var chapter = Singleton<global::ValdeDor.Common.Assets.Types.Utilities.AssetCache>.Instance.SelectedChapter;
            if (chapter == null)
            {
                return;
            }

            // Stores the whole current plan under the chapter's Guid, read through its Asset base
            // type.
            StepPlanDataHandler.Repository.SetPlan(((Asset)chapter).Guid, _data.StepPlan, true);
        }

        private void InsertStepAt(int index, StepDefinition step, Guid selectionStepId)
        {
            var steps = _data.StepPlan.Steps;
            if (steps == null)
            {
                return;
            }

            // The index is clamped to the current list, so inserting at 5 into a list of 3 steps
            // appends at 3.
            var safeIndex = index;
            if (safeIndex < 0)
            {
                safeIndex = 0;
            }

            if (safeIndex > steps.Count)
            {
                safeIndex = steps.Count;
            }

            // The pending selection is stored before the list changes, so HandlePlanStepsChanged
            // can consume it when the change is published.
            QueuePendingSelection(selectionStepId);
            steps.Insert(safeIndex, step);
        }

        private void RemoveStepAt(int index, Guid selectionStepId)
        {
            var steps = _data.StepPlan.Steps;
            if (steps == null)
            {
                return;
            }

            // An index out of range changes nothing, and no pending selection is stored.
            if (index < 0 || index >= steps.Count)
            {
                return;
            }

            // Stored before removal, as in InsertStepAt.
            QueuePendingSelection(selectionStepId);
            steps.RemoveAt(index);
        }

        private void MoveStep(int fromIndex, int toIndex, Guid selectionStepId)
        {
            var steps = _data.StepPlan.Steps;
            if (steps == null)
            {
                return;
            }

            // The bounds are checked again because undo or redo may run after other edits have
            // changed the list length.
            if (fromIndex < 0 || fromIndex >= steps.Count)
            {
                return;
            }

            if (toIndex < 0 || toIndex >= steps.Count)
            {
                return;
            }

            if (fromIndex == toIndex)
            {
                return;
            }

            // The selection captured when the move was recorded is requested again.
            QueuePendingSelection(selectionStepId);
            steps.Move(fromIndex, toIndex);
        }

        /// <summary>
        /// The object and conditions of an outcome, kept on its step's LegacyCompletion node (see
        /// StepManagerHelpers.GetLegacyOutcome); null only when no step holds the outcome.
        /// </summary>
        private LegacyOutcomeData GetLegacyOutcome(Guid outcomeId, bool create)
        {
            // The outcome is resolved to its step first; the helper then reads or, when create is
            // true, adds the data.
            if (!TryGetOutcome(outcomeId, out var stepId, out _) || !TryGetStep(stepId, out var step))
            {
                return null;
            }

            return StepManagerHelpers.GetLegacyOutcome(step, outcomeId, create);
        }

        private bool TryGetStep(Guid stepId, out StepDefinition step)
        {
            step = null;
            // Guid.Empty never matches a step.
            if (stepId == Guid.Empty)
            {
                return false;
            }

            // Returns the first step with a matching id.
            step = _data.StepPlan.Steps.FirstOrDefault(s => s.StepId == stepId);
            return step != null;
        }

        private bool TryGetOutcome(Guid outcomeId, out Guid step, out StepOutcomeDefinition outcome)
        {
            // Guid.Empty never matches an outcome, and both outputs are reset on every failure
            // path.
            if (outcomeId == Guid.Empty)
            {
                step = Guid.Empty;
                outcome = null;
                return false;
            }

            // Searches every step; the first step holding the id is taken as its owner.
            var foundStep = _data.StepPlan.Steps.FirstOrDefault(s => s.Outcomes.Any(o => o.OutcomeId == outcomeId));
            if (foundStep == null || !foundStep.Outcomes.Any(o => o.OutcomeId == outcomeId))
            {
                step = Guid.Empty;
                outcome = null;
                return false;
            }

            step = foundStep.StepId;
            // The outcome itself is taken from that step's list.
            outcome = foundStep.Outcomes.FirstOrDefault(o => o.OutcomeId == outcomeId);
            return outcome != null;
        }

        private bool PlanContainsStep(Guid stepId)
        {
            // Guid.Empty is treated as absent even if a step carried it.
            if (stepId == Guid.Empty)
            {
                return false;
            }

            return _data.StepPlan.Steps.Any(step => step.StepId == stepId);
        }

        private bool TryGetStepIndex(Guid stepId, out int index)
        {
            // Index stays -1 whenever the step is not found.
            index = -1;
            if (stepId == Guid.Empty)
            {
                return false;
            }

            var steps = _data.StepPlan.Steps;
            if (steps == null || steps.Count == 0)
            {
                return false;
            }

            for (var i = 0; i < steps.Count; i++)
            {
                if (steps[i].StepId != stepId)
                {
                    continue;
                }

                index = i;
                return true;
            }

            return false;
        }

        private Guid GetNextSelectedStepIdAfterRemoval(int removeIndex)
        {
            var steps = _data.StepPlan.Steps;
            // With one step or none left there is no neighbour to select.
            if (steps == null || steps.Count <= 1)
            {
                return Guid.Empty;
            }

            // The step after the removed one is chosen, or the one before when removing the last;
            // for example with 3 steps, removing index 2 selects index 1 and removing index 0
            // selects index 1.
            var nextIndex = removeIndex < steps.Count - 1 ? removeIndex + 1 : removeIndex - 1;
            if (nextIndex < 0 || nextIndex >= steps.Count)
            {
                return Guid.Empty;
            }

            return steps[nextIndex].StepId;
        }

        private bool TryGetOutcomeIndex(Guid outcomeId, out Guid stepId, out int outcomeIndex)
        {
            // Outputs stay Guid.Empty and -1 when nothing is found.
            stepId = Guid.Empty;
            outcomeIndex = -1;
            if (outcomeId == Guid.Empty)
            {
                return false;
            }

            var steps = _data.StepPlan.Steps;
            if (steps == null || steps.Count == 0)
            {
                return false;
            }

            for (var i = 0; i < steps.Count; i++)
            {
                var stepDefinition = steps[i];
                var outcomes = stepDefinition.Outcomes;
                // Steps with no outcome list or an empty one are skipped.
                if (outcomes == null || outcomes.Count == 0)
                {
                    continue;
                }

                for (var j = 0; j < outcomes.Count; j++)
                {
                    if (outcomes[j].OutcomeId != outcomeId)
                    {
                        continue;
                    }

                    stepId = stepDefinition.StepId;
                    // The index is the outcome's position within its own step, which
                    // RemoveStepOutcome's undo uses to put it back.
                    outcomeIndex = j;
                    return true;
                }
            }

            return false;
        }
    }
}
