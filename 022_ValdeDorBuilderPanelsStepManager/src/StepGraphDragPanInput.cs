/*
 * Adds mouse drag-to-pan and wheel zoom to the content of the ScrollRect on the same object.
 * Update polls the Input System mouse each frame: a right or middle press inside the viewport
 * starts a pan, and later frames move content.anchoredPosition by the pointer's viewport-local
 * delta until that button is released. Wheel events from the EventSystem arrive in OnScroll, which
 * rescales the content around the pointer. Both paths keep the position inside ranges derived from
 * the scaled content size and then raise the ScrollRect's value-changed event; zoom also asks the
 * StepGraphView on this object to refresh its connections.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ValdeDor.Builder.Panels.StepManager
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(ScrollRect))]
    internal class StepGraphDragPanInput : MonoBehaviour, IScrollHandler
    {
        /// <summary>
        /// Each pan button can be switched off separately; IsButtonEnabled returns false for any
        /// other button, so the left button never pans.
        /// </summary>
        [SerializeField] private bool _allowRightButton = true;
        [SerializeField] private bool _allowMiddleButton = true;

        [Header("Zoom")]
        [SerializeField] private bool _allowWheelZoom = true;
        /// <summary>
        /// ApplyZoom orders these limits with Min and Max, so swapped values still give a valid
        /// range.
        /// </summary>
        [SerializeField] private float _minZoom = 0.75f;
        [SerializeField] private float _maxZoom = 1.5f;
        /// <summary>
        /// Scale change per wheel unit; with 0.1 and the delta capped at 3, one event changes the
        /// scale by at most 30 percent.
        /// </summary>
        [SerializeField] private float _zoomSensitivity = 0.1f;

        private ScrollRect _scrollRect;
        private StepGraphView _graphView;
        /// <summary>
        /// Button driving the current pan, or null when no pan is active; only one button pans at a
        /// time.
        /// </summary>
        private PointerEventData.InputButton? _activePanButton;
        /// <summary>
        /// Pointer position in viewport-local space at the last applied move; each frame's delta is
        /// measured from it.
        /// </summary>
        private Vector2 _lastPointerLocalPosition;

        private void Awake()
        {
            _scrollRect = GetComponent<ScrollRect>();
            // May be null; NotifyGraphChanged calls it through a null-conditional.
            _graphView = GetComponent<StepGraphView>();
        }

        private void Update()
        {
            // Each early exit clears the active button, so a pan cannot resume later from a stale
            // last position.
            if (_scrollRect == null || _scrollRect.content == null)
            {
                _activePanButton = null;
                return;
            }

            var mouse = Mouse.current;
            if (mouse == null)
            {
                _activePanButton = null;
                return;
            }

            // Falls back to the ScrollRect's own rect when no viewport is assigned, the same
            // fallback OnScroll uses.
            var viewport = _scrollRect.viewport != null ? _scrollRect.viewport : _scrollRect.GetComponent<RectTransform>();
            if (viewport == null)
            {
                _activePanButton = null;
                return;
            }

            // While a pan is active no new pan can start, so pressing the other button mid-drag
            // has no effect.
            if (_activePanButton.HasValue)
            {
                if (!IsPanButtonPressed(mouse, _activePanButton.Value))
                {
                    _activePanButton = null;
                    return;
                }

                // A failed conversion keeps the pan and its last position and simply retries next
                // frame.
                if (!TryGetLocalPointerPosition(viewport, mouse.position.ReadValue(), out var currentPointerLocalPosition))
                {
                    return;
                }

                var pointerDelta = currentPointerLocalPosition - _lastPointerLocalPosition;
                // A still pointer skips clamping and the change notification, which would
                // otherwise fire every frame.
                if (pointerDelta.sqrMagnitude <= 0f)
                {
                    return;
                }

                _lastPointerLocalPosition = currentPointerLocalPosition;
                ApplyPanDelta(viewport, pointerDelta);
                return;
            }

            // Right is tried before middle, so if both go down in the same frame the right button
            // pans.
            if (TryStartPan(mouse, viewport, PointerEventData.InputButton.Right))
            {
                return;
            }

            TryStartPan(mouse, viewport, PointerEventData.InputButton.Middle);
        }

        private bool TryStartPan(Mouse mouse, RectTransform viewport, PointerEventData.InputButton button)
        {
            if (!IsButtonEnabled(button) || !WasPanButtonPressedThisFrame(mouse, button))
            {
                return false;
            }

            var screenPosition = mouse.position.ReadValue();
            var eventCamera = ResolveEventCamera(viewport);
            if (!RectTransformUtility.RectangleContainsScreenPoint(viewport, screenPosition, eventCamera))
            {
                return false;
            }

            if (!TryGetLocalPointerPosition(viewport, screenPosition, out var pointerLocalPosition))
            {
                return false;
            }

            // Clears any inertial velocity so leftover scroll motion does not fight the drag.
            _scrollRect.StopMovement();
            _activePanButton = button;
            _lastPointerLocalPosition = pointerLocalPosition;
            return true;
        }

        private void ApplyPanDelta(RectTransform viewport, Vector2 delta)
        {
            var content = _scrollRect.content;
            var anchoredPosition = content.anchoredPosition;

            // An axis moves only when the scaled content is larger than the viewport on it;
            // otherwise that coordinate is left as it is.
            if (CanPanHorizontally(viewport, content))
            {
                anchoredPosition.x += delta.x;
                anchoredPosition.x = ClampHorizontalAnchoredPosition(viewport, content, anchoredPosition.x);
            }

            if (CanPanVertically(viewport, content))
            {
                anchoredPosition.y += delta.y;
                anchoredPosition.y = ClampVerticalAnchoredPosition(viewport, content, anchoredPosition.y);
            }

            // When clamping cancels the move, for example at an edge, listeners are not notified.
            if (anchoredPosition == content.anchoredPosition)
            {
                return;
            }

            content.anchoredPosition = anchoredPosition;
            NotifyGraphChanged(refreshConnections: false);
        }

        public void OnScroll(PointerEventData eventData)
        {
            // Horizontal-only scroll events carry zero y and are ignored.
            if (!_allowWheelZoom || _scrollRect == null || _scrollRect.content == null || eventData == null || Mathf.Approximately(eventData.scrollDelta.y, 0f))
            {
                return;
            }

            var viewport = _scrollRect.viewport != null ? _scrollRect.viewport : _scrollRect.GetComponent<RectTransform>();
            if (viewport == null)
            {
                return;
            }

            var eventCamera = ResolveEventCamera(viewport);
            if (!RectTransformUtility.RectangleContainsScreenPoint(viewport, eventData.position, eventCamera))
            {
                return;
            }

            if (ShouldIgnoreScroll(eventData))
            {
                return;
            }

            ApplyZoom(viewport, eventData.position, eventData.scrollDelta.y);
        }

        private bool IsButtonEnabled(PointerEventData.InputButton button)
        {
            return button switch
            {
                PointerEventData.InputButton.Right => _allowRightButton,
                PointerEventData.InputButton.Middle => _allowMiddleButton,
                _ => false,
            };
        }

        /// <summary>
        /// Allowed x range is viewport width minus scaled width up to 0. Example: viewport 800,
        /// content 1000 at scale 1.2 gives 1200, so x stays in [-400, 0]; narrower content pins x
        /// at 0.
        /// </summary>
        private static float ClampHorizontalAnchoredPosition(RectTransform viewport, RectTransform content, float anchoredPositionX)
        {
            var maxX = Mathf.Min(0f, viewport.rect.width - GetScaledSize(content).x);
            return Mathf.Clamp(anchoredPositionX, maxX, 0f);
        }

        /// <summary>
        /// Allowed y range is 0 up to scaled height minus viewport height. Example: viewport 600,
        /// content 500 at scale 1.5 gives 750, so y stays in [0, 150].
        /// </summary>
        private static float ClampVerticalAnchoredPosition(RectTransform viewport, RectTransform content, float anchoredPositionY)
        {
            var maxY = Mathf.Max(0f, GetScaledSize(content).y - viewport.rect.height);
            return Mathf.Clamp(anchoredPositionY, 0f, maxY);
        }

        private void ApplyZoom(RectTransform viewport, Vector2 screenPosition, float scrollDeltaY)
        {
            var content = _scrollRect.content;
            var currentScale = content.localScale.x;
            // Caps one event's delta at ±3 so a large wheel report cannot jump the scale far.
            var normalizedDelta = Mathf.Clamp(scrollDeltaY, -3f, 3f);
            // Example: scale 1.0, delta 1, sensitivity 0.1 gives 1.1; delta -5 is capped to -3,
            // giving 0.7, which the limits raise to 0.75.
            var targetScale = Mathf.Clamp(currentScale * (1f + (normalizedDelta * _zoomSensitivity)), Mathf.Min(_minZoom, _maxZoom), Mathf.Max(_minZoom, _maxZoom));
            if (Mathf.Approximately(targetScale, currentScale))
            {
                return;
            }

            // The point under the cursor in content-local space, taken before the scale changes.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(content, screenPosition, ResolveEventCamera(viewport), out var localPoint))
            {
                return;
            }

            // That point sits at localPoint times scale from the pivot, so shifting by (old − new)
            // × localPoint keeps it under the cursor. Example: localPoint (100, -50), scale 1 to
            // 1.1, shift (-10, 5).
            var anchoredPosition = content.anchoredPosition + ((currentScale - targetScale) * localPoint);
            content.localScale = new Vector3(targetScale, targetScale, 1f);
            // Unlike panning, both axes are clamped here, so zooming out pulls the content back
            // into range.
            content.anchoredPosition = ClampAnchoredPosition(viewport, content, anchoredPosition);
            NotifyGraphChanged(refreshConnections: true);
        }

        private bool ShouldIgnoreScroll(PointerEventData eventData)
        {
            // Uses the raycast hit when there is one, otherwise the object the pointer entered.
            var hitObject = eventData.pointerCurrentRaycast.gameObject != null ? eventData.pointerCurrentRaycast.gameObject : eventData.pointerEnter;
            if (hitObject == null)
            {
                return false;
            }

            // Wheel input over text fields or scrollbars is left to those controls.
            if (hitObject.GetComponentInParent<TMPro.TMP_InputField>() != null ||
                hitObject.GetComponentInParent<InputField>() != null ||
                hitObject.GetComponentInParent<Scrollbar>() != null)
            {
                return true;
            }

            // A different ScrollRect among the hit object's parents keeps the wheel for itself.
            var nestedScrollRect = hitObject.GetComponentInParent<ScrollRect>();
            return nestedScrollRect != null && nestedScrollRect != _scrollRect;
        }

        private Vector2 ClampAnchoredPosition(RectTransform viewport, RectTransform content, Vector2 anchoredPosition)
        {
            anchoredPosition.x = ClampHorizontalAnchoredPosition(viewport, content, anchoredPosition.x);
            anchoredPosition.y = ClampVerticalAnchoredPosition(viewport, content, anchoredPosition.y);
            return anchoredPosition;
        }

        private static bool CanPanHorizontally(RectTransform viewport, RectTransform content)
        {
            return GetScaledSize(content).x > viewport.rect.width;
        }

        private static bool CanPanVertically(RectTransform viewport, RectTransform content)
        {
            return GetScaledSize(content).y > viewport.rect.height;
        }

        private static Vector2 GetScaledSize(RectTransform content)
        {
            var scale = content.localScale;
            // Abs keeps sizes positive under mirrored (negative) scale.
            return new Vector2(content.rect.width * Mathf.Abs(scale.x), content.rect.height * Mathf.Abs(scale.y));
        }

        private void NotifyGraphChanged(bool refreshConnections)
        {
            // Zeroing velocity stops inertia after a manual move; invoking onValueChanged lets
            // listeners react as if the user scrolled. Panning passes false, so only zoom
            // refreshes connections.
            _scrollRect.velocity = Vector2.zero;
            _scrollRect.onValueChanged?.Invoke(_scrollRect.normalizedPosition);
            if (refreshConnections)
            {
                _graphView?.RefreshConnections();
            }
        }

        private static bool TryGetLocalPointerPosition(RectTransform viewport, Vector2 screenPosition, out Vector2 localPointerPosition)
        {
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(viewport, screenPosition, ResolveEventCamera(viewport), out localPointerPosition);
        }

        private static Camera ResolveEventCamera(RectTransform viewport)
        {
            var canvas = viewport.GetComponentInParent<Canvas>();
            // Overlay canvases, or no canvas, use a null camera, as RectTransformUtility expects
            // for screen-space overlay.
            if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                return null;
            }

            return canvas.worldCamera;
        }

        /// <summary>
        /// True only on the frame the press began, so a button already held when the pointer enters
        /// the viewport does not start a pan.
        /// </summary>
        private static bool WasPanButtonPressedThisFrame(Mouse mouse, PointerEventData.InputButton button)
        {
            return button switch
            {
                PointerEventData.InputButton.Right => mouse.rightButton.wasPressedThisFrame,
                PointerEventData.InputButton.Middle => mouse.middleButton.wasPressedThisFrame,
                _ => false,
            };
        }

        /// <summary>
        /// Checks the held state, which keeps an active pan going from frame to frame.
        /// </summary>
        private static bool IsPanButtonPressed(Mouse mouse, PointerEventData.InputButton button)
        {
            return button switch
            {
                PointerEventData.InputButton.Right => mouse.rightButton.isPressed,
                PointerEventData.InputButton.Middle => mouse.middleButton.isPressed,
                _ => false,
            };
        }
    }
}
