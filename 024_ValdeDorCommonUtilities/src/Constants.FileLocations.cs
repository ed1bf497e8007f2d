/*
 * Builds the folder and file paths for user content under Unity's persistent data path. The base
 * path is read once and cached. Every other path is a Path.Combine of that base or of the Assets
 * folder, computed once when FileLocations is first touched.
 */
using System;
using System.IO;

namespace ValdeDor.Common.Utilities
{
    public partial class Constants
    {
        public static class FileLocations
        {
            /// <summary>
            /// Holds the cached base path so that Application.persistentDataPath is read only once.
            /// </summary>
            private static string _persistentDataPath;

            /// <summary>
            /// Reads the base path on the first call and returns the cached copy after that. An
            /// empty result is not cached, so the next call tries again.
            /// </summary>
            private static string FetchPersistentDataPath()
            {
                if (String.IsNullOrEmpty(_persistentDataPath))
                {
                    _persistentDataPath = UnityEngine.Application.persistentDataPath;
                }

                return _persistentDataPath;
            }
            
            // Common Values
            public static readonly string Assets = Path.Combine(FetchPersistentDataPath(), "Assets");
            /// <summary>
            /// Static readonly fields initialize in source order. Assets must stay above every
            /// field that combines it; otherwise Path.Combine gets null and the type initializer
            /// throws.
            /// </summary>
            public static readonly string Book = Path.Combine(Assets, "Books");
            public static readonly string Chapter = Path.Combine(Assets, "Chapters");
            public static readonly string Map = Path.Combine(Assets, "Maps");
            public static readonly string Player = Path.Combine(Assets, "Players");
            public static readonly string Presets = Path.Combine(Assets, "Presets");
            public static readonly string Avatars = Path.Combine(Assets, "Avatars");
            public static readonly string Spark = Path.Combine(Assets, "Sparks");
            /// <summary>
            /// Unlike its neighbours this field is not readonly, so code elsewhere can reassign it
            /// after initialization.
            /// </summary>
            public static string Supplemental = Path.Combine(Assets, "Supplemental");
            // Builder
            public static readonly string Layouts = Path.Combine(FetchPersistentDataPath(), "Layouts");
            /// <summary>
            /// Points at a single file directly under the base path, not at a folder.
            /// </summary>
            public static readonly string AssetIndex = Path.Combine(FetchPersistentDataPath(), "AssetIndex.pixindex");
            public static readonly string MiniScripts = Path.Combine(FetchPersistentDataPath(), "MiniScripts");
            public static readonly string Subgraphs = Path.Combine(FetchPersistentDataPath(), "Subgraphs");
        }
    }
}
