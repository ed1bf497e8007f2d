/*
 * Receives pointer drag, drop and scroll events on its GameObject and forwards each one to the
 * callbacks set through Setup; callbacks left null are skipped. The _isDragging flag is set only
 * when OnBeginDrag accepts a drag, and it gates OnDrag and OnEndDrag. A drag refused at its start
 * therefore produces no move or end callbacks. Because this component implements these handlers,
 * the event system delivers these events here and does not bubble them to parent handlers.
 */
using System;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ValdeDor.Common.Framework.Windowing.Utilities.Unity
{
    public class ConsumesMouseEvents : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IDropHandler, IScrollHandler
    {
        private Action<PointerEventData> onDrop;
        private Action<PointerEventData> onDrag;
        private Action<PointerEventData> onDragStart;
        private Action<PointerEventData> onDragEnd;
        private Action<PointerEventData> onScroll;
        private bool _isDragging;

        /// <summary>
        /// Replaces all five callbacks at once, so a later call that passes fewer arguments clears
        /// the others.
        /// </summary>
        public void Setup(Action<PointerEventData> onDrop = null, Action<PointerEventData> onDrag = null,
            Action<PointerEventData> onDragStart = null, Action<PointerEventData> onDragEnd = null,
            Action<PointerEventData> onScroll = null)
        {
            this.onDrop = onDrop;
            this.onDrag = onDrag;
            this.onDragStart = onDragStart;
            this.onDragEnd = onDragEnd;
            this.onScroll = onScroll;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_isDragging)
            {
                return;
            }

            onDrag?.Invoke(eventData);
        }

        /// <summary>
        /// Drop and scroll are not gated by the drag flag, so they fire even when no drag started
        /// on this object.
        /// </summary>
        public void OnDrop(PointerEventData eventData)
        {
            onDrop?.Invoke(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!_isDragging)
            {
                return;
            }

            _isDragging = false;
            onDragEnd?.Invoke(eventData);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // A Toggle on the same object that is off refuses the drag, and the flag stays false.
            if (gameObject.TryGetComponent(out Toggle toggle) && !toggle.isOn)
            {
                return;
            }

            _isDragging = true;
            onDragStart?.Invoke(eventData);
        }

        public void OnScroll(PointerEventData eventData)
        {
            onScroll?.Invoke(eventData);
        }
    }
}
