using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities
{
    public partial class Constants
    {
        public static class Colors
        {
            /// <summary>
            /// Values are on a 0-255 scale while the other colours divide by 255, so channels above
            /// 1 clamp when the colour is rendered.
            /// </summary>
            public static readonly Color Red = new Color(255, 23, 79);
            public static readonly Color Green = new Color(23, 255, 144);
            public static readonly Color Blue = new Color(23, 153, 255);
            public static readonly Color Black = new Color(8, 9, 11);
            public static readonly Color White = new Color(255, 255, 255);
            public static readonly Color GreyDark = new Color(119, 119, 119);
            public static readonly Color GreyLight = new Color(45, 46, 48);

            /// <summary>
            /// Channels are divided by 255 to give the 0-1 range that Color expects, e.g. 80 gives
            /// about 0.31.
            /// </summary>
            public static readonly Color FontDark = new Color(80f / 255f, 80f / 255f, 80f / 255f);
            public static readonly Color FontLight = new Color(255f / 255f, 255f / 255f, 255f / 255f);
            public static readonly Color TabFontDark = new Color(230f, 230f, 230f);
            public static readonly Color TabFontLight = Color.white;

            public static readonly Color BackgroundDark = new Color(39f / 255f, 40f / 255f, 42f / 255f);
            public static readonly Color BackgroundLight = new Color(64f / 255f, 59f / 255f, 61f / 255f);

            /// <summary>
            /// Worked example: 241/255 is about 0.945, 128/255 is about 0.502 and 85/255 is about
            /// 0.333.
            /// </summary>
            public static readonly Color EmberOrange = new Color(241f / 255f, 128f / 255f, 85f / 255f);

        }
    }
}
