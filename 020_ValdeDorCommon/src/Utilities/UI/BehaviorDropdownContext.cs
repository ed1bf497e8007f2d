/*
 * Marker component plus static helpers shared by the dropdown and autocomplete layouts. Callers
 * first check that a control lies under an enabled instance. They then measure the widest option,
 * size and horizontally clamp the popup against the root canvas in screen space, and finally
 * scroll the chosen item to the centre of its list. ScreenBounds writes into one static corners
 * buffer shared by every call.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI
{
    /// <summary>
    /// Marks a parameter-control subtree whose dropdown popup must stay inside the visible canvas.
    /// </summary>
    public sealed class BehaviorDropdownContext : MonoBehaviour
    {
        /// <summary>
        /// Reused by ScreenBounds so no array is allocated per call.
        /// </summary>
        private static readonly Vector3[] _corners = new Vector3[4];

        public static bool Contains(Component control)
        {
            var context = control.GetComponentInParent<BehaviorDropdownContext>();
            // A disabled or inactive context counts as absent.
            return context && context.isActiveAndEnabled;
        }

        public static float Measure(TMP_Text label, IEnumerable<string> options, float padding)
        {
            var width = 0f;
            var autoSize = label.enableAutoSizing;
            // Auto-sizing is switched off so preferred widths use the label's set font size. The
            // finally block restores it even if enumeration throws.
            label.enableAutoSizing = false;
            try
            {
                foreach (var option in options)
                    width = Mathf.Max(width, label.GetPreferredValues(option ?? string.Empty,
                        float.PositiveInfinity, float.PositiveInfinity).x);
            }
            finally
            {
                label.enableAutoSizing = autoSize;
            }
            // Null options measure as empty, negative padding counts as zero, and the sum is
            // rounded up. For example, widest 101.2 plus padding 12 gives 114. With no options the
            // result is just the padding.
            return Mathf.Ceil(width + Mathf.Max(0f, padding));
        }

        public static void ScrollToSelection(ScrollRect scroll, RectTransform selected)
        {
            if (!scroll || !scroll.content || !selected || !selected.gameObject.activeInHierarchy) return;

            // The layout is rebuilt first so the content and item rects are current before they
            // are measured.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)scroll.transform);
            var content = scroll.content;
            var viewport = scroll.viewport ? scroll.viewport : (RectTransform)scroll.transform;
            // The viewport height is converted into content-local units so it can be compared with
            // content.rect.
            var viewportHeight = content.InverseTransformVector(viewport.TransformVector(Vector3.up * viewport.rect.height)).magnitude;
            var scrollRange = content.rect.height - viewportHeight;
            // Content that fits inside the viewport needs no scrolling.
            if (scrollRange <= 0f) return;

            var selectedCenter = content.InverseTransformPoint(selected.TransformPoint(selected.rect.center)).y;
            // This is the content offset that puts the item's centre in the middle of the
            // viewport. For example, with content yMax 0 and height 500, a viewport of 200 and an
            // item centre at -250: offset 150, range 300, ratio 0.5, position 0.5.
            var viewportTop = content.rect.yMax - selectedCenter - viewportHeight * 0.5f;
            scroll.StopMovement();
            // A normalized position of 1 is the top, hence the inversion. Clamping leaves items
            // near either end at that end.
            scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01(viewportTop / scrollRange);
        }

        public static void Layout(RectTransform field, RectTransform popup, float preferredWidth)
        {
            var fieldCanvas = field.GetComponentInParent<Canvas>();
            if (!fieldCanvas) return;

            var rootCanvas = fieldCanvas.rootCanvas;
            // Screen-space overlay canvases convert coordinates with a null camera.
            Camera camera = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : rootCanvas.worldCamera;
            var playableBounds = ScreenBounds((RectTransform)rootCanvas.transform, camera);
            var pixelRect = rootCanvas.pixelRect;
            // Only the horizontal extent is narrowed to the canvas pixel rect; vertical placement
            // is never changed.
            playableBounds.xMin = Mathf.Max(playableBounds.xMin, pixelRect.xMin);
            playableBounds.xMax = Mathf.Min(playableBounds.xMax, pixelRect.xMax);
            if (playableBounds.width <= 0f || popup.rect.width <= 0f) return;

            var oldBounds = ScreenBounds(popup, camera);
            // Pixels per local unit. For example, a 300-unit popup spanning 600 pixels gives 2.
            var screenScale = oldBounds.width / popup.rect.width;
            if (screenScale <= 0f) return;

            var fieldBounds = ScreenBounds(field, camera);
            var preferredLocalWidth = Mathf.Max(preferredWidth, fieldBounds.width / screenScale);
            var maximumLocalWidth = playableBounds.width / screenScale;
            // The width is at least the field's width and at most the playable width. For example,
            // at scale 2: preferred 250, field 400px → 200, playable 1000px → 500, so the result
            // is 250.
            var width = Mathf.Min(preferredLocalWidth, maximumLocalWidth);
            popup.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);

            var bounds = ScreenBounds(popup, camera);
            // The popup's left edge is aligned with the field, then pulled left so its right edge
            // stays inside. A popup wider than the bounds is pinned to the left edge.
            var targetX = Mathf.Clamp(fieldBounds.xMin,
                playableBounds.xMin, Mathf.Max(playableBounds.xMin, playableBounds.xMax - bounds.width));
            // Shifting the pivot's screen point by the left-edge offset moves the whole popup
            // horizontally.
            var screenPoint = RectTransformUtility.WorldToScreenPoint(camera, popup.position)
                              + new Vector2(targetX - bounds.xMin, 0f);

            // If the point cannot be projected onto the popup's plane, the position is left as it
            // was.
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(popup, screenPoint, camera, out var worldPoint))
                popup.position = worldPoint;
        }

        /// <summary>
        /// Axis-aligned screen rect enclosing all four world corners, so rotated or scaled rects
        /// are still bounded.
        /// </summary>
        private static Rect ScreenBounds(RectTransform rect, Camera camera)
        {
            rect.GetWorldCorners(_corners);
            var min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            var max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            foreach (var corner in _corners)
            {
                var point = RectTransformUtility.WorldToScreenPoint(camera, corner);
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }
}
