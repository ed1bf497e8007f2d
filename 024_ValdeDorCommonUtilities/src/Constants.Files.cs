/*
 * Builds the default content file paths by joining a FileLocations folder with a file name and the
 * current FileExtensions suffix. Touching these fields therefore triggers FileLocations
 * initialization first.
 */
using System.IO;

namespace ValdeDor.Common.Utilities
{
    public partial class Constants
    {
        public static class Files
        {
            public static readonly string DefaultBook = Path.Combine(FileLocations.Book, $"Default{FileExtensions.Book}");
            /// <summary>
            /// No default chapter path exists, so callers receive null and must check for it.
            /// </summary>
            public static readonly string DefaultChapter = null;
            public static readonly string DefaultPlayer = Path.Combine(FileLocations.Player, $"a2d5b536-41e7-4230-b775-41475011ba02{FileExtensions.Player}");
            public static readonly string DefaultSpark = Path.Combine(FileLocations.Spark, "Entities", "Primitives", $"a5f8fca7-a78c-042c-397e-33b44189463c{FileExtensions.Spark}");
        }
    }
}
