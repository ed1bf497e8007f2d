// Stand-in for UnityEngine.Font (Unity is not available here): a font file by path, and the font
// files installed on this machine; no glyph is rasterized.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = Path.GetFileNameWithoutExtension(name);
            path = name;
        }

        /// <summary>The font file this font was made from, if any.</summary>
        internal string path { get; }

        /// <summary>The .ttf/.otf/.ttc files in the system's and the user's font folders.</summary>
        public static string[] GetPathsToOSFonts()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var folders = new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(home, ".fonts"), Path.Combine(home, ".local/share/fonts"),
                "/System/Library/Fonts", "/Library/Fonts", Path.Combine(home, "Library/Fonts")
            };
            string[] extensions = { ".ttf", ".otf", ".ttc" };
            return folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)).Distinct()
                .SelectMany(f => SafeFiles(f))
                .Where(f => extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .ToArray();
        }

        static IEnumerable<string> SafeFiles(string folder)
        {
            try
            {
                return Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            }
            catch (Exception)
            {
                return new string[0];
            }
        }
    }
}
