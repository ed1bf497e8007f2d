/*
 * Zooms the map editor camera through the scroll wheel, a slider, and two focus buttons. It
 * changes orthographic size or field of view depending on the camera's projection, with limits
 * taken from the window for that projection. The slider follows a power curve: SetZoomPercent
 * raises the inverted slider value to the fifth power and lerps between the limits, while
 * SetZoomSize clamps a size and writes the inverse curve back to the slider. ResyncZoomSlider
 * applies the same inverse when the camera changes. Initialize must run before OnEnable for the
 * slider and buttons to be wired.
 */
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValdeDor.Builder.Modalities.Content.MapEditor
{
    internal class MapZoomMode : MonoBehaviour, IScrollHandler
    {
        private MapEditorWindow _mapEditorWindow;
        private Slider _zoomSlider;
        private Button _zoomToPlayerButton;
        private Button _zoomToSelectedButton;
        private MapEditorCameraSelector _mapEditorCameraSelector;
        private float _cameraZoomFactor;
        private UnityAction<float> _zoomSliderListener;

        /// <summary>
        /// The curve exponent. A slider percent of 0.5 becomes 0.5^5 = 0.03125, so most of the
        /// slider's travel covers one end of the zoom range.
        /// </summary>
        private const float exponential = 5f;

        /// <summary>
        /// The limits and the current size switch between orthographic size and field of view,
        /// following the active camera's projection.
        /// </summary>
        private float _cameraMinZoom => _mapEditorCameraSelector.IsOrthographic ? _mapEditorWindow.CameraMinZoom : _mapEditorWindow.CameraMinPerspectiveFieldOfView;
        private float _cameraMaxZoom => _mapEditorCameraSelector.IsOrthographic ? _mapEditorWindow.CameraMaxZoom : _mapEditorWindow.CameraMaxPerspectiveFieldOfView;
        private float currentSize => _mapEditorCameraSelector.IsOrthographic ? _mapEditorCameraSelector.OrthographicSize : _mapEditorCameraSelector.FieldOfView;


        public void Initialize(MapEditorWindow mapEditorWindow) {
            _mapEditorWindow = mapEditorWindow;            
            _mapEditorCameraSelector = mapEditorWindow.CameraSelector;
            _cameraZoomFactor = mapEditorWindow.CameraZoomFactor;

            _zoomSlider = mapEditorWindow.MapZoomSlider;
            _zoomToSelectedButton = mapEditorWindow.ZoomToFitButton;
            _zoomToPlayerButton = mapEditorWindow.ZoomToPlayerButton;

            // Initialize runs again on every map load, so the handler is removed before it is
            // added to keep a single subscription.
            _mapEditorCameraSelector.OnCameraChanged -= ResyncZoomSlider;
            _mapEditorCameraSelector.OnCameraChanged += ResyncZoomSlider;
        }

        private void ResyncZoomSlider(object sender, CameraChangedArgs args)
        {
            // Resyncs the slider to the new camera's current size using the same inverse curve
            // as SetZoomSize, over the sorted range.
            var lerp = Mathf.InverseLerp(Mathf.Min(_cameraMinZoom, _cameraMaxZoom), Mathf.Max(_cameraMinZoom, _cameraMaxZoom), currentSize);
            // For example, lerp 0.5 gives 0.5^0.2 ≈ 0.87, so the slider reads about 0.13.
            // Assigning value rather than calling SetValueWithoutNotify also raises the slider
            // listener.
            _zoomSlider.value = 1f - Mathf.Pow(lerp, 1f / exponential);
        }

        private void OnEnable() {
            if (_zoomSlider != null) {
                SetZoomSize(currentSize);
                // The lambda is kept in a field so the same delegate instance can be removed in
                // OnDisable. It inverts the slider before calling SetZoomPercent.
                _zoomSliderListener = (percent) => SetZoomPercent(1f - percent);
                _zoomSlider.onValueChanged.AddListener(_zoomSliderListener);
            }

            if (_zoomToSelectedButton != null) {
                _zoomToSelectedButton.onClick.AddListener(ZoomToSelected);
            }

            if (_zoomToPlayerButton != null) {
                _zoomToPlayerButton.onClick.AddListener(ZoomToPlayer);
            }
        }

        private void OnDisable() {
            if (_zoomToSelectedButton != null) {
                _zoomToSelectedButton.onClick.RemoveListener(ZoomToSelected);
            }

            if (_zoomToPlayerButton != null) {
                _zoomToPlayerButton.onClick.RemoveListener(ZoomToPlayer);
            }

            // The listener is only set when the slider existed, so a non-null listener implies
            // _zoomSlider is assigned.
            if (_zoomSliderListener != null) {
                _zoomSlider.onValueChanged.RemoveListener(_zoomSliderListener);
            }
        }

        public void OnScroll(PointerEventData eventData) {
            // A positive scroll y lowers the size. For example, scrollDelta.y 1 with factor 2
            // reduces the size by 2 before clamping.
            var increment = eventData.scrollDelta.y * _cameraZoomFactor;
            var newSize = currentSize - increment;
            SetZoomSize(newSize);
        }

        private void ZoomToSelected() {
            var sparks = SelectionUtility.GetSelectedSparks<Common.Assets.Types.Sparks.Entities.Entity>();
            // Does nothing when no selected entity yields renderer bounds.
            if (!TransformHandleUtility.TryGetRendererBounds(sparks, out var bounds, null)) {
                return;
            }

            // Calculate new position to focus on the target bounds
            var centerPoint = bounds.center - _mapEditorCameraSelector.CurrentCamera.transform.forward * 5f;
            _mapEditorCameraSelector.MoveTo(centerPoint);

            // The larger horizontal extent is passed as the zoom size for either projection, then
            // clamped to the limits.
            var width = Mathf.Max(bounds.size.x, bounds.size.z);
            SetZoomSize(width);
        }
        
        private void ZoomToPlayer() {
            // Does nothing when the loaded player actor has no renderer bounds.
            if (!TransformHandleUtility.TryGetRendererBounds(AssetCache.Instance.LoadedPlayer.Actor, out var bounds)) {
                return;
            }

            // Calculate new position to focus on the target bounds
            var centerPoint = bounds.center - _mapEditorCameraSelector.CurrentCamera.transform.forward * 5f;
            _mapEditorCameraSelector.MoveTo(centerPoint);

            // Only the orthographic camera is resized here; a perspective camera keeps its field
            // of view.
            if (_mapEditorCameraSelector.IsOrthographic) {
                var width = Mathf.Max(bounds.size.x, bounds.size.z);
                SetZoomSize(width);
            }
        }
        
        public void SetZoomSize(float size) {
            float min;
            float max;

            // The limits may be configured in either order, so they are sorted before clamping and
            // normalizing.
            if (_cameraMinZoom < _cameraMaxZoom) {
                min = _cameraMinZoom;
                max = _cameraMaxZoom;
            }
            else {
                min = _cameraMaxZoom;
                max = _cameraMinZoom;
            }

            size = Mathf.Clamp(size, min, max);

            if (_mapEditorCameraSelector.IsOrthographic) {
                _mapEditorCameraSelector.OrthographicSize = size;
            }
            else {
                _mapEditorCameraSelector.FieldOfView = size;
            }

            // For example, min 5, max 105 and size 30 give normalized 0.25, so the slider is set
            // to 1 - 0.25^0.2 ≈ 0.24. Setting value here also raises the slider listener.
            var normalized = Mathf.InverseLerp(min, max, size);
            
            _zoomSlider.value = 1f - Mathf.Pow(normalized, 1f / exponential);
        }
        
        /// <summary>
        /// An orthographic camera lerps from max to min, while a perspective camera lerps from min
        /// to max. Mathf.Lerp clamps biased to the range 0 to 1.
        /// </summary>
        public void SetZoomPercent(float percent) {
            var biased = Mathf.Pow(percent, exponential);
           
            if (_mapEditorCameraSelector.IsOrthographic) {
                _mapEditorCameraSelector.OrthographicSize = Mathf.Lerp(_cameraMaxZoom, _cameraMinZoom, biased);
            }
            else {
                _mapEditorCameraSelector.FieldOfView = Mathf.Lerp(_cameraMinZoom, _cameraMaxZoom, biased);
            }
        }
    }
}
