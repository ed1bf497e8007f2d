/*
 * Defines the shared colour palette as static Unity Color values, each channel written on a 0-255
 * scale and divided by 255 because Color takes floats from 0 to 1. No alpha is passed, so every
 * colour is fully opaque.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities
{
    public partial class Constants
    {
        /// <summary>
        /// Example: EmberOrange's red channel 241 becomes 241/255 ≈ 0.945. The values are readonly
        /// fields rather than consts because Color is a struct built at run time.
        /// </summary>
        public static class Colors
        {
            /// <summary>
            /// Channels are given on a 0-255 scale and divided by 255, like the other colours.
            /// </summary>
            public static readonly Color Red = new Color(255f / 255f, 23f / 255f, 79f / 255f);
            public static readonly Color Green = new Color(23f / 255f, 255f / 255f, 144f / 255f);
            public static readonly Color Blue = new Color(23f / 255f, 153f / 255f, 255f / 255f);
            public static readonly Color Black = new Color(8f / 255f, 9f / 255f, 11f / 255f);
            public static readonly Color White = new Color(255f / 255f, 255f / 255f, 255f / 255f);
            public static readonly Color GreyDark = new Color(119f / 255f, 119f / 255f, 119f / 255f);
            public static readonly Color GreyLight = new Color(45f / 255f, 46f / 255f, 48f / 255f);

            public static readonly Color FontDark = new Color(80f / 255f, 80f / 255f, 80f / 255f);
            public static readonly Color FontLight = new Color(255f / 255f, 255f / 255f, 255f / 255f);
            public static readonly Color TabFontDark = new Color(230f / 255f, 230f / 255f, 230f / 255f);
            /// <summary>
            /// Uses Color.white, which holds the same (1, 1, 1, 1) value as White and FontLight.
            /// </summary>
            public static readonly Color TabFontLight = Color.white;

            public static readonly Color BackgroundDark = new Color(39f / 255f, 40f / 255f, 42f / 255f);
            public static readonly Color BackgroundLight = new Color(64f / 255f, 59f / 255f, 61f / 255f);

            /// <summary>
            /// Follows the same 0-255 convention as the rest of the palette; no other palette entry
            /// is built from it.
            /// </summary>
            public static readonly Color EmberOrange = new Color(241f / 255f, 128f / 255f, 85f / 255f);

        }
    }
}
