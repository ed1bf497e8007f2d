/*
 * Drives a gizmo of transform handles. Each LateUpdate scales it to keep a roughly constant
 * on-screen size and, when not dragging, activates only handles whose octants match the camera's
 * view direction. BeginDrag hides the other handles' renderers and disables colliders other than
 * the active handle's, recording exactly what it changed; EndDrag restores only those, and
 * OnDisable calls EndDrag. SetCamera passes the camera to rotation and uniform-scale handles, and
 * Start falls back to Camera.main.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValdeDor.Builder.Modalities.Content
{
    public class TransformHandleGroup : MonoBehaviour
    {
        public bool IsDragging { get; set; }

        private readonly List<ITransformHandle> handles = new List<ITransformHandle>();
        private readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
        private readonly List<Collider> _disabledColliders = new List<Collider>();

        private Camera _camera;

        private Vector3 _initialScaleVector;

        private const float INITIAL_SCALE = 0.05f;

        void Awake()
        {
            // Handles are collected once, inactive ones included.
            GetComponentsInChildren(true, handles);
        }

        void Start()
        {
            // A camera set through SetCamera before Start is kept.
            if (_camera == null)
            {
                SetCamera(Camera.main);
            }
            // The local scale at Start is the base that LateUpdate multiplies.
            _initialScaleVector = transform.localScale;
        }

        public void SetCamera(Camera camera)
        {
            _camera = camera;

            foreach (var handle in GetComponentsInChildren<RotationAxisHandle>(true))
            {
                handle.SetCamera(camera);
            }
            foreach (var handle in GetComponentsInChildren<UniformScaleHandle>(true))
            {
                handle.SetCamera(camera);
            }
        }

        public void BeginDrag(ITransformHandle activeHandle)
        {
            // Undoes any previous drag first so the lists hold no stale entries.
            EndDrag();

            // A handle that isn't a Component starts no drag; IsDragging stays false.
            if (activeHandle is not Component activeComponent)
            {
                return;
            }

            IsDragging = true;

            // Handles sharing the active handle's renderer stay visible.
            var activeRenderer = activeComponent.GetComponentInParent<Renderer>(true);

            foreach (var handle in handles)
            {
                if (handle is not Component handleComponent)
                {
                    continue;
                }

                var renderer = handleComponent.GetComponentInParent<Renderer>(true);
                // Only renderers enabled now are hidden and recorded, so EndDrag never enables one
                // that was already off.
                if (renderer != null && renderer != activeRenderer && renderer.enabled)
                {
                    renderer.enabled = false;
                    _hiddenRenderers.Add(renderer);
                }
            }

            foreach (var collider in GetComponentsInChildren<Collider>(true))
            {
                // Every collider in the group is disabled except those whose own GameObject
                // carries the active handle.
                if (collider.enabled && collider.GetComponent<ITransformHandle>() != activeHandle)
                {
                    collider.enabled = false;
                    _disabledColliders.Add(collider);
                }
            }
        }

        public void EndDrag()
        {
            foreach (var renderer in _hiddenRenderers)
            {
                // Skips entries destroyed during the drag.
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }

            foreach (var collider in _disabledColliders)
            {
                if (collider != null)
                {
                    collider.enabled = true;
                }
            }

            _hiddenRenderers.Clear();
            _disabledColliders.Clear();
            IsDragging = false;
        }

        void OnDisable()
        {
            EndDrag();
        }

        void LateUpdate()
        {
            var position = transform.position;
            var cameraPosition = _camera.transform.position;

            // Sets the initial scale of the widget and then keeps its screen-space size
            // constant based on camera distance
            var scale = 1.0f;
            if (!_camera.orthographic)
            {
                // Scale grows with camera distance. Example: near plane 0.3 and distance 6 give
                // 20, so localScale is 0.05 × 20 = 1 times the initial scale; an orthographic size
                // of 5 gives 15, or 0.75 times.
                scale = Vector3.Distance(cameraPosition, position) / _camera.nearClipPlane;
            }
            else
            {
                scale = _camera.orthographicSize * 3.0f;
            }
            transform.localScale = INITIAL_SCALE * scale * _initialScaleVector;

            // Skipped while dragging, so handle visibility holds steady until EndDrag.
            if (!IsDragging)
            {
                // Show only the handles that face the camera's current octant
                var octant = (position - cameraPosition).GetLookAtOctant();
                foreach (var handle in handles)
                {
                    if (handle is not Component handleComponent)
                    {
                        continue;
                    }

                    var renderer = handleComponent.GetComponentInParent<Renderer>(true);
                    if (renderer == null)
                    {
                        continue;
                    }

                    // Octants is treated as a bitmask: any shared bit shows the handle, toggling
                    // its renderer's whole GameObject.
                    var visible = (handle.Octants & octant) > 0;
                    renderer.gameObject.SetActive(visible);
                }
            }
        }
    }
}
