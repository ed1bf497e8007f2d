/*
 * Each frame reads rectangles a and b in parent space and shifts b's center by the offset
 * Rectangle.IntersectionResolution returns for the pair. It then writes the shifted rectangle,
 * which keeps b's extents, to bResolved.
 */
using ValdeDor.Common.Utilities.UI;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public class RectangleCollisionTestMB : MonoBehaviour
    {
        [SerializeField] private RectTransform a;
        [SerializeField] private RectTransform b;
        [SerializeField] private RectTransform bResolved;

        public RectTransform RT => transform as RectTransform;

        private void Update()
        {
            var aRect = (Rectangle)UIHelper.GetParentSpaceRect(a);
            var bRect = (Rectangle)UIHelper.GetParentSpaceRect(b);
            var offset = Rectangle.IntersectionResolution(aRect, bRect);
            var bRes = Rectangle.CenterExtents(bRect.Center + offset, bRect.Extents);
            UIHelper.SetParentSpaceRect(bResolved, bRes);
        }
    }
}
