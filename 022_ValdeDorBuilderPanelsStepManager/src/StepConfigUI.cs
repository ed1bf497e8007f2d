/*
 * Drives one editable outcome row of a step. It shows the outcome's label, its target object and
 * reference type, its first condition with operator and value, and the next step. When the user
 * picks a value that differs from the bound one, it raises static events carrying the outcome id
 * and the new string. Init or ApplyStepContent load bound string fields from the definitions, and
 * the Bind methods push those fields into the controls without firing their change callbacks; a
 * value missing from a list falls back to a default and warns once. Option lists come from an
 * IStepOptionSource and from enum names, and a change reported by the source rebuilds them at once
 * or, while a field is focused or a dropdown is open, once the user is idle. A StateEquals
 * condition forces the Instance reference type, and the kind of state machine behind the chosen
 * object decides whether the value is typed as an integer, picked from the machine's state names,
 * or hidden.
 */
using ValdeDor.Builder.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Runtime.Steps;

namespace ValdeDor.Builder.Panels.StepManager
{
    /// <summary>
    /// One instance backs one outcome row. The events are static, so every subscriber hears every
    /// row and tells rows apart by the outcome Guid passed as the first argument.
    /// </summary>
    public class StepConfigUI : MonoBehaviour
    {
        /// <summary>
        /// Each commit event passes the bound outcome id and the new value as a string: enum names
        /// for condition, operator and reference type, the option's Value string for the object,
        /// and a Guid string for the next step.
        /// </summary>
        public static event Action<Guid, string> OnStepOutcomeDisplayNameCommitted;
        public static event Action<Guid, string> OnStepOutcomeObjectCommitted;
        public static event Action<Guid, string> OnStepOutcomeObjectGuidCommitted;
        public static event Action<Guid, string> OnStepOutcomeConditionCommitted;
        public static event Action<Guid, string> OnStepOutcomeEvaluationCommitted;
        public static event Action<Guid, string> OnStepOutcomeEvaluationValueCommitted;
        public static event Action<Guid, string> OnStepOutcomeNextStepCommitted;
        /// <summary>
        /// Duplicate and Remove only carry the outcome id; the row changes nothing itself, and the
        /// handler is expected to rebuild or re-init rows.
        /// </summary>
        public static event Action<Guid> OnStepOutcomeDuplicate;
        public static event Action<Guid> OnStepOutcomeRemove;

        /// <summary>
        /// These serialized references are set in the inspector. OnEnable and OnDisable dereference
        /// each listened control without a null check, so all of those must be assigned before the
        /// component is enabled, even though most other methods tolerate null.
        /// </summary>
        [SerializeField]
        private TMP_InputField _inputOutcomeName;

        [SerializeField]
        private TMP_Dropdown _dropdownCondition;

        [SerializeField]
        private TMP_Dropdown _dropdownEvaluation;

        /// <summary>
        /// Lists the names from the selected state machine's state-names trait, preceded by
        /// "(None)"; its entries line up index for index with _conditionStateValues.
        /// </summary>
        [SerializeField]
        private TMP_Dropdown _dropdownConditionStates;

        [SerializeField]
        private TMP_Dropdown _dropdownEvaluationValueBool;

        [SerializeField]
        private TMP_InputField _inputEvaluationValueInt;

        [SerializeField]
        private TMP_Dropdown _dropdownObject;

        /// <summary>
        /// On means RefTypes.Guid and off means RefTypes.Instance, per GetRefTypeForToggleState; it
        /// is kept in step with _dropdownObjectGuid by BindObjectGuid and
        /// SyncObjectRefTypeControls.
        /// </summary>
        [SerializeField]
        private Toggle _toggleObjectAllInstances;

        /// <summary>
        /// Its options are the RefTypes enum names, and the selected name is what
        /// OnStepOutcomeObjectGuidCommitted sends.
        /// </summary>
        [SerializeField]
        private TMP_Dropdown _dropdownObjectGuid;

        /// <summary>
        /// Index 0 is "(None)", which maps to Guid.Empty in _nextStepIds; the other entries follow
        /// the option source's step order.
        /// </summary>
        [SerializeField]
        private TMP_Dropdown _dropdownNextStepName;

        [SerializeField]
        private Button _buttonDuplicate;

        [SerializeField]
        private Button _buttonRemove;

        [Tooltip("Runtime RectTransform Right values for the condition dropdown. X is used when the extra text value field is hidden, Y is used when it is shown. This supports the current outcome-row layout without requiring separate prefabs.")]
        [SerializeField]
        private Vector2 _conditionDropdownMinMaxRight = new Vector2(0f, 110f);

        /// <summary>
        /// Shown as the first entry of the object, next-step and state dropdowns; that entry stands
        /// for an empty value or Guid.Empty.
        /// </summary>
        private const string OPTION_NONE = "(None)";
        /// <summary>
        /// Prefixed to the display text of an option appended when the bound object value is not
        /// among the source's options, so the stored value stays selected and visible.
        /// </summary>
        private const string MISSING_OBJECT_PREFIX = "Missing object: ";
        /// <summary>
        /// Used for conditions without a value field: operator, bool value, text value and state
        /// dropdown are hidden, and the toggle stays usable.
        /// </summary>
        private static readonly ConditionUiConfig DEFAULT_CONDITION_UI_CONFIG = new ConditionUiConfig(
            showOperator: false,
            showBoolValue: false,
            showTextValue: false,
            showStateDropdown: false,
            objectAllInstancesInteractable: true);
        /// <summary>
        /// StateEquals on an object that is not a recognised state machine: every value field is
        /// hidden and the toggle is locked off, matching the forced Instance reference type.
        /// </summary>
        private static readonly ConditionUiConfig STATE_EQUALS_UI_CONFIG = new ConditionUiConfig(
            showOperator: false,
            showBoolValue: false,
            showTextValue: false,
            showStateDropdown: false,
            objectAllInstancesInteractable: false);
        /// <summary>
        /// StateEquals on an integer state machine shows only the free text value field.
        /// </summary>
        private static readonly ConditionUiConfig STATE_EQUALS_INT_UI_CONFIG = new ConditionUiConfig(
            showOperator: false,
            showBoolValue: false,
            showTextValue: true,
            showStateDropdown: false,
            objectAllInstancesInteractable: false);
        /// <summary>
        /// StateEquals on a named state machine shows only the state-name dropdown.
        /// </summary>
        private static readonly ConditionUiConfig STATE_EQUALS_NAMED_UI_CONFIG = new ConditionUiConfig(
            showOperator: false,
            showBoolValue: false,
            showTextValue: false,
            showStateDropdown: true,
            objectAllInstancesInteractable: false);
        /// <summary>
        /// Looked up only for non-StateEquals conditions, since ResolveConditionUiConfig handles
        /// StateEquals before reaching this map; a condition type absent from the map gets the
        /// default config.
        /// </summary>
        private static readonly Dictionary<ConditionTypes, ConditionUiConfig> CONDITION_UI_CONFIGS = new Dictionary<ConditionTypes, ConditionUiConfig>
        {
            { ConditionTypes.Collided, DEFAULT_CONDITION_UI_CONFIG },
            { ConditionTypes.Grabbed, DEFAULT_CONDITION_UI_CONFIG },
            { ConditionTypes.Interacted, DEFAULT_CONDITION_UI_CONFIG },
            { ConditionTypes.StateEquals, STATE_EQUALS_UI_CONFIG }
        };

        /// <summary>
        /// Label of the trait read from a StateMachineNamed spark to list its states, matched with
        /// ordinary string equality.
        /// </summary>
        private const string STATE_NAMES_TRAIT_LABEL = "State Names";

        /// <summary>
        /// The _bound fields hold the row's last known values as strings. Handlers compare new
        /// control values with them ordinally, so reselecting the current value commits nothing.
        /// _boundObjectGuid holds a RefTypes name, and an unparseable value is read as Instance.
        /// </summary>
        private string _boundDisplayName = string.Empty;
        private string _boundObject = string.Empty;
        private string _boundObjectGuid = string.Empty;
        private string _boundCondition = string.Empty;
        private string _boundEvaluation = string.Empty;
        /// <summary>
        /// These three evaluation fields are always written together by SetBoundEvaluationValue;
        /// each is compared by a different control handler, so whichever control the user edits
        /// checks against the same value.
        /// </summary>
        private string _boundEvaluationBoolValue = string.Empty;
        private string _boundEvaluationIntValue = string.Empty;
        private string _boundEvaluationStateValue = string.Empty;
        private Guid _boundOutcomeId = Guid.Empty;
        /// <summary>
        /// Cached type of the selected object's spark, used by ResolveStateEqualsTargetKind when no
        /// spark can be resolved; null after a missing value is bound.
        /// </summary>
        private Type _boundObjectSparkType;
        private Guid _boundNextStepId = Guid.Empty;
        /// <summary>
        /// Parallel to the object dropdown's entries: index i in the dropdown is option i here.
        /// Each rebuild starts with the "(None)" option, whose value is empty and whose Guids are
        /// empty; AddMissingObjectOption appends to both lists at the same index.
        /// </summary>
        private readonly List<StepObjectOption> _objectOptions = new List<StepObjectOption>();
        /// <summary>
        /// Parallel to the state dropdown; index 0 is the empty string standing for "(None)".
        /// </summary>
        private readonly List<string> _conditionStateValues = new List<string>();
        /// <summary>
        /// Enum names in the order Enum.GetNames returns them, parallel to their dropdowns.
        /// Operator entries show Description text, but these keys keep the names, so events send
        /// names.
        /// </summary>
        private readonly List<string> _refTypeKeys = new List<string>();
        private readonly List<string> _conditionKeys = new List<string>();
        private readonly List<string> _operatorKeys = new List<string>();
        /// <summary>
        /// Parallel to the next-step dropdown, with Guid.Empty at index 0.
        /// </summary>
        private readonly List<Guid> _nextStepIds = new List<Guid>();
        /// <summary>
        /// Keys of the form outcomeId|field|value that have already been logged; the set is never
        /// cleared, so each missing value warns once for the component's lifetime.
        /// </summary>
        private readonly HashSet<string> _missingValueWarnings = new HashSet<string>();
        /// <summary>
        /// Non-null while a deferred refresh is pending, which stops ScheduleOptionsRefresh from
        /// queuing a second one.
        /// </summary>
        private Coroutine _refreshOptionsCoroutine;
        private IStepOptionSource _optionSource;
        /// <summary>
        /// Tracks the OptionsChanged subscription so the handler is added at most once, although
        /// AttachOptionSourceHandler is called from both OnEnable and SetOptionSource.
        /// </summary>
        private bool _isOptionSourceHandlerAttached;
        /// <summary>
        /// The state-names trait currently subscribed to; it is swapped whenever the selected
        /// object resolves to a different trait.
        /// </summary>
        private TraitList<string> _observedConditionStateNamesTrait;
        /// <summary>
        /// The label's normal color, captured the first time the toggle's interactable state is
        /// applied, then restored when the toggle becomes usable again.
        /// </summary>
        private Color _objectAllInstancesLabelColor;
        private bool _hasObjectAllInstancesLabelColor;

        internal Guid OutcomeId => _boundOutcomeId;

        /// <summary>
        /// On the first enable before Init, no option source is set, so the object and next-step
        /// lists contain only "(None)" while the enum-based lists are filled.
        /// </summary>
        private void OnEnable()
        {
            _buttonDuplicate.onClick.AddListener(OnDuplicateClick);
            _buttonRemove.onClick.AddListener(OnRemoveClick);
            _inputOutcomeName.onEndEdit.AddListener(OnOutcomeNameEndEdit);
            _dropdownObject.onValueChanged.AddListener(OnObjectDropdownValueChanged);
            _toggleObjectAllInstances.onValueChanged.AddListener(OnObjectAllInstancesToggleValueChanged);
            _dropdownObjectGuid.onValueChanged.AddListener(OnObjectGuidDropdownValueChanged);
            _dropdownCondition.onValueChanged.AddListener(OnConditionDropdownValueChanged);
            _dropdownEvaluation.onValueChanged.AddListener(OnEvaluationDropdownValueChanged);
            _dropdownConditionStates.onValueChanged.AddListener(OnConditionStatesDropdownValueChanged);
            _dropdownEvaluationValueBool.onValueChanged.AddListener(OnEvaluationValueDropdownValueChanged);
            _inputEvaluationValueInt.onEndEdit.AddListener(OnEvaluationValueEndEdit);
            _dropdownNextStepName.onValueChanged.AddListener(OnNextStepDropdownValueChanged);
            // OnDisable detached the handler, and ScheduleOptionsRefresh ignores changes while
            // inactive, so re-attaching and refreshing at once picks up anything that changed
            // while the row was disabled.
            AttachOptionSourceHandler();
            RefreshOptionSourcesImmediate();
        }

        /// <summary>
        /// Mirrors OnEnable and also drops the state-names subscription; OnEnable's refresh
        /// subscribes again through RefreshConditionValueUiForCurrentContext.
        /// </summary>
        private void OnDisable()
        {
            _buttonDuplicate.onClick.RemoveListener(OnDuplicateClick);
            _buttonRemove.onClick.RemoveListener(OnRemoveClick);
            _inputOutcomeName.onEndEdit.RemoveListener(OnOutcomeNameEndEdit);
            _dropdownObject.onValueChanged.RemoveListener(OnObjectDropdownValueChanged);
            _toggleObjectAllInstances.onValueChanged.RemoveListener(OnObjectAllInstancesToggleValueChanged);
            _dropdownObjectGuid.onValueChanged.RemoveListener(OnObjectGuidDropdownValueChanged);
            _dropdownCondition.onValueChanged.RemoveListener(OnConditionDropdownValueChanged);
            _dropdownEvaluation.onValueChanged.RemoveListener(OnEvaluationDropdownValueChanged);
            _dropdownConditionStates.onValueChanged.RemoveListener(OnConditionStatesDropdownValueChanged);
            _dropdownEvaluationValueBool.onValueChanged.RemoveListener(OnEvaluationValueDropdownValueChanged);
            _inputEvaluationValueInt.onEndEdit.RemoveListener(OnEvaluationValueEndEdit);
            _dropdownNextStepName.onValueChanged.RemoveListener(OnNextStepDropdownValueChanged);
            UnsubscribeObservedConditionStateNamesTrait();
            DetachOptionSourceHandler();
            if (_refreshOptionsCoroutine != null)
            {
                StopCoroutine(_refreshOptionsCoroutine);
                // Clearing the handle matters: a stale non-null handle would make
                // ScheduleOptionsRefresh return early on every later change after re-enabling.
                _refreshOptionsCoroutine = null;
            }
        }

        /// <summary>
        /// Drops the option source reference as well; if OnDisable already ran, both calls find
        /// nothing left to undo.
        /// </summary>
        private void OnDestroy()
        {
            UnsubscribeObservedConditionStateNamesTrait();
            UnsubscribeOptionSource();
        }

        /// <summary>
        /// Binds the row to one outcome. The id is set first because warnings and events use it.
        /// SetOptionSource may rebuild every list using the previous bound values before the new
        /// ones are bound. The final object refresh runs with commit off, so loading raises no
        /// events.
        /// </summary>
        internal void Init(
            StepOutcomeDefinition outcome,
            LegacyOutcomeData legacyOutcome,
            IStepOptionSource optionSource,
            int index)
        {
            _boundOutcomeId = outcome.OutcomeId;
            SetOptionSource(optionSource);
            BindDisplayName(outcome.Label);
            // An empty target Guid becomes an empty string, which selects "(None)" rather than a
            // missing-object entry.
            BindObject(legacyOutcome.Target.GuidId == Guid.Empty ? string.Empty : legacyOutcome.Target.GuidId.ToString());
            // The reference type is stored by enum name; BindObjectGuid falls back to Instance for
            // a name not in RefTypes.
            BindObjectGuid(legacyOutcome.Target.RefType.ToString());

            // Only the first entry of ConditionGroup is shown and edited. With no conditions,
            // empty strings are bound: BindCondition then picks the first ConditionTypes name and
            // logs a warning, while BindEvaluation picks the first operator without one.
            if (TryGetPrimaryCondition(legacyOutcome, out ConditionDefinition condition))
            {
                BindCondition(condition.ConditionType.ToString());
                BindEvaluation(condition.Operator.ToString());
                BindEvaluationValue(condition.Value);
            }
            else
            {
                BindCondition(string.Empty);
                BindEvaluation(string.Empty);
                BindEvaluationValue(string.Empty);
            }

            BindNextStepId(outcome.NextStepId);
            // Rebuilds the object list for the now-bound reference type and condition, since the
            // source filters options by both, and rebinds the object and value fields against it.
            RefreshObjectOptionsForCurrentContext(commitIfSelectionChanged: false);
            // The row at index 0 never shows its remove button, so the first outcome cannot be
            // removed from its own row.
            _buttonRemove.gameObject.SetActive(index != 0);
        }

        /// <summary>
        /// Re-reads the bound outcome from a fresh step definition without changing the option
        /// source or the remove button. It returns silently when the step is null, has no outcomes,
        /// or no longer contains the bound outcome id.
        /// </summary>
        internal void ApplyStepContent(StepDefinition stepDefinition)
        {
            if (stepDefinition == null || stepDefinition.Outcomes == null || stepDefinition.Outcomes.Count == 0)
            {
                return;
            }

            StepOutcomeDefinition outcome = stepDefinition.Outcomes.FirstOrDefault((StepOutcomeDefinition o) => o.OutcomeId == _boundOutcomeId);
            if (outcome == null)
            {
                return;
            }

            LegacyOutcomeData legacyOutcome = StepManagerHelpers.GetLegacyOutcome(stepDefinition, _boundOutcomeId, false);
            BindDisplayName(outcome.Label);
            BindObject(legacyOutcome.Target.GuidId == Guid.Empty ? string.Empty : legacyOutcome.Target.GuidId.ToString());
            BindObjectGuid(legacyOutcome.Target.RefType.ToString());

            if (TryGetPrimaryCondition(legacyOutcome, out ConditionDefinition condition))
            {
                BindCondition(condition.ConditionType.ToString());
                BindEvaluation(condition.Operator.ToString());
                BindEvaluationValue(condition.Value);
            }
            else
            {
                BindCondition(string.Empty);
                BindEvaluation(string.Empty);
                BindEvaluationValue(string.Empty);
            }

            BindNextStepId(outcome.NextStepId);
            RefreshObjectOptionsForCurrentContext(commitIfSelectionChanged: false);
        }

        /// <summary>
        /// Shows or hides the dropdown's parent object rather than the dropdown itself, so the
        /// whole group under that parent follows.
        /// </summary>
        internal void SetNextStepVisible(bool isVisible)
        {
            if (_dropdownNextStepName == null)
            {
                return;
            }

            _dropdownNextStepName.transform.parent.gameObject.SetActive(isVisible);
        }

        private void OnDuplicateClick()
        {
            OnStepOutcomeDuplicate?.Invoke(_boundOutcomeId);
        }

        private void OnRemoveClick()
        {
            OnStepOutcomeRemove?.Invoke(_boundOutcomeId);
        }

        /// <summary>
        /// Text is normalised with NormalizeSingleLine before comparing. It is stored before the
        /// event fires, so a repeated end-edit with the same text sends nothing.
        /// </summary>
        private void OnOutcomeNameEndEdit(string value)
        {
            string normalized = StepManagerHelpers.NormalizeSingleLine(value);
            if (string.Equals(normalized, _boundDisplayName, StringComparison.Ordinal))
            {
                return;
            }

            _boundDisplayName = normalized;
            OnStepOutcomeDisplayNameCommitted?.Invoke(_boundOutcomeId, normalized);
        }

        /// <summary>
        /// The spark type is read from the option's SourceSpark when present. The condition value
        /// UI is refreshed even when the value is unchanged, with commit on, so a value invalid for
        /// the selected object is corrected and reported. The object event fires before any value
        /// event.
        /// </summary>
        private void OnObjectDropdownValueChanged(int index)
        {
            string selectedValue = GetObjectOptionValue(index);
            _boundObjectSparkType = GetObjectOptionSparkType(index);
            if (string.Equals(selectedValue, _boundObject, StringComparison.Ordinal))
            {
                RefreshConditionValueUiForCurrentContext(commitIfValueChanged: true);
                return;
            }

            _boundObject = selectedValue;
            OnStepOutcomeObjectCommitted?.Invoke(_boundOutcomeId, selectedValue);
            RefreshConditionValueUiForCurrentContext(commitIfValueChanged: true);
        }

        /// <summary>
        /// The index is mapped through _refTypeKeys; an out-of-range index or a name that does not
        /// parse is ignored.
        /// </summary>
        private void OnObjectGuidDropdownValueChanged(int index)
        {
            if (index < 0 || index >= _refTypeKeys.Count)
            {
                return;
            }

            if (!Enum.TryParse(_refTypeKeys[index], out RefTypes selectedRefType))
            {
                return;
            }

            ApplyObjectRefTypeSelection(selectedRefType);
        }

        private void OnObjectAllInstancesToggleValueChanged(bool isOn)
        {
            ApplyObjectRefTypeSelection(GetRefTypeForToggleState(isOn));
        }

        /// <summary>
        /// A new condition re-queries the object options, because the source filters them by
        /// condition type. Commit is on, so a reference type forced to Instance or an object that
        /// no longer matches is reported. Example: switching to StateEquals while the type is Guid
        /// raises the reference-type event with "Instance", then resolves the definition Guid to
        /// its first instance.
        /// </summary>
        private void OnConditionDropdownValueChanged(int index)
        {
            if (index < 0 || index >= _conditionKeys.Count)
            {
                return;
            }

            string selectedValue = _conditionKeys[index];
            if (string.Equals(selectedValue, _boundCondition, StringComparison.Ordinal))
            {
                return;
            }

            _boundCondition = selectedValue;
            OnStepOutcomeConditionCommitted?.Invoke(_boundOutcomeId, selectedValue);
            RefreshObjectOptionsForCurrentContext(commitIfSelectionChanged: true);
        }

        /// <summary>
        /// Sends the operator's enum name, not the Description text shown in the dropdown.
        /// </summary>
        private void OnEvaluationDropdownValueChanged(int index)
        {
            if (index < 0 || index >= _operatorKeys.Count)
            {
                return;
            }

            string selectedValue = _operatorKeys[index];
            if (string.Equals(selectedValue, _boundEvaluation, StringComparison.Ordinal))
            {
                return;
            }

            _boundEvaluation = selectedValue;
            OnStepOutcomeEvaluationCommitted?.Invoke(_boundOutcomeId, selectedValue);
        }

        /// <summary>
        /// Commits the selected option's text rather than its index.
        /// </summary>
        private void OnEvaluationValueDropdownValueChanged(int index)
        {
            string selectedValue = GetOptionText(_dropdownEvaluationValueBool, index);
            if (string.Equals(selectedValue, _boundEvaluationBoolValue, StringComparison.Ordinal))
            {
                return;
            }

            // Writing all three evaluation fields keeps the int and state handlers comparing
            // against this same value.
            SetBoundEvaluationValue(selectedValue);
            OnStepOutcomeEvaluationValueCommitted?.Invoke(_boundOutcomeId, selectedValue);
        }

        /// <summary>
        /// The text is not parsed here. When the condition is StateEquals on an integer state
        /// machine, the next value UI refresh turns non-integer text into "0".
        /// </summary>
        private void OnEvaluationValueEndEdit(string value)
        {
            string normalized = StepManagerHelpers.NormalizeSingleLine(value);
            if (string.Equals(normalized, _boundEvaluationIntValue, StringComparison.Ordinal))
            {
                return;
            }

            SetBoundEvaluationValue(normalized);
            OnStepOutcomeEvaluationValueCommitted?.Invoke(_boundOutcomeId, normalized);
        }

        /// <summary>
        /// Index 0 yields an empty string, so choosing "(None)" commits an empty value.
        /// </summary>
        private void OnConditionStatesDropdownValueChanged(int index)
        {
            string selectedValue = GetConditionStateOptionValue(index);
            if (string.Equals(selectedValue, _boundEvaluationStateValue, StringComparison.Ordinal))
            {
                return;
            }

            SetBoundEvaluationValue(selectedValue);
            OnStepOutcomeEvaluationValueCommitted?.Invoke(_boundOutcomeId, selectedValue);
        }

        /// <summary>
        /// The Guid is sent as a string; choosing "(None)" sends the Guid.Empty string.
        /// </summary>
        private void OnNextStepDropdownValueChanged(int index)
        {
            if (index < 0 || index >= _nextStepIds.Count)
            {
                return;
            }

            Guid selectedStepId = _nextStepIds[index];
            if (selectedStepId == _boundNextStepId)
            {
                return;
            }

            _boundNextStepId = selectedStepId;
            OnStepOutcomeNextStepCommitted?.Invoke(_boundOutcomeId, selectedStepId.ToString());
        }

        /// <summary>
        /// The same source only makes sure the handler is attached, without a rebuild. A different
        /// source, null included, is swapped after detaching from the old one, then a refresh is
        /// scheduled so the lists reflect it.
        /// </summary>
        private void SetOptionSource(IStepOptionSource optionSource)
        {
            if (ReferenceEquals(_optionSource, optionSource))
            {
                AttachOptionSourceHandler();
                return;
            }

            DetachOptionSourceHandler();
            _optionSource = optionSource;
            AttachOptionSourceHandler();
            ScheduleOptionsRefresh();
        }

        /// <summary>
        /// The flag makes repeated calls harmless; with no source nothing is attached.
        /// </summary>
        private void AttachOptionSourceHandler()
        {
            if (_optionSource == null || _isOptionSourceHandlerAttached)
            {
                return;
            }

            _optionSource.OptionsChanged += HandleOptionsChanged;
            _isOptionSourceHandlerAttached = true;
        }

        /// <summary>
        /// The flag stops an unmatched removal; the source reference itself is kept, so Attach can
        /// reconnect it on the next enable.
        /// </summary>
        private void DetachOptionSourceHandler()
        {
            if (_optionSource == null || !_isOptionSourceHandlerAttached)
            {
                return;
            }

            _optionSource.OptionsChanged -= HandleOptionsChanged;
            _isOptionSourceHandlerAttached = false;
        }

        private void UnsubscribeOptionSource()
        {
            DetachOptionSourceHandler();
            _optionSource = null;
        }

        /// <summary>
        /// Unity's overloaded equality makes this == null true once the component is destroyed; the
        /// handler then unsubscribes itself so the source stops calling a dead row.
        /// </summary>
        private void HandleOptionsChanged()
        {
            if (this == null)
            {
                DetachOptionSourceHandler();
                return;
            }

            ScheduleOptionsRefresh();
        }

        /// <summary>
        /// Changes arriving while inactive are dropped because OnEnable refreshes anyway. A pending
        /// coroutine already covers later changes, so bursts of notifications lead to one rebuild.
        /// When the user is idle the rebuild runs at once.
        /// </summary>
        private void ScheduleOptionsRefresh()
        {
            if (this == null || !isActiveAndEnabled)
            {
                return;
            }

            if (_refreshOptionsCoroutine != null)
            {
                return;
            }

            if (!IsUserInteracting())
            {
                RefreshOptionSourcesImmediate();
                return;
            }

            _refreshOptionsCoroutine = StartCoroutine(RefreshOptionsWhenIdle());
        }

        /// <summary>
        /// Polls once per frame until no field is focused and no dropdown is open, since rebuilding
        /// options resets selections and rebinds text under the user. The handle is cleared after
        /// the rebuild so later changes can schedule again.
        /// </summary>
        private IEnumerator RefreshOptionsWhenIdle()
        {
            while (IsUserInteracting())
            {
                yield return null;
            }

            RefreshOptionSourcesImmediate();
            _refreshOptionsCoroutine = null;
        }

        /// <summary>
        /// Counts as interaction when either text field has focus or any of the seven dropdowns is
        /// expanded; the toggle and buttons are not checked.
        /// </summary>
        private bool IsUserInteracting()
        {
            if (_inputOutcomeName != null && _inputOutcomeName.isFocused)
            {
                return true;
            }

            if (_inputEvaluationValueInt != null && _inputEvaluationValueInt.isFocused)
            {
                return true;
            }

            if (StepManagerHelpers.IsDropdownExpanded(_dropdownObject)
                || StepManagerHelpers.IsDropdownExpanded(_dropdownObjectGuid)
                || StepManagerHelpers.IsDropdownExpanded(_dropdownCondition)
                || StepManagerHelpers.IsDropdownExpanded(_dropdownEvaluation)
                || StepManagerHelpers.IsDropdownExpanded(_dropdownConditionStates)
                || StepManagerHelpers.IsDropdownExpanded(_dropdownEvaluationValueBool)
                || StepManagerHelpers.IsDropdownExpanded(_dropdownNextStepName))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The reference-type keys are filled and bound first so _boundObjectGuid holds a valid
        /// name, with an Instance fallback, before PopulateObjectDropdownOptions queries the source
        /// with it. ClearOptions and AddOptions reset selections, so every bound value is rebound
        /// afterwards. The condition is rebound before the value UI, which depends on it.
        /// </summary>
        private void RefreshOptionSourcesImmediate()
        {
            PopulateRefTypeDropdownOptions();
            BindObjectGuid(_boundObjectGuid);
            PopulateObjectDropdownOptions();
            PopulateConditionDropdownOptions();
            PopulateOperatorsDropdownOptions();
            PopulateNextStepOptions();
            BindObject(_boundObject);
            BindObjectGuid(_boundObjectGuid);
            BindCondition(_boundCondition);
            BindEvaluation(_boundEvaluation);
            RefreshConditionValueUiForCurrentContext(commitIfValueChanged: false);
            BindNextStepId(_boundNextStepId);
        }

        /// <summary>
        /// The source is queried with the bound reference type, or Instance if it does not parse,
        /// and the bound condition, or Collided. Entries are sorted case-insensitively by their
        /// display text, with Value used when the display name is blank, and ties are broken by
        /// Value. Any missing-object entry appended earlier is discarded.
        /// </summary>
        private void PopulateObjectDropdownOptions()
        {
            if (_dropdownObject == null)
            {
                return;
            }

            _objectOptions.Clear();

            List<TMP_Dropdown.OptionData> optionData = new List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData(OPTION_NONE),
            };

            _objectOptions.Add(new StepObjectOption(OPTION_NONE, string.Empty, Guid.Empty, Guid.Empty));

            if (_optionSource != null)
            {
                RefTypes refType = TryGetBoundRefType(out RefTypes boundRefType)
                    ? boundRefType
                    : RefTypes.Instance;
                ConditionTypes conditionType = GetBoundConditionTypeOrDefault();
                IOrderedEnumerable<StepObjectOption> options = _optionSource.GetObjectOptions(refType, conditionType)
                    .OrderBy(option => string.IsNullOrWhiteSpace(option.DisplayName) ? option.Value : option.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(option => option.Value, StringComparer.OrdinalIgnoreCase);

                foreach (StepObjectOption option in options)
                {
                    string text = string.IsNullOrWhiteSpace(option.DisplayName) ? option.Value : option.DisplayName;
                    optionData.Add(new TMP_Dropdown.OptionData(text));
                    _objectOptions.Add(option);
                }
            }

            _dropdownObject.ClearOptions();
            _dropdownObject.AddOptions(optionData);
        }

        /// <summary>
        /// The keys are refilled even when the dropdown is missing, so FindRefTypeIndex and
        /// BindObjectGuid still work.
        /// </summary>
        private void PopulateRefTypeDropdownOptions()
        {
            string[] refTypeNames = Enum.GetNames(typeof(RefTypes));
            if (refTypeNames == null || refTypeNames.Length == 0)
            {
                return;
            }

            _refTypeKeys.Clear();
            List<TMP_Dropdown.OptionData> optionData = new List<TMP_Dropdown.OptionData>(refTypeNames.Length);
            for (int i = 0; i < refTypeNames.Length; i++)
            {
                string refTypeName = refTypeNames[i];
                _refTypeKeys.Add(refTypeName);
                optionData.Add(new TMP_Dropdown.OptionData(refTypeName));
            }

            if (_dropdownObjectGuid != null)
            {
                _dropdownObjectGuid.ClearOptions();
                _dropdownObjectGuid.AddOptions(optionData);
            }
        }

        private void PopulateConditionDropdownOptions()
        {
            if (_dropdownCondition == null)
            {
                return;
            }

            // Condition keys are raw enum names and are shown as they are, unlike operators.
            string[] conditionNames = Enum.GetNames(typeof(ConditionTypes));
            if (conditionNames == null || conditionNames.Length == 0)
            {
                return;
            }

            _conditionKeys.Clear();
            List<TMP_Dropdown.OptionData> optionData = new List<TMP_Dropdown.OptionData>(conditionNames.Length);
            for (int i = 0; i < conditionNames.Length; i++)
            {
                string conditionName = conditionNames[i];
                _conditionKeys.Add(conditionName);
                optionData.Add(new TMP_Dropdown.OptionData(conditionName));
            }

            _dropdownCondition.ClearOptions();
            _dropdownCondition.AddOptions(optionData);
        }

        private void PopulateOperatorsDropdownOptions()
        {
            if (_dropdownEvaluation == null)
            {
                return;
            }

            string[] operatorNames = Enum.GetNames(typeof(Operators));
            if (operatorNames == null || operatorNames.Length == 0)
            {
                return;
            }

            _operatorKeys.Clear();
            List<TMP_Dropdown.OptionData> optionData = new List<TMP_Dropdown.OptionData>(operatorNames.Length);
            for (int i = 0; i < operatorNames.Length; i++)
            {
                string operatorName = operatorNames[i];
                _operatorKeys.Add(operatorName);
                // Shows the [Description] text when the operator has one, otherwise the name; the
                // keys keep the names, so matching and events are unaffected by display text.
                string operatorText = GetEnumDescriptionOrName(typeof(Operators), operatorName);
                optionData.Add(new TMP_Dropdown.OptionData(operatorText));
            }

            _dropdownEvaluation.ClearOptions();
            _dropdownEvaluation.AddOptions(optionData);
        }

        /// <summary>
        /// Returns empty for a null type or name, and the name itself when no public static field
        /// has that name or its Description is missing or empty.
        /// </summary>
        private static string GetEnumDescriptionOrName(Type enumType, string name)
        {
            if (enumType == null || string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            FieldInfo field = enumType.GetField(name, BindingFlags.Public | BindingFlags.Static);
            if (field == null)
            {
                return name;
            }

            DescriptionAttribute descriptionAttribute = field.GetCustomAttribute<DescriptionAttribute>();
            if (descriptionAttribute == null || string.IsNullOrEmpty(descriptionAttribute.Description))
            {
                return name;
            }

            return descriptionAttribute.Description;
        }

        /// <summary>
        /// Steps keep the source's order and are not sorted, unlike objects; a step with a blank
        /// display name is labelled with its StepId string.
        /// </summary>
        private void PopulateNextStepOptions()
        {
            if (_dropdownNextStepName == null)
            {
                return;
            }

            _nextStepIds.Clear();

            List<TMP_Dropdown.OptionData> optionData = new List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData(OPTION_NONE),
            };

            _nextStepIds.Add(Guid.Empty);

            if (_optionSource != null)
            {
                foreach (StepDefinition step in _optionSource.Steps)
                {
                    string text = string.IsNullOrWhiteSpace(step.DisplayName) ? step.StepId.ToString() : step.DisplayName;
                    optionData.Add(new TMP_Dropdown.OptionData(text));
                    _nextStepIds.Add(step.StepId);
                }
            }

            _dropdownNextStepName.ClearOptions();
            _dropdownNextStepName.AddOptions(optionData);
        }

        /// <summary>
        /// Returns empty for a missing dropdown, an empty option list, an out-of-range index or a
        /// null option, so callers never need to check first.
        /// </summary>
        private static string GetOptionText(TMP_Dropdown dropdown, int index)
        {
            if (dropdown == null)
            {
                return string.Empty;
            }

            List<TMP_Dropdown.OptionData> options = dropdown.options;
            if (options == null || options.Count == 0)
            {
                return string.Empty;
            }

            if (index < 0 || index >= options.Count)
            {
                return string.Empty;
            }

            TMP_Dropdown.OptionData option = options[index];
            return option == null ? string.Empty : option.text ?? string.Empty;
        }

        /// <summary>
        /// The bound value is always updated, but the input keeps its text while focused so an
        /// external update does not overwrite typing; the next end-edit compares against the new
        /// bound value.
        /// </summary>
        private void BindDisplayName(string value)
        {
            _boundDisplayName = StepManagerHelpers.NormalizeSingleLine(value);
            if (_inputOutcomeName == null)
            {
                return;
            }

            if (_inputOutcomeName.isFocused)
            {
                return;
            }

            _inputOutcomeName.SetTextWithoutNotify(_boundDisplayName);
        }

        /// <summary>
        /// The same field is passed as both the wanted value and the ref target: an empty value
        /// becomes the "(None)" option's value, and a value not in the list stays as it is behind a
        /// missing-object entry.
        /// </summary>
        private void BindObject(string value)
        {
            _boundObject = value ?? string.Empty;

            BindObjectSelectionByValue(_boundObject, ref _boundObject, nameof(_dropdownObject));
        }

        /// <summary>
        /// Matches exact RefTypes names. An unknown name selects Instance's index, or 0 if Instance
        /// is not found, and warns unless the name was empty. Before the keys are filled, the
        /// string is only stored. The toggle is synced only when the stored name parses.
        /// </summary>
        private void BindObjectGuid(string value)
        {
            _boundObjectGuid = value ?? string.Empty;
            if (_refTypeKeys.Count == 0)
            {
                return;
            }

            int selectedIndex = -1;
            for (int i = 0; i < _refTypeKeys.Count; i++)
            {
                if (string.Equals(_refTypeKeys[i], _boundObjectGuid, StringComparison.Ordinal))
                {
                    selectedIndex = i;
                    break;
                }
            }

            if (selectedIndex < 0)
            {
                selectedIndex = FindRefTypeIndex(RefTypes.Instance);
                string fallback = _refTypeKeys[selectedIndex];
                if (!string.IsNullOrEmpty(_boundObjectGuid))
                {
                    LogMissingDropdownValueOnce(nameof(_dropdownObjectGuid), _boundObjectGuid, fallback);
                }

                _boundObjectGuid = fallback;
            }

            if (_dropdownObjectGuid != null)
            {
                _dropdownObjectGuid.SetValueWithoutNotify(selectedIndex);
            }

            if (_toggleObjectAllInstances != null && Enum.TryParse(_boundObjectGuid, out RefTypes refType))
            {
                _toggleObjectAllInstances.SetIsOnWithoutNotify(GetToggleStateForRefType(refType));
            }
        }

        /// <summary>
        /// Without a dropdown or keys, only the string is stored, without checking it. A name not
        /// in the list, an empty one included, is warned about and replaced with the first
        /// ConditionTypes name. Field visibility is reapplied because it depends on the condition.
        /// </summary>
        private void BindCondition(string value)
        {
            _boundCondition = value ?? string.Empty;
            if (_dropdownCondition == null)
            {
                return;
            }

            if (_conditionKeys.Count == 0)
            {
                return;
            }

            for (int i = 0; i < _conditionKeys.Count; i++)
            {
                if (string.Equals(_conditionKeys[i], _boundCondition, StringComparison.Ordinal))
                {
                    _dropdownCondition.SetValueWithoutNotify(i);
                    ApplyConditionFieldVisibility();
                    return;
                }
            }

            LogMissingDropdownValueOnce(nameof(_dropdownCondition), _boundCondition, _conditionKeys[0]);
            _boundCondition = _conditionKeys[0];
            _dropdownCondition.SetValueWithoutNotify(0);
            ApplyConditionFieldVisibility();
        }

        /// <summary>
        /// Selection is skipped unless the key count matches the option count, since indices must
        /// line up; before the lists are built only the string is stored. An unknown operator falls
        /// back to the first, and an empty one does so without a warning.
        /// </summary>
        private void BindEvaluation(string value)
        {
            _boundEvaluation = value ?? string.Empty;
            if (_dropdownEvaluation.options == null || _dropdownEvaluation.options.Count == 0)
            {
                return;
            }

            if (_operatorKeys.Count != _dropdownEvaluation.options.Count)
            {
                return;
            }

            for (int i = 0; i < _operatorKeys.Count; i++)
            {
                if (string.Equals(_operatorKeys[i], _boundEvaluation, StringComparison.Ordinal))
                {
                    _dropdownEvaluation.SetValueWithoutNotify(i);
                    return;
                }
            }

            if (!string.IsNullOrEmpty(_boundEvaluation))
            {
                LogMissingDropdownValueOnce(nameof(_dropdownEvaluation), _boundEvaluation, _operatorKeys[0]);
            }

            _boundEvaluation = _operatorKeys[0];
            _dropdownEvaluation.SetValueWithoutNotify(0);
        }

        /// <summary>
        /// All three evaluation fields get the value first. The bool dropdown is synced only when
        /// the config shows it, and the text field every time. The state dropdown selects a name
        /// only for a named state machine and is otherwise reset to "(None)". Visibility is applied
        /// last because it depends on the new config.
        /// </summary>
        private void BindEvaluationValue(string value)
        {
            SetBoundEvaluationValue(value);
            if (ResolveConditionUiConfig().ShowBoolValue)
            {
                BindDropdownSelectionByText(_dropdownEvaluationValueBool, _boundEvaluationBoolValue, ref _boundEvaluationBoolValue, nameof(_dropdownEvaluationValueBool));
            }

            // The text field is filled even when hidden, so it already shows the value when it
            // becomes visible.
            BindEvaluationTextValue(_boundEvaluationIntValue);
            if (ResolveStateEqualsTargetKind() == StateEqualsTargetKind.NamedStateMachine)
            {
                BindConditionStateSelectionByValue(_boundEvaluationStateValue, ref _boundEvaluationStateValue, nameof(_dropdownConditionStates));
            }
            else if (_dropdownConditionStates != null && _conditionStateValues.Count > 0)
            {
                _dropdownConditionStates.SetValueWithoutNotify(0);
            }

            ApplyConditionFieldVisibility();
        }

        /// <summary>
        /// Needs the ids and options to line up by count. An id with no entry, such as a step that
        /// no longer exists, is warned about and reset to Guid.Empty locally, without raising an
        /// event.
        /// </summary>
        private void BindNextStepId(Guid stepId)
        {
            _boundNextStepId = stepId;
            if (_dropdownNextStepName == null || _dropdownNextStepName.options == null || _dropdownNextStepName.options.Count == 0)
            {
                return;
            }

            if (_nextStepIds.Count != _dropdownNextStepName.options.Count)
            {
                return;
            }

            for (int i = 0; i < _nextStepIds.Count; i++)
            {
                if (_nextStepIds[i] == stepId)
                {
                    _dropdownNextStepName.SetValueWithoutNotify(i);
                    return;
                }
            }

            if (stepId != Guid.Empty)
            {
                LogMissingDropdownValueOnce(nameof(_dropdownNextStepName), stepId.ToString(), OPTION_NONE);
            }

            _boundNextStepId = Guid.Empty;
            _dropdownNextStepName.SetValueWithoutNotify(0);
        }

        /// <summary>
        /// Matches on option text, ordinal. An empty wanted value selects index 0 and stores its
        /// text. A match leaves the bound value as it is, since callers pass that same value. No
        /// match warns, selects index 0, and stores its text.
        /// </summary>
        private void BindDropdownSelectionByText(
            TMP_Dropdown dropdown,
            string desiredValue,
            ref string boundValue,
            string fieldName)
        {
            if (dropdown == null)
            {
                return;
            }

            List<TMP_Dropdown.OptionData> options = dropdown.options;
            if (options == null || options.Count == 0)
            {
                return;
            }

            if (string.IsNullOrEmpty(desiredValue))
            {
                dropdown.SetValueWithoutNotify(0);
                boundValue = GetOptionText(dropdown, 0);
                return;
            }

            for (int i = 0; i < options.Count; i++)
            {
                string optionText = options[i].text ?? string.Empty;
                if (string.Equals(optionText, desiredValue, StringComparison.Ordinal))
                {
                    dropdown.SetValueWithoutNotify(i);
                    return;
                }
            }

            string fallbackValue = GetOptionText(dropdown, 0);
            LogMissingDropdownValueOnce(fieldName, desiredValue, fallbackValue);
            dropdown.SetValueWithoutNotify(0);
            boundValue = fallbackValue;
        }

        /// <summary>
        /// Like the text version but matches _conditionStateValues. The fallback stores the entry
        /// at index 0, an empty string, while the warning names "(None)". With no values listed
        /// nothing changes.
        /// </summary>
        private void BindConditionStateSelectionByValue(
            string desiredValue,
            ref string boundValue,
            string fieldName)
        {
            if (_dropdownConditionStates == null)
            {
                return;
            }

            if (_conditionStateValues.Count == 0)
            {
                return;
            }

            if (string.IsNullOrEmpty(desiredValue))
            {
                _dropdownConditionStates.SetValueWithoutNotify(0);
                boundValue = _conditionStateValues[0];
                return;
            }

            for (int i = 0; i < _conditionStateValues.Count; i++)
            {
                if (string.Equals(_conditionStateValues[i], desiredValue, StringComparison.Ordinal))
                {
                    _dropdownConditionStates.SetValueWithoutNotify(i);
                    return;
                }
            }

            LogMissingDropdownValueOnce(fieldName, desiredValue, OPTION_NONE);
            _dropdownConditionStates.SetValueWithoutNotify(0);
            boundValue = _conditionStateValues[0];
        }

        /// <summary>
        /// An empty value selects "(None)". A match selects it and caches its SparkType; this is
        /// the option's declared type, while the dropdown handler prefers SourceSpark's runtime
        /// type. No match appends a missing-object entry instead of falling back, keeps the value,
        /// clears the spark type, and logs no warning.
        /// </summary>
        private void BindObjectSelectionByValue(
            string desiredValue,
            ref string boundValue,
            string fieldName)
        {
            if (_dropdownObject == null)
            {
                return;
            }

            if (_objectOptions.Count == 0)
            {
                return;
            }

            if (string.IsNullOrEmpty(desiredValue))
            {
                _dropdownObject.SetValueWithoutNotify(0);
                boundValue = _objectOptions[0].Value;
                _boundObjectSparkType = _objectOptions[0].SparkType;
                return;
            }

            for (int i = 0; i < _objectOptions.Count; i++)
            {
                string optionValue = _objectOptions[i].Value ?? string.Empty;
                if (string.Equals(optionValue, desiredValue, StringComparison.Ordinal))
                {
                    _dropdownObject.SetValueWithoutNotify(i);
                    _boundObjectSparkType = _objectOptions[i].SparkType;
                    return;
                }
            }

            // The appended entry exists only until the next PopulateObjectDropdownOptions, after
            // which BindObject appends it again if the value is still absent.
            int missingIndex = AddMissingObjectOption(desiredValue);
            _dropdownObject.SetValueWithoutNotify(missingIndex);
            boundValue = desiredValue;
            _boundObjectSparkType = null;
        }

        /// <summary>
        /// The option is added straight to dropdown.options and to _objectOptions, which keeps
        /// their indices aligned. It returns that shared index.
        /// </summary>
        private int AddMissingObjectOption(string missingValue)
        {
            string optionText = MISSING_OBJECT_PREFIX + missingValue;
            if (_dropdownObject != null)
            {
                _dropdownObject.options.Add(new TMP_Dropdown.OptionData(optionText));
            }

            // A value that is not a Guid gives empty spark and instance Guids, and so does any
            // reference type other than Guid or Instance.
            Guid parsedGuid = Guid.TryParse(missingValue, out Guid guid) ? guid : Guid.Empty;
            int refType = TryGetBoundRefType(out RefTypes boundRefType) ? (int)boundRefType : (int)RefTypes.Instance;

            // A parsed Guid counts as the spark Guid under Guid (a spark definition) and as the
            // instance Guid under Instance.
            Guid sparkGuid = refType == (int)RefTypes.Guid ? parsedGuid : Guid.Empty;
            Guid instanceGuid = refType == (int)RefTypes.Instance ? parsedGuid : Guid.Empty;
            _objectOptions.Add(new StepObjectOption(optionText, missingValue, sparkGuid, instanceGuid));

            return _objectOptions.Count - 1;
        }

        /// <summary>
        /// On a null or empty group, condition stays default and the method returns false.
        /// </summary>
        private static bool TryGetPrimaryCondition(LegacyOutcomeData outcome, out ConditionDefinition condition)
        {
            condition = default;
            if (outcome.ConditionGroup == null || outcome.ConditionGroup.Count == 0)
            {
                return false;
            }

            condition = outcome.ConditionGroup[0];
            return true;
        }

        /// <summary>
        /// Enum.TryParse is case-sensitive here. Failure gives Instance, the same default used
        /// everywhere a reference type is read.
        /// </summary>
        private bool TryGetBoundRefType(out RefTypes refType)
        {
            if (Enum.TryParse(_boundObjectGuid, out refType))
            {
                return true;
            }

            refType = RefTypes.Instance;
            return false;
        }

        /// <summary>
        /// Failure gives Collided, the same fallback as GetBoundConditionTypeOrDefault.
        /// </summary>
        private bool TryGetBoundConditionType(out ConditionTypes conditionType)
        {
            if (Enum.TryParse(_boundCondition, out conditionType))
            {
                return true;
            }

            conditionType = ConditionTypes.Collided;
            return false;
        }

        private ConditionTypes GetBoundConditionTypeOrDefault()
        {
            return TryGetBoundConditionType(out ConditionTypes conditionType)
                ? conditionType
                : ConditionTypes.Collided;
        }

        private bool IsBoundStateEquals()
        {
            return TryGetBoundConditionType(out ConditionTypes conditionType)
                && conditionType == ConditionTypes.StateEquals;
        }

        /// <summary>
        /// StateEquals forces Instance, so the user's toggle or dropdown change snaps back. Even an
        /// unchanged type resyncs the controls, since the clicked control has already moved.
        /// Otherwise the object is translated to the new type, the list is rebuilt, the
        /// reference-type event fires, and the object event fires only if the object changed.
        /// Example: from Instance to Guid, an instance whose option has SparkGuid G becomes G's
        /// string.
        /// </summary>
        private void ApplyObjectRefTypeSelection(RefTypes selectedRefType)
        {
            if (IsBoundStateEquals())
            {
                selectedRefType = RefTypes.Instance;
            }

            string selectedRefTypeValue = selectedRefType.ToString();

            if (string.Equals(selectedRefTypeValue, _boundObjectGuid, StringComparison.Ordinal))
            {
                SyncObjectRefTypeControls(selectedRefType);
                return;
            }

            string currentValue = _boundObject;
            RefTypes previousRefType = TryGetBoundRefType(out RefTypes boundRefType)
                ? boundRefType
                : RefTypes.Instance;

            // The new type must be stored before the rebuild, because
            // PopulateObjectDropdownOptions reads _boundObjectGuid to query the source.
            _boundObjectGuid = selectedRefTypeValue;
            SyncObjectRefTypeControls(selectedRefType);

            string selectedObjectValue = ResolveObjectSelectionForRefType(currentValue, previousRefType, selectedRefType);
            // Commit is off here because this method raises the events itself, keeping the
            // reference-type event ahead of the object event.
            RefreshObjectOptionsForCurrentContext(selectedObjectValue, commitIfSelectionChanged: false);
            OnStepOutcomeObjectGuidCommitted?.Invoke(_boundOutcomeId, selectedRefTypeValue);
            if (!string.Equals(currentValue, _boundObject, StringComparison.Ordinal))
            {
                OnStepOutcomeObjectCommitted?.Invoke(_boundOutcomeId, _boundObject);
            }
        }

        private void SyncObjectRefTypeControls(RefTypes selectedRefType)
        {
            // When the type is not found in the keys the index is 0, which also covers keys that
            // are not built yet.
            int selectedIndex = FindRefTypeIndex(selectedRefType);
            if (_dropdownObjectGuid != null)
            {
                _dropdownObjectGuid.SetValueWithoutNotify(selectedIndex);
            }

            if (_toggleObjectAllInstances != null)
            {
                _toggleObjectAllInstances.SetIsOnWithoutNotify(GetToggleStateForRefType(selectedRefType));
            }
        }

        /// <summary>
        /// Returns 0 when the name is not present, so callers always get a usable index.
        /// </summary>
        private int FindRefTypeIndex(RefTypes refType)
        {
            string refTypeValue = refType.ToString();
            for (int i = 0; i < _refTypeKeys.Count; i++)
            {
                if (string.Equals(_refTypeKeys[i], refTypeValue, StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return 0;
        }

        private static RefTypes GetRefTypeForToggleState(bool isOn)
        {
            return isOn ? RefTypes.Guid : RefTypes.Instance;
        }

        private static bool GetToggleStateForRefType(RefTypes refType)
        {
            return refType == RefTypes.Guid;
        }

        private string GetObjectOptionValue(int index)
        {
            return index < 0 || index >= _objectOptions.Count
                ? string.Empty
                : _objectOptions[index].Value ?? string.Empty;
        }

        /// <summary>
        /// Prefers the runtime type of SourceSpark over the declared SparkType; an out-of-range
        /// index gives null.
        /// </summary>
        private Type GetObjectOptionSparkType(int index)
        {
            if (index < 0 || index >= _objectOptions.Count)
            {
                return null;
            }

            return _objectOptions[index].SourceSpark != null
                ? _objectOptions[index].SourceSpark.GetType()
                : _objectOptions[index].SparkType;
        }

        private string GetConditionStateOptionValue(int index)
        {
            return index < 0 || index >= _conditionStateValues.Count
                ? string.Empty
                : _conditionStateValues[index] ?? string.Empty;
        }

        /// <summary>
        /// Tries to keep the user's target when the ref type changes. A value that also exists
        /// under the new ref type is kept. Going from Instance to Guid maps the instance to
        /// its spark Guid. Going from Guid to Instance picks the first instance whose spark
        /// Guid matches. Every other case returns empty, so the object falls back to "(None)".
        /// </summary>
        private string ResolveObjectSelectionForRefType(
            string currentValue,
            RefTypes previousRefType,
            RefTypes newRefType)
        {
            if (string.IsNullOrWhiteSpace(currentValue) || _optionSource == null)
            {
                return string.Empty;
            }

            ConditionTypes conditionType = GetBoundConditionTypeOrDefault();
            // A value that already exists under the new type is kept unchanged.
            foreach (StepObjectOption option in _optionSource.GetObjectOptions(newRefType, conditionType))
            {
                if (string.Equals(option.Value, currentValue, StringComparison.Ordinal))
                {
                    return option.Value;
                }
            }

            if (previousRefType == RefTypes.Instance && newRefType == RefTypes.Guid)
            {
                foreach (StepObjectOption option in _optionSource.GetObjectOptions(RefTypes.Instance, conditionType))
                {
                    if (!string.Equals(option.Value, currentValue, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // An instance option without a spark Guid gives empty, which selects "(None)".
                    return option.SparkGuid == Guid.Empty ? string.Empty : option.SparkGuid.ToString();
                }

                return string.Empty;
            }

            if (previousRefType == RefTypes.Guid && newRefType == RefTypes.Instance)
            {
                foreach (StepObjectOption option in _optionSource.GetObjectOptions(RefTypes.Instance, conditionType))
                {
                    // Options without a spark Guid cannot match a definition and are skipped.
                    if (option.SparkGuid == Guid.Empty)
                    {
                        continue;
                    }

                    if (!string.Equals(option.SparkGuid.ToString(), currentValue, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    return option.Value;
                }

                return string.Empty;
            }

            return string.Empty;
        }

        private void RefreshObjectOptionsForCurrentContext(bool commitIfSelectionChanged)
        {
            RefreshObjectOptionsForCurrentContext(_boundObject, commitIfSelectionChanged);
        }

        /// <summary>
        /// The previous object is captured before StateEquals targeting can change it. The list is
        /// rebuilt for the current context, the object is rebound (possibly to "(None)" or a
        /// missing entry), and the value UI is refreshed with the same commit flag. An object event
        /// is raised only when commit is on and the object changed.
        /// </summary>
        private void RefreshObjectOptionsForCurrentContext(string desiredValue, bool commitIfSelectionChanged)
        {
            string previousValue = _boundObject;
            string targetValue = ApplyStateEqualsInstanceTargeting(desiredValue, commitIfSelectionChanged);

            PopulateObjectDropdownOptions();
            BindObject(targetValue);
            RefreshConditionValueUiForCurrentContext(commitIfSelectionChanged);

            if (commitIfSelectionChanged && !string.Equals(previousValue, _boundObject, StringComparison.Ordinal))
            {
                OnStepOutcomeObjectCommitted?.Invoke(_boundOutcomeId, _boundObject);
            }
        }

        /// <summary>
        /// Passes the value through, null as empty, unless the condition is StateEquals. Then the
        /// type is forced to Instance, with the controls synced and an event raised when asked, and
        /// the value is resolved to an instance option. Under StateEquals an unknown value
        /// therefore becomes empty instead of a missing-object entry.
        /// </summary>
        private string ApplyStateEqualsInstanceTargeting(string desiredValue, bool commitIfRefTypeChanged)
        {
            if (!IsBoundStateEquals())
            {
                return desiredValue ?? string.Empty;
            }

            string instanceRefTypeValue = RefTypes.Instance.ToString();
            if (!string.Equals(_boundObjectGuid, instanceRefTypeValue, StringComparison.Ordinal))
            {
                _boundObjectGuid = instanceRefTypeValue;
                SyncObjectRefTypeControls(RefTypes.Instance);
                if (commitIfRefTypeChanged)
                {
                    OnStepOutcomeObjectGuidCommitted?.Invoke(_boundOutcomeId, instanceRefTypeValue);
                }
            }

            return ResolveStateEqualsInstanceSelection(desiredValue);
        }

        /// <summary>
        /// A value that parses as a Guid also matches an option by instance or spark Guid. So a
        /// definition Guid left over from the Guid ref type resolves to the first instance of
        /// that definition. With no match, or no option source, the result is empty, which selects
        /// "(None)".
        /// </summary>
        private string ResolveStateEqualsInstanceSelection(string desiredValue)
        {
            string normalizedValue = desiredValue ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedValue) || _optionSource == null)
            {
                return string.Empty;
            }

            Guid parsedGuid = Guid.TryParse(normalizedValue, out Guid guid) ? guid : Guid.Empty;
            // Options are requested for Instance and StateEquals regardless of the bound values,
            // since this method runs only under StateEquals.
            foreach (StepObjectOption option in _optionSource.GetObjectOptions(RefTypes.Instance, ConditionTypes.StateEquals))
            {
                if (string.Equals(option.Value, normalizedValue, StringComparison.Ordinal))
                {
                    return option.Value;
                }

                if (parsedGuid != Guid.Empty && (option.InstanceGuid == parsedGuid || option.SparkGuid == parsedGuid))
                {
                    return option.Value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The order matters: the trait subscription follows the current object, the state list is
        /// rebuilt from that trait, and the value is resolved against the new list before binding.
        /// The int field stands in for all three bound fields. Example: states Open and Closed with
        /// a stored value "Ajar" resolve to "Open", which is committed when commit is on.
        /// </summary>
        private void RefreshConditionValueUiForCurrentContext(bool commitIfValueChanged)
        {
            string previousValue = _boundEvaluationIntValue;
            SyncObservedConditionStateNamesTrait();
            PopulateConditionStatesDropdownOptions();
            string resolvedValue = ResolveEvaluationValueForCurrentContext(previousValue);
            BindEvaluationValue(resolvedValue);

            if (commitIfValueChanged && !string.Equals(previousValue, _boundEvaluationIntValue, StringComparison.Ordinal))
            {
                OnStepOutcomeEvaluationValueCommitted?.Invoke(_boundOutcomeId, _boundEvaluationIntValue);
            }
        }

        /// <summary>
        /// The list starts with "(None)" and an empty value, then the trait's names in order; null
        /// names become empty, and duplicates stay, so binding selects the first match.
        /// </summary>
        private void PopulateConditionStatesDropdownOptions()
        {
            if (_dropdownConditionStates == null)
            {
                return;
            }

            _conditionStateValues.Clear();

            List<TMP_Dropdown.OptionData> optionData = new List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData(OPTION_NONE),
            };

            _conditionStateValues.Add(string.Empty);
            if (TryGetObservedConditionStateNames(out TraitList<string> stateNamesTrait))
            {
                foreach (string stateName in stateNamesTrait)
                {
                    string value = stateName ?? string.Empty;
                    optionData.Add(new TMP_Dropdown.OptionData(value));
                    _conditionStateValues.Add(value);
                }
            }

            _dropdownConditionStates.ClearOptions();
            _dropdownConditionStates.AddOptions(optionData);
        }

        /// <summary>
        /// Values for other conditions pass through. For a named machine, an empty or unknown name
        /// becomes the first real state (index 1) or empty; the loop starts at 1 to skip "(None)".
        /// A non-state-machine target clears the value. For an integer machine, blank or
        /// non-integer text becomes "0", so "abc" gives "0" and "3" stays "3".
        /// </summary>
        private string ResolveEvaluationValueForCurrentContext(string currentValue)
        {
            string normalizedValue = currentValue ?? string.Empty;
            if (!TryGetBoundConditionType(out ConditionTypes conditionType) || conditionType != ConditionTypes.StateEquals)
            {
                return normalizedValue;
            }

            StateEqualsTargetKind targetKind = ResolveStateEqualsTargetKind();
            if (targetKind == StateEqualsTargetKind.NamedStateMachine)
            {
                if (string.IsNullOrEmpty(normalizedValue))
                {
                    return GetFirstConditionStateValueOrEmpty();
                }

                for (int i = 1; i < _conditionStateValues.Count; i++)
                {
                    if (string.Equals(_conditionStateValues[i], normalizedValue, StringComparison.Ordinal))
                    {
                        return normalizedValue;
                    }
                }

                return GetFirstConditionStateValueOrEmpty();
            }

            if (targetKind == StateEqualsTargetKind.None)
            {
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(normalizedValue))
            {
                return "0";
            }

            if (!int.TryParse(normalizedValue, out _))
            {
                return "0";
            }

            return normalizedValue;
        }

        /// <summary>
        /// Index 0 is the "(None)" placeholder, so the first real state is at index 1, and a list
        /// holding only the placeholder gives empty.
        /// </summary>
        private string GetFirstConditionStateValueOrEmpty()
        {
            if (_conditionStateValues.Count <= 1)
            {
                return string.Empty;
            }

            return _conditionStateValues[1] ?? string.Empty;
        }

        /// <summary>
        /// Null becomes empty, so the ordinal comparisons in the handlers never see null.
        /// </summary>
        private void SetBoundEvaluationValue(string value)
        {
            string normalizedValue = value ?? string.Empty;
            _boundEvaluationBoolValue = normalizedValue;
            _boundEvaluationIntValue = normalizedValue;
            _boundEvaluationStateValue = normalizedValue;
        }

        /// <summary>
        /// The kind is resolved in order from the bound option's SourceSpark, then its declared
        /// SparkType, then a spark found in the selected chapter, then the cached
        /// _boundObjectSparkType. StateMachineNamed is tested before StateMachine everywhere, so a
        /// type matching both counts as named. As a side effect the cached spark type is updated
        /// from the option.
        /// </summary>
        private StateEqualsTargetKind ResolveStateEqualsTargetKind()
        {
            if (!TryGetBoundConditionType(out ConditionTypes conditionType) || conditionType != ConditionTypes.StateEquals)
            {
                return StateEqualsTargetKind.None;
            }

            if (TryGetBoundObjectOption(out StepObjectOption boundObjectOption))
            {
                ValdeDor.Common.Assets.Types.Sparks.Spark sparkFromOption = boundObjectOption.SourceSpark;
                if (sparkFromOption != null)
                {
                    _boundObjectSparkType = sparkFromOption.GetType();
                    return ResolveStateEqualsTargetKind(sparkFromOption);
                }

                _boundObjectSparkType = boundObjectOption.SparkType;
                if (boundObjectOption.SparkType == typeof(ValdeDor.Common.Assets.Types.Sparks.Configs.StateMachineNamed)
                    || (boundObjectOption.SparkType != null && typeof(ValdeDor.Common.Assets.Types.Sparks.Configs.StateMachineNamed).IsAssignableFrom(boundObjectOption.SparkType)))
                {
                    return StateEqualsTargetKind.NamedStateMachine;
                }

                if (boundObjectOption.SparkType == typeof(ValdeDor.Common.Assets.Types.Sparks.Configs.StateMachine)
                    || (boundObjectOption.SparkType != null && typeof(ValdeDor.Common.Assets.Types.Sparks.Configs.StateMachine).IsAssignableFrom(boundObjectOption.SparkType)))
                {
                    return StateEqualsTargetKind.IntStateMachine;
                }
            }

            // When no spark is found, the cached type decides. When an option was found, that type
            // is the option's SparkType just checked, so this branch mainly serves objects without
            // a matching option.
            if (!TryResolveSelectedObjectSpark(out ValdeDor.Common.Assets.Types.Sparks.Spark spark))
            {
                if (_boundObjectSparkType == typeof(ValdeDor.Common.Assets.Types.Sparks.Configs.StateMachineNamed)
                    || (_boundObjectSparkType != null && typeof(ValdeDor.Common.Assets.Types.Sparks.Configs.StateMachineNamed).IsAssignableFrom(_boundObjectSparkType)))
                {
                    return StateEqualsTargetKind.NamedStateMachine;
                }

                if (_boundObjectSparkType == typeof(ValdeDor.Common.Assets.Types.Sparks.Configs.StateMachine)
                    || (_boundObjectSparkType != null && typeof(ValdeDor.Common.Assets.Types.Sparks.Configs.StateMachine).IsAssignableFrom(_boundObjectSparkType)))
                {
                    return StateEqualsTargetKind.IntStateMachine;
                }

                return StateEqualsTargetKind.None;
            }

            if (spark is ValdeDor.Common.Assets.Types.Sparks.Configs.StateMachineNamed)
            {
                return StateEqualsTargetKind.NamedStateMachine;
            }

            if (spark is ValdeDor.Common.Assets.Types.Sparks.Configs.StateMachine)
            {
                return StateEqualsTargetKind.IntStateMachine;
            }

            return StateEqualsTargetKind.None;
        }

        /// <summary>
        /// Same named-before-int test as the instance overload, applied to an already resolved
        /// spark.
        /// </summary>
        private static StateEqualsTargetKind ResolveStateEqualsTargetKind(ValdeDor.Common.Assets.Types.Sparks.Spark spark)
        {
            if (spark is ValdeDor.Common.Assets.Types.Sparks.Configs.StateMachineNamed)
            {
                return StateEqualsTargetKind.NamedStateMachine;
            }

            if (spark is ValdeDor.Common.Assets.Types.Sparks.Configs.StateMachine)
            {
                return StateEqualsTargetKind.IntStateMachine;
            }

            return StateEqualsTargetKind.None;
        }

        /// <summary>
        /// Looks for the spark behind the bound object, preferring the option's SourceSpark.
        /// Failing that, the bound value is parsed as a Guid and the selected chapter is searched.
        /// Under Guid it matches the spark Guid, otherwise the instance Guid, and the first
        /// match wins.
        /// </summary>
        private bool TryResolveSelectedObjectSpark(out ValdeDor.Common.Assets.Types.Sparks.Spark spark)
        {
            spark = null;

            if (TryGetBoundObjectOption(out StepObjectOption boundObjectOption)
                && boundObjectOption.SourceSpark != null)
            {
                spark = boundObjectOption.SourceSpark;
                return true;
            }

            if (string.IsNullOrWhiteSpace(_boundObject) || !Guid.TryParse(_boundObject, out Guid targetGuid))
            {
                return false;
            }

            // The chapter comes from the AssetCache singleton's SelectedChapter; a missing
            // singleton, chapter or spark list ends the search with false.
            ValdeDor.Common.Assets.Types.Chapters.Chapter chapter = ValdeDor.Common.Utilities.Singleton<ValdeDor.Common.Assets.Types.Utilities.AssetCache>
                .Instance
                ?.SelectedChapter;
            if (chapter?.Sparks == null)
            {
                return false;
            }

            RefTypes refType = TryGetBoundRefType(out RefTypes boundRefType)
                ? boundRefType
                : RefTypes.Instance;

            for (int i = 0; i < chapter.Sparks.Count; i++)
            {
                ValdeDor.Common.Assets.Types.Sparks.Spark candidate = chapter.Sparks[i];
                // Null entries in the chapter's spark list are skipped.
                if (candidate == null)
                {
                    continue;
                }

                bool isMatch = refType == RefTypes.Guid
                    ? candidate.Guid == targetGuid
                    : candidate.GuidInstance == targetGuid;
                if (!isMatch)
                {
                    continue;
                }

                spark = candidate;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The first option whose Value equals the bound object is returned. It counts as a hit
        /// only if it carries a SourceSpark or a non-empty spark or instance Guid. The out value
        /// holds that option even when the result is false, so callers should rely on the return
        /// value.
        /// </summary>
        private bool TryGetBoundObjectOption(out StepObjectOption objectOption)
        {
            objectOption = default;

            if (string.IsNullOrWhiteSpace(_boundObject))
            {
                return false;
            }

            for (int i = 0; i < _objectOptions.Count; i++)
            {
                if (!string.Equals(_objectOptions[i].Value, _boundObject, StringComparison.Ordinal))
                {
                    continue;
                }

                objectOption = _objectOptions[i];
                return objectOption.SourceSpark != null
                    || objectOption.SparkGuid != Guid.Empty
                    || objectOption.InstanceGuid != Guid.Empty;
            }

            return false;
        }

        /// <summary>
        /// True only while a state-names trait is subscribed; the cached trait is used and no new
        /// lookup is done.
        /// </summary>
        private bool TryGetObservedConditionStateNames(out TraitList<string> stateNamesTrait)
        {
            stateNamesTrait = _observedConditionStateNamesTrait;
            return stateNamesTrait != null;
        }

        /// <summary>
        /// Does nothing while the same trait instance is selected, so handlers are never added
        /// twice. Otherwise it drops the old subscription and subscribes to both CollectionChanged
        /// and ValueChanged of the new trait, if there is one.
        /// </summary>
        private void SyncObservedConditionStateNamesTrait()
        {
            TraitList<string> stateNamesTrait = GetSelectedConditionStateNamesTrait();
            if (ReferenceEquals(_observedConditionStateNamesTrait, stateNamesTrait))
            {
                return;
            }

            UnsubscribeObservedConditionStateNamesTrait();
            _observedConditionStateNamesTrait = stateNamesTrait;

            if (_observedConditionStateNamesTrait == null)
            {
                return;
            }

            _observedConditionStateNamesTrait.CollectionChanged += HandleObservedConditionStateNamesCollectionChanged;
            _observedConditionStateNamesTrait.ValueChanged += HandleObservedConditionStateNamesValueChanged;
        }

        /// <summary>
        /// Returns null unless the resolved spark is a StateMachineNamed; the first trait labelled
        /// "State Names" is used, and the as cast gives null when it is not a
        /// TraitList&lt;string&gt;.
        /// </summary>
        private TraitList<string> GetSelectedConditionStateNamesTrait()
        {
            if (!TryResolveSelectedObjectSpark(out ValdeDor.Common.Assets.Types.Sparks.Spark spark)
                || !(spark is ValdeDor.Common.Assets.Types.Sparks.Configs.StateMachineNamed))
            {
                return null;
            }

            return spark.Traits.FirstOrDefault((ValdeDor.Common.Architecture.Entities.ITrait trait) => trait.Label == STATE_NAMES_TRAIT_LABEL) as TraitList<string>;
        }

        /// <summary>
        /// Clears the reference as well, so the next Sync call subscribes afresh even to the same
        /// trait.
        /// </summary>
        private void UnsubscribeObservedConditionStateNamesTrait()
        {
            if (_observedConditionStateNamesTrait == null)
            {
                return;
            }

            _observedConditionStateNamesTrait.CollectionChanged -= HandleObservedConditionStateNamesCollectionChanged;
            _observedConditionStateNamesTrait.ValueChanged -= HandleObservedConditionStateNamesValueChanged;
            _observedConditionStateNamesTrait = null;
        }

        /// <summary>
        /// An edit to the state names elsewhere re-resolves the bound value with commit on;
        /// removing the selected state, for example, falls back to the first remaining one and
        /// reports it.
        /// </summary>
        private void HandleObservedConditionStateNamesCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            RefreshConditionValueUiForCurrentContext(commitIfValueChanged: true);
        }

        /// <summary>
        /// A wholesale replacement of the names is handled the same way as an item change.
        /// </summary>
        private void HandleObservedConditionStateNamesValueChanged(ObservableCollection<string> value)
        {
            RefreshConditionValueUiForCurrentContext(commitIfValueChanged: true);
        }

        /// <summary>
        /// Like the name field, the text is left alone while focused so an external refresh does
        /// not overwrite typing.
        /// </summary>
        private void BindEvaluationTextValue(string value)
        {
            if (_inputEvaluationValueInt == null)
            {
                return;
            }

            if (_inputEvaluationValueInt.isFocused)
            {
                return;
            }

            _inputEvaluationValueInt.SetTextWithoutNotify(value ?? string.Empty);
        }

        /// <summary>
        /// Operator and bool value are shown or hidden through their parent objects, while the text
        /// field and state dropdown are toggled on their own objects. The condition dropdown is
        /// narrowed whenever either value field shows.
        /// </summary>
        private void ApplyConditionFieldVisibility()
        {
            ConditionUiConfig config = ResolveConditionUiConfig();
            SetFieldVisible(_dropdownEvaluation, config.ShowOperator);
            SetFieldVisible(_dropdownEvaluationValueBool, config.ShowBoolValue);
            SetFieldObjectVisible(_inputEvaluationValueInt, config.ShowTextValue);
            SetFieldObjectVisible(_dropdownConditionStates, config.ShowStateDropdown);
            ApplyObjectAllInstancesToggleInteractable(config.ObjectAllInstancesInteractable);
            ApplyConditionDropdownRight(config.ShowTextValue || config.ShowStateDropdown);
        }

        /// <summary>
        /// An unparseable condition gets the default config. StateEquals picks its config from the
        /// target kind, and any other type comes from the map.
        /// </summary>
        private ConditionUiConfig ResolveConditionUiConfig()
        {
            if (!TryGetBoundConditionType(out ConditionTypes conditionType))
            {
                return DEFAULT_CONDITION_UI_CONFIG;
            }

            if (conditionType == ConditionTypes.StateEquals)
            {
                switch (ResolveStateEqualsTargetKind())
                {
                    case StateEqualsTargetKind.IntStateMachine:
                        return STATE_EQUALS_INT_UI_CONFIG;
                    case StateEqualsTargetKind.NamedStateMachine:
                        return STATE_EQUALS_NAMED_UI_CONFIG;
                    default:
                        return STATE_EQUALS_UI_CONFIG;
                }
            }

            return CONDITION_UI_CONFIGS.TryGetValue(conditionType, out ConditionUiConfig config)
                ? config
                : DEFAULT_CONDITION_UI_CONFIG;
        }

        /// <summary>
        /// Hides the field's whole parent group; a field without a parent is left unchanged.
        /// </summary>
        private static void SetFieldVisible(UnityEngine.Component fieldComponent, bool isVisible)
        {
            if (fieldComponent == null)
            {
                return;
            }

            Transform fieldTransform = fieldComponent.transform.parent;
            if (fieldTransform == null)
            {
                return;
            }

            fieldTransform.gameObject.SetActive(isVisible);
        }

        /// <summary>
        /// Showing also activates the parent, but hiding leaves the parent active, so a sibling
        /// under the same parent can stay visible.
        /// </summary>
        private static void SetFieldObjectVisible(UnityEngine.Component fieldComponent, bool isVisible)
        {
            if (fieldComponent == null)
            {
                return;
            }

            if (isVisible && fieldComponent.transform.parent != null)
            {
                fieldComponent.transform.parent.gameObject.SetActive(true);
            }

            fieldComponent.gameObject.SetActive(isVisible);
        }

        /// <summary>
        /// A locked toggle is also turned off without notifying, so the display matches the
        /// Instance type that StateEquals forces and no event fires.
        /// </summary>
        private void ApplyObjectAllInstancesToggleInteractable(bool isInteractable)
        {
            if (_toggleObjectAllInstances == null)
            {
                return;
            }

            _toggleObjectAllInstances.interactable = isInteractable;
            if (!isInteractable)
            {
                _toggleObjectAllInstances.SetIsOnWithoutNotify(false);
            }

            ApplyObjectAllInstancesToggleLabelColor(isInteractable);
        }

        /// <summary>
        /// The label's color is captured once, before its first change, and restored when the
        /// toggle is usable; otherwise the label takes the toggle's disabledColor.
        /// </summary>
        private void ApplyObjectAllInstancesToggleLabelColor(bool isInteractable)
        {
            if (!TryGetObjectAllInstancesToggleLabel(out TMP_Text label))
            {
                return;
            }

            if (!_hasObjectAllInstancesLabelColor)
            {
                _objectAllInstancesLabelColor = label.color;
                _hasObjectAllInstancesLabelColor = true;
            }

            label.color = isInteractable
                ? _objectAllInstancesLabelColor
                : _toggleObjectAllInstances.colors.disabledColor;
        }

        /// <summary>
        /// Returns the first sibling of the toggle, in child order, that itself has a TMP_Text
        /// component; TryGetComponent does not look into that sibling's children.
        /// </summary>
        private bool TryGetObjectAllInstancesToggleLabel(out TMP_Text label)
        {
            label = null;
            if (_toggleObjectAllInstances == null)
            {
                return false;
            }

            Transform toggleTransform = _toggleObjectAllInstances.transform;
            Transform parentTransform = toggleTransform.parent;
            if (parentTransform == null)
            {
                return false;
            }

            for (int i = 0; i < parentTransform.childCount; i++)
            {
                Transform sibling = parentTransform.GetChild(i);
                if (sibling == toggleTransform)
                {
                    continue;
                }

                if (sibling.TryGetComponent(out label))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// offsetMax.x is set to the negative value, pulling the right edge in. With the default
        /// (0, 110), the right edge is inset by 110 when a value field shows and by 0 otherwise;
        /// offsetMax.y is kept.
        /// </summary>
        private void ApplyConditionDropdownRight(bool showTextValue)
        {
            if (_dropdownCondition == null)
            {
                return;
            }

            RectTransform conditionRectTransform = _dropdownCondition.transform as RectTransform;
            if (conditionRectTransform == null)
            {
                return;
            }

            Vector2 offsetMax = conditionRectTransform.offsetMax;
            float targetRight = showTextValue ? _conditionDropdownMinMaxRight.y : _conditionDropdownMinMaxRight.x;
            conditionRectTransform.offsetMax = new Vector2(-targetRight, offsetMax.y);
        }

        /// <summary>
        /// The key combines outcome, field and value, so the same value missing from two fields
        /// warns twice. The component is passed as context, so selecting the log entry highlights
        /// this row.
        /// </summary>
        private void LogMissingDropdownValueOnce(string fieldName, string missingValue, string fallbackValue)
        {
            string warningKey = string.Format("{0}|{1}|{2}", _boundOutcomeId, fieldName, missingValue);
            if (_missingValueWarnings.Contains(warningKey))
            {
                return;
            }

            _missingValueWarnings.Add(warningKey);
            Debug.LogWarning(
                string.Format(
                    "{0}: Missing dropdown value on outcome '{1}' for '{2}'. ",
                    nameof(StepConfigUI),
                    _boundOutcomeId,
                    fieldName) +
                "Value '" + missingValue + "' was not found in options. Falling back to '" + fallbackValue + "'.",
                this);
        }

        /// <summary>
        /// Immutable set of visibility flags; one instance is shared by all rows per configuration.
        /// </summary>
        private readonly struct ConditionUiConfig
        {
            internal ConditionUiConfig(
                bool showOperator,
                bool showBoolValue,
                bool showTextValue,
                bool showStateDropdown,
                bool objectAllInstancesInteractable)
            {
                ShowOperator = showOperator;
                ShowBoolValue = showBoolValue;
                ShowTextValue = showTextValue;
                ShowStateDropdown = showStateDropdown;
                ObjectAllInstancesInteractable = objectAllInstancesInteractable;
            }

            internal bool ShowOperator { get; }
            internal bool ShowBoolValue { get; }
            internal bool ShowTextValue { get; }
            internal bool ShowStateDropdown { get; }
            internal bool ObjectAllInstancesInteractable { get; }
        }

        /// <summary>
        /// None covers both a target that is not a state machine and one whose spark or type could
        /// not be resolved.
        /// </summary>
        private enum StateEqualsTargetKind
        {
            None = 0,
            IntStateMachine = 1,
            NamedStateMachine = 2,
        }
    }
}
