/*
 * Each frame moves the hit rectangle's center to the point Rectangle.ExtentsIntersection returns
 * for this rectangle's extents and the direction to the target's center, offset by this
 * rectangle's center; the hit rectangle keeps its size. All rectangles are read and written in
 * parent space.
 */
using ValdeDor.Common.Utilities.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities
{
    [RequireComponent(typeof(Image))]
    public class PerimeterHitTestMB : MonoBehaviour
    {
        [SerializeField] private RectTransform target;
        [SerializeField] private RectTransform hit;

        /// <summary>
        /// Null when this object's transform is not a RectTransform.
        /// </summary>
        public RectTransform RT => transform as RectTransform;
        private void OnDrawGizmos()
        {
            // Draws a line from this object to the target in the Scene view.
            Gizmos.DrawLine(transform.position, target.position);
        }
        private void Update()
        {
            var targetRect = (Rectangle)UIHelper.GetParentSpaceRect(target);
            var hitRect = (Rectangle)UIHelper.GetParentSpaceRect(hit);
            var myRect = (Rectangle)UIHelper.GetParentSpaceRect(RT);

            var directionToTarget = targetRect.Center - myRect.Center;
            var intersection = Rectangle.ExtentsIntersection(myRect.Extents, directionToTarget) + myRect.Center;

            hitRect = hitRect.WithCenter(intersection);
            UIHelper.SetParentSpaceRect(hit, hitRect);
        }
    }
}
