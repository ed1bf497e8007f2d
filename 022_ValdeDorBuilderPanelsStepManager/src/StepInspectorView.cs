/*
 * Edits the selected step's routing through a completion-mode dropdown, a step-level next-step
 * dropdown and one config item per outcome. Init wires the view to a StepManager's plan, selection
 * and step events, to AssetCache property changes, and to a StepPlanOptionSource it creates, which
 * is handed to every outcome item. Each update either rebuilds the outcome items, when a different
 * step is bound or the outcome count differs, or refreshes them in place. The user's dropdown
 * picks are not applied here: they go out through two static commit events carrying the step id
 * and the chosen value as text. A requested outcome is scrolled to one frame after the items are
 * built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TMPro;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Runtime.Steps;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Panels.StepManager
{
    public class StepInspectorView : MonoBehaviour, IStepManagerSubView
    {
        [SerializeField] private LayoutElement _layoutConfigPanel;

        [Header("Completion")]
        [SerializeField] private TMP_Dropdown _dropdownCompletionMode;
        [SerializeField] private TMP_Dropdown _dropdownNextStep;

        [Header("Outcomes List")]
        [SerializeField] private StepConfigUI _stepListConfigPrefab;
        [SerializeField] private ScrollRect   _stepsScrollView;
        [SerializeField] private Transform    _stepConfigContent;

        /// <summary>
        /// Raised with the bound step id and the chosen CompletionModes name when the user picks a
        /// different completion mode.
        /// </summary>
        public static event Action<Guid, string> OnStepConditionCompletionModeCommitted;
        /// <summary>
        /// Raised with the bound step id and the chosen next-step id as text; picking (None) sends
        /// Guid.Empty.
        /// </summary>
        public static event Action<Guid, string> OnStepConditionNextStepCommitted;

        private const string OPTION_NONE = "(None)";

        private StepManager _stepManager;
        /// <summary>
        /// Step whose outcome items are currently built; Guid.Empty means nothing is bound and the
        /// panel is hidden.
        /// </summary>
        private Guid        _boundStepId = Guid.Empty;
        /// <summary>
        /// Completion mode names in dropdown option order, so a dropdown index maps straight to a
        /// key.
        /// </summary>
        private readonly List<string> _completionModeKeys = new List<string>();
        /// <summary>
        /// Step ids matched to the next-step options by index; after each populate, index 0 is
        /// Guid.Empty for (None).
        /// </summary>
        private readonly List<Guid> _nextStepIds = new List<Guid>();
        /// <summary>
        /// Last value shown or committed, used to ignore dropdown events that repeat it.
        /// </summary>
        private string    _boundCompletionMode = string.Empty;
        private Guid      _boundNextStepId = Guid.Empty;
        private StepPlanOptionSource _optionSource;
        /// <summary>
        /// Outcome waiting to be scrolled to. It stays set until its config item is found, so later
        /// rebuilds retry the scroll.
        /// </summary>
        private Guid      _pendingScrollOutcomeId = Guid.Empty;
        private Coroutine _scrollToOutcomeRoutine;

        /// <summary>
        /// Refills the completion options and re-applies the remembered mode. The bind uses
        /// SetValueWithoutNotify and the listeners are attached afterwards, so enabling never
        /// raises a commit.
        /// </summary>
        private void OnEnable()
        {
            PopulateCompletionModeDropdownOptions();
            BindCompletionMode(_boundCompletionMode);
            _dropdownCompletionMode.onValueChanged.AddListener(OnCompletionModeDropdownValueChanged);
            _dropdownNextStep.onValueChanged.AddListener(OnNextStepDropdownValueChanged);
        }

        private void OnDisable()
        {
            _dropdownCompletionMode.onValueChanged.RemoveListener(OnCompletionModeDropdownValueChanged);
            _dropdownNextStep.onValueChanged.RemoveListener(OnNextStepDropdownValueChanged);
        }

        private void OnDestroy()
        {
            if (_scrollToOutcomeRoutine != null)
            {
                StopCoroutine(_scrollToOutcomeRoutine);
                _scrollToOutcomeRoutine = null;
            }

            if (_stepManager == null)
                return;

            _stepManager.OnPlanChanged       -= RefreshView;
            _stepManager.OnSelectionChanged  -= RefreshSelectedStepConfig;
            _stepManager.OnStepChanged       -= HandleStepChanged;

            AssetCache assetCache = AssetCache.Instance;
            if (assetCache != null)
                assetCache.PropertyChanged -= HandleAssetCachePropertyChanged;

            if (_optionSource != null)
            {
                _optionSource.ObjectCollectionChanged -= HandleObjectCollectionChanged;
                _optionSource.Dispose();
            }
        }

        public void Init(StepManager stepManager)
        {
            ResetView();

            _stepManager = stepManager;

            // The option source is created once and kept across repeated Init calls.
            if (_optionSource == null)
                _optionSource = new StepPlanOptionSource();

            // Removing before adding keeps exactly one handler if Init runs more than once;
            // AssetCache below is handled the same way.
            _optionSource.ObjectCollectionChanged -= HandleObjectCollectionChanged;
            _optionSource.ObjectCollectionChanged += HandleObjectCollectionChanged;

            _stepManager.OnPlanChanged       += RefreshView;
            _stepManager.OnSelectionChanged += RefreshSelectedStepConfig;
            _stepManager.OnStepChanged += HandleStepChanged;

            AssetCache assetCache = AssetCache.Instance;
            if (assetCache != null)
            {
                assetCache.PropertyChanged -= HandleAssetCachePropertyChanged;
                assetCache.PropertyChanged += HandleAssetCachePropertyChanged;
                // Starts the option source on the chapter selected at Init time; later chapter
                // changes arrive through HandleAssetCachePropertyChanged.
                _optionSource.ObserveChapter(assetCache.SelectedChapter);
            }
        }

        /// <summary>
        /// Requests a scroll to an outcome's config item. An empty id is ignored, and the request
        /// lasts until the item exists and the view is active.
        /// </summary>
        public void ScrollToOutcome(Guid outcomeId)
        {
            if (outcomeId == Guid.Empty)
                return;

            _pendingScrollOutcomeId = outcomeId;
            ScheduleScrollToPendingOutcome();
        }

        /// <summary>
        /// Ignores changes while no step is bound, indices out of range and re-picks of the current
        /// mode. E.g. index 1 maps to AllMust, which shows the step-level next-step control right
        /// away and is then committed.
        /// </summary>
        private void OnCompletionModeDropdownValueChanged(int index)
        {
            if (_boundStepId == Guid.Empty)
                return;

            if (index < 0 || index >= _completionModeKeys.Count)
                return;

            string value = _completionModeKeys[index];
            if (string.Equals(value, _boundCompletionMode, StringComparison.Ordinal))
                return;

            _boundCompletionMode = value;

            // Visibility is updated locally before the commit, without waiting for a step change
            // event.
            if (StepManagerHelpers.TryParseEnumValue(value, out CompletionModes mode))
                ApplyRoutingControlVisibility(mode);

            OnStepConditionCompletionModeCommitted?.Invoke(_boundStepId, value);
        }

        /// <summary>
        /// Uses the same guards as the completion handler; index 0, which is (None), commits
        /// Guid.Empty.
        /// </summary>
        private void OnNextStepDropdownValueChanged(int index)
        {
            if (_boundStepId == Guid.Empty)
                return;

            if (index < 0 || index >= _nextStepIds.Count)
                return;

            Guid nextStepId = _nextStepIds[index];
            if (nextStepId == _boundNextStepId)
                return;

            _boundNextStepId = nextStepId;
            OnStepConditionNextStepCommitted?.Invoke(_boundStepId, nextStepId.ToString());
        }

        /// <summary>
        /// Destroys every outcome config, unbinds the step and hides the panel; the remembered
        /// dropdown values are kept.
        /// </summary>
        private void ResetView()
        {
            for (int i = _stepConfigContent.childCount - 1; i >= 0; i--)
            {
                // Hidden first because Destroy only takes effect at the end of the frame.
                UnityEngine.Component child = _stepConfigContent.GetChild(i);
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }

            _boundStepId = Guid.Empty;
            if (_layoutConfigPanel != null)
                _layoutConfigPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Handles a new plan. Without a manager, only the option source gets the plan; otherwise
        /// the manager's selected step is looked up in the plan by id.
        /// </summary>
        private void RefreshView(StepPlan data)
        {
            if (_stepManager == null)
            {
                _optionSource?.SetPlan(data);
                return;
            }

            Guid selectedStepId = _stepManager.SelectedStepId;
            StepDefinition selectedStep = selectedStepId == Guid.Empty || data.Steps == null
                ? null
                : data.Steps.FirstOrDefault(s => s.StepId == selectedStepId);

            // A missing selection, a step id not in the plan, or a step without outcomes clears
            // the panel.
            if (selectedStep?.Outcomes == null)
            {
                ResetView();
                _optionSource?.SetPlan(data);
                return;
            }

            // Resetting here clears the bound id, which sends SyncSelectedStep below down the
            // rebuild path.
            if (NeedsRebuild(selectedStepId, selectedStep))
                ResetView();

            // The option source gets the plan before SyncSelectedStep fills the next-step dropdown
            // from its Steps.
            _optionSource?.SetPlan(data);

            SyncSelectedStep(selectedStepId, selectedStep);
        }

        /// <summary>
        /// Selection handler: an empty id, a null step or a null outcome list clears the panel.
        /// </summary>
        private void RefreshSelectedStepConfig(Guid stepId, StepDefinition stepDefinition)
        {
            if (stepId == Guid.Empty || stepDefinition == null || stepDefinition.Outcomes == null)
            {
                ResetView();
                return;
            }

            SyncSelectedStep(stepId, stepDefinition);
        }

        /// <summary>
        /// Rebuilds the outcome items when NeedsRebuild says so; otherwise it refreshes the
        /// existing items and both dropdowns in place and shows the panel.
        /// </summary>
        private void SyncSelectedStep(Guid stepId, StepDefinition stepDefinition)
        {
            if (NeedsRebuild(stepId, stepDefinition))
            {
                RebuildOutcomes(stepId, stepDefinition);
                return;
            }

            ApplyOutcomes(stepDefinition);
            ApplyStepContent(stepDefinition);

            if (_layoutConfigPanel != null)
                _layoutConfigPanel.gameObject.SetActive(true);

            ScheduleScrollToPendingOutcome();
        }

        /// <summary>
        /// Reacts only to changes of the bound step. A change in outcome count rebuilds; otherwise
        /// the option source is told its options changed, the items refresh and the dropdowns
        /// rebind.
        /// </summary>
        private void HandleStepChanged(StepDefinition definition)
        {
            if (definition == null || _boundStepId == Guid.Empty)
                return;

            if (definition.StepId != _boundStepId)
                return;

            if (NeedsRebuild(_boundStepId, definition))
            {
                RebuildOutcomes(_boundStepId, definition);
                return;
            }

            _optionSource?.NotifyOptionsChanged();
            ApplyOutcomes(definition);
            BindCompletionMode(StepManagerHelpers.GetCompletionMode(definition).ToString());

            // The next-step options are not replaced while that dropdown is open, so the list is
            // not rebuilt under the user.
            if (_dropdownNextStep != null && !StepManagerHelpers.IsDropdownExpanded(_dropdownNextStep))
            {
                PopulateNextStepDropdownOptions();
                BindNextStepId(StepManagerHelpers.GetNextStepId(definition));
            }

            ApplyRoutingControlVisibility(StepManagerHelpers.GetCompletionMode(definition));

            if (_layoutConfigPanel != null)
                _layoutConfigPanel.gameObject.SetActive(true);

            ScheduleScrollToPendingOutcome();
        }

        /// <summary>
        /// Looks up the bound step in the option source and rebuilds all its outcome items. Nothing
        /// happens if no step is bound or the step is no longer listed.
        /// </summary>
        private void HandleObjectCollectionChanged()
        {
            if (_boundStepId == Guid.Empty || _optionSource == null)
                return;

            StepDefinition step = _optionSource.Steps.FirstOrDefault(step => step.StepId == _boundStepId);
            if (step == null || step.Outcomes == null)
                return;

            RebuildOutcomes(_boundStepId, step);
        }

        /// <summary>
        /// Only SelectedChapter and LoadedSparks changes matter, and either one makes the option
        /// source observe the chapter that is selected now.
        /// </summary>
        private void HandleAssetCachePropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (_optionSource == null || args == null)
                return;

            if (args.PropertyName != nameof(AssetCache.SelectedChapter) &&
                args.PropertyName != nameof(AssetCache.LoadedSparks))
                return;

            AssetCache assetCache = AssetCache.Instance;
            if (assetCache == null)
                return;

            _optionSource.ObserveChapter(assetCache.SelectedChapter);
        }

        /// <summary>
        /// ResetView clears the bound id, so it runs before the new id is stored. Each outcome gets
        /// its own config item, given its position index and the shared option source.
        /// </summary>
        private void RebuildOutcomes(Guid stepId, StepDefinition stepDefinition)
        {
            ResetView();

            _boundStepId = stepId;
            ApplyStepContent(stepDefinition);

            for (int i = 0; i < stepDefinition.Outcomes.Count; ++i)
            {
                StepOutcomeDefinition outcome = stepDefinition.Outcomes[i];
                StepConfigUI configVisual = Instantiate(_stepListConfigPrefab, _stepConfigContent);
                configVisual.Init(outcome, StepManagerHelpers.GetLegacyOutcome(stepDefinition, outcome.OutcomeId, false), _optionSource, i);
            }

            ApplyRoutingControlVisibility(StepManagerHelpers.GetCompletionMode(stepDefinition));

            if (_layoutConfigPanel != null)
                _layoutConfigPanel.gameObject.SetActive(true);

            ScheduleScrollToPendingOutcome();
        }

        private void ApplyOutcomes(StepDefinition stepDefinition)
        {
            // Passing true includes inactive items, so hidden configs are refreshed too.
            StepConfigUI[] stepConfigsUI = _stepConfigContent.GetComponentsInChildren<StepConfigUI>(true);
            foreach (StepConfigUI stepConfig in stepConfigsUI)
            {
                if (stepConfig == null)
                    continue;

                stepConfig.ApplyStepContent(stepDefinition);
            }

            ApplyRoutingControlVisibility(StepManagerHelpers.GetCompletionMode(stepDefinition));
        }

        /// <summary>
        /// E.g. a bound step with 3 config children whose definition now lists 4 outcomes returns
        /// true, while the same step with the same count returns false. An empty id, a different
        /// step or missing outcomes also return true.
        /// </summary>
        private bool NeedsRebuild(Guid stepId, StepDefinition stepDefinition)
        {
            if (stepId == Guid.Empty || _boundStepId != stepId)
                return true;

            if (stepDefinition == null || stepDefinition.Outcomes == null)
                return true;

            if (_stepConfigContent == null || _stepConfigContent.childCount != stepDefinition.Outcomes.Count)
                return true;

            return false;
        }

        /// <summary>
        /// Refills both dropdowns before binding, so the next-step list reflects the option
        /// source's steps and the binds can find the stored ids.
        /// </summary>
        internal void ApplyStepContent(StepDefinition stepDefinition)
        {
            if (stepDefinition == null)
                return;

            PopulateCompletionModeDropdownOptions();
            PopulateNextStepDropdownOptions();
            BindCompletionMode(StepManagerHelpers.GetCompletionMode(stepDefinition).ToString());
            BindNextStepId(StepManagerHelpers.GetNextStepId(stepDefinition));
            ApplyRoutingControlVisibility(StepManagerHelpers.GetCompletionMode(stepDefinition));
        }

        private void PopulateCompletionModeDropdownOptions()
        {
            if (_dropdownCompletionMode == null)
                return;

            // With the current enum this gives AnyOutcome at index 0 and AllMust at index 1.
            string[] enumNames = Enum.GetNames(typeof(CompletionModes));
            if (enumNames == null || enumNames.Length == 0)
                return;

            _completionModeKeys.Clear();
            var options = new List<TMP_Dropdown.OptionData>(enumNames.Length);

            for (int i = 0; i < enumNames.Length; ++i)
            {
                string key = enumNames[i];
                _completionModeKeys.Add(key);
                options.Add(new TMP_Dropdown.OptionData(key));
            }

            _dropdownCompletionMode.ClearOptions();
            _dropdownCompletionMode.AddOptions(options);
        }

        private void PopulateNextStepDropdownOptions()
        {
            if (_dropdownNextStep == null)
                return;

            _nextStepIds.Clear();
            // (None) always comes first, paired with Guid.Empty, so the listed steps start at
            // index 1.
            var options = new List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData(OPTION_NONE)
            };
            _nextStepIds.Add(Guid.Empty);

            if (_optionSource != null)
            {
                foreach (StepDefinition step in _optionSource.Steps)
                {
                    // Steps with a blank display name are labelled with their id.
                    string label = string.IsNullOrWhiteSpace(step.DisplayName)
                        ? step.StepId.ToString()
                        : step.DisplayName;
                    options.Add(new TMP_Dropdown.OptionData(label));
                    _nextStepIds.Add(step.StepId);
                }
            }

            _dropdownNextStep.ClearOptions();
            _dropdownNextStep.AddOptions(options);
        }

        /// <summary>
        /// Stores the value even when the dropdown can't show it, and leaves the selection alone
        /// while the dropdown is open. An unknown value, e.g. an empty string, falls back to the
        /// first key and overwrites the stored value with it.
        /// </summary>
        private void BindCompletionMode(string value)
        {
            _boundCompletionMode = value ?? string.Empty;

            if (_dropdownCompletionMode == null)
                return;

            if (_completionModeKeys.Count == 0)
                return;

            if (StepManagerHelpers.IsDropdownExpanded(_dropdownCompletionMode))
                return;

            for (int i = 0; i < _completionModeKeys.Count; ++i)
            {
                if (string.Equals(_completionModeKeys[i], _boundCompletionMode, StringComparison.Ordinal))
                {
                    _dropdownCompletionMode.SetValueWithoutNotify(i);
                    return;
                }
            }

            _boundCompletionMode = _completionModeKeys[0];
            _dropdownCompletionMode.SetValueWithoutNotify(0);
        }

        /// <summary>
        /// Selects the option for the id without raising a commit. An id not in the list, such as a
        /// step no longer in the plan, resets to (None) and Guid.Empty.
        /// </summary>
        private void BindNextStepId(Guid stepId)
        {
            _boundNextStepId = stepId;

            if (_dropdownNextStep == null)
                return;

            if (_nextStepIds.Count == 0)
                return;

            if (StepManagerHelpers.IsDropdownExpanded(_dropdownNextStep))
                return;

            for (int i = 0; i < _nextStepIds.Count; ++i)
            {
                if (_nextStepIds[i] == _boundNextStepId)
                {
                    _dropdownNextStep.SetValueWithoutNotify(i);
                    return;
                }
            }

            _boundNextStepId = Guid.Empty;
            _dropdownNextStep.SetValueWithoutNotify(0);
        }

        /// <summary>
        /// AllMust shows the step-level next-step control (its parent object) and hides the
        /// next-step control on each outcome; AnyOutcome does the reverse.
        /// </summary>
        private void ApplyRoutingControlVisibility(CompletionModes completionMode)
        {
            if (_dropdownNextStep != null)
                _dropdownNextStep.transform.parent.gameObject.SetActive(completionMode == CompletionModes.AllMust);

            if (_stepConfigContent == null)
                return;

            bool showOutcomeNextStep = completionMode == CompletionModes.AnyOutcome;
            StepConfigUI[] configs = _stepConfigContent.GetComponentsInChildren<StepConfigUI>(true);
            foreach (StepConfigUI config in configs)
            {
                if (config == null)
                    continue;

                config.SetNextStepVisible(showOutcomeNextStep);
            }
        }

        /// <summary>
        /// Skips when nothing is pending or when the view is inactive, where a coroutine cannot
        /// start; an earlier pending scroll is replaced.
        /// </summary>
        private void ScheduleScrollToPendingOutcome()
        {
            if (_pendingScrollOutcomeId == Guid.Empty || !isActiveAndEnabled)
                return;

            if (_scrollToOutcomeRoutine != null)
                StopCoroutine(_scrollToOutcomeRoutine);

            _scrollToOutcomeRoutine = StartCoroutine(ScrollToPendingOutcomeNextFrame());
        }

        /// <summary>
        /// Waits a frame so items created this frame are laid out. The pending id is cleared only
        /// after a successful scroll, so a missing item is tried again on the next schedule.
        /// </summary>
        private IEnumerator ScrollToPendingOutcomeNextFrame()
        {
            yield return null;

            _scrollToOutcomeRoutine = null;
            if (_pendingScrollOutcomeId == Guid.Empty)
                yield break;

            StepConfigUI targetItem = FindOutcomeConfig(_pendingScrollOutcomeId);
            if (targetItem == null)
                yield break;

            ScrollTo(targetItem);
            _pendingScrollOutcomeId = Guid.Empty;
        }

        private StepConfigUI FindOutcomeConfig(Guid outcomeId)
        {
            if (outcomeId == Guid.Empty || _stepConfigContent == null)
                return null;

            StepConfigUI[] configs = _stepConfigContent.GetComponentsInChildren<StepConfigUI>(true);
            foreach (StepConfigUI config in configs)
            {
                if (config != null && config.OutcomeId == outcomeId)
                    return config;
            }

            return null;
        }

        /// <summary>
        /// Scrolls vertically only. The content keeps its current x, and its y moves so the item
        /// sits at the viewport origin: e.g. viewport y 0 and item y -300 put the content at y 300.
        /// </summary>
        private void ScrollTo(StepConfigUI targetItem)
        {
            if (targetItem == null || _stepsScrollView == null || _stepsScrollView.viewport == null || _stepConfigContent == null)
                return;

            RectTransform targetRect  = targetItem.GetComponent<RectTransform>();
            RectTransform contentRect = _stepConfigContent.GetComponent<RectTransform>();

            if (targetRect == null || contentRect == null)
                return;

            Canvas.ForceUpdateCanvases();

            Vector3 viewportLocalPos = _stepsScrollView.viewport.localPosition;
            Vector3 childLocalPos    = targetRect.localPosition;

            Vector2 target = new Vector2(
                contentRect.localPosition.x,
                -(viewportLocalPos.y + childLocalPos.y)
            );

            contentRect.localPosition = target;
        }
    }
}
