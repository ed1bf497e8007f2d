using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public class GraphView : MonoBehaviour
    {
        [SerializeField] private RectTransform mask;
        [SerializeField] private RectTransform scaleParent;
        [SerializeField] private RectTransform positionParent;
        [SerializeField] private float nodeStartDistanceFromParentTopEdge = 100;

        /// <summary>
        /// Returns a point in positionParent space near the top centre of the visible mask, so new
        /// nodes appear in view whatever the pan and zoom.
        /// </summary>
        public Vector2 GetSpawnPosition()
        {
            Rect maskRect = mask.rect;
            // Only the x scale is read, so uniform scaling is assumed.
            float scale = scaleParent.localScale.x;
            // The current pan offset.
            Vector2 position = positionParent.anchoredPosition;
            // The distance from the center of the mask to the half-height of the mask, minus the desired distance from
            // the top edge.
            float distanceFromTopToCenterOfMask = maskRect.size.y / 2 - nodeStartDistanceFromParentTopEdge;
            // The local point at the center of the mask, minus the pan offset.
            // Localized to the positionParent.
            Vector2 pointInMask = maskRect.center - position;
            // Because the pan offset is scaled, scale down the distance from the top, and move the position up by that
            // distance.
            pointInMask.y += distanceFromTopToCenterOfMask / scale;
            // For example, mask height 600, top distance 100, scale 2 and pan (0,0) give an offset
            // of (300-100)/2 = 100 above the mask centre.
            return pointInMask;
        }
    }
}
