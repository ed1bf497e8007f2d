using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Builder.Modalities.Content.MapEditor
{
    public partial class TransformHandleGroupMover
    {
        /// <summary>
        /// Grabs the handle under the press: the handle is highlighted, the selection's start
        /// transforms are captured once for the whole drag, and the first selected spark's start
        /// becomes the point that translation snapping puts on the grid.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (activeHandle != null) return;
            if (eventData.button != PointerEventData.InputButton.Left) return;

            // Cleared first so a drag that grabs no handle cannot record the previous drag's
            // starts in OnEndDrag.
            transformationStarts.Clear();
            _translationSnapReferenceStart = null;

            var ray = ScreenPointToRay(eventData.pressPosition);
            // Trigger colliders are included because the handles may use triggers.
            if (!PhysicsUtility.Raycast(ray, raycastHitsBuffer, out _, out ITransformHandle handle,
                    float.MaxValue, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
                return;

            activeHandle = handle;
            if (transformHandleGroup != null) transformHandleGroup.BeginDrag(activeHandle);

            TransformHandleUtility.GetStarts(SelectedSparks(), transformationStarts);
            foreach (var spark in SelectedSparks())
            {
                if (!transformationStarts.TryGetValue(spark, out var start)) continue;
                _translationSnapReferenceStart = start.translation;
                break;
            }

            if (TryGetRenderer(activeHandle, out var rend))
            {
                priorHandleColor = rend.material.color;
                rend.material.color = activeHandleColor;
            }

            activeHandle.StartTransformation(ray);
        }
    }
}
