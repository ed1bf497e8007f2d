// Stand-in for Unity UI Extensions' ReorderableList (UnityEngine.UI.Extensions): a list whose content
// children can be dragged to a new place. Each child gets a ReorderableListElement; a drag moves it by
// whole rows (the drag distance over the row's height, or width in a horizontal layout), then the list
// raises its events. A handler can Cancel the drop, which puts the element back.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI.Extensions
{
    public class ReorderableList : MonoBehaviour
    {
        [Serializable]
        public struct ReorderableListEventStruct
        {
            public GameObject DroppedObject;
            public int FromIndex;
            public ReorderableList FromList;
            public GameObject SourceObject;
            public int ToIndex;
            public ReorderableList ToList;

            /// <summary>Rejects the drop: the element goes back where it came from.</summary>
            public void Cancel()
            {
                ReorderableListElement element = SourceObject != null ? SourceObject.GetComponent<ReorderableListElement>() : null;
                if (element != null) element.IsValid = false;
            }
        }

        [Serializable]
        public class ReorderableListHandler : UnityEvent<ReorderableListEventStruct>
        {
        }

        public LayoutGroup ContentLayout;

        public RectTransform DraggableArea;

        public bool IsDraggable = true;

        /// <summary>The most items the list takes (items dropped in from other lists count); 0 means no limit.</summary>
        public int maxItems;

        public ReorderableListHandler OnElementDropped = new ReorderableListHandler();
        public ReorderableListHandler OnElementGrabbed = new ReorderableListHandler();
        public ReorderableListHandler OnElementAdded = new ReorderableListHandler();

        /// <summary>The transform whose children are the list's items.</summary>
        public Transform Content => ContentLayout != null ? ContentLayout.transform : transform;

        protected virtual void Update()
        {
            // New children become draggable items, as they appear.
            foreach (Transform child in Content)
                if (child.GetComponent<ReorderableListElement>() == null)
                    child.gameObject.AddComponent<ReorderableListElement>();
        }
    }

    /// <summary>One draggable item of a <see cref="ReorderableList"/>.</summary>
    public class ReorderableListElement : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        internal bool IsValid = true;

        private ReorderableList _list;
        private bool _dragging;
        private int _fromIndex;
        private Vector2 _moved;

        public void OnBeginDrag(PointerEventData eventData)
        {
            _list = transform.parent != null ? FindList(transform.parent) : null;
            _dragging = _list != null && _list.isActiveAndEnabled && _list.IsDraggable;
            if (!_dragging) return;
            IsValid = true;
            _fromIndex = transform.GetSiblingIndex();
            _moved = Vector2.zero;
            _list.OnElementGrabbed.Invoke(Event(_fromIndex));
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_dragging) _moved += eventData.delta;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!_dragging) return;
            _dragging = false;

            int toIndex = Mathf.Clamp(_fromIndex + RowsMoved(), 0, transform.parent.childCount - 1);
            transform.SetSiblingIndex(toIndex);
            ReorderableList.ReorderableListEventStruct args = Event(toIndex);
            // A drop back onto its own slot is reported as an add.
            if (toIndex == _fromIndex)
                _list.OnElementAdded.Invoke(args);
            else
                _list.OnElementDropped.Invoke(args);
            if (!IsValid)
                transform.SetSiblingIndex(_fromIndex);
            IsValid = true;
        }

        private ReorderableList.ReorderableListEventStruct Event(int toIndex) => new ReorderableList.ReorderableListEventStruct
        {
            DroppedObject = gameObject,
            SourceObject = gameObject,
            FromList = _list,
            FromIndex = _fromIndex,
            ToList = _list,
            ToIndex = toIndex
        };

        /// <summary>Whole rows moved: down (or right, in a horizontal layout) counts up.</summary>
        private int RowsMoved()
        {
            var rect = transform as RectTransform;
            bool horizontal = _list.ContentLayout is HorizontalLayoutGroup;
            float spacing = _list.ContentLayout is HorizontalOrVerticalLayoutGroup group ? group.spacing : 0f;
            Vector3 scale = transform.lossyScale;
            float row = rect == null ? 0f : horizontal
                ? (rect.rect.width + spacing) * scale.x
                : (rect.rect.height + spacing) * scale.y;
            if (row <= 0f) return 0;
            return horizontal ? Mathf.RoundToInt(_moved.x / row) : Mathf.RoundToInt(-_moved.y / row);
        }

        private static ReorderableList FindList(Transform content)
        {
            foreach (ReorderableList list in content.GetComponentsInParent<ReorderableList>())
                if (list.Content == content)
                    return list;
            return null;
        }
    }
}
