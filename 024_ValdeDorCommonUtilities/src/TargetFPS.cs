using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public static class TargetFPS
    {
        /// <summary>
        /// Caps the frame rate at fps when limit is set; otherwise the platform default applies.
        /// </summary>
        public static void Set(bool limit, int fps)
        {
            Application.targetFrameRate = limit ? fps : -1;
        }
    }
}
