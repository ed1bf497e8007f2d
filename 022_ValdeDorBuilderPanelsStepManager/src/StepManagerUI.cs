/*
 * Routes static UI events from step rows, graph cards, the inspector and outcome configs into one
 * StepManager, and keeps the remove button enabled only while a step is selected; a second
 * component shows the active step's 1-based position while the Builder is in play mode.
 * StepManagerUI attaches every static event in OnEnable and detaches it in OnDisable. The
 * manager's own selection event is attached by whichever of OnEnable or Init runs once both a
 * manager is set and the component is enabled. StepPlanSequenceUI finds a StepManager in the
 * scene, listens to plan, play-mode and active-step changes, and recomputes its label and
 * visibility on each one.
 */
using System;
using ValdeDor.Builder.UI;
using UnityEngine;
using UnityEngine.UI;
using ValdeDor.Common.Runtime.Steps;

namespace ValdeDor.Builder.Panels.StepManager
{
    /// <summary>
    /// UIの橋渡しクラス (C# Event -> StepManager)
    /// </summary>
    [RequireComponent(typeof(StepManager))]
    public class StepManagerUI : MonoBehaviour
    {
        #region SUB_VIEWS

        [Header("Sub Views")]
        [SerializeField] private StepHierarchyView _stepHierarchyView;
        [SerializeField] private StepGraphView _stepGraphView;
        [SerializeField] private StepInspectorView _stepInspectorView;

        #endregion
        #region FIELDS

        [Header("Buttons")]
        [SerializeField] private Button _buttonStepAdd;
        [SerializeField] private Button _buttonStepRemove;

        /// <summary>
        /// Null until Init runs; the handlers that check it ignore events that arrive earlier,
        /// while the others expect Init to have run.
        /// </summary>
        private StepManager _stepManager;

        #endregion


        #region UNITY METHODS

        /// <summary>
        /// 初期化処理です。
        /// </summary>
        private void Awake()
        {
            // Replaces the Inspector-assigned references with the first active matching component
            // on this object or its children; Init later calls into all three, so each one has to
            // be found here.
            _stepHierarchyView = GetComponentInChildren<StepHierarchyView>();
            _stepGraphView = GetComponentInChildren<StepGraphView>();
            _stepInspectorView = GetComponentInChildren<StepInspectorView>();
        }

        private void Start()
        {
            // Starts disabled because nothing is selected yet; once the selection event is wired,
            // HandleSelectionChanged keeps the button in sync.
            _buttonStepRemove.interactable = false;
        }

        /// <summary>
        /// 有効化処理です。
        /// </summary>
        private void OnEnable()
        {
            // UIイベントを受け取る
            _buttonStepAdd.onClick.AddListener(AddStep);
            _buttonStepRemove.onClick.AddListener(RemoveStep);

            // Hierarchy rows and graph cards share one handler, so picking a step in either view
            // selects the same step in the manager.
            StepItemUI.OnStepItemSelected += ForwardSelection;
            StepCardUI.OnStepCardSelected += ForwardSelection;
            StepCardOutcomeUI.OnOutcomeCardSelected += HandleOutcomeCardSelected;

            StepCardUI.OnStepCardDisplayNameCommitted += CommitStepDisplayName;
            StepCardUI.OnStepCardDescriptionCommitted += CommitStepDescription;

            StepInspectorView.OnStepConditionCompletionModeCommitted += CommitStepCompletionMode;
            StepInspectorView.OnStepConditionNextStepCommitted += CommitStepNextStep;

            // These two events carry an outcome id, not a step id.
            StepConfigUI.OnStepOutcomeDuplicate += CommitOutcomeDuplicate;
            StepConfigUI.OnStepOutcomeRemove += CommitOutcomeRemove;

            StepConfigUI.OnStepOutcomeDisplayNameCommitted += CommitOutcomeDisplayName;
            StepConfigUI.OnStepOutcomeObjectCommitted += CommitOutcomeObject;
            StepConfigUI.OnStepOutcomeObjectGuidCommitted += CommitOutcomeObjectGuid;
            StepConfigUI.OnStepOutcomeConditionCommitted += CommitOutcomeCondition;
            StepConfigUI.OnStepOutcomeEvaluationCommitted += CommitOutcomeEvaluation;
            StepConfigUI.OnStepOutcomeEvaluationValueCommitted += CommitOutcomeEvaluationValue;
            StepConfigUI.OnStepOutcomeNextStepCommitted += CommitOutcomeNextStep;
            // On the first enable Init has usually not run yet, so the manager may still be null
            // and the selection handler is attached by Init instead.
            if (_stepManager != null)
            {
                _stepManager.OnSelectionChanged += HandleSelectionChanged;
                // Runs the handler once with the current selection, so the button reflects any
                // selection made while this component was disabled.
                HandleSelectionChanged(_stepManager.SelectedStepId, null);
            }
        }

        /// <summary>
        /// 無効化処理です。
        /// </summary>
        private void OnDisable()
        {
            // UIイベントの受け取りを解除
            _buttonStepAdd.onClick.RemoveListener(AddStep);
            _buttonStepRemove.onClick.RemoveListener(RemoveStep);

            StepItemUI.OnStepItemSelected -= ForwardSelection;
            StepCardUI.OnStepCardSelected -= ForwardSelection;
            StepCardOutcomeUI.OnOutcomeCardSelected -= HandleOutcomeCardSelected;

            StepCardUI.OnStepCardDisplayNameCommitted -= CommitStepDisplayName;
            StepCardUI.OnStepCardDescriptionCommitted -= CommitStepDescription;

            StepInspectorView.OnStepConditionCompletionModeCommitted -= CommitStepCompletionMode;
            StepInspectorView.OnStepConditionNextStepCommitted -= CommitStepNextStep;

            StepConfigUI.OnStepOutcomeDuplicate -= CommitOutcomeDuplicate;
            StepConfigUI.OnStepOutcomeRemove -= CommitOutcomeRemove;

            StepConfigUI.OnStepOutcomeDisplayNameCommitted -= CommitOutcomeDisplayName;
            StepConfigUI.OnStepOutcomeObjectCommitted -= CommitOutcomeObject;
            StepConfigUI.OnStepOutcomeObjectGuidCommitted -= CommitOutcomeObjectGuid;
            StepConfigUI.OnStepOutcomeConditionCommitted -= CommitOutcomeCondition;
            StepConfigUI.OnStepOutcomeEvaluationCommitted -= CommitOutcomeEvaluation;
            StepConfigUI.OnStepOutcomeEvaluationValueCommitted -= CommitOutcomeEvaluationValue;
            StepConfigUI.OnStepOutcomeNextStepCommitted -= CommitOutcomeNextStep;
            if (_stepManager != null)
            {
                _stepManager.OnSelectionChanged -= HandleSelectionChanged;
            }
        }

        #endregion

        #region METHODS

        public void Init(StepManager manager)
        {
            // Detaches from the previous manager before the swap; paired with the attach below,
            // calling Init twice while enabled never leaves the handler attached twice.
            if (isActiveAndEnabled && _stepManager != null)
            {
                _stepManager.OnSelectionChanged -= HandleSelectionChanged;
            }

            _stepManager = manager;
            // While disabled, attaching is left to OnEnable, which also keeps the handler from
            // being added twice.
            if (isActiveAndEnabled && _stepManager != null)
            {
                _stepManager.OnSelectionChanged += HandleSelectionChanged;
                HandleSelectionChanged(_stepManager.SelectedStepId, null);
            }

            // All three sub-views receive the same manager, so they read and change one shared
            // state.
            _stepHierarchyView.Init(_stepManager);
            _stepGraphView.Init(_stepManager);
            _stepInspectorView.Init(_stepManager);
        }

        /// <summary>
        /// ステップを追加します。
        /// </summary>
        public void AddStep()
        {
            _stepManager.AddStep();
        }

        /// <summary>
        /// ステップを削除します。
        /// </summary>
        public void RemoveStep()
        {
            // Removes whatever step is selected; with no selection the call passes Guid.Empty, and
            // the button state keeps that from coming through the UI.
            _stepManager.RemoveStep(_stepManager.SelectedStepId);
        }

        #endregion

        #region PRIVATE_METHODS

        /// <summary>
        /// Expects Init to have run; unlike the outcome-field handlers below, it does not check for
        /// a missing manager.
        /// </summary>
        private void ForwardSelection(Guid stepId)
        {
            _stepManager.SelectStep(stepId);
        }

        /// <summary>
        /// Selects the outcome's owning step first, then asks the inspector to scroll to that
        /// outcome; scrolling is skipped when Awake found no inspector.
        /// </summary>
        private void HandleOutcomeCardSelected(Guid stepId, Guid outcomeId)
        {
            if (_stepManager == null)
            {
                return;
            }

            _stepManager.SelectStep(stepId);
            _stepInspectorView?.ScrollToOutcome(outcomeId);
        }

        private void HandleSelectionChanged(Guid selectedStepId, StepDefinition _)
        {
            // Example: selecting a step with a real id enables the button, and a selection reset
            // to Guid.Empty disables it; the step definition argument is not used.
            _buttonStepRemove.interactable = selectedStepId != Guid.Empty;
        }

        /// <summary>
        /// Step-level commits pass the raw string from the UI to the manager unchanged; no
        /// conversion happens here.
        /// </summary>
        private void CommitStepDisplayName(Guid stepId, string value)
        {
            _stepManager.SetStepDisplayName(stepId, value);
        }

        private void CommitStepDescription(Guid stepId, string value)
        {
            _stepManager.SetStepDescription(stepId, value);
        }

        private void CommitStepCompletionMode(Guid stepId, string value)
        {
            _stepManager.SetStepCompletionMode(stepId, value);
        }

        private void CommitStepNextStep(Guid stepId, string value)
        {
            _stepManager.SetStepNextStepId(stepId, value);
        }

        /// <summary>
        /// The argument is the outcome id of the row whose Duplicate button was pressed.
        /// </summary>
        private void CommitOutcomeDuplicate(Guid guid)
        {
            _stepManager.DuplicateStepOutcome(guid);
        }

        /// <summary>
        /// Like duplicate, the argument is the outcome id of the row that was acted on.
        /// </summary>
        private void CommitOutcomeRemove(Guid guid)
        {
            _stepManager.RemoveStepOutcome(guid); 
        }

        private void CommitOutcomeDisplayName(Guid outcomeId, string value)
        {
            _stepManager.SetStepOutcomeDisplayName(outcomeId, value);
        }

        /// <summary>
        /// From here down, outcome-field commits do nothing when no manager is bound yet.
        /// </summary>
        private void CommitOutcomeObject(Guid outcomeId, string value)
        {
            if (_stepManager == null)
            {
                return;
            }

            _stepManager.SetStepOutcomeTargetGuid(outcomeId, value);
        }

        private void CommitOutcomeObjectGuid(Guid outcomeId, string value)
        {
            if (_stepManager == null)
            {
                return;
            }

            _stepManager.SetStepOutcomeTargetRefType(outcomeId, value);
        }

        private void CommitOutcomeCondition(Guid outcomeId, string value)
        {
            if (_stepManager == null)
            {
                return;
            }

            _stepManager.SetStepOutcomeConditionType(outcomeId, value);
        }

        private void CommitOutcomeEvaluation(Guid outcomeId, string value)
        {
            if (_stepManager == null)
            {
                return;
            }

            _stepManager.SetStepOutcomeOperator(outcomeId, value);
        }

        private void CommitOutcomeEvaluationValue(Guid outcomeId, string value)
        {
            if (_stepManager == null)
            {
                return;
            }

            _stepManager.SetStepOutcomeConditionValue(outcomeId, value);
        }

        private void CommitOutcomeNextStep(Guid outcomeId, string value)
        {
            if (_stepManager == null)
            {
                return;
            }

            _stepManager.SetStepOutcomeNextStepId(outcomeId, value);
        }

        #endregion
    }

    /// <summary>
    /// プレイモード中に現在ステップ番号を表示するUI。
    /// </summary>
    public class StepPlanSequenceUI : MonoBehaviour
    {
        [SerializeField] private TMPro.TMP_Text _labelSequenceText;
        [SerializeField] private GameObject _panelUIBackground;

        /// <summary>
        /// Example: a step at position 3 is shown as "Current Step: 3".
        /// </summary>
        private const string FORMAT_SEQUENCE_TEXT = "Current Step: {0}";

        private StepManager _stepManager;

        private void Awake()
        {
            // Hidden from the start; only Refresh shows the panel, and only after every check
            // passes.
            SetPanelVisible(false);
        }

        private void OnEnable()
        {
            // Play-mode and active-step changes both lead to a full Refresh; OnDisable removes
            // both handlers again.
            ValdeDor.Common.Utilities.Singleton<ValdeDor.Common.Utilities.StateData>.Instance.OnPlayModeChanged += HandlePlayModeChanged;
            StepPlanRuntimeState.OnActiveStepChanged += HandleActiveStepChanged;
            BindStepManager();
            Refresh();
        }

        private void OnDisable()
        {
            ValdeDor.Common.Utilities.Singleton<ValdeDor.Common.Utilities.StateData>.Instance.OnPlayModeChanged -= HandlePlayModeChanged;
            StepPlanRuntimeState.OnActiveStepChanged -= HandleActiveStepChanged;
            UnbindStepManager();
            // Hidden on disable, so re-enabling never shows a stale number before Refresh runs.
            SetPanelVisible(false);
        }

        private void HandlePlayModeChanged(object sender, bool isPlayModeActive)
        {
            Refresh();
        }

        /// <summary>
        /// Attached only to the bound manager through BindStepManager, so it follows whichever
        /// manager is currently found.
        /// </summary>
        private void HandlePlanChanged(StepPlan plan)
        {
            Refresh();
        }

        private void HandleActiveStepChanged(Guid stepId, StepDefinition step)
        {
            Refresh();
        }

        private void Refresh()
        {
            // The overlay shows only while the Builder is in play mode.
            if (!CanShowInCurrentContext())
            {
                SetPanelVisible(false);
                return;
            }

            // Hides the panel when there is no plan, the plan has no steps, or the label is not
            // assigned.
            if (!TryGetCurrentStepPlan(out StepPlan plan)
                || plan.Steps == null
                || plan.Steps.Count == 0
                || _labelSequenceText == null)
            {
                SetPanelVisible(false);
                return;
            }

            if (!TryGetCurrentStepNumber(plan, out int stepNumber))
            {
                SetPanelVisible(false);
                return;
            }

            // Example: if the active step is the third entry in the plan, the label reads "Current
            // Step: 3".
            _labelSequenceText.text = string.Format(FORMAT_SEQUENCE_TEXT, stepNumber);
            SetPanelVisible(true);
        }

        private bool CanShowInCurrentContext()
        {
            // The Builder plays with PlayModeActive alone (PlayModeSession); its system state stays Authoring.
            return ValdeDor.Common.Utilities.Singleton<ValdeDor.Common.Utilities.StateData>.Instance.PlayModeActive;
        }

        private bool TryGetCurrentStepPlan(out StepPlan plan)
        {
            // Rebinds on every call, so a manager that appeared or was replaced since OnEnable is
            // picked up.
            BindStepManager();
            if (_stepManager != null && _stepManager.isActiveAndEnabled)
            {
                // When a shown manager exists, its plan is used even if null; the caller then hides
                // the panel.
                plan = _stepManager.CurrentPlan;
                return true;
            }

            // Without a shown manager (a hidden panel stops following the selected chapter), falls
            // back to the plan of the selected chapter in the asset cache.
            ValdeDor.Common.Assets.Types.Chapters.Chapter chapter
                = ValdeDor.Common.Utilities.Singleton<ValdeDor.Common.Assets.Types.Utilities.AssetCache>.Instance
                    .SelectedChapter;
            if (chapter == null || chapter.Guid == Guid.Empty)
            {
                plan = default;
                return false;
            }

            plan = StepPlanDataHandler.GetOrCreatePlan(chapter.Guid);
            return true;
        }

        /// <summary>
        /// Falls back to step 1 when the active id is empty or not in this plan, as long as the
        /// plan has steps. Example: a four-step plan whose active id is absent from it shows 1.
        /// </summary>
        private static bool TryGetCurrentStepNumber(StepPlan plan, out int stepNumber)
        {
            if (TryGetStepNumber(plan, StepPlanRuntimeState.ActiveStepId, out stepNumber))
            {
                return true;
            }

            if (plan.Steps == null || plan.Steps.Count == 0)
            {
                stepNumber = 0;
                return false;
            }

            stepNumber = 1;
            return true;
        }

        private static bool TryGetStepNumber(StepPlan plan, Guid stepId, out int stepNumber)
        {
            stepNumber = 0;

            if (stepId == Guid.Empty)
            {
                return false;
            }

            if (plan.Steps == null || plan.Steps.Count == 0)
            {
                return false;
            }

            // Null entries are skipped but still count toward positions, so the number is always
            // the list index plus one. Example: an active step at index 2 yields 3.
            for (int i = 0; i < plan.Steps.Count; i++)
            {
                if (plan.Steps[i] == null || plan.Steps[i].StepId != stepId)
                {
                    continue;
                }

                stepNumber = i + 1;
                return true;
            }

            return false;
        }

        private void BindStepManager()
        {
            // Includes inactive objects, so a hidden StepManager is bound already when it is shown.
            StepManager foundManager = FindAnyObjectByType<StepManager>(FindObjectsInactive.Include);
            // Compares raw references, so the plan handler is never attached twice to the same
            // instance.
            if (ReferenceEquals(_stepManager, foundManager))
            {
                return;
            }

            // Moves the plan subscription from the old manager to the new one; a null result
            // leaves nothing bound.
            UnbindStepManager();
            _stepManager = foundManager;
            if (_stepManager != null)
            {
                _stepManager.OnPlanChanged += HandlePlanChanged;
            }
        }

        private void UnbindStepManager()
        {
            if (_stepManager == null)
            {
                return;
            }

            _stepManager.OnPlanChanged -= HandlePlanChanged;
            _stepManager = null;
        }

        /// <summary>
        /// Without an assigned background, visibility changes are skipped.
        /// </summary>
        private void SetPanelVisible(bool isVisible)
        {
            if (_panelUIBackground == null)
            {
                return;
            }

            _panelUIBackground.SetActive(isVisible);
        }
    }
}
