/*
 * Creates a TextMeshPro font asset from an installed OS font found by file name, returning null
 * when none matches.
 */
using System.IO;
using TMPro;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public static class FontUtilities
    {
        public static TMP_FontAsset GetSystemFont(string fontName)
        {
            var fonts = Font.GetPathsToOSFonts();
            // Matches the file name without extension exactly and case-sensitively, and takes the
            // first hit. Each successful call builds a new Font and font asset.
            var index = fonts.FindIndex(x => Path.GetFileNameWithoutExtension(x) == fontName);
            if (index != -1)
            {
                var fontAsset = TMP_FontAsset.CreateFontAsset(new Font(fonts[index]));
                return fontAsset;
            }
            return null;
        }
    }
}
