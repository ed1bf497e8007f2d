/*
 * Drives one collapsible group in the entities panel. Initialize wires the header button and the
 * reorderable list once. Configure sets the title, count, interactivity and expanded state each
 * time the group is reused. ResetForPool clears the label and reopens the group. Header clicks
 * reach OnHeaderClicked only after Initialize has added the listener; each click flips the state
 * through SetExpanded and then reports the group to the owner's toggle callback.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Builder.Modalities.EntitiesPanel
{
    public class EntitiesPanelGroupInstance : MonoBehaviour
    {
        [SerializeField] private Button _buttonHeader;
        [SerializeField] private TMPro.TMP_Text _labelTitle;
        [SerializeField] private Image _imageArrowRight;
        [SerializeField] private Image _imageArrowDown;
        [SerializeField] private RectTransform _rectContentRoot;
        [SerializeField] private ReorderableList _reorderableListContent;

        private Action<EntitiesPanelGroupInstance> _toggleCallback;
        /// <summary>
        /// Guards against adding listeners twice when a pooled group is initialized again; a later
        /// call with different callbacks is ignored.
        /// </summary>
        private bool _isInitialized;

        public string GroupLabel { get; private set; }
        public bool IsExpanded { get; private set; }
        public RectTransform ContentRoot => _rectContentRoot;

        public void Initialize(RectTransform draggableArea, Action<EntitiesPanelGroupInstance> onToggle,
            UnityAction<ReorderableList.ReorderableListEventStruct> onReorder)
        {
            if (_isInitialized)
                return;

            _toggleCallback = onToggle;
            // Dragging starts off, and Configure sets it off again on every reuse.
            _reorderableListContent.IsDraggable = false;
            SetupUI(draggableArea, onReorder);
            _isInitialized = true;
        }

        public void Configure(string groupLabel, int count, bool isExpanded, bool canReorder)
        {
            GroupLabel = groupLabel;
            // For example, the label "Props" with count 3 shows "Props (3)".
            _labelTitle.text = $"{groupLabel} ({count})";
            // With canReorder false, both the header button and the list component are disabled,
            // so the user can't collapse or expand the group either.
            _buttonHeader.interactable = canReorder;
            _reorderableListContent.enabled = canReorder;
            _reorderableListContent.IsDraggable = false;
            SetExpanded(isExpanded);
        }

        public void ResetForPool()
        {
            GroupLabel = string.Empty;
            // A pooled group starts expanded, with its content root active, until Configure sets
            // its real state.
            SetExpanded(true);
        }

        private void SetupUI(RectTransform draggableArea, UnityAction<ReorderableList.ReorderableListEventStruct> onReorder)
        {
            // The header is the explicit expand/collapse click target. Child rows and scroll dragging stay on the existing list pipeline.
            _buttonHeader.onClick.AddListener(OnHeaderClicked);
            EnsureBodyGraphic();

            _reorderableListContent.DraggableArea = draggableArea;
            _reorderableListContent.OnElementDropped.AddListener(onReorder);
        }

        private void EnsureBodyGraphic()
        {
            // An existing Graphic on the content root is reused; an Image is added only when none
            // is present.
            Graphic bodyGraphic = _rectContentRoot.GetComponent<Graphic>();
            if (bodyGraphic == null)
            {
                // CanvasGroup alone cannot hit-test Unity UI. This transparent
                // full-area graphic receives body clicks like the row overrides.
                Image bodyImage = _rectContentRoot.gameObject.AddComponent<Image>();
                // Alpha 0 keeps the image invisible, while raycastTarget below still lets it be
                // hit-tested.
                bodyImage.color = new Color(1f, 1f, 1f, 0f);
                bodyGraphic = bodyImage;
            }

            bodyGraphic.raycastTarget = true;
        }

        private void OnHeaderClicked()
        {
            // The state flips before the callback so the callback reads the new IsExpanded value.
            SetExpanded(!IsExpanded);
            _toggleCallback?.Invoke(this);
        }

        private void SetExpanded(bool isExpanded)
        {
            IsExpanded = isExpanded;
            _imageArrowRight.gameObject.SetActive(!isExpanded);
            _imageArrowDown.gameObject.SetActive(isExpanded);
            // Deactivating the content root hides its rows and removes them from hit-testing
            // together.
            _rectContentRoot.gameObject.SetActive(isExpanded);
        }
    }
}
