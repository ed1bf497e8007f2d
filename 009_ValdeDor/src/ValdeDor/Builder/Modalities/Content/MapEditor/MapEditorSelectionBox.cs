/*
 * Draws a rectangle over the map editor window that either frames the selected entities or, while
 * the configured button drags across empty space, acts as a rubber-band selector. LateUpdate
 * refits the box to the selection's renderer bounds whenever no drag is active. OnBeginDrag starts
 * a drag only when the press hit neither the frame nor an entity. OnDrag then redraws the box in
 * screen space and rebuilds the selection from a world-space volume. The isDragging flag and the
 * stored pointer id bind the begin, drag and end callbacks to one pointer.
 */
using System.Linq;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using UIUnityEventSystem = UnityEngine.EventSystems.EventSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using Rectangle = ValdeDor.Common.Utilities.Rectangle;

namespace ValdeDor.Builder.Modalities.Content.MapEditor
{
    [RequireComponent(typeof(MapEditorWindow))]
    public class MapEditorSelectionBox : MonoBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Lower limit on each side of the frame drawn around a selection, in the box parent's rect
        /// units.
        /// </summary>
        private const float MIN_TRANSFORM_FRAME_SIZE = 40;

        [SerializeField] private float boxVisualSizeMultiplier = 1.1f;
        /// <summary>
        /// Scales the world-space selection volume on all three axes, so entities whose bounds
        /// touch the dragged edge still fit inside.
        /// </summary>
        [SerializeField] private float boxSelectionSizeMultiplier = 1.25f;

        [SerializeField] private RectTransform box;
        [SerializeField] private PointerEventData.InputButton inputButton;

        private MapEditorWindow mapEditorWindow;

        private bool isDragging;

        private Vector2 dragStart;
        private int _dragPointerId;

        private void Awake()
        {
            mapEditorWindow = GetComponent<MapEditorWindow>();
        }

        private void LateUpdate()
        {
            // While dragging, the box shows the rubber band, so the selection frame is not
            // refitted.
            if (isDragging) return;

            bool success = TransformHandleUtility.TryGetRendererBounds(
                SelectionUtility.GetSelectedSparks<Entity>(),
                out Bounds bounds);
            // Hides the frame whenever the bounds lookup for the selected entities fails.
            box.gameObject.SetActive(success);
            if (success) UpdateBox(bounds);
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button != inputButton)
                return;

            // With no drag threshold, OnBeginDrag fires on the first movement, so the band starts
            // right at the press point.
            eventData.useDragThreshold = false;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // The pointerDrag check makes this object the drag's target, and isDragging ignores a
            // second pointer.
            if (isDragging || eventData.button != inputButton || eventData.pointerDrag != gameObject)
                return;

            // If clicked into transform frame, don't consider this a drag.
            GameObject pressGameObject = eventData.pointerPressRaycast.gameObject;
            if (pressGameObject != null && pressGameObject.transform.IsChildOf(box))
                return;

            // If clicked onto entity, don't consider this a drag.
            if (mapEditorWindow.GetRaycastHit(eventData.pressPosition, out RaycastHit hit) && 
                hit.collider.GetComponentInParent<SparkRef>() != null)
                return;

            isDragging = true;
            _dragPointerId = eventData.pointerId;
            // The press position is stored, not the current one, so the corner stays where the
            // button went down.
            dragStart = eventData.pressPosition;

            // Without Shift a new drag replaces the selection; with Shift it adds to it.
            if (!InputManager.IsShiftHeld)
                AssetCache.Instance.SelectedSparks.Clear();
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!isDragging || eventData.button != inputButton || eventData.pointerId != _dragPointerId)
                return;

            box.gameObject.SetActive(true);
            
            // Ordering the two corners lets a drag toward any direction give a positive size.
            Vector2 dragMin = TransformHandleUtility.Min(dragStart, eventData.position);
            Vector2 dragMax = TransformHandleUtility.Max(dragStart, eventData.position);

            UpdateBox(dragMin, dragMax);

            Bounds selectionBounds = GetSelectionBounds(dragMin, dragMax);
            SelectEntitiesInBounds(selectionBounds);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!isDragging || eventData.button != inputButton || eventData.pointerId != _dragPointerId)
                return;
            
            isDragging = false;
        }

        private void OnDisable()
        {
            // Clears a drag cut short by disabling, so LateUpdate resumes framing when re-enabled.
            isDragging = false;
        }

        private void UpdateBox(Bounds bounds)
        {
            //this gets the bounds of a 3d bounds from x and z
            Vector2 min = mapEditorWindow.WorldPointToRectPoint(bounds.min);
            // Example: corners (100,100) and (140,120) give size (40,20) and centre (120,110); the
            // 1.1 multiplier makes (44,22), and the clamp raises it to (44,40), so the rect starts
            // at (98,90).
            Vector2 size = mapEditorWindow.WorldPointToRectPoint(bounds.max) - min;
            Vector2 pos = min + size * 0.5f;
            size *= boxVisualSizeMultiplier;
            size = Vector2.Max(size, Vector2.one * MIN_TRANSFORM_FRAME_SIZE);

            box.SetParentSpaceRect(new Rect(pos - size * 0.5f, size));
        }

        private void UpdateBox(Vector2 screenPointMin, Vector2 screenPointMax)
        {
            Rectangle rect = Rectangle.MinMax(mapEditorWindow.ScreenPointToRectPoint(screenPointMin),
                mapEditorWindow.ScreenPointToRectPoint(screenPointMax));
            box.SetParentSpaceRect(rect);
        }

        private Bounds GetSelectionBounds(Vector2 screenPointMin, Vector2 screenPointMax)
        {
            float clipPointMin = mapEditorWindow.Camera.nearClipPlane;
            float clipPointMax = mapEditorWindow.Camera.farClipPlane;

            Vector3 pointMin = mapEditorWindow.ScreenToWorldPoint(screenPointMin);
            // The volume's y range is set from the near and far clip plane values, ordered by Min
            // and Max, whatever height the screen points map to.
            pointMin.y = Mathf.Min(clipPointMin, clipPointMax);
            Vector3 pointMax = mapEditorWindow.ScreenToWorldPoint(screenPointMax);
            pointMax.y = Mathf.Max(clipPointMin, clipPointMax);

            Vector3 size = pointMax - pointMin;
            Vector3 center = pointMin + size * 0.5f;
            //ensure everything in the selection bounds is counted as being in the selection
            size *= boxSelectionSizeMultiplier;
            return new Bounds(center, size);
        }

        private void SelectEntitiesInBounds(Bounds bounds)
        {
            foreach (Entity entity in SelectionUtility.GetLoadedSparks<Entity>())
            {
                if (!TransformHandleUtility.TryGetRendererBounds(entity.Actor, out Bounds entityBounds))
                    continue;

                // Both corners must be inside, so an entity only partly covered by the band is not
                // selected.
                bool boundsContainsEntity = bounds.Contains(entityBounds.min) && bounds.Contains(entityBounds.max);
                bool selectionHasEntity = AssetCache.Instance.SelectedSparks.Contains(entity);

                if (boundsContainsEntity && !selectionHasEntity)
                    SelectionUtility.TryAddSelectedSpark(entity);

                // With Shift held, entities stay selected after the band shrinks away from them;
                // without Shift the selection follows the band live.
                if (!boundsContainsEntity && selectionHasEntity && !InputManager.IsShiftHeld)
                    AssetCache.Instance.SelectedSparks.Remove(entity);
            }
        }
    }
}
