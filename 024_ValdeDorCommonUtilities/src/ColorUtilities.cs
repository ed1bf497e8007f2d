/*
 * Chooses a white or black grid color that contrasts with the background's luminance.
 */
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public static class ColorUtilities
    {
        public static Color GetSuggestedGridColor(Color backgroundColor)
        {
            // Weighted luminance with Rec. 709 weights; a background of (0.4, 0.4, 0.4) gives 0.4,
            // below the threshold, so white.
            double g = 0.2126 * backgroundColor.r + 0.7152 * backgroundColor.g + 0.0722 * backgroundColor.b;

            if (g < 0.5)
            {
                return Color.white;
            }

            return Color.black;
        }
    }
}
