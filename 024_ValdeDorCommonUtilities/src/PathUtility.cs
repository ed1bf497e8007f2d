using System;
using System.IO;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public static class PathUtility
    {
        /// <summary>
        /// Gets the name after the first \ or / in reverse (i.e. from the last slash, backwards).
        /// </summary>
        /// <param name="path">The path being used. Must be an existing directory.</param>
        public static string GetNameAfterAllSeparators(string path)
        {
            // A path that is not an existing directory yields an empty string.
            if(!Directory.Exists(path))
            {
                return "";
            }

            var index1 = path.LastIndexOf('/');
            var index2 = path.LastIndexOf('\\');
            // Only slashes count as separators, so a dot in the name is kept:
            // "Data/Levels/v1.2" gives "v1.2". With no separator at all, Max is -1 and the whole path
            // is returned.
            var index = Math.Max(index1, index2) + 1;
            var length = path.Length - index;

            return path.Substring(index, length);
        }

        /// <summary>
        /// Determines if path 1 is a subdirectory of path 2.
        /// </summary>
        /// <param name="path1">The path which may or may not be a subdirectory of path2.</param>
        /// <param name="path2">The main directory.</param>
        /// <returns>True if path1 is a subdirectory of path2, false otherwise.</returns>
        public static bool IsSubDirectoryOf(this string path1, string path2)
        {
            // Change paths to be the same type. Make sure to always use the alternate directory separator.
            path1 = path1.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            path2 = path2.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // This is a culture-sensitive prefix test on the raw strings that must end at a separator;
            // neither path is made absolute.
            return path1.StartsWith(path2)
                && (path1.Length == path2.Length
                    || path2.EndsWith(Path.AltDirectorySeparatorChar.ToString())
                    || (path1.Length > path2.Length && path1[path2.Length] == Path.AltDirectorySeparatorChar));
        }

        /// <summary>
        /// Replaces the primary directory separator with the alternate one.
        /// </summary>
        public static string NormalizePath(this string path)
        {
            // On platforms where both separators are '/', this returns the path unchanged.
            return path.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
