// Stand-in for UnityEngine.Random and ColorUtility (Unity is not available here): random numbers from
// System.Random, and HTML colour parsing.
using System;
using System.Globalization;

namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// Values come from an unseeded System.Random, so no sequence matches Unity's generator for
        /// any seed, and this stub offers no way to set the seed.
        /// </summary>
        static System.Random s_Random = new System.Random();

        /// <summary>A number in [0, 1], both ends included.</summary>
        public static float value => (float)(s_Random.Next(0, 16777217) / 16777216.0);

        /// <summary>Both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>The maximum is excluded; min is returned when max is not above it.</summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? s_Random.Next(minInclusive, maxExclusive) : minInclusive;

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = s_Random.NextDouble() * 2.0 * Math.PI, radius = Math.Sqrt(s_Random.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }

        public static Color ColorHSV() => Color.HSVToRGB(value, value, value, true);
    }

    public static class ColorUtility
    {
        static readonly (string name, Color color)[] s_Named =
        {
            ("red", Color.red), ("cyan", Color.cyan), ("blue", Color.blue), ("darkblue", new Color(0f, 0f, 160f / 255f)),
            ("lightblue", new Color(173f / 255f, 216f / 255f, 230f / 255f)), ("purple", new Color(128f / 255f, 0f, 128f / 255f)),
            ("yellow", new Color(1f, 1f, 0f)), ("lime", new Color(0f, 1f, 0f)), ("fuchsia", new Color(1f, 0f, 1f)),
            ("white", Color.white), ("silver", new Color(192f / 255f, 192f / 255f, 192f / 255f)), ("grey", new Color(128f / 255f, 128f / 255f, 128f / 255f)),
            ("gray", new Color(128f / 255f, 128f / 255f, 128f / 255f)), ("black", Color.black), ("orange", new Color(1f, 165f / 255f, 0f)),
            ("brown", new Color(165f / 255f, 42f / 255f, 42f / 255f)), ("maroon", new Color(128f / 255f, 0f, 0f)),
            ("green", new Color(0f, 128f / 255f, 0f)), ("olive", new Color(128f / 255f, 128f / 255f, 0f)),
            ("navy", new Color(0f, 0f, 128f / 255f)), ("teal", new Color(0f, 128f / 255f, 128f / 255f)),
            ("aqua", new Color(0f, 1f, 1f)), ("magenta", new Color(1f, 0f, 1f))
        };

        /// <summary>#RGB, #RGBA, #RRGGBB, #RRGGBBAA or a colour name.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(htmlString))
                return false;
            if (htmlString[0] != '#')
            {
                foreach (var (name, c) in s_Named)
                {
                    if (string.Equals(name, htmlString, StringComparison.OrdinalIgnoreCase))
                    {
                        color = c;
                        return true;
                    }
                }

                return false;
            }

            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                var expanded = new char[hex.Length * 2];
                for (int i = 0; i < hex.Length; i++)
                    expanded[2 * i] = expanded[2 * i + 1] = hex[i];
                hex = new string(expanded);
            }

            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
                return false;
            if (hex.Length == 6)
                v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
