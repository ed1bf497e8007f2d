/*
 * Keeps an inner rect's center inside a bounding rect, in local or world space, by shrinking the
 * bounds by half the inner size on each side and clamping.
 */
using System;
using UnityEngine;

namespace Modalities.Content.HudEditor {
    public static class UIUtilities {
        public static Vector3 ClampToBounds(Vector3 localPosition, Rect boundingRect, Rect localRect, out (bool x, bool y) clampedXOrY
        )
        {
            var size = localRect.size / 2;
            var minRect = boundingRect.min + size;
            var maxRect = boundingRect.max - size;
            localPosition.x = Mathf.Clamp(localPosition.x, minRect.x, maxRect.x);
            // Each axis flag is true when the result is within 0.01 of a limit: bounds x 0..100
            // with width 20 give limits 10..90, so x=95 becomes 90 and x is true.
            clampedXOrY.x = Math.Abs(localPosition.x - minRect.x) < 0.01f || Math.Abs(localPosition.x - maxRect.x) < 0.01f;
            localPosition.y = Mathf.Clamp(localPosition.y, minRect.y, maxRect.y);
            clampedXOrY.y = Math.Abs(localPosition.y - minRect.y) < 0.01f || Math.Abs(localPosition.y - maxRect.y) < 0.01f;
            return localPosition;
        }

        public static Vector3 ClampToWorldBounds(Vector3 position, RectTransform boundingRect, RectTransform localRect
        )
        {
            var worldCorners = new Vector3[4];
            boundingRect.GetWorldCorners(worldCorners);

            var halfX = localRect.rect.width / 2;
            var halfY = localRect.rect.height / 2;

            // Corner 0 is bottom-left and corner 2 is top-right; the half extents come from the
            // local rect size, with no scale applied.
            var minX = worldCorners[0].x + halfX; 
            var maxX = worldCorners[2].x - halfX;
            
            var minY = worldCorners[0].y + halfY;
            var maxY = worldCorners[2].y - halfY;
            
            position.x = Mathf.Clamp(position.x,minX, maxX);
            position.y = Mathf.Clamp(position.y, minY, maxY);
            return position;
        }
    }
}
