/*
 * Shows a step plan as a list of step items beside a list of validation warnings, and keeps both
 * in step with a StepManager. Init subscribes to the manager's plan, selection, step and
 * validation events and to the static warning-selection event, and OnDestroy removes them. A plan
 * change rebuilds every step item, a single-step change updates one item in place, and a selection
 * change moves the outline and scrolls to the chosen item. Drag reorders and warning clicks go
 * back to the manager, and reorders wait one frame first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static UnityEngine.UI.Extensions.ReorderableList;
using ValdeDor.Common.Runtime.Steps;

namespace ValdeDor.Builder.Panels.StepManager
{
    public class StepHierarchyView : MonoBehaviour, IStepManagerSubView
    {
        [Header("Steps List")]
        [SerializeField] private StepItemUI _stepListItemPrefab;
        [SerializeField] private ScrollRect _stepsScrollView;
        [SerializeField] private Transform _stepItemsContent;

        [Header("Warnings")]
        [SerializeField] private TMP_Text _warningsPlaceholderText;
        [SerializeField] private StepWarningItemUI _warningItemPrefab;
        [SerializeField] private Transform _warningsContent;

        /// <summary>
        /// One UI item per warning in the latest report, rebuilt on each validation change.
        /// </summary>
        private readonly List<StepWarningItemUI> _warningItems = new List<StepWarningItemUI>();
        /// <summary>
        /// Non-empty step ids that have at least one warning in the latest report; cleared together
        /// with the warnings view.
        /// </summary>
        private readonly HashSet<Guid> _stepsWithWarnings = new HashSet<Guid>();
        /// <summary>
        /// Step items created for the current plan, in plan order.
        /// </summary>
        private readonly List<StepItemUI> _stepItems = new List<StepItemUI>();

        private StepManager _stepManager;

        /// <summary>
        /// Reorder waiting for its frame; kept so a newer drop or destruction can stop it.
        /// </summary>
        private Coroutine _reorderRoutine;

        private void OnDestroy()
        {
            if (_reorderRoutine != null)
            {
                StopCoroutine(_reorderRoutine);
                _reorderRoutine = null;
            }

            // The subscriptions, including the static warning event, are made only in Init, so
            // without a manager there is nothing to remove.
            if (_stepManager == null)
                return;

            _stepManager.OnPlanChanged            -= RefreshView;
            _stepManager.OnSelectionChanged       -= SetSelectedStepVisual;
            _stepManager.OnStepChanged            -= HandleStepChanged;
            _stepManager.OnValidationChanged      -= HandleValidationChanged;
            // The event is static, so a handler left attached would keep calling into a destroyed
            // view.
            StepWarningItemUI.OnWarningSelected   -= HandleWarningSelected;
        }

        public void Init(StepManager stepManager)
        {
            ResetStepsView();
            ResetWarningsView();

            _stepManager = stepManager;
            _stepManager.OnPlanChanged            += RefreshView;
            _stepManager.OnSelectionChanged       += SetSelectedStepVisual;
            _stepManager.OnStepChanged            += HandleStepChanged;
            _stepManager.OnValidationChanged      += HandleValidationChanged;
            StepWarningItemUI.OnWarningSelected   += HandleWarningSelected;
        }

        /// <summary>
        /// Handles the reorderable list's drop. It cancels drags between different lists, drops
        /// made before a manager is set and negative indices, and leaves a drop at its own index
        /// alone without cancelling it.
        /// </summary>
        public void OnStepsReorder(ReorderableListEventStruct eventStruct)
        {
            if (eventStruct.FromList != eventStruct.ToList)
            {
                eventStruct.Cancel();
                return;
            }

            if (_stepManager == null)
            {
                eventStruct.Cancel();
                return;
            }

            if (eventStruct.FromIndex < 0 || eventStruct.ToIndex < 0)
            {
                eventStruct.Cancel();
                return;
            }

            if (eventStruct.FromIndex == eventStruct.ToIndex)
                return;

            // Only the latest drop is applied: a reorder still waiting for its frame is stopped in
            // favour of this one.
            if (_reorderRoutine != null)
                StopCoroutine(_reorderRoutine);

            _reorderRoutine = StartCoroutine(ApplyReorderNextFrame(eventStruct.FromIndex, eventStruct.ToIndex));
        }

        /// <summary>
        /// Waits one frame so the reorderable list can finish the drop it is handling before the
        /// manager reorders. The indices are those from drop time, e.g. dragging the first item to
        /// third place passes (0, 2).
        /// </summary>
        private IEnumerator ApplyReorderNextFrame(int fromIndex, int toIndex)
        {
            yield return null;

            // Cleared before the call so that a drop made in response can schedule its own
            // reorder.
            _reorderRoutine = null;

            if (_stepManager == null)
                yield break;

            _stepManager.ReorderSteps(fromIndex, toIndex);
        }

        /// <summary>
        /// Rebuilds the whole step list from the plan, then re-applies the manager's current
        /// selection so the outline and scroll position carry over the rebuild.
        /// </summary>
        private void RefreshView(StepPlan stepPlanData)
        {
            ResetStepsView();

            // A null or empty step collection leaves the list empty.
            if (stepPlanData.Steps == null || stepPlanData.Steps.Count == 0)
            {
                SetSelectedStepVisual(Guid.Empty, null);
                return;
            }

            foreach (StepDefinition step in stepPlanData.Steps)
            {
                StepItemUI listItem = Instantiate(_stepListItemPrefab, _stepItemsContent);
                listItem.Init(step);
                _stepItems.Add(listItem);
            }

            SetSelectedStepVisual(_stepManager.SelectedStepId, null);
        }

        private void ResetStepsView()
        {
            _stepItems.Clear();
            // Walks children from last to first. Each one is hidden at once because Destroy only
            // takes effect at the end of the frame, and without that the old items would stay
            // visible and hold layout space until then.
            for (int i = _stepItemsContent.childCount - 1; i >= 0; i--)
            {
                Component child = _stepItemsContent.GetChild(i);
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
        }

        private void ResetWarningsView()
        {
            _stepsWithWarnings.Clear();
            _warningItems.Clear();

            // Tracking state is cleared even when there is no warnings container to empty.
            if (_warningsContent == null)
                return;

            for (int i = _warningsContent.childCount - 1; i >= 0; i--)
            {
                Component child = _warningsContent.GetChild(i);
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Updates only the first item with the step's id, in place, so the rest of the list and
        /// its scroll position are left untouched.
        /// </summary>
        private void HandleStepChanged(StepDefinition stepDefinition)
        {
            if (stepDefinition == null)
                return;

            for (int i = 0; i < _stepItems.Count; i++)
            {
                StepItemUI item = _stepItems[i];
                if (item == null || item.StepId != stepDefinition.StepId)
                    continue;

                item.ApplyStepContent(stepDefinition);
                break;
            }
        }

        private void HandleValidationChanged(StepPlanValidationReport report)
        {
            ResetWarningsView();

            // A null report, a null warning list and an empty one all show the placeholder message
            // instead of items.
            if (report == null || report.Warnings == null || report.Warnings.Count == 0)
            {
                if (_warningsPlaceholderText != null)
                {
                    _warningsPlaceholderText.gameObject.SetActive(true);
                    _warningsPlaceholderText.SetText("No validation warnings.");
                }

                return;
            }

            if (_warningsPlaceholderText != null)
            {
                _warningsPlaceholderText.gameObject.SetActive(false);
            }

            // Without a prefab or a container the placeholder stays hidden and no items are made.
            if (_warningItemPrefab == null || _warningsContent == null)
                return;

            for (int i = 0; i < report.Warnings.Count; ++i)
            {
                StepPlanValidationWarning warning = report.Warnings[i];
                StepWarningItemUI item = Instantiate(_warningItemPrefab, _warningsContent);
                item.Init(warning.StepId, warning.Message);
                _warningItems.Add(item);

                // Warnings not tied to a step (empty id) are still listed but are not recorded
                // against any step.
                if (warning.StepId != Guid.Empty)
                {
                    _stepsWithWarnings.Add(warning.StepId);
                }
            }
        }

        /// <summary>
        /// Any warning item that raises the static event lands here, and its step id is forwarded
        /// to the manager as a selection request.
        /// </summary>
        private void HandleWarningSelected(Guid stepId)
        {
            if (_stepManager == null)
                return;

            _stepManager.SelectStep(stepId);
        }

        /// <summary>
        /// Outlines at most one item. Every outline is cleared first, then the first item whose id
        /// matches gets the outline and is scrolled into view. An empty id, or an id with no item,
        /// leaves nothing outlined. The step definition argument is ignored.
        /// </summary>
        private void SetSelectedStepVisual(Guid guid, StepDefinition _)
        {
            if (_stepItems.Count == 0)
                return;

            for (int i = 0; i < _stepItems.Count; ++i)
            {
                StepItemUI item = _stepItems[i];
                if (item == null)
                    continue;

                item.SetOutineActive(false);
            }

            if (guid == Guid.Empty)
                return;

            StepItemUI target = null;
            for (int i = 0; i < _stepItems.Count; ++i)
            {
                StepItemUI item = _stepItems[i];
                if (item == null)
                    continue;

                if (item.StepId != guid)
                    continue;

                target = item;
                break;
            }

            if (target == null)
                return;

            target.SetOutineActive(true);
            ScrollTo(target);
        }

        private void ScrollTo(StepItemUI targetItem)
        {
            if (targetItem == null)
                return;

            RectTransform targetRect  = targetItem.GetComponent<RectTransform>();
            RectTransform contentRect = _stepItemsContent.GetComponent<RectTransform>();

            // Forces a layout pass so items created this frame have their final local positions
            // before those positions are read.
            Canvas.ForceUpdateCanvases();

            Vector3 viewportLocalPos = _stepsScrollView.viewport.localPosition;
            Vector3 childLocalPos    = targetRect.localPosition;

            // Moves the content so the item's local position lands on the viewport origin: with
            // the viewport at (0, 0) and the item at (0, -240), the content goes to (0, 240).
            Vector2 target = new Vector2(
                -(viewportLocalPos.x + childLocalPos.x),
                -(viewportLocalPos.y + childLocalPos.y)
            );

            contentRect.localPosition = target;
        }
    }
}
