/*
 * Builds one card per step of the current plan inside a scroll view and draws connector noodles
 * between the cards. The manager's events drive it. A plan change destroys and recreates every
 * card and connection, and a step change restyles one card and rebuilds the connections. A
 * validation change records which steps have warnings, and a selection change updates outlines and
 * scrolls the chosen card into the viewport. Each connection is stored as a route beside its
 * noodle, so it can be resolved again after layout passes, scrolling or zoom. Init must run first,
 * since it is what subscribes this view to the manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.Layout;
using UnityEngine;
using UnityEngine.UI;
using ValdeDor.Common.Runtime.Steps;

namespace ValdeDor.Builder.Panels.StepManager
{
    /// <summary>
    /// Shows the step flow as cards in a scroll view, draws connections from steps and their outcomes
    /// to the steps they lead to, highlights the selected step and steps with warnings,
    /// and centers the view on the selected step.
    /// </summary>
    public class StepGraphView : MonoBehaviour, IStepManagerSubView
    {
        /// <summary>
        /// Identifies one connection by its source step, its target step and, for outcome
        /// connections, the source outcome. The default empty outcome id marks a step-level
        /// connection, which changes how anchors and styling are resolved.
        /// </summary>
        private readonly struct GraphConnectionRoute
        {
            internal GraphConnectionRoute(Guid sourceStepId, Guid targetStepId, Guid sourceOutcomeId = default)
            {
                SourceStepId = sourceStepId;
                TargetStepId = targetStepId;
                SourceOutcomeId = sourceOutcomeId;
            }

            internal Guid SourceStepId { get; }
            internal Guid TargetStepId { get; }
            internal Guid SourceOutcomeId { get; }
        }

        [Header("Step Cards")]
        [SerializeField] private StepCardUI _stepListCardPrefab;
        [SerializeField] private ScrollRect _stepsScrollView;
        [SerializeField] private Transform _stepCardsContent;

        [Header("Connections")]
        [SerializeField] private Noodle _noodlePrefab;
        /// <summary>
        /// When not assigned in the inspector, this is found or created under the viewport at
        /// runtime.
        /// </summary>
        [SerializeField] private Transform _noodlesContainer;
        /// <summary>
        /// Loaded from Resources only when no noodle prefab is assigned.
        /// </summary>
        private const string NOODLE_RESOURCE_PATH = "UI/BindableAssets/Noodle";
        private const string NOODLES_CONTAINER_NAME = "Noodles";
        /// <summary>
        /// Replaces, rather than multiplies, the alpha of an outcome's color.
        /// </summary>
        private const float OUTCOME_NOODLE_ALPHA = 0.25f;
        /// <summary>
        /// Minimum world-space x gap before an outcome's target counts as lying to the right of its
        /// source.
        /// </summary>
        private const float OUTCOME_DIRECTION_EPSILON = 1f;
        /// <summary>
        /// Factor applied to the source handle length of outcome connections whose target lies to
        /// the right.
        /// </summary>
        private const float RIGHTWARD_OUTCOME_SOURCE_HANDLE_SCALE = 0.35f;

        /// <summary>
        /// Cards in plan order. Entries compare equal to null once destroyed, so every loop over
        /// this list skips them.
        /// </summary>
        private readonly List<StepCardUI> _stepCards = new List<StepCardUI>();
        /// <summary>
        /// This list and the route list are parallel: index i of each refers to the same
        /// connection, and both are filled and cleared together.
        /// </summary>
        private readonly List<Noodle> _connectionNoodles = new List<Noodle>();
        private readonly List<GraphConnectionRoute> _connectionRoutes = new List<GraphConnectionRoute>();
        /// <summary>
        /// Used to resolve route endpoints. A later step with a duplicate id overwrites the earlier
        /// entry.
        /// </summary>
        private readonly Dictionary<Guid, StepCardUI> _stepCardsById = new Dictionary<Guid, StepCardUI>();
        /// <summary>
        /// Step ids named by the latest validation report. Emptied on every reset, so warnings
        /// return only with the next report.
        /// </summary>
        private readonly HashSet<Guid> _stepsWithWarnings = new HashSet<Guid>();

        private StepManager _stepManager;
        /// <summary>
        /// The plan used when rebuilding connections. It is set only when a plan change arrives.
        /// </summary>
        private StepPlan _currentPlan;
        /// <summary>
        /// Null when the content transform is not a RectTransform. In that case scrolling to a card
        /// is skipped and zoom reads as 1.
        /// </summary>
        private RectTransform _stepCardsContentRectTransform;
        /// <summary>
        /// Handle of the pending deferred refresh, kept so that a new request or destruction can
        /// stop it.
        /// </summary>
        private Coroutine _refreshConnectionsRoutine;

        private void OnDestroy()
        {
            // Stops the pending refresh, destroys the noodles and detaches from the scroll view.
            // The manager handlers are removed only if Init has supplied a manager.
            if (_refreshConnectionsRoutine != null)
            {
                StopCoroutine(_refreshConnectionsRoutine);
                _refreshConnectionsRoutine = null;
            }

            ClearConnections();
            if (_stepsScrollView != null)
            {
                _stepsScrollView.onValueChanged.RemoveListener(HandleScrollValueChanged);
            }

            if (_stepManager == null)
            {
                return;
            }

            _stepManager.OnPlanChanged -= RefreshView;
            _stepManager.OnSelectionChanged -= SetSelectedStepVisual;
            _stepManager.OnStepChanged -= HandleStepChanged;
            _stepManager.OnValidationChanged -= HandleValidationChanged;
        }

        private void Awake()
        {
            _stepCardsContentRectTransform = _stepCardsContent as RectTransform;
        }

        private void LateUpdate()
        {
            // While any connection exists, card anchors are refreshed every frame. With no
            // noodles, this per-frame work is skipped.
            if (_connectionNoodles.Count == 0)
            {
                return;
            }

            RefreshConnectionAnchors();
        }

        public void Init(StepManager stepManager)
        {
            // Clearing before the manager is stored drops cards left over from an earlier plan.
            ResetView();
            _stepManager = stepManager;
            EnsureConnectionAssets();
            // Removing the handler before adding it keeps repeated Init calls from registering the
            // scroll handler twice.
            _stepsScrollView?.onValueChanged.RemoveListener(HandleScrollValueChanged);
            _stepsScrollView?.onValueChanged.AddListener(HandleScrollValueChanged);
            _stepManager.OnPlanChanged += RefreshView;
            _stepManager.OnSelectionChanged += SetSelectedStepVisual;
            _stepManager.OnStepChanged += HandleStepChanged;
            _stepManager.OnValidationChanged += HandleValidationChanged;
        }

        private void RefreshView(StepPlan stepPlanData)
        {
            ResetView();
            _currentPlan = stepPlanData;

            // A null or empty step list leaves the view with no cards and no connections.
            if (stepPlanData.Steps == null || stepPlanData.Steps.Count == 0)
            {
                SetSelectedStepVisual(Guid.Empty, null);
                return;
            }

            for (int i = 0; i < stepPlanData.Steps.Count; i++)
            {
                StepDefinition step = stepPlanData.Steps[i];
                // Each card receives its step's plan index. The id map lets routes find their
                // cards directly.
                StepCardUI spawnedCard = Instantiate(_stepListCardPrefab, _stepCardsContent);
                spawnedCard.Init(step, i);
                _stepCards.Add(spawnedCard);
                _stepCardsById[step.StepId] = spawnedCard;
            }

            // Connections are built only after every card exists, because a route may point
            // forward to a step spawned later in the loop.
            RebuildConnections();
            // Reapplies the manager's current selection to the new cards, which also scrolls to
            // the selected card.
            SetSelectedStepVisual(_stepManager.SelectedStepId, null);
        }

        private void ResetView()
        {
            _stepCards.Clear();
            _stepCardsById.Clear();
            _stepsWithWarnings.Clear();
            ClearConnections();
            // Destroy takes effect at the end of the frame, so each child is deactivated first to
            // hide it and drop it from layout at once. This also removes children that this view
            // never tracked.
            for (int i = _stepCardsContent.childCount - 1; i >= 0; i--)
            {
                Component child = _stepCardsContent.GetChild(i);
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
        }

        private void HandleStepChanged(StepDefinition stepDefinition)
        {
            if (stepDefinition == null)
            {
                return;
            }

            // Only the first card with a matching id is updated. Every connection is then rebuilt,
            // because the edited step may now point to different targets or outcomes.
            for (int i = 0; i < _stepCards.Count; i++)
            {
                StepCardUI card = _stepCards[i];
                if (card == null || card.StepId != stepDefinition.StepId)
                {
                    continue;
                }

                card.ApplyStepContent(stepDefinition);
                break;
            }

            RebuildConnections();
        }

        private void HandleValidationChanged(StepPlanValidationReport report)
        {
            _stepsWithWarnings.Clear();
            // Warnings with an empty step id are not tied to any card and are ignored. Repeated
            // ids collapse into one entry.
            if (report != null && report.Warnings != null)
            {
                for (int i = 0; i < report.Warnings.Count; i++)
                {
                    Guid stepId = report.Warnings[i].StepId;
                    if (stepId != Guid.Empty)
                    {
                        _stepsWithWarnings.Add(stepId);
                    }
                }
            }
            // Outlines are repainted against the manager's current selection, so the selection
            // highlight survives a validation update.
            ApplyOutlineStates(_stepManager.SelectedStepId);
        }

        private void ApplyOutlineStates(Guid selectedStepId)
        {
            // Selection and warning flags are set independently, so a selected step with warnings
            // gets both.
            for (int i = 0; i < _stepCards.Count; i++)
            {
                StepCardUI card = _stepCards[i];
                if (card == null)
                {
                    continue;
                }

                bool isSelected = card.StepId == selectedStepId;
                bool hasWarning = _stepsWithWarnings.Contains(card.StepId);
                card.ApplyOutlineState(isSelected, hasWarning);
            }
        }

        private void SetSelectedStepVisual(Guid guid, StepDefinition selectedStep)
        {
            // With no cards, there is nothing to outline or scroll to.
            if (_stepCards.Count == 0)
            {
                return;
            }

            ApplyOutlineStates(guid);

            // An empty id clears every selection outline without scrolling.
            if (guid == Guid.Empty)
            {
                return;
            }

            StepCardUI selectedCard = null;
            for (int i = 0; i < _stepCards.Count; i++)
            {
                StepCardUI card = _stepCards[i];
                if (card == null || card.StepId != guid)
                {
                    continue;
                }

                selectedCard = card;
                break;
            }

            if (selectedCard == null)
            {
                return;
            }

            selectedCard.ApplyOutlineState(true, _stepsWithWarnings.Contains(selectedCard.StepId));
            ScrollTo(selectedCard);
        }

        /// <summary>
        /// Scrolling moves the content under the viewport, so anchors are refreshed on every scroll
        /// change.
        /// </summary>
        private void HandleScrollValueChanged(Vector2 _)
        {
            RefreshConnectionAnchors();
        }

        private void RebuildConnections()
        {
            ClearConnections();
            EnsureConnectionAssets();

            // If there is no prefab (neither assigned nor loaded), no container or no step list,
            // no connections are drawn.
            if (_noodlePrefab == null || _noodlesContainer == null || _currentPlan.Steps == null)
            {
                return;
            }

            // Layout is forced and anchors are refreshed before routes are resolved, so anchor
            // lookups see the cards' current layout.
            Canvas.ForceUpdateCanvases();
            RefreshConnectionAnchors();

            foreach (GraphConnectionRoute route in EnumerateRoutes(_currentPlan))
            {
                // A route whose cards or anchors cannot be found, such as a next-step id absent
                // from the plan, gets no noodle. Routes are stored only together with a noodle,
                // which keeps the two lists aligned.
                if (!TryResolveRoute(route, out PositionNotifier outputAnchor, out PositionNotifier inputAnchor, out bool hasCustomColor, out Color routeColor))
                {
                    continue;
                }

                Noodle noodle = Instantiate(_noodlePrefab, _noodlesContainer, false);
                noodle.raycastTarget = false;
                noodle.Init(outputAnchor, inputAnchor);
                ApplyRouteStyle(noodle, route, outputAnchor, inputAnchor, hasCustomColor, routeColor);
                _connectionNoodles.Add(noodle);
                _connectionRoutes.Add(route);
            }

            RefreshConnectionAnchors();
        }

        private void ClearConnections()
        {
            for (int i = _connectionNoodles.Count - 1; i >= 0; i--)
            {
                Noodle noodle = _connectionNoodles[i];
                if (noodle == null)
                {
                    continue;
                }

                // Each noodle's endpoints are cleared before its deferred destroy.
                noodle.Init(null, null);
                Destroy(noodle.gameObject);
            }

            _connectionNoodles.Clear();
            _connectionRoutes.Clear();
        }

        /// <summary>
        /// A lazy iterator that yields routes step by step, skipping null steps.
        /// </summary>
        private IEnumerable<GraphConnectionRoute> EnumerateRoutes(StepPlan plan)
        {
            if (plan.Steps == null)
            {
                yield break;
            }

            for (int stepIndex = 0; stepIndex < plan.Steps.Count; stepIndex++)
            {
                StepDefinition step = plan.Steps[stepIndex];
                if (step == null)
                {
                    continue;
                }

                // A step in AllMust mode gets a single step-level route to its next step, and its
                // outcomes are not drawn. Other modes get one route per outcome.
                if (StepManagerHelpers.GetCompletionMode(step) == CompletionModes.AllMust)
                {
                    if (StepManagerHelpers.GetNextStepId(step) != Guid.Empty)
                    {
                        yield return new GraphConnectionRoute(step.StepId, StepManagerHelpers.GetNextStepId(step));
                    }
                    continue;
                }
                
                if (step.Outcomes == null)
                {
                    continue;
                }

                for (int outcomeIndex = 0; outcomeIndex < step.Outcomes.Count; outcomeIndex++)
                {
                    StepOutcomeDefinition outcome = step.Outcomes[outcomeIndex];
                    // For example, three outcomes where one has an empty next id yield two routes,
                    // each carrying its own outcome id.
                    if (outcome == null || outcome.NextStepId == Guid.Empty)
                    {
                        continue;
                    }

                    yield return new GraphConnectionRoute(step.StepId, outcome.NextStepId, outcome.OutcomeId);
                }
            }
        }

        private bool TryResolveRoute(GraphConnectionRoute route,
            out PositionNotifier outputAnchor,
            out PositionNotifier inputAnchor,
            out bool hasCustomColor,
            out Color routeColor)
        {
            outputAnchor = null;
            inputAnchor = null;
            hasCustomColor = false;
            routeColor = default;

            // Both endpoints must be cards of the current plan. Source and target may be the same
            // card.
            if (!_stepCardsById.TryGetValue(route.SourceStepId, out StepCardUI sourceCard)
                || !_stepCardsById.TryGetValue(route.TargetStepId, out StepCardUI targetCard)
                || sourceCard == null
                || targetCard == null)
            {
                return false;
            }

            // An outcome route must use that outcome's own anchor. If the card has none, the route
            // fails rather than falling back to the step's output anchor. Only outcome routes can
            // carry a custom color.
            if (route.SourceOutcomeId != Guid.Empty)
            {
                if (!sourceCard.TryGetOutcomeOutputAnchor(route.SourceOutcomeId, out outputAnchor))
                {
                    return false;
                }

                if (sourceCard.TryGetOutcomeColor(route.SourceOutcomeId, out routeColor))
                {
                    hasCustomColor = true;
                }
            }
            else
            {
                outputAnchor = sourceCard.OutputAnchor;
            }

            inputAnchor = targetCard.InputAnchor;
            // Success also requires both resolved anchors to be present.
            return outputAnchor != null && inputAnchor != null;
        }

        private void RefreshConnectionAnchors()
        {
            for (int i = 0; i < _stepCards.Count; i++)
            {
                StepCardUI card = _stepCards[i];
                if (card == null)
                {
                    continue;
                }

                card.RefreshAnchors();
            }
        }
        
        private void EnsureConnectionAssets()
        {
            if (_noodlePrefab == null)
            {
                _noodlePrefab = Resources.Load<Noodle>(NOODLE_RESOURCE_PATH);
            }

            if (_noodlesContainer != null)
            {
                return;
            }

            // Prefers the scroll view's viewport and falls back to the content's parent.
            Transform viewport = _stepsScrollView != null && _stepsScrollView.viewport != null
                ? _stepsScrollView.viewport
                : _stepCardsContent?.parent;

            if (viewport == null)
            {
                return;
            }

            // An existing child with the container name is reused, so repeated setups do not
            // create duplicates.
            Transform existing = viewport.Find(NOODLES_CONTAINER_NAME);
            if (existing != null)
            {
                _noodlesContainer = existing;
                return;
            }

            // The new container stretches to fill the viewport with zero offsets and shares this
            // object's layer.
            GameObject containerObject = new GameObject(NOODLES_CONTAINER_NAME, typeof(RectTransform))
            {
                layer = gameObject.layer
            };

            RectTransform container = containerObject.GetComponent<RectTransform>();
            container.SetParent(viewport, false);
            container.anchorMin = Vector2.zero;
            container.anchorMax = Vector2.one;
            container.offsetMin = Vector2.zero;
            container.offsetMax = Vector2.zero;
            container.pivot = new Vector2(0.5f, 0.5f);

            if (_stepCardsContent != null)
            {
                // Taking the content's sibling index pushes the content one place later. The
                // noodles therefore draw before, and so behind, the cards.
                container.SetSiblingIndex(_stepCardsContent.GetSiblingIndex());
            }

            _noodlesContainer = container;
        }

        private void ScrollTo(StepCardUI targetItem)
        {
            if (targetItem == null || _stepsScrollView == null || _stepsScrollView.viewport == null || _stepCardsContentRectTransform == null)
            {
                return;
            }

            RectTransform targetRect = targetItem.GetComponent<RectTransform>();
            if (targetRect == null)
            {
                return;
            }

            Canvas.ForceUpdateCanvases();

            // Card positions are in content-local units and are multiplied by the content's scale
            // to get viewport units.
            float graphZoom = GetGraphZoomScale();
            Vector2 newContentPos = _stepCardsContentRectTransform.anchoredPosition;
            // The horizontal center is the card's x plus half its width. For example, an 800-wide
            // viewport and a card at x 300 with width 200 at zoom 1 give a center of 400 and a
            // content x of 400 − 400 = 0.
            float targetCenterX = (targetRect.localPosition.x + (targetRect.rect.width * 0.5f)) * graphZoom;
            float targetCenterY = targetRect.localPosition.y * graphZoom;

            newContentPos.x = _stepsScrollView.viewport.rect.width * 0.5f - targetCenterX;
            // Vertically, the content moves by the card's negated y. For example, a card at y −500
            // at zoom 0.5 gives a content y of 250, before clamping.
            newContentPos.y = -targetCenterY;
            _stepCardsContentRectTransform.anchoredPosition = ClampContentAnchoredPosition(newContentPos);
            // Moving the content shifts every anchor, so a deferred connection refresh follows.
            RefreshConnections();
        }

        internal float GetGraphZoomScale()
        {
            // Zoom is read from the x scale alone, and the y scale is not consulted.
            if (_stepCardsContentRectTransform == null)
            {
                return 1f;
            }

            return _stepCardsContentRectTransform.localScale.x;
        }

        internal Vector2 ClampContentAnchoredPosition(Vector2 anchoredPosition)
        {
            if (_stepsScrollView == null || _stepCardsContentRectTransform == null)
            {
                return anchoredPosition;
            }

            RectTransform viewport = _stepsScrollView.viewport != null ? _stepsScrollView.viewport : _stepsScrollView.GetComponent<RectTransform>();
            if (viewport == null)
            {
                return anchoredPosition;
            }

            Vector2 scaledContentSize = GetScaledContentSize();
            // For example, an 800-wide viewport with content 2000 wide at scale 0.5 (1000 wide)
            // gives minX = −200, so x stays within [−200, 0]. Content narrower than the viewport
            // pins x to 0. y is limited the same way to [0, maxY].
            float minX = Mathf.Min(0f, viewport.rect.width - scaledContentSize.x);
            float maxY = Mathf.Max(0f, scaledContentSize.y - viewport.rect.height);

            anchoredPosition.x = Mathf.Clamp(anchoredPosition.x, minX, 0f);
            anchoredPosition.y = Mathf.Clamp(anchoredPosition.y, 0f, maxY);
            return anchoredPosition;
        }

        private Vector2 GetScaledContentSize()
        {
            if (_stepCardsContentRectTransform == null)
            {
                return Vector2.zero;
            }

            // Taking the absolute scale keeps the size positive if the content is mirrored by a
            // negative scale.
            Vector3 scale = _stepCardsContentRectTransform.localScale;
            return new Vector2(
                _stepCardsContentRectTransform.rect.width * Mathf.Abs(scale.x),
                _stepCardsContentRectTransform.rect.height * Mathf.Abs(scale.y));
        }

        public void RefreshConnections()
        {
            // Any pending refresh is replaced, so only one runs at a time.
            if (_refreshConnectionsRoutine != null)
            {
                StopCoroutine(_refreshConnectionsRoutine);
            }

            _refreshConnectionsRoutine = StartCoroutine(RefreshConnectionsAfterLayout());
        }

        /// <summary>
        /// Refreshes three times: immediately, after the next frame begins, and at the end of that
        /// frame. Layout changes applied later in the frame are still picked up.
        /// </summary>
        private IEnumerator RefreshConnectionsAfterLayout()
        {
            ForceRefreshConnectionsImmediate();
            yield return null;
            ForceRefreshConnectionsImmediate();
            yield return new WaitForEndOfFrame();
            ForceRefreshConnectionsImmediate();
            _refreshConnectionsRoutine = null;
        }

        private void ForceRefreshConnectionsImmediate()
        {
            // Forces canvas and layout rebuilds for the viewport, content and noodle container. It
            // then re-clamps the content, so a changed size cannot leave it out of range, and
            // rebinds every noodle.
            Canvas.ForceUpdateCanvases();

            if (_stepsScrollView != null)
            {
                RectTransform viewport = _stepsScrollView.viewport != null ? _stepsScrollView.viewport : _stepsScrollView.GetComponent<RectTransform>();
                if (viewport != null)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(viewport);
                }
            }

            if (_stepCardsContent is RectTransform contentRect)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(contentRect);
                contentRect.anchoredPosition = ClampContentAnchoredPosition(contentRect.anchoredPosition);
            }

            if (_noodlesContainer is RectTransform noodlesRect)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(noodlesRect);
            }

            // Anchors are refreshed before rebinding, which compares anchor positions, and again
            // afterwards.
            RefreshConnectionAnchors();
            RebindConnectionNoodles();
            RefreshConnectionAnchors();
        }

        private void RebindConnectionNoodles()
        {
            if (_connectionNoodles?.Count == 0)
            {
                return;
            }

            // Each noodle's route was stored beside it during the build, so the index pairs each
            // noodle with the route it was created for.
            for (int noodleIndex = 0; noodleIndex < _connectionNoodles.Count && noodleIndex < _connectionRoutes.Count; noodleIndex++)
            {
                GraphConnectionRoute route = _connectionRoutes[noodleIndex];
                Noodle noodle = _connectionNoodles[noodleIndex];
                if (noodle == null)
                {
                    continue;
                }

                // A noodle whose route no longer resolves keeps its slot with null anchors instead
                // of being destroyed. This preserves the index pairing until the next full
                // rebuild.
                if (!TryResolveRoute(route, out PositionNotifier outputAnchor, out PositionNotifier inputAnchor, out bool hasCustomColor, out Color routeColor))
                {
                    noodle.Init(null, null);
                    continue;
                }

                noodle.Init(outputAnchor, inputAnchor);
                ApplyRouteStyle(noodle, route, outputAnchor, inputAnchor, hasCustomColor, routeColor);
            }
        }

        private void ApplyRouteStyle(Noodle noodle, GraphConnectionRoute route, PositionNotifier outputAnchor, PositionNotifier inputAnchor, bool hasCustomColor, Color routeColor)
        {
            if (noodle == null)
            {
                return;
            }

            // Outcome routes use right and down directions. When the target lies to the right, the
            // source handle is scaled to 0.35, and otherwise default scales apply. Step routes use
            // down for both ends.
            if (route.SourceOutcomeId != Guid.Empty)
            {
                noodle.SetDirections(Vector2.right, Vector2.down);
                if (IsOutcomeTargetToRight(outputAnchor, inputAnchor))
                {
                    noodle.SetHandleLengthScales(RIGHTWARD_OUTCOME_SOURCE_HANDLE_SCALE, 1f);
                }
                else
                {
                    noodle.ResetHandleLengthScales();
                }
            }
            else
            {
                noodle.ResetHandleLengthScales();
                noodle.SetDirections(Vector2.down, Vector2.down);
            }

            // Outcome colors get alpha 0.25. Otherwise the prefab's color is used, or white when
            // no prefab exists.
            noodle.color = hasCustomColor
                ? ApplyOutcomeNoodleAlpha(routeColor)
                : _noodlePrefab != null ? _noodlePrefab.color : Color.white;
        }

        private static Color ApplyOutcomeNoodleAlpha(Color color)
        {
            // For example, opaque red (1,0,0,1) becomes (1,0,0,0.25), and a color with alpha 0.8
            // also ends at 0.25.
            color.a = OUTCOME_NOODLE_ALPHA;
            return color;
        }

        private static bool IsOutcomeTargetToRight(PositionNotifier outputAnchor, PositionNotifier inputAnchor)
        {
            // A missing anchor counts as not rightward.
            if (outputAnchor == null || inputAnchor == null)
            {
                return false;
            }

            // For example, an output at world x 100 and an input at 100.5 differ by 0.5, which is
            // not above 1, so the result is false. An input at 150 gives true.
            return inputAnchor.RT.position.x - outputAnchor.RT.position.x > OUTCOME_DIRECTION_EPSILON;
        }
    }
}
