/*
 * A node-graph card for one SubGraph. It renames the SubGraph from its input field, shows whether
 * it is selected, and deletes it from a button or a key. Bind subscribes to the target, the shared
 * selection and the delete inputs, and Unbind saves the card's position and undoes each
 * subscription. For step subgraphs it builds output sockets from a socket-binding asset creator,
 * bound to the step view's Connections. If no creator with assets exists yet, LateUpdate retries
 * every frame, and once bound it adds tooltips and lays the sockets out. A drag moves this card,
 * plus the selection if the card is selected, and records undo at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using ValdeDor.Common.Architecture;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.Layout;
using ValdeDor.Builder.UI.BindableAssets;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;

namespace ValdeDor.Builder.UI.NodeGraph
{
    [RequireComponent(typeof(CanvasGroup))]
    public class StepSubGraphElement : MonoBehaviour, IBind<SubGraph>, IUIElement, IInitializePotentialDragHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, IPointerUpHandler, IPointerDownHandler,
        IScrollHandler, IMatchable, IInteractable, ISelectable
    {
	    /// <summary>
	    /// With StepDisplayIndex 3 this formats to "Step 3". STEP_INDEX_PLACEHOLDER is used instead
	    /// when the index is 0 or below.
	    /// </summary>
	    private const string STEP_INDEX_FORMAT = "Step {0}";
	    private const string STEP_INDEX_PLACEHOLDER = "Step #";

	    [SerializeField] private StepSubGraphSocketLayout _socketLayout;
	    [SerializeField] private TMP_Text labelField;
        [SerializeField] private TMP_InputField inputField;
        [SerializeField] private Button openButton;
        [SerializeField] private InputActionReference shiftKey;
        [SerializeField] private InputActionReference deleteKey;
        [SerializeField] private Button deleteButton;
        [SerializeField] private Image selectionEffect;
		[SerializeField] private SubGraphErrorEffect errorEffect;

		/// <summary>
		/// Drag callbacks from any other pointer button are ignored, so with the default list a
		/// right-button drag leaves the card in place.
		/// </summary>
		[SerializeField] private List<PointerEventData.InputButton> dragButtons =
            new List<PointerEventData.InputButton> { PointerEventData.InputButton.Left };

        /// <summary>
        /// Alpha used when IsInteractable is set to false, dimming the card to 20% with the default
        /// value.
        /// </summary>
        [SerializeField] private float nonMatchingAlpha = 0.2f;

		[Header("Step Boundary Node")]
		[SerializeField] private Transform _outputsParent;
		/// <summary>
		/// Serialized default. EnsureStepBindings swaps it for the BehaviorGraph's creator when
		/// this one has no socket-binding assets.
		/// </summary>
		[SerializeField] private NodeGraphAssetCreator _assetCreator = new NodeGraphAssetCreator();
        private UIElementDragger dragger;
        /// <summary>
        /// The dragger exists only between an accepted OnBeginDrag and OnEndDrag.
        /// </summary>
        private bool IsDragging => dragger != null;
        private Canvas canvas;
        private CanvasGroup canvasGroup;

        private ListBinder<IConnection, Socket> _connectionBinders;
        private BindableStepSubGraph _bindableStepSubGraph;
        /// <summary>
        /// Set once EnsureStepBindings has built the binders and never reset, so the same binders
        /// are reused across later Bind calls.
        /// </summary>
        private bool _stepBindingsInitialized;
        /// <summary>
        /// True while a step target is waiting for socket-binding assets. LateUpdate keeps retrying
        /// until it clears.
        /// </summary>
        private bool _stepBindingsPending;
        
        /// <summary>
        /// False while unbound, even if Guid.Empty happens to be in the selection.
        /// </summary>
        public bool IsSelected => Target != null && UIData.Instance.SelectedElements.Contains(Guid);
        public float test { get; set; }
		
        [field: NonSerialized] public SubGraph Target { get; private set; }
        public Guid Guid => Target?.Guid ?? Guid.Empty;
        public RectTransform RT => transform as RectTransform;

        public bool IsInteractable
        {
            get
            {
                // Fetched lazily because the property can be used before Awake has cached the
                // group.
                if (!canvasGroup)
                {
                    canvasGroup = GetComponent<CanvasGroup>();
                }
                return canvasGroup.interactable;
            }
            set
            {
                if (!canvasGroup)
                {
                    canvasGroup = GetComponent<CanvasGroup>();
                }
                canvasGroup.interactable = value;
                canvasGroup.alpha = value ? 1.0f : nonMatchingAlpha;
            }
        }

        public bool IsStepSubGraph => Target != null && Target.IsStepSubGraph;

        public event Action<StepSubGraphElement> Opened;
        
        private void Awake()
        {
            // The parent canvas is needed to convert drag screen points into parent space.
            canvas = GetComponentInParent<Canvas>();
            canvasGroup = GetComponent<CanvasGroup>();
			// The fallback search includes inactive children, since the outputs parent may be
			// hidden.
			if (_socketLayout == null)
			{
				_socketLayout = GetComponentInChildren<StepSubGraphSocketLayout>(true);
			}
			// The actions are enabled here so that IsPressed and performed work for this card.
			if (shiftKey)
            {
                shiftKey.action.Enable();
            }

            if (deleteKey)
            {
                deleteKey.action.Enable();
            }

            if (openButton)
            {
                openButton.onClick.AddListener(Open);
            }
        }

        private void LateUpdate()
        {
	        // Retries a step binding that earlier found no socket assets.
	        if (_stepBindingsPending)
	        {
		        TryBindStepSockets();
	        }

	        // Runs after the retry, so a binding made this frame is polled in the same frame.
	        _bindableStepSubGraph?.Poll();
        }

        private void OnDestroy()
        {
            if (openButton)
            {
                openButton.onClick.RemoveListener(Open);
            }

            // Unbind releases the handlers on the shared selection collection and the delete
            // action, which would otherwise outlive this card.
            Unbind();
        }

        public void Bind(SubGraph target)
        {
	        // Unbinding first keeps handlers from being added twice on rebind. A null target
	        // leaves the card empty.
	        Unbind();

			if (target == null)
			{
				return;
			}

            Target = target;
            // One handler covers both Name changes and StepDisplayIndex changes.
            target.PropertyChanged += UpdateNameUI;
            if (errorEffect)
            {
	            errorEffect.Init(target);
            }
            UIData.Instance.SelectedElements.CollectionChanged += UpdateSelectionEffect;
            // Syncs the initial state. The handler ignores both arguments, so null is accepted.
            UpdateSelectionEffect(this, null);
            if (deleteButton)
            {
                deleteButton.onClick.AddListener(Delete);
            }

            if (deleteKey)
            {
                // Every card hears the key; the guards in Delete(CallbackContext) pick the card.
                deleteKey.action.performed += Delete;
            }

            if (inputField)
            {
                // The text is set before the listener is added, so filling the field does not
                // write the name back into Target.
                inputField.text = target.Name;
                inputField.onValueChanged.AddListener(SetName);
            }
            RefreshStepIndexLabel();
            if (_outputsParent)
            {
	            // The outputs are shown only for step subgraphs. TryBindStepSockets hides them
	            // again if assets are missing.
	            _outputsParent.gameObject.SetActive(target.IsStepSubGraph);
            }
            if (target.IsStepSubGraph)
            {
	            TryBindStepSockets();
            }
        }

        public void Unbind()
        {
	        // Runs first, while Target still refers to the outgoing subgraph.
	        UIData.Instance.Positions.SavePosition(this);
            _stepBindingsPending = false;
	        // Socket teardown runs only when a step view is bound. The binders themselves are kept
	        // for the next Bind.
	        if (_bindableStepSubGraph?.IsBound ?? false)
	        {
		        // Tooltips are removed while the sockets are still listed in the binder, before
		        // Unbind hands them back to the creator.
		        RemoveStepSocketTooltips();
		        _connectionBinders?.Unbind();
		        _bindableStepSubGraph.Unbind();
	        }
            if (Target != null)
            {
                Target.PropertyChanged -= UpdateNameUI;
            }
            if (errorEffect)
            {
	            errorEffect.Unbind();;
            }
            UIData.Instance.SelectedElements.CollectionChanged -= UpdateSelectionEffect;
            if (deleteButton)
            {
                deleteButton.onClick.RemoveListener(Delete);
            }

            if (deleteKey)
            {
                deleteKey.action.performed -= Delete;
            }

			Target = null;
			if (inputField)
			{
				inputField.onValueChanged.RemoveListener(SetName);
			}
			if (_outputsParent)
			{
				_outputsParent.gameObject.SetActive(false);
			}
            RefreshStepIndexLabel();
			// Re-arranges the sockets and refreshes their positions after the outputs are hidden.
			ArrangeStepSockets();
        }

        private void ArrangeStepSockets()
        {
	        if (_socketLayout)
	        {
		        // The layout runs before the position refresh, so each PositionNotifier checks the
		        // sockets' final positions.
		        _socketLayout.ArrangeOutputSockets();
	        }
	        RefreshStepSocketPositions();
        }

        /// <summary>
        /// Called from outside when the card moves, so the sockets re-check their positions.
        /// </summary>
        public void NotifyDragged()
        {
	        RefreshStepSocketPositions();
        }

        private void SetName(string value)
        {
            if (Target != null)
            {
                Target.Name = value;
            }
        }

        private void UpdateNameUI(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Target == null)
            {
                return;
            }

            // Each event names one property, so returning after the Name case is enough.
            if (e.PropertyName == nameof(Target.Name))
            {
                inputField.text = Target.Name;
                return;
            }

	        if (e.PropertyName == nameof(Target.StepDisplayIndex))
	        {
		        RefreshStepIndexLabel();
	        }
        }

        private void RefreshStepIndexLabel()
        {
	        if (!labelField)
	        {
		        return;
	        }

	        string indexLabel = ResolveStepIndexLabel();
	        // An ordinal compare skips reassigning identical text.
	        if (string.Equals(labelField.text, indexLabel, StringComparison.Ordinal))
	        {
		        return;
	        }
	        labelField.text = indexLabel;
        }

        private string ResolveStepIndexLabel()
        {
	        if (Target == null || !Target.IsStepSubGraph)
	        {
		        // Non-step or unbound cards show an empty label.
		        return string.Empty;
	        }

	        // StepDisplayIndex 0 gives "Step #" and 4 gives "Step 4".
	        if (Target.StepDisplayIndex <= 0)
	        {
		        return STEP_INDEX_PLACEHOLDER;
	        }

	        return string.Format(STEP_INDEX_FORMAT, Target.StepDisplayIndex);
        }

        private void UpdateSelectionEffect(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!selectionEffect)
            {
                // Without a selection effect image, the delete button's visibility is left as it
                // is too.
                return;
            }

            bool isSelected = IsSelected;
            selectionEffect.gameObject.SetActive(isSelected);
            // Like the plain sub-graph card, delete is only offered on a selected card.
            if (deleteButton)
            {
                deleteButton.gameObject.SetActive(isSelected);
            }
        }
        
        private void Delete(InputAction.CallbackContext context)
        {
            // The key press is ignored while play-mode restoration is pending, outside the
            // performed phase, or when this card is not selected.
            if (StateData.Instance.PlayModeRestorationPending)
            {
                return;
            }

            if (!context.performed)
            {
                return;
            }

            if (!IsSelected)
            {
                return;
            }

            // A focused UI object, such as the name field, blocks key deletion, so pressing the
            // key while typing does not delete the card.
            if (EventSystem.current.currentSelectedGameObject)
            {
                return;
            }

            Delete();
        }

        private void Delete()
        {
            // Everything queued below falls into one undo group.
            UndoManager.StartGroup("Delete SubGraph");

            // Delete behaviors first
            for (int i = Target.Behaviors.Count - 1; i >= 0; i--)
            {
                // Iterating backwards lets RemoveAt drop empty entries without skipping unvisited
                // ones. Each behavior gets its own try, so one failure does not stop the rest.
                try
                {
                    var behavior = Target.Behaviors[i];
                    if (behavior?.Target == null)
                    {
                        Target.Behaviors.RemoveAt(i);
                        continue;
                    }

                    behavior.Target.QueueDestroy();
                }
                catch (Exception e)
                {
                    LogUtility.LogException(e);
                }
            }

            // Delete subgraph
            try
            {
                // The subgraph is queued after its behaviors. Exceptions are logged, so the
                // deletion notice and the undo submit still run.
                BuilderUIUtility.QueueDestroy(Target);
            }
            catch (Exception e)
            {
                LogUtility.LogException(e);
            }

            var guid = Guid;
            UIData.Instance.NotifyDeletedAsset(guid);
            UndoManager.SubmitGroup();
        }
        
        #region IInitializePotentialDragHandler

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            // Small pointer movements stay clicks instead of starting a drag.
            eventData.useDragThreshold = true;
        }

        #endregion

        #region IBeginDragHandler

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button))
            {
                return;
            }

            Vector2 start = UIHelper.ScreenPointToPointInParentSpace(RT, canvas, eventData);
            dragger = new UIElementDragger(start);
            // The card always moves. The rest of the selection joins only when this card is itself
            // selected.
            dragger.Add(this);
            if (UIData.Instance.SelectedElements.Contains(Guid))
            {
                dragger.AddRange(UIData.Instance.GetSelection());
            }
        }

        #endregion

        #region IDragHandler

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button))
            {
                return;
            }

            Vector2 end = UIHelper.ScreenPointToPointInParentSpace(RT, canvas, eventData);
            dragger.Drag(end);
        }

        #endregion

        #region IEndDragHandler

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button))
            {
                return;
            }

            // One undo record covers the whole drag.
            dragger.RecordUndo();
            dragger = null;
        }

        #endregion

        #region IPointerClickHandler Implementation

        public void OnPointerClick(PointerEventData eventData)
        {
            // A click that arrives while a drag is active does not change the selection.
            if (IsDragging)
            {
                return;
            }

            // Without shift, the selection is replaced, including selected sparks and behaviors.
            // With shift held, this card is added to it.
            if (!shiftKey || !shiftKey.action.IsPressed())
            {
                UIData.Instance.SelectedElements.Clear();
                AssetCache.Instance.SelectedSparks.Clear();
                AssetCache.Instance.SelectedBehaviors.Clear();
            }

            UIData.Instance.SelectedElements.Add(Guid);
        }

        #endregion

        #region IPointerUpHandler Implementation

        public void OnPointerUp(PointerEventData eventData)
        {
            //Not needed but required to fire click events
        }

        #endregion

        #region IPointerDownHandler Implementation

        public void OnPointerDown(PointerEventData eventData)
        {
            //Not needed but required to fire click events
        }

        public void OnScroll(PointerEventData eventData)
        {
        }

        #endregion

        public IEnumerable<string> GetKeywords()
        {
            // An unbound card matches no keywords.
            return Target != null ? Target.GetKeywords() : Array.Empty<string>();
        }

        private void Open()
        {
            // Only raises Opened. What opening means is left to the listeners.
            Opened?.Invoke(this);
        }

        private bool EnsureStepBindings()
        {
	        if (_stepBindingsInitialized)
	        {
		        return true;
	        }

	        if (_outputsParent == null)
	        {
		        return false;
	        }

	        // Falls back to the BehaviorGraph's creator when the serialized one has no socket
	        // assets.
	        if (!_assetCreator.HasSocketBindingAssets)
	        {
		        var graphCreator = BehaviorGraph.Instance != null ? BehaviorGraph.Instance.AssetCreator : null;
		        if (graphCreator != null && graphCreator.HasSocketBindingAssets)
		        {
			        _assetCreator = graphCreator;
		        }
	        }
	        if (!_assetCreator.HasSocketBindingAssets)
	        {
		        // Returning false keeps the binding pending for LateUpdate to retry.
		        return false;
	        }

	        _bindableStepSubGraph = new BindableStepSubGraph();
	        // Sockets come from the creator, parented under _outputsParent. The release callback
	        // unbinds each socket before returning it to the creator.
	        _connectionBinders = ListBinder.Create<IConnection, Socket>(
		        _ => ((IGetReleaseComponent<Socket>)_assetCreator).Get(_outputsParent),
		        binder =>
		        {
			        binder.Unbind();
			        ((IGetRelease<Socket>)_assetCreator).Release(binder);
		        },
		        null);
	        _stepBindingsInitialized = true;
	        return true;
        }

        private void TryBindStepSockets()
        {
	        // A non-step or missing target also cancels any pending retry.
	        if (Target == null || !Target.IsStepSubGraph)
	        {
		        _stepBindingsPending = false;
		        return;
	        }

	        if (!EnsureStepBindings())
	        {
		        // Stays pending and hides the outputs until the assets appear.
		        _stepBindingsPending = true;
		        if (_outputsParent)
		        {
			        _outputsParent.gameObject.SetActive(false);
		        }
		        return;
	        }
	        _stepBindingsPending = false;
	        if (_outputsParent)
	        {
		        _outputsParent.gameObject.SetActive(true);
	        }
	        // Already bound: the sockets are left as they are.
	        if (_bindableStepSubGraph.IsBound)
	        {
		        return;
	        }

	        // Order matters: the view is bound first, then its Connections, then tooltips on the
	        // sockets that exist, then the layout.
	        _bindableStepSubGraph.Bind(Target);
	        _connectionBinders.Bind(_bindableStepSubGraph.Connections);
	        AddStepSocketTooltips();
	        ArrangeStepSockets();
        }

        private void AddStepSocketTooltips()
        {
	        if (_bindableStepSubGraph == null)
	        {
		        return;
	        }

	        // Labels and sockets are paired by index, and the loop stops at the shorter of the two
	        // lists.
	        for (int i = 0; i < _bindableStepSubGraph.OutputLabels.Count && i < _connectionBinders.Count; i++)
	        {
		        Socket socket = _connectionBinders[i];
		        if (socket == null)
		        {
			        continue;
		        }

		        TooltipTrigger trigger = socket.gameObject.GetComponent<TooltipTrigger>();
		        if (!trigger)
		        {
			        // An existing trigger is reused, so rebinding does not stack triggers.
			        trigger = socket.gameObject.AddComponent<TooltipTrigger>();
		        }
		        trigger.text = _bindableStepSubGraph.OutputLabels[i];
		        trigger.tooltipPositioningType = TooltipTrigger.TooltipPositioningType.mousePositionAndFollow;
	        }
        }

        private void RefreshStepSocketPositions()
        {
	        if (_connectionBinders == null)
	        {
		        return;
	        }

	        foreach (Socket socket in _connectionBinders)
	        {
		        if (socket)
		        {
			        // Lets each socket's PositionNotifier, where present, check its current
			        // position.
			        socket.GetComponent<PositionNotifier>()?.CheckPosition();
		        }
	        }
        }

        private void RemoveStepSocketTooltips()
        {
	        if (_connectionBinders == null)
	        {
		        return;
	        }

	        foreach (Socket socket in _connectionBinders)
	        {
		        if (!socket)
		        {
			        continue;
		        }

		        TooltipTrigger trigger = socket.gameObject.GetComponent<TooltipTrigger>();
		        if (trigger)
		        {
			        // Destroy is deferred, so the trigger lasts until the end of the frame.
			        Destroy(trigger);
		        }
	        }
        }
    }
}
