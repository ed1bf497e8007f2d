using System.Globalization;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public static class StringParseExtensions
    {
        /// <summary>
        /// Reads a vector written by Vector3.ToString, e.g. "(1.00, 2.00, 3.00)"; text that is not
        /// three numbers gives the fallback.
        /// </summary>
        public static Vector3 ParseVector3(this string text, Vector3 fallback)
        {
            string[] parts = text.Trim().TrimStart('(').TrimEnd(')').Split(',');
            if (parts.Length != 3)
                return fallback;
            var values = new float[3];
            for (int i = 0; i < 3; i++)
            {
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                    return fallback;
            }

            return new Vector3(values[0], values[1], values[2]);
        }
    }
}
