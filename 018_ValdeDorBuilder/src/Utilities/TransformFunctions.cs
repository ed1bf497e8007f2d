using UnityEngine;

namespace ValdeDor.Builder.Utilities
{
    public static class TransformFunctions
    {
        /// <summary>
        /// Returns the current distance along the drag direction divided by the start distance from
        /// the center; start (2,0), current (3,1), center (0,0) gives 1.5.
        /// </summary>
        public static float GetScaleFactorFromDragInfo(
            Vector2 dragStart,
            Vector2 dragCurrent,
            Vector2 selectionCenter)
        {
            Vector2 dragOffset = dragStart - selectionCenter;
            float dragDistance = dragOffset.magnitude;
            // A drag starting exactly on the center divides by zero.
            Vector2 dragNormal = dragOffset / dragDistance;
            Vector2 currentProjectedOnNormal = Vector3.Project(
                dragCurrent - selectionCenter,
                dragNormal);
            // A magnitude ratio is never negative, so dragging past the center does not flip the
            // sign.
            float scaleFactor = currentProjectedOnNormal.magnitude / dragDistance;

            return scaleFactor;
        }
    }
}
