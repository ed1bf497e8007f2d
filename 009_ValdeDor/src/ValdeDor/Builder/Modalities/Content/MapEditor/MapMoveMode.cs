/*
 * Pans the map editor camera when the pointer is dragged with any button except the left one.
 * OnPointerDown switches off the drag threshold so movement starts at once. OnDrag turns the
 * screen-space drag delta into a world offset that suits the current fixed camera view, then
 * subtracts it from the camera selector's position. Initialize must run first, because both
 * handlers read the camera selector it stores. Fly-cam mode is ignored in both handlers.
 */
using ValdeDor.Common.Framework;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Builder.Modalities.Content.MapEditor
{
    internal class MapMoveMode : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        private MapEditorWindow _mapEditorWindow;
        private MapEditorCameraSelector _cameraSelector;
        private Vector3 _startPosition;

        public void Initialize(MapEditorWindow mapEditorWindow) {
            _mapEditorWindow = mapEditorWindow;
            _cameraSelector = mapEditorWindow.CameraSelector;
        }
        
        public void OnPointerDown(PointerEventData eventData) {
            if (_cameraSelector.CurrentMode == MapEditorCameraMode.FlyCam)
                return;

            // Ignore left click.
            if (eventData.button == PointerEventData.InputButton.Left)
                return;
            
            // Without the threshold, OnDrag fires from the first pixel of motion instead of
            // waiting for the event system's drag distance.
            eventData.useDragThreshold = false;
        }

        public void OnDrag(PointerEventData eventData) {
            if (_cameraSelector.CurrentMode == MapEditorCameraMode.FlyCam)
                return;

            // Ignore left click.
            if (eventData.button == PointerEventData.InputButton.Left)
                return;

            // Subtracting moves the camera against the pointer motion. The offset is scaled by 0.5
            // and the frame time, so a 10-pixel delta at 0.02 s moves 0.1 units.
            _cameraSelector.transform.position -= GetDragInDirection(eventData.delta) * 0.5f * Time.deltaTime;
        }

        /// <summary>
        /// Maps screen x and y onto the two world axes that lie in each fixed view's plane. FlyCam
        /// gives zero, and any mode not listed throws.
        /// </summary>
        public Vector3 GetDragInDirection(Vector2 delta) {
            return _cameraSelector.CurrentMode switch {
                MapEditorCameraMode.TopDown        => new Vector3(delta.x, 0, delta.y),
                MapEditorCameraMode.FlyCam         => Vector3.zero,
                MapEditorCameraMode.NorthToSouth   => new Vector3(-delta.x, delta.y, 0),
                MapEditorCameraMode.BottomUp       => new Vector3(delta.x, 0, -delta.y),
                MapEditorCameraMode.EastToWest     => new Vector3(0, delta.y, delta.x),
                MapEditorCameraMode.SouthToNorth   => new Vector3(delta.x, delta.y, 0),
                MapEditorCameraMode.WestToEast     => new Vector3(0, delta.y, -delta.x),
                _                                  => throw new System.ArgumentOutOfRangeException()
            };
        }
    }
}
