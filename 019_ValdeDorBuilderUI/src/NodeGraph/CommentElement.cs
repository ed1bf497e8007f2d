/*
 * Shows one Comment as an editable text box in the node graph and keeps the two in step. Typing
 * writes through to the comment, and a throttled poll copies the comment's value back without
 * raising change events. Bind hooks up the text field, the shared selection set, the delete button
 * and the delete key, and Unbind removes those same hooks, so each Bind needs a matching Unbind
 * before the element goes away. Clicking edits the shared selection. Dragging hands this element,
 * plus the rest of the selection when this element is selected, to a dragger that records one undo
 * step when the drag ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.Binding;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ValdeDor.Builder.UI.NodeGraph
{
    /// <summary>
    /// The visualization of a comment in the node graph.
    /// </summary>
    public class CommentElement : UIBehaviour,
        IBind<Comment>,
        IInitializePotentialDragHandler,
        IUIElement,
        IBeginDragHandler,
        IDragHandler,
        IEndDragHandler,
        IPointerClickHandler,
        IPointerUpHandler,
        IPointerDownHandler,
        IScrollHandler,
        IPoll,
        ISelectable
    {
        [SerializeField] private TMP_InputField input;
        [SerializeField] private InputActionReference shiftKey;
        [SerializeField] private InputActionReference deleteKey;
        [SerializeField] private GameObject selectionEffect;
        [SerializeField] private Button deleteButton;

        private UIElementDragger dragger;
        private Canvas canvas;

        /// <summary>
        /// Non-null only between a begin-drag and an end-drag from an allowed button, so a click
        /// that arrives mid-drag leaves the selection alone.
        /// </summary>
        private bool IsDragging => dragger != null;

        [field: NonSerialized]
        public Comment Target { get; private set; }

        public Guid Guid
        {
            // Returns Guid.Empty while no comment is bound.
            get
            {
                if (Target == null)
                {
                    return Guid.Empty;
                }

                return Target.Guid;
            }
        }

        public RectTransform RT => transform as RectTransform;

        /// <summary>
        /// An unbound element never counts as selected; otherwise it counts as selected when its
        /// Guid is in the shared selection set.
        /// </summary>
        public bool IsSelected => Target != null && Singleton<UIData>.Instance.SelectedElements.Contains(Guid);

        /// <summary>
        /// Only pointer buttons in this list start, continue or end a drag; by default that is just
        /// the left button.
        /// </summary>
        [SerializeField] private List<PointerEventData.InputButton> dragButtons = new()
        {
            PointerEventData.InputButton.Left,
        };

        /// <summary>
        /// Throttles Poll: LateUpdate calls it only on frames where TryTick reports that the timer
        /// has elapsed.
        /// </summary>
        [SerializeField] private TickTimer pollTick = new(10);

        protected override void Awake()
        {
            base.Awake();

            // Without a text field the element cannot work, so it hides itself and skips the
            // canvas lookup and key setup.
            if (!input)
            {
                gameObject.SetActive(false);
                return;
            }

            // Used to convert drag screen points into the parent's local space.
            canvas = GetComponentInParent<Canvas>();

            if (shiftKey)
            {
                // The actions must be enabled before they report IsPressed or raise performed.
                shiftKey.action.Enable();
            }

            if (deleteKey)
            {
                deleteKey.action.Enable();
            }
        }

        private void LateUpdate()
        {
            if (!pollTick.TryTick(Time.deltaTime))
            {
                return;
            }

            Poll();
        }

        public void Bind(Comment target)
        {
            // Clearing any earlier binding first keeps handlers from being added twice when an
            // element is rebound; Bind(null) therefore just leaves the element unbound.
            Unbind();
            if (target == null)
            {
                return;
            }

            Target = target;

            // Setting the text without notify keeps SaveComment from writing the same value
            // straight back into the comment.
            input.SetTextWithoutNotify(target.Value);
            input.onValueChanged.AddListener(SaveComment);

            Singleton<UIData>.Instance.SelectedElements.CollectionChanged += UpdateSelectionEffect;
            if (deleteButton)
            {
                deleteButton.onClick.AddListener(DeleteComment);
            }

            if (deleteKey)
            {
                // Every bound comment element receives this shared key event, and
                // DeleteComment(context) filters it so only selected elements act on it.
                deleteKey.action.performed += DeleteComment;
            }
        }
        
        public void Unbind()
        {
            // Uses Unity's null check, so Unbind still works after the text field has been
            // destroyed.
            if (input)
            {
                input.onValueChanged.RemoveListener(SaveComment);
            }

            Singleton<UIData>.Instance.SelectedElements.CollectionChanged -= UpdateSelectionEffect;
            if (deleteButton)
            {
                deleteButton.onClick.RemoveListener(DeleteComment);
            }

            if (deleteKey)
            {
                deleteKey.action.performed -= DeleteComment;
            }

            Target = null;
        }

        private void SaveComment(string text)
        {
            // Target is always set while this listener is attached, because Bind adds the listener
            // after assigning Target and Unbind removes it before clearing Target.
            Target.Value = text;
        }

        private void UpdateSelectionEffect(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!selectionEffect)
            {
                return;
            }

            // Runs on every change to the selection set, including changes that do not involve
            // this element.
            selectionEffect.SetActive(IsSelected);
        }

        private void DeleteComment(InputAction.CallbackContext context)
        {
            // The delete key is ignored while a play-mode restore is pending.
            if(Singleton<StateData>.Instance.PlayModeRestorationPending)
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

            // Don't delete the comment if we're interacting with an input
            GameObject selected = EventSystem.current.currentSelectedGameObject;
            // A focused control inside any comment still allows deletion unless it is a text field,
            // but focus on another control means the key is for that control.
            Selectable selectable = selected ? selected.GetComponentInParent<Selectable>() : null;
            // For example, focus on a comment's own TMP_InputField returns here, while focus on a
            // Button inside a comment element falls through and deletes.
            if (selectable && (selectable is TMP_InputField || !selectable.GetComponentInParent<CommentElement>()))
            {
                return;
            }

            DeleteComment();
        }

        private void DeleteComment()
        {
            // The command runs immediately through Do and is then recorded, so undo can reverse
            // the deletion.
            CommentDestroyCommand command = new(Target);
            command.Do();
            UndoManager.RecordChange("Destroy Comment", command);
        }

        public void Poll()
        {
            // Overwrites the field from the model without raising onValueChanged; while unbound,
            // this sets the text to null.
            input.SetTextWithoutNotify(Target?.Value);
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            // The pointer must move past the event system's drag threshold before a drag begins,
            // so short presses stay clicks.
            eventData.useDragThreshold = true;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button))
            {
                return;
            }

            // The pointer is converted into the local space of the element's parent, the same
            // space OnDrag passes to the dragger.
            Vector2 pointInPositionParent = UIHelper.ScreenPointToPointInParentSpace(RT, canvas, eventData);
            dragger = new UIElementDragger(pointInPositionParent);
            dragger.Add(this);
            // When this element is selected, the whole selection moves with it; otherwise only
            // this element moves.
            if (Singleton<UIData>.Instance.SelectedElements.Contains(Guid))
            {
                dragger.AddRange(Singleton<UIData>.Instance.GetSelection());
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button))
            {
                return;
            }
            Vector2 pointInPositionParent = UIHelper.ScreenPointToPointInParentSpace(RT, canvas, eventData);
            // Relies on OnBeginDrag having created the dragger for the same allowed button.
            dragger.Drag(pointInPositionParent);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button))
            {
                return;
            }

            // One undo entry covers the whole drag, and clearing the dragger ends IsDragging.
            dragger.RecordUndo();
            dragger = null;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (IsDragging)
            {
                return;
            }

            // With no shift action assigned, or with shift up, a click replaces the selection of
            // elements, sparks and behaviors; with shift held, the element is added instead. For
            // example, with A selected, shift-clicking B selects A and B, while a plain click on B
            // leaves only B.
            if (!shiftKey || !shiftKey.action.IsPressed())
            {
                Singleton<UIData>.Instance.SelectedElements.Clear();
                Singleton<AssetCache>.Instance.SelectedSparks.Clear();
                Singleton<AssetCache>.Instance.SelectedBehaviors.Clear();
            }

            Singleton<UIData>.Instance.SelectedElements.Add(Guid);
        }

        /// <summary>
        /// Implementing these handlers, even empty, makes this object the receiver of the events,
        /// so Unity's event system does not pass them up to a parent's handler.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
        }

        public void OnPointerDown(PointerEventData eventData)
        {
        }

        /// <summary>
        /// An empty scroll handler stops scroll input over a comment from reaching the parent's
        /// scroll handler.
        /// </summary>
        public void OnScroll(PointerEventData eventData)
        {
        }
    }
}
