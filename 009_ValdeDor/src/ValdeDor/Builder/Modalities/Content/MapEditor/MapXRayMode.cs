/*
 * Slices the map from above for the top-down camera by moving that lens's near and far clip
 * planes. The map's height range is the combined bounds of the enabled mesh renderers under the
 * map actor, padded above and below. The slider value sets how far below the padded top the near
 * plane sits, while the far plane stays at the padded bottom. The checkbox turns slicing on or
 * off, and turning it off restores the clip planes captured in Initialize. Bounds and the slider
 * range are recomputed on enable, on checkbox change, and when the asset cache reports a Map
 * change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Modalities.Content.MapEditor
{
    internal class MapXRayMode : MonoBehaviour
    {
        /// <summary>
        /// Extra room added below the lowest renderer so the far plane does not cut the bottom of
        /// the map.
        /// </summary>
        private const float BOTTOM_CLIP_PADDING = 1f;
        /// <summary>
        /// Keeps the deepest slice this far above the lowest renderer, so the near plane never
        /// reaches the far plane.
        /// </summary>
        private const float GROUND_SLICE_CLEARANCE = 0.01f;

        private MapEditorWindow _mapEditorWindow;
        private Slider _xRaySlider;
        private MapEditorCameraSelector _cameraSelector;
        /// <summary>
        /// These clip values are captured once in Initialize and written back whenever slicing is
        /// off.
        /// </summary>
        private float _defaultNearClipPlane;
        private float _defaultFarClipPlane;
        private float _defaultTopDownFarClipPlane;
        private Toggle _checkbox;
        /// <summary>
        /// A reused buffer for GetComponentsInChildren, so bounds queries do not allocate a new
        /// list each time.
        /// </summary>
        private readonly List<MeshRenderer> tempRenderers = new List<MeshRenderer>();

        /// <summary>
        /// Null when there is no map actor or no enabled renderer, in which case slicing cannot be
        /// turned on.
        /// </summary>
        private Bounds? clipBounds;

        public void Initialize(MapEditorWindow mapEditorWindow) {
            _mapEditorWindow = mapEditorWindow;
            _cameraSelector = mapEditorWindow.CameraSelector;
            _xRaySlider = mapEditorWindow.MapXRaySlider;
            _checkbox = mapEditorWindow.MapXRayCheckbox;

            _defaultNearClipPlane = _cameraSelector.NearClipPlane;
            _defaultFarClipPlane = _cameraSelector.FarClipPlane;
            _defaultTopDownFarClipPlane = _cameraSelector.TopDownCamera.m_Lens.FarClipPlane;

            EnableXRay(_checkbox.isOn);
        }

        /// <summary>
        /// Stores the far plane to restore later. While slicing is active, it reapplies the slice
        /// instead of overwriting the far plane, so the new value only takes effect once x-ray is
        /// switched off.
        /// </summary>
        public void SetTopDownDefaultFarClipPlane(float value) {
            _defaultTopDownFarClipPlane = value;

            if (_checkbox.isOn && clipBounds.HasValue) {
                SetClipPlaneAltitude(_xRaySlider.value);
                return;
            }

            _cameraSelector.TopDownCamera.m_Lens.FarClipPlane = value;
        }

        private void OnEnable() {
            if (_xRaySlider) {
                UpdateBoundsAndSlider();
                // Zero puts the near plane at the padded top, so a freshly enabled slider cuts
                // nothing.
                _xRaySlider.SetValueWithoutNotify(0f);
                _xRaySlider.onValueChanged.AddListener(SetClipPlaneAltitude);
            }

            if (_checkbox) {
                _checkbox.onValueChanged.AddListener(EnableXRay);
            }

            AssetCache.Instance.PropertyChanged += UpdateBoundsAndSlider;
        }

        private void OnDisable() {
            if (_xRaySlider) {
                _xRaySlider.onValueChanged.RemoveListener(SetClipPlaneAltitude);
            }

            if (_checkbox) {
                _checkbox.onValueChanged.RemoveListener(EnableXRay);
            }

            AssetCache.Instance.PropertyChanged -= UpdateBoundsAndSlider;
        }

        private void EnableXRay(bool value) {
            UpdateBoundsAndSlider();

            // With the checkbox on but no bounds, this also falls to the restore branch.
            if (value && clipBounds.HasValue) {
                _xRaySlider.interactable = true;
                SetClipPlaneAltitude(_xRaySlider.value);
            }
            else {
                _xRaySlider.interactable = false;
                _cameraSelector.NearClipPlane = _defaultNearClipPlane;
                _cameraSelector.FarClipPlane = _defaultFarClipPlane;
                _cameraSelector.TopDownCamera.m_Lens.FarClipPlane = _defaultTopDownFarClipPlane;
            }
        }

        /// <summary>
        /// Clip planes are distances from the camera. For example, at altitude 50 with padded
        /// bounds max.y 12, min.y -1 and value 4, near = |50 - 8| = 42 and far = |50 + 1| = 51.
        /// </summary>
        private void SetClipPlaneAltitude(float value) {
            if (!clipBounds.HasValue) {
                return;
            }

            var cameraAltitude = _cameraSelector.TopDownCameraAltitude;
            var near = clipBounds.Value.max.y - value;
            var far = clipBounds.Value.min.y;
            _cameraSelector.TopDownCamera.m_Lens.NearClipPlane = Mathf.Abs(cameraAltitude - near);
            _cameraSelector.TopDownCamera.m_Lens.FarClipPlane =  Mathf.Abs(cameraAltitude - far);
        }

        private void UpdateBoundsAndSlider(object sender, PropertyChangedEventArgs e) {
            // Only a change to the map itself alters the bounds, so other asset cache property
            // changes are ignored.
            if (e.PropertyName != nameof(AssetCache.Map)) {
                return;
            }

            UpdateBoundsAndSlider();
        }

        private void UpdateBoundsAndSlider() {
            clipBounds = GetMapBounds();
            if (clipBounds.HasValue) {
                AddVerticalPadding(ref clipBounds, _mapEditorWindow.MapXRayNearClipPadding, BOTTOM_CLIP_PADDING);
                // Keeps the current slider position across the range change without raising
                // onValueChanged, which would reapply the slice.
                var value = _xRaySlider.value;
                _xRaySlider.minValue = 0;
                // With a padded height of 14, max is 14 - 1 - 0.01 = 12.99, leaving the deepest
                // near plane 0.01 above the lowest renderer. Very thin maps clamp to 0.
                _xRaySlider.maxValue = Mathf.Max(0, clipBounds.Value.size.y - BOTTOM_CLIP_PADDING - GROUND_SLICE_CLEARANCE);
                _xRaySlider.SetValueWithoutNotify(value);
            }
        }

        private Bounds? GetMapBounds() {
            var map = AssetCache.Instance.Map;
            if (map == null || !map.Actor)
                return null;

            tempRenderers.Clear();
            map.Actor.GetComponentsInChildren(tempRenderers);

            Bounds? combined = null;
            foreach (var renderer in tempRenderers) {
                // Destroyed or disabled renderers do not count toward the visible extent.
                if (!renderer || !renderer.enabled)
                    continue;

                // Bounds is a struct, so it is copied out, grown, and stored back, since calling
                // Encapsulate through .Value would change only a temporary copy.
                if (combined.HasValue) {
                    var current = combined.Value;
                    current.Encapsulate(renderer.bounds);
                    combined = current;
                }
                else {
                    combined = renderer.bounds;
                }
            }

            // Clearing drops the renderer references until the next query.
            tempRenderers.Clear();
            return combined;
        }

        /// <summary>
        /// Takes the nullable by ref so the padded copy replaces the caller's value. A null input
        /// is left as it is.
        /// </summary>
        private static void AddVerticalPadding(ref Bounds? bounds, float top, float bottom) {
            if (!bounds.HasValue) {
                return;
            }

            var value = bounds.Value;
            value.min -= new Vector3(0, bottom, 0);
            value.max += new Vector3(0, top, 0);
            bounds = value;
        }
    }
}
