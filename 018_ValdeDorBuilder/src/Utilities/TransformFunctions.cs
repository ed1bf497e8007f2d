using UnityEngine;

namespace ValdeDor.Builder.Utilities
{
    public static class TransformFunctions
    {
        /// <summary>
        /// Returns the current distance along the drag direction divided by the start distance from
        /// the center; start (2,0), current (3,1), center (0,0) gives 1.5. Past the center the
        /// factor turns negative; a drag that starts on the center scales by 1.
        /// </summary>
        public static float GetScaleFactorFromDragInfo(
            Vector2 dragStart,
            Vector2 dragCurrent,
            Vector2 selectionCenter)
        {
            Vector2 dragOffset = dragStart - selectionCenter;
            float dragDistance = dragOffset.magnitude;
            // A drag starting exactly on the center has no direction to scale along.
            if (dragDistance == 0f)
                return 1f;
            Vector2 dragNormal = dragOffset / dragDistance;
            Vector2 currentProjectedOnNormal = Vector3.Project(
                dragCurrent - selectionCenter,
                dragNormal);
            // The projection's length is signed along the drag direction, so dragging past the
            // center mirrors the selection.
            float scaleFactor = Vector2.Dot(currentProjectedOnNormal, dragNormal) / dragDistance;

            return scaleFactor;
        }
    }
}
