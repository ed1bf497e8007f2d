/*
 * Turns a UI element into a draggable, selectable reroute point on a node-graph connection. Bind
 * attaches it to a RerouteUI target and a BehaviorRerouteManager. It also subscribes to the shared
 * selection set, which shows or hides the selection effect and the delete button. Dragging moves
 * this node, or the whole selection when this node is selected, through a UIElementDragger. When
 * the drag ends, the move is recorded as one undo step and the manager is asked to refresh its
 * routed noodles. Input and output anchors are found by child path, and their Socket components
 * are disabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.Layout;
namespace ValdeDor.Builder.UI.NodeGraph {
    [RequireComponent(typeof(CanvasGroup))]
    public sealed class RerouteNode : UIBehaviour, IUIElement, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, IPointerDownHandler, IScrollHandler, ISelectable {
        [SerializeField] private GameObject selectionEffect;
        [SerializeField] private Button deleteButton;
        /// <summary>
        /// Only these pointer buttons start, continue or end a drag; by default that is the left
        /// button.
        /// </summary>
        [SerializeField] private List<PointerEventData.InputButton> dragButtons = new List<PointerEventData.InputButton> { PointerEventData.InputButton.Left };
        private RerouteUI _target;
        private BehaviorRerouteManager _manager;
        private Canvas _canvas;
        private UIElementDragger _dragger;
        private PositionNotifier _inputAnchor;
        private PositionNotifier _outputAnchor;
        /// <summary>
        /// Guid.Empty while unbound, so an unbound node never matches a selected entry.
        /// </summary>
        public Guid Guid => _target != null ? _target.Guid : Guid.Empty;
        public RectTransform RT => transform as RectTransform;
        public bool IsSelected => _target != null && UIData.Instance.SelectedElements.Contains(Guid);
        public INotifyRectTransformChanged InputAnchor => _inputAnchor;
        public INotifyRectTransformChanged OutputAnchor => _outputAnchor;
        public event EventHandler RectTransformChanged;
        protected override void Awake() {
            base.Awake();
            _canvas = GetComponentInParent<Canvas>();
            CacheAnchors();
        }
        protected override void OnDestroy() {
            Unbind();
            base.OnDestroy();
        }
        /// <summary>
        /// Unbind runs first, so rebinding to another target never leaves a second selection
        /// handler or delete listener attached.
        /// </summary>
        public void Bind(RerouteUI target, BehaviorRerouteManager manager) {
            Unbind();
            if (target == null) { return; }
            _target = target;
            _manager = manager;
            CacheAnchors();
            // The handler ignores its arguments and recomputes visibility from IsSelected, so it
            // can be called directly with null, as below, to set the initial state.
            UIData.Instance.SelectedElements.CollectionChanged += UpdateSelectionEffect;
            if (deleteButton) {
                deleteButton.onClick.AddListener(DeleteRoute);
            }
            UpdateSelectionEffect(this, null);
        }
        /// <summary>
        /// Removing a handler or listener that was never added does nothing, so this also works on
        /// a node that was never bound.
        /// </summary>
        public void Unbind() {
            UIData.Instance.SelectedElements.CollectionChanged -= UpdateSelectionEffect;
            if (deleteButton) {
                deleteButton.onClick.RemoveListener(DeleteRoute);
            }
            _target = null;
            _manager = null;
        }
        /// <summary>
        /// The anchors check their own positions before listeners hear of the move.
        /// </summary>
        public void NotifyRectTransformChanged() {
            if (_inputAnchor) { _inputAnchor.CheckPosition(); }
            if (_outputAnchor) { _outputAnchor.CheckPosition(); }
            RectTransformChanged?.Invoke(this, EventArgs.Empty);
        }
        public void OnInitializePotentialDrag(PointerEventData eventData) {
            eventData.useDragThreshold = true;
        }
        /// <summary>
        /// The dragger starts at the pointer's position in the parent's space. If this node is
        /// selected, every selected element joins the drag so the group moves together.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData) {
            if (!dragButtons.Contains(eventData.button)) { return; }
            var pos = UIHelper.ScreenPointToPointInParentSpace(RT, _canvas, eventData);
            _dragger = new UIElementDragger(pos);
            _dragger.Add(this);
            if (UIData.Instance.SelectedElements.Contains(Guid)) {
                _dragger.AddRange(UIData.Instance.GetSelection());
            }
        }
        public void OnDrag(PointerEventData eventData) {
            if (!dragButtons.Contains(eventData.button)) { return; }
            // A drag begun with a button not in the list never created a dragger, so later calls
            // stop here.
            if (_dragger == null) { return; }
            var pos = UIHelper.ScreenPointToPointInParentSpace(RT, _canvas, eventData);
            _dragger.Drag(pos);
        }
        public void OnEndDrag(PointerEventData eventData) {
            if (!dragButtons.Contains(eventData.button)) { return; }
            if (_dragger == null) { return; }
            // The undo entry covers the whole move, not each OnDrag step. Clearing _dragger
            // afterwards lets later clicks select again.
            _dragger.RecordUndo();
            _dragger = null;
            if (_manager) {
                _manager.RefreshRoutedNoodles();
            }
        }
        public void OnPointerClick(PointerEventData eventData) {
            // While a drag is active, clicks are ignored so they don't change the selection.
            if (_dragger != null) { return; }
            // Without Shift the click replaces the selection; with Shift it adds this node to it.
            if (!InputManager.IsShiftHeld) {
                UIData.Instance.ClearSelection();
            }
            UIData.Instance.SelectedElements.TryAdd(Guid);
        }
        public void OnPointerDown(PointerEventData eventData) {
            // Forwarding starts at the parent, because SendMessageUpwards also calls the sender's
            // own method and would otherwise call this one again.
            transform.parent.SendMessageUpwards(nameof(OnPointerDown), eventData);
        }
        /// <summary>
        /// Even empty, this handler takes scroll events over this node, so they don't reach
        /// handlers further up.
        /// </summary>
        public void OnScroll(PointerEventData eventData) { }
        /// <summary>
        /// Runs in both Awake and Bind. Each lookup only fills a reference that is still missing,
        /// so repeated calls keep what was found before.
        /// </summary>
        private void CacheAnchors() {
            var graphic = GetComponent<Graphic>();
            if (graphic) {
                // Makes the node's own graphic receive raycasts with no padding, so its pointer
                // and drag handlers get events.
                graphic.raycastTarget = true;
                graphic.raycastPadding = Vector4.zero;
            }
            if (!_inputAnchor) {
                var inputSocket = transform.Find("Inputs/Socket");
                if (inputSocket) {
                    _inputAnchor = inputSocket.GetComponent<PositionNotifier>();
                    DisableSocketInteraction(inputSocket);
                }
            }
            if (!_outputAnchor) {
                var outputSocket = transform.Find("Outputs/Socket");
                if (outputSocket) {
                    _outputAnchor = outputSocket.GetComponent<PositionNotifier>();
                    DisableSocketInteraction(outputSocket);
                }
            }
            if (!selectionEffect) {
                var effect = transform.Find("SelectionEffects");
                if (effect) { selectionEffect = effect.gameObject; }
            }
        }
        private void UpdateSelectionEffect(object sender, NotifyCollectionChangedEventArgs e) {
            if (selectionEffect) {
                selectionEffect.SetActive(IsSelected);
            }
            if (deleteButton) { deleteButton.gameObject.SetActive(IsSelected); }
        }
        private void DeleteRoute() {
            // Does nothing unless bound. The manager deletes the entire route this reroute belongs
            // to, not just this point.
            if (_target == null || _manager == null) { return; }
            _manager.DeleteRouteContainingReroute(_target.Guid);
        }
        private static void DisableSocketInteraction(Transform socketTransform) {
            var socket = socketTransform.GetComponent<Socket>();
            if (socket) {
                socket.enabled = false;
            }
        }
    }
}
