/*
 * Handles pointer drags in the map editor's top-down view. SparkMode is an abstract base that
 * turns left-button drags into successive ground-plane points and gives DoOnDrag the segment
 * between StartPosition and EndPosition covered since its previous call. TopDownMoveHandle moves
 * the current spark selection by the pointer's horizontal travel from the press point, snapping it
 * when snap is active. It records the starting states as one transformation when the drag ends or
 * the component is disabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Builder.Modalities.Content.MapEditor
{
    internal abstract class SparkMode : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        protected MapEditorWindow MapEditorWindow { get; private set; }
        protected Vector3 StartPosition { get; private set; }
        protected Vector3 EndPosition { get; private set; }
        /// <summary>
        /// Tracks whether StartPosition came from the current drag rather than from an earlier one.
        /// </summary>
        private bool _hasStartPosition;

        public virtual void Initialize(MapEditorWindow mapEditorWindow)
        {
            MapEditorWindow = mapEditorWindow;
            StartPosition = Vector3.zero;
            EndPosition = Vector3.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // Reset before the raycast so that a miss here cannot leave a previous drag's start in
            // place.
            _hasStartPosition = false;
            if (!MapEditorWindow.GetRaycastHit(eventData.position, out var hit)) return;
            // Height is zeroed so both points lie on the ground plane and only x and z travel is
            // reported.
            StartPosition = new Vector3(hit.point.x, 0, hit.point.z);
            _hasStartPosition = true;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!MapEditorWindow.GetRaycastHit(eventData.position, out var hit)) return;
            EndPosition = new Vector3(hit.point.x, 0, hit.point.z);
            // If the begin raycast missed, the first successful hit only seeds the start, so the
            // first segment never runs from a stale or zero point.
            if (!_hasStartPosition)
            {
                StartPosition = EndPosition;
                _hasStartPosition = true;
                return;
            }
            DoOnDrag(eventData);
            // Segments are incremental; hits at x 1, 3 and 4 produce the segments 1→3 and then
            // 3→4.
            StartPosition = EndPosition;
        }

        protected abstract void DoOnDrag(PointerEventData eventData);
    }

    internal class TopDownMoveHandle : MonoBehaviour,
        UnityEngine.EventSystems.IBeginDragHandler,
        UnityEngine.EventSystems.IDragHandler,
        UnityEngine.EventSystems.IEndDragHandler
    {
        [SerializeField] private MapEditorWindow _mapEditorWindow;
        [SerializeField] private UnityEngine.EventSystems.PointerEventData.InputButton inputButton =
            UnityEngine.EventSystems.PointerEventData.InputButton.Left;

        private UnityEngine.Vector3 _worldStart;
        private readonly Dictionary<ValdeDor.Common.Assets.Types.Sparks.Spark, Transformation> _starts =
            new Dictionary<ValdeDor.Common.Assets.Types.Sparks.Spark, Transformation>();
        /// <summary>
        /// Start translation of the first selected spark that has a recorded start; snapping is
        /// computed relative to it.
        /// </summary>
        private UnityEngine.Vector3? _translationSnapReferenceStart;
        private bool _isDragging;
        /// <summary>
        /// Only the pointer that began the drag can move or end it.
        /// </summary>
        private int _dragPointerId;

        public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // A second begin while a drag is active is ignored, so the recorded start states are
            // not overwritten.
            if (_isDragging || eventData.button != inputButton)
            {
                return;
            }

            _starts.Clear();
            _translationSnapReferenceStart = null;
            // The press position is used rather than the current one, so movement is measured from
            // where the pointer first went down.
            if (!_mapEditorWindow.GetRaycastHit(eventData.pressPosition, out var hit))
            {
                return;
            }

            _worldStart = hit.point;
            var selection = ValdeDor.Common.Utilities.Singleton<ValdeDor.Common.Manager.State.StateManager>.Instance.Assets.SelectedSparks;
            var pressedRef = hit.collider.GetComponentInParent<ValdeDor.Common.Assets.Types.Sparks.SparkRef>();
            if (pressedRef != null && !selection.Contains(pressedRef.Spark))
            {
                // Ray hit a spark that is not part of the selection: do not drag the selection.
                return;
            }

            TransformHandleUtility.GetStarts(selection, _starts);
            // The snap reference follows selection order and skips sparks for which GetStarts
            // stored no entry.
            foreach (var spark in selection)
            {
                if (!_starts.TryGetValue(spark, out var initial))
                {
                    continue;
                }

                _translationSnapReferenceStart = initial.translation;
                break;
            }

            // With no start states the drag never activates, and FinishDrag records nothing.
            _isDragging = _starts.Count > 0;
            _dragPointerId = eventData.pointerId;
        }

        public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (!_isDragging || eventData.button != inputButton || eventData.pointerId != _dragPointerId)
            {
                return;
            }

            if (!_mapEditorWindow.GetRaycastHit(eventData.position, out var hit))
            {
                return;
            }

            // Movement is absolute from the press point and applied to each initial state, so
            // errors do not build up across frames. For example, a press at (2, 0, 2) and a
            // current hit at (5, 1, 4) give (3, 0, 2), which moves a spark that started at (10, 1,
            // 0) to (13, 1, 2).
            var movement = hit.point - _worldStart;
            movement.y = 0;
            if (_mapEditorWindow.IsSnapActive && _translationSnapReferenceStart.HasValue)
            {
                movement = _mapEditorWindow.SnapWorldTranslation(
                    _translationSnapReferenceStart.Value,
                    movement,
                    TransformHandles.TranslationPlaneXZ);
            }

            foreach (var (spark, initialState) in _starts)
            {
                // Actors that have been destroyed are skipped through Unity's bool conversion.
                if (!spark.Actor)
                {
                    continue;
                }

                var worldPosition = initialState.translation + movement;
                spark.Actor.transform.position = worldPosition;
            }
        }

        public void OnEndDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (!_isDragging || eventData.button != inputButton || eventData.pointerId != _dragPointerId)
            {
                return;
            }

            FinishDrag();
        }

        /// <summary>
        /// Disabling the handle mid-drag still ends the drag and records it.
        /// </summary>
        private void OnDisable()
        {
            FinishDrag();
        }

        private void FinishDrag()
        {
            if (!_isDragging)
            {
                return;
            }

            _isDragging = false;
            // Recording must come before the clear, because _starts holds the initial states the
            // record needs.
            TransformHandleUtility.RecordTransformation(_starts);
            _starts.Clear();
            _translationSnapReferenceStart = null;
        }
    }
}
