/*
 * Rotates the selected entities or symbols about the centre of their bounds as the pointer is
 * dragged across a transformation panel. OnBeginDrag records each spark's starting transformation
 * and a pivot in panel screen space, and opens an editable transform edit when the panel is also
 * an IEditableTransformResolver. OnDrag measures the angle swept around that pivot, optionally
 * snaps it, and rebuilds every spark from its recorded start. OnEndDrag records the result and
 * closes the edit; OnDisable also closes an edit left open. Events from any button other than
 * inputButton are ignored by all three drag handlers.
 */
using ValdeDor.Builder.Utilities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Builder.Modalities.Content
{
    internal class RotatePivotHandleFlat : MonoBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        // Reference to the Transformation Panel GameObject. Component that extends ITransformationPanel.
        [SerializeField]
        private GameObject transformationPanelGameObject = default;

        // ITransformationPanel extracted from transformationPanelGameObject.
        private ITransformationPanel transformationPanel;

        // Resolver whose editable transform edit is currently open.
        private IEditableTransformResolver _activeEditResolver;

        // Denote the Sparks type to be moved.
        [SerializeField]
        private SparkType sparkType = default;

        /// <summary>
        /// Chooses which selected sparks are collected; any value other than Entity takes the
        /// Symbol path in OnBeginDrag.
        /// </summary>
        private enum SparkType
        {
            Entity,
            Symbol
        }

        // The input button.
        [SerializeField]
        private PointerEventData.InputButton inputButton = default;

        private void OnValidate()
        {
            // Runs in the editor when the field changes: a GameObject with no ITransformationPanel
            // component is cleared and a warning is logged.
            if (transformationPanelGameObject != null && transformationPanelGameObject.GetComponent<ITransformationPanel>() == null)
            {
                transformationPanelGameObject = null;
                Common.Utilities.LogUtility.LogWarning($"transformationPanelGameObject must have a component that implements ITransformationPanel");
            }
        }

        private void Awake()
        {
            // Resolved once; every drag handler reads the panel through this field.
            transformationPanel = transformationPanelGameObject.GetComponent<ITransformationPanel>();
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            // With the threshold off, begin-drag fires on the first pointer movement, so
            // screenStart is the press point rather than a point some pixels away.
            eventData.useDragThreshold = false;
        }

        // Store starting screen position.
        private Vector2 screenStart;

        // Store pivot screen position.
        private Vector2? screenPivot;

        // Store starting spark's transformation.
        private readonly Dictionary<Spark, Transformation> starts = new Dictionary<Spark, Transformation>();

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != inputButton)
            {
                return;
            }

            // Get current drag position.
            screenStart = eventData.position;

            // Resets state from the previous drag; if no bounds are found below, screenPivot stays
            // null and OnDrag and OnEndDrag do nothing.
            starts.Clear();
            screenPivot = null;

            var editintHandle = transformationPanel as IEditableTransformResolver;
            if (editintHandle != null)
            {
                // Closes any edit still open before opening a new one, so Begin and End calls on a
                // resolver stay paired.
                EndTransformEdit();
                _activeEditResolver = editintHandle;
                _activeEditResolver.BeginEditableTransformEdit();
            }

            if (sparkType == SparkType.Entity)
            {
                // Store Entity's local position. Calculate bounding box.
                TransformHandleUtility.GetStarts(SelectionUtility.GetSelectedSparks<Entity>(), starts, null);

                // The entity pivot is the world centre of the renderer bounds projected into panel
                // screen space.
                if (TransformHandleUtility.TryGetRendererBounds(
                    SelectionUtility.GetSelectedSparks<Entity>(), out var bounds, null))
                {
                    screenPivot = transformationPanel.WorldToScreenPoint(bounds.center);
                }
            }
            else
            {
                // Store Symbol's local position.
                TransformHandleUtility.GetStarts(SelectionUtility.GetSelectedSparks<Symbol>(), starts, editintHandle);

                // Symbol bounds are already in screen space, so their centre is used as the pivot
                // directly.
                if (TransformHandleUtility.TryGetScreenSpaceSymbolBounds(
                    SelectionUtility.GetSelectedSparks<Symbol>(),
                    transformationPanel,
                    out var bounds,
                    editintHandle))
                {
                    screenPivot = bounds.center;
                }
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != inputButton)
            {
                return;
            }

            if (!screenPivot.HasValue)
            {
                return;
            }

            // Get current drag position.
            var screenCurrent = eventData.position;

            // The delta is the angle between pivot-to-start and pivot-to-current, so it depends
            // only on where the pointer is now and never accumulates per-frame steps.
            var yawDelta = TransformHandleUtility.DirectionYaw(screenCurrent - screenPivot.Value) - TransformHandleUtility.DirectionYaw(screenStart - screenPivot.Value);

            if (transformationPanel.IsSnapActive)
            {
                // The total delta is snapped, so the rotation moves in snap increments measured
                // from the start pose.
                yawDelta = TransformHandleUtility.Snap(yawDelta, transformationPanel.SnapAngleDegrees, 0f);
            }

            // Note: screenPivot.Value is the local pivot in the UI panel.
            var pivot = transformationPanel.ScreenToWorldPoint(screenPivot.Value);
            var axis = transformationPanel.FlatRotationAxis;
            var editableResolver = transformationPanel as IEditableTransformResolver;

            // Rotate Sparks.
            foreach (var (go, init) in starts)
            {
                // Sparks whose transform can't be resolved are skipped.
                var transform = TransformHandleUtility.GetTransform(go, editableResolver);
                if (transform == null)
                {
                    continue;
                }

                // Each spark's start offset from the pivot is rotated and added back, and its
                // start rotation is premultiplied. Example: at 90 degrees, a spark one unit from
                // the pivot along one axis perpendicular to the rotation axis ends one unit along
                // the other. Because starts are reused, repeated drag events don't compound.
                var rot = Quaternion.AngleAxis(yawDelta, axis);
                var pos = rot * (init.translation - pivot);
                transform.SetPositionAndRotation(pivot + pos, rot * init.rotation);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != inputButton)
            {
                return;
            }

            // The finally block closes the edit even on the early return for a missing pivot or if
            // recording throws.
            try
            {
                if (!screenPivot.HasValue)
                {
                    return;
                }

                // Records against the pre-drag transformations in starts.
                TransformHandleUtility.RecordTransformation(starts, transformationPanel as IEditableTransformResolver);
            }
            finally
            {
                EndTransformEdit();
            }
        }

        private void OnDisable()
        {
            // Closes an edit left open when the component is disabled mid-drag.
            EndTransformEdit();
        }

        private void EndTransformEdit()
        {
            if (_activeEditResolver == null)
            {
                return;
            }

            // The field is cleared before the End call, so a re-entrant EndTransformEdit finds
            // null and returns.
            var resolver = _activeEditResolver;
            _activeEditResolver = null;
            resolver.EndEditableTransformEdit();
        }
    }
}
