/*
 * Draws one bindable asset as a draggable node-graph box, with one socket per connection, a
 * settings area and a deferred layout pass. Bind calls Init once, creates sockets through
 * socketCreator, runs the subclass's InnerBind, then lays out, snaps to the grid and registers the
 * node in UIData's live elements. Child layouts, connection changes and PerformLayout only mark
 * the node dirty. LateUpdate then runs NodeLayout at most once per frame and raises
 * RectTransformChanged. Drag and click handlers move the node, or the whole selection, and update
 * the selection.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Builder.UI.BindableAssets;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.Layout;
using ValdeDor.Common.Utilities.UI.ParamControls;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Builder.UI.NodeGraph
{
    [RequireComponent(typeof(CanvasGroup))]
    public abstract class Node : UIBehaviour, IBind<IAsset>, INotifyRectTransformChanged, IRectTransform, IUIElement, IGuid, ILayout, IMatchable, IInteractable,
        IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, IPointerDownHandler, IScrollHandler
    {
        [SerializeField] private NodeLayout nodeLayout;
        /// <summary>
        /// Alpha used while the node is not interactable, so nodes that fail a match appear faded.
        /// </summary>
        [SerializeField] private float nonMatchingAlpha = 0.2f;
		/// <summary>
		/// Only these mouse buttons start, continue or end a node drag; other buttons pass through
		/// the drag handlers with no effect.
		/// </summary>
		[SerializeField] private List<PointerEventData.InputButton> dragButtons = new List<PointerEventData.InputButton>() { PointerEventData.InputButton.Left };

		protected ListBinder<IConnection, Socket> connectionBinders;
        protected ParamListBinder settingsBinder;
        /// <summary>
        /// Set by NodeGraphAssetCreator when the node is instantiated; it must be set before Bind,
        /// because the socket factory built in Init calls it.
        /// </summary>
        public IGetReleaseComponent<Socket> socketCreator;
        protected abstract void InnerBind();
        private Canvas canvas;
        private CanvasGroup canvasGroup;
        private UIElementDragger nodeDragger;

        /// <summary>
        /// Coalesces layout requests: any number of DirtyLayout calls in one frame cost a single
        /// NodeLayout pass in LateUpdate.
        /// </summary>
        bool isLayoutDirty;
        public event EventHandler LayoutPerformed;
        private bool isDragging;

        private bool isInitialized;
        public IAsset Target { get; private set; }
        public bool IsInteractable
        {
            get => canvasGroup.interactable;
            set
            {
                canvasGroup.interactable = value;
                // Full alpha when interactable, otherwise nonMatchingAlpha (0.2 by default).
                canvasGroup.alpha = value ? 1 : nonMatchingAlpha;
            }
        }
        public RectTransform RT => transform as RectTransform;

        /// <summary>
        /// Guid.Empty while unbound, so Unbind must read it before Target is cleared.
        /// </summary>
        public Guid Guid => Target?.Guid ?? Guid.Empty;

        public event EventHandler RectTransformChanged;

        /// <summary>
        /// Runs lazily from the first Bind; the flag makes later binds reuse the same binders
        /// rather than rebuild them.
        /// </summary>
        protected virtual void Init()
        {
            if (isInitialized) return;

            canvas = GetComponentInParent<Canvas>();
            canvasGroup = GetComponent<CanvasGroup>();
            Check.Dependency(this, nodeLayout);
            // Each connection gets a socket parented under the inputs or outputs strip according
            // to IsInput; removed sockets are unbound before they go back to the creator.
            connectionBinders = ListBinder.Create<IConnection, Socket>(
                connection => socketCreator.Get(connection.IsInput ? nodeLayout.inputsParent : nodeLayout.outputsParent),
                binder =>
                {
                    binder.Unbind();
                    socketCreator.Release(binder);
                });

            settingsBinder = new ParamListBinder(nodeLayout.contentsParent);
            isInitialized = true;
        }

        /// <summary>
        /// Layout is deferred to LateUpdate so it runs after the frame's binding and child-layout
        /// changes have settled.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (isLayoutDirty)
            {
                nodeLayout.PerformLayout();
                RectTransformChanged?.Invoke(this, EventArgs.Empty);
                isLayoutDirty = false;
            }
        }

        public void Bind(IAsset target)
        {
            Check.NotNull(target);
            Check.Null(Target);
            if (target == null) return;
            Init();
            Target = target;

            if (Target is IConnectable connectable)
            {
                connectionBinders.Bind(connectable.Connections);
                connectionBinders.Modified += DirtyLayout;
            }

            InnerBind();

            // Inactive children are included, so layouts hidden at bind time still dirty the node
            // later.
            var layouts = GetComponentsInChildren<ILayout>(true);
            foreach (var layout in layouts)
            {
                // NodeLayout is skipped because it raises LayoutPerformed from inside the
                // LateUpdate pass, which would re-dirty the node every frame.
                if (layout is NodeLayout) continue;
                layout.LayoutPerformed += DirtyLayout;
            }

            // Lays out immediately rather than waiting for LateUpdate, so the node has its final
            // size before it is snapped to the grid.
            nodeLayout.PerformLayout();

            UIData.Instance.Grid.TrySnapElement(this); //Snap the element to the grid.
            UIData.Instance.LiveElements[Guid] = this;
        }

        public void Unbind()
        {
            Check.NotNull(Target);
            InnerUnbind();
            // Must run while Target is still set, because Guid is derived from Target.
            UIData.Instance.LiveElements.Remove(Guid);
            Target = null;
        }

        protected virtual void InnerUnbind()
        {
            var layouts = GetComponentsInChildren<ILayout>();
            foreach (var layout in layouts)
            {
                layout.LayoutPerformed -= DirtyLayout;
            }

            connectionBinders.Modified -= DirtyLayout;
            connectionBinders.Unbind();
        }

        public virtual IEnumerable<string> GetKeywords()
        {
            // The asset label comes first, followed by every keyword from matchables found
            // recursively in the settings binder.
            yield return Target.Label;
            foreach (var matchable in IMatchableUtility.GetMatchablesRecursive(settingsBinder))
                foreach (var keyword in matchable.GetKeywords())
                    yield return keyword;
        }

        protected void DirtyLayout(object sender, EventArgs e) => isLayoutDirty = true;

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            // Enforces the drag threshold, so a small pointer movement still counts as a click
            // rather than a drag.
            eventData.useDragThreshold = true;
        }

        //Begin dragging the node
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button)) return;

            isDragging = true;
            Vector2 localPoint = UIHelper.ScreenPointToPointInParentSpace(RT, canvas, eventData);

            nodeDragger = new UIElementDragger(localPoint);
            nodeDragger.Add(this);
            // Dragging a selected node moves the whole current selection with it; dragging an
            // unselected node moves only that node.
            if (UIManager.IsSelected(Target))
                nodeDragger.AddRange(UIData.Instance.GetSelection());
        }

        //Dragging the node around
        public void OnDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button)) return;

            Vector2 localPoint = UIHelper.ScreenPointToPointInParentSpace(RT, canvas, eventData);
            nodeDragger.Drag(localPoint);
        }

        //Drop the node
        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button)) return;

	        isDragging = false;
            // One undo step covers the whole drag, recorded only when it ends.
            nodeDragger.RecordUndo();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // A click that arrives while a drag is in progress leaves the selection unchanged.
            if (!isDragging)
            {
                //If shift is held, add to the selection
                if (InputManager.IsShiftHeld)
                {
                    //If we already have a selection, just add this node to the current selection
                    UIManager.SelectAdditive(Target);
                }
                else
                {
                    //If we don't already have a selection, make a new selection with just this node
                    UIManager.SelectSolo(Target);
                }
            }
        }

        public void OnScroll(PointerEventData eventData)
        {
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Re-sends the press to the parent chain, so ancestors with an OnPointerDown method
            // still see a press that this node's handler would otherwise consume.
            transform.parent.SendMessageUpwards("OnPointerDown", eventData);
        }

        public void NotifyRectTransformChanged() => RectTransformChanged?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// Only marks the layout dirty; the actual pass happens in the next LateUpdate.
        /// </summary>
        public void PerformLayout() => DirtyLayout(this, EventArgs.Empty);
    }
}
