/*
 * Connects a sub-graph node in the node-graph editor to its SubGraph asset, keeping the name
 * field, selection highlight and error marker in step with the model. Bind subscribes to the
 * asset, the shared selection set and the delete key; Unbind undoes each subscription, and both
 * Bind and OnDestroy call it, so binding twice never stacks handlers. Clicks edit the shared
 * selection, drags move this element or the whole selection through a UIElementDragger that lives
 * only between OnBeginDrag and OnEndDrag, and deletion removes the sub-graph's behaviors and the
 * asset inside one undo group.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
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
    [RequireComponent(typeof(CanvasGroup))]
    public class SubGraphElement : MonoBehaviour, IBind<SubGraph>, IUIElement, IInitializePotentialDragHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, IPointerUpHandler, IPointerDownHandler,
        IScrollHandler, IMatchable, IInteractable, ISelectable
    {
        /// <summary>
        /// Only pointer buttons in this list start, continue or end a drag; by default that is the
        /// left button alone.
        /// </summary>
        [SerializeField] private List<PointerEventData.InputButton> dragButtons =
            new List<PointerEventData.InputButton> {PointerEventData.InputButton.Left};

        [field: NonSerialized]
        public SubGraph Target { get; private set; }
        public Guid Guid => Target?.Guid ?? Guid.Empty;
        public RectTransform RT => transform as RectTransform;

        /// <summary>
        /// A drag is in progress exactly while a dragger exists, from OnBeginDrag until OnEndDrag
        /// sets it back to null.
        /// </summary>
        private bool IsDragging => dragger != null;
        public bool IsSelected => Target != null && UIData.Instance.SelectedElements.Contains(Guid);

        public float test { get; set; }

        public bool IsInteractable
        {
            get
            {
                // The CanvasGroup is fetched lazily because this property can be read or set
                // before Awake has run.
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
                // Besides blocking input, turning interaction off dims the element: alpha goes to
                // nonMatchingAlpha, 0.2 by default, and back to 1 when it is turned on again.
                canvasGroup.alpha = value ? 1 : nonMatchingAlpha;
            }
        }

        [SerializeField] private TMP_InputField inputField;
        [SerializeField] private Button openButton;
        [SerializeField] private InputActionReference shiftKey;
        [SerializeField] private InputActionReference deleteKey;
        [SerializeField] private Image selectionEffect;
        [SerializeField] private SubGraphErrorEffect errorEffect;
        [SerializeField] private Button deleteButton;
        [SerializeField] private float nonMatchingAlpha = 0.2f;

        private UIElementDragger dragger;
        private Canvas canvas;
        private CanvasGroup canvasGroup;

        public event Action<SubGraphElement> Opened;

        private void Awake()
        {
            canvas = GetComponentInParent<Canvas>();
            canvasGroup = GetComponent<CanvasGroup>();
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

        private void OnDestroy()
        {
            if (openButton)
            {
                openButton.onClick.RemoveListener(Open);
            }

            Unbind();
        }

        public void Bind(SubGraph target)
        {
            // Clearing any earlier binding first keeps handlers from being added twice; a null
            // target therefore leaves the element fully unbound.
            Unbind();
            if (target == null)
            {
                return;
            }

            Target = target;
            target.PropertyChanged += UpdateNameUI;
            if (errorEffect)
            {
                errorEffect.Init(target);
            }

            UIData.Instance.SelectedElements.CollectionChanged += UpdateSelectionEffect;
            // Sync the highlight right away, because the collection event only fires on later
            // changes.
            UpdateSelectionEffect(this, null);
            if (deleteButton)
            {
                deleteButton.onClick.AddListener(Delete);
            }

            if (deleteKey)
            {
                deleteKey.action.performed += Delete;
            }

            if (inputField)
            {
                // The text is written before the change listener is attached, so loading the name
                // does not write it back into the asset.
                inputField.text = target.Name;
                inputField.onValueChanged.AddListener(SetName);
            }
        }

        public void Unbind()
        {
            // Runs before Target is cleared, while the element still reports the bound Guid.
            UIData.Instance.Positions.SavePosition(this);
            if (Target != null)
            {
                Target.PropertyChanged -= UpdateNameUI;
            }

            if (errorEffect)
            {
                errorEffect.Unbind();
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
        }

        private void SetName(string value)
        {
            if (Target != null)
            {
                Target.Name = value;
            }
        }

        private void UpdateNameUI(object sender, PropertyChangedEventArgs e)
        {
            // Only renames are mirrored into the input field; every other property change is
            // ignored.
            if (e.PropertyName != "Name")
            {
                return;
            }

            if (Target == null)
            {
                return;
            }

            inputField.text = Target.Name;
        }

        private void UpdateSelectionEffect(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!selectionEffect)
            {
                return;
            }

            // The delete button is shown only together with the selection highlight, so it is
            // offered only on selected elements.
            var show = IsSelected;
            selectionEffect.gameObject.SetActive(show);
            deleteButton.gameObject.SetActive(show);
        }

        private void Delete(InputAction.CallbackContext context)
        {
            // The key is ignored while play-mode restoration is pending, on any phase except
            // performed, and when this element is not selected.
            if (StateData.Instance.PlayModeRestorationPending)
            {
                return;
            }

            if (!context.performed) return;
            if (!IsSelected) return;
            // Any UI object focused by the event system, such as an input field being typed in,
            // suppresses key deletion.
            if (EventSystem.current.currentSelectedGameObject) return;
            Delete();
        }

        private void Delete()
        {
            // Everything queued below is grouped so that one undo step restores the whole
            // sub-graph.
            UndoManager.StartGroup("Delete SubGraph");

            // The loop runs backwards so that RemoveAt on an empty entry does not shift the
            // indices still to be visited; each entry has its own try block so one failing
            // behavior does not stop the rest.
            for (int i = Target.Behaviors.Count - 1; i >= 0; i--)
            {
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
                catch (Exception ex)
                {
                    LogUtility.LogException(ex);
                }
            }

            try
            {
                BuilderUIUtility.QueueDestroy(Target);
            }
            catch (Exception ex)
            {
                LogUtility.LogException(ex);
            }

            // The Guid is read after the destroy calls and passed on so listeners can drop their
            // data for this asset.
            var guid = Guid;
            UIData.Instance.NotifyDeletedAsset(guid);
            UndoManager.SubmitGroup();
        }


        #region Input Events

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            // With the threshold on, a small pointer movement during a click does not begin a
            // drag.
            eventData.useDragThreshold = true;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button))
            {
                return;
            }

            var positionInParentSpace = UIHelper.ScreenPointToPointInParentSpace(RT, canvas, eventData);
            dragger = new UIElementDragger(positionInParentSpace);
            dragger.Add(this);
            // Dragging a selected element moves the whole selection with it; dragging an
            // unselected one moves only this element.
            if (UIData.Instance.SelectedElements.Contains(Guid))
            {
                dragger.AddRange(UIData.Instance.GetSelection());
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button))
            {
                return;
            }

            var positionInParentSpace = UIHelper.ScreenPointToPointInParentSpace(RT, canvas, eventData);
            dragger.Drag(positionInParentSpace);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragButtons.Contains(eventData.button))
            {
                return;
            }

            // Records the moves as an undo step, then clears the dragger so IsDragging reads false
            // again.
            dragger.RecordUndo();
            dragger = null;
        }


        public void OnPointerClick(PointerEventData eventData)
        {
            // A click that arrives while a drag is still in progress does not change the
            // selection.
            if (IsDragging)
            {
                return;
            }

            // Without shift, clicking replaces the selection, clearing sparks and behaviors as
            // well; with shift held, this element is added to the current selection.
            if (!shiftKey || !shiftKey.action.IsPressed())
            {
                UIData.Instance.SelectedElements.Clear();
                AssetCache.Instance.SelectedSparks.Clear();
                AssetCache.Instance.SelectedBehaviors.Clear();
            }

            UIData.Instance.SelectedElements.Add(Guid);
        }

        /// <summary>
        /// Empty handlers for pointer up, pointer down and scroll; the click handler goes by the
        /// shown code only through this element's interfaces.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
        }

        public void OnPointerDown(PointerEventData eventData)
        {
        }

        public void OnScroll(PointerEventData eventData)
        {
        }

        /// <summary>
        /// Supplies the bound sub-graph's keywords for matching, or no keywords when unbound.
        /// </summary>
        public IEnumerable<string> GetKeywords()
        {
            if (Target != null)
            {
                return Target.GetKeywords();
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Raised by the open button, which Awake wires up.
        /// </summary>
        private void Open()
        {
            Opened?.Invoke(this);
        }

        #endregion
    }
}
