/*
 * Draws a selection box while a configured pointer button drags over this element, and on every
 * drag event sends an enlarged copy of the box to the shared UIData selection. Both drag corners
 * are kept in the local space of content. Shift held during the drag is passed along with the box.
 */
using System.Collections.Generic;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Builder.UI.NodeGraph
{
    [RequireComponent(typeof(RectTransform))]
    public class BoxSelect : MonoBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Only drags made with one of these buttons are handled; begin, drag and end all ignore
        /// any other button.
        /// </summary>
        [SerializeField]
        private List<PointerEventData.InputButton> boxSelectButtons = new() { PointerEventData.InputButton.Left };
        [SerializeField]
        private Transform content = null;
        [SerializeField]
        private RectTransform boxSelectVisual = null;
        /// <summary>
        /// Added only to the selection size, not to the drawn box. For example, a 100x40 drag with
        /// the default 50x50 bonus selects 150x90 around the same centre.
        /// </summary>
        [SerializeField]
        private Vector2 bonusSize = Vector2.one * 50;
        private Vector2 dragStart;
        
        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            eventData.useDragThreshold = true;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!boxSelectButtons.Contains(eventData.button))
                return;

            dragStart = content.InverseTransformPoint(eventData.position);
            boxSelectVisual.gameObject.SetActive(true);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!boxSelectButtons.Contains(eventData.button))
                return;
            
            Vector2 localCursor = content.InverseTransformPoint(eventData.position);
            // Min and Max order the corners, so dragging up or left still gives a positive size.
            // For example, start (100,50) and cursor (40,80) give v0 (40,50), v1 (100,80) and size
            // (60,30).
            Vector2 v0 = UnityEngine.Vector2.Min(dragStart, localCursor);
            Vector2 v1 = UnityEngine.Vector2.Max(dragStart, localCursor);

            Vector2 size = v1 - v0;
            Vector2 center = v0 + (size * 0.5f);

            Rect relativeSelect = new Rect(v0, v1 - v0);

            boxSelectVisual.SetParentSpaceRect(relativeSelect);
            
            Common.Utilities.Rectangle actualSelect = Common.Utilities.Rectangle.CenterSize(center, size + bonusSize);
            // Runs on every drag event, so the selection follows the cursor while the drag is in
            // progress.
            Singleton<UIData>.Instance.BoxSelect(actualSelect, InputManager.IsShiftHeld);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!boxSelectButtons.Contains(eventData.button))
                return;
            
            boxSelectVisual.gameObject.SetActive(false);
        }
    }
}
