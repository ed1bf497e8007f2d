using System.IO;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// The default assets (books, sparks, templates...) ship in StreamingAssets laid out as they
    /// are under persistentDataPath, and are copied there so the file loaders find them.
    /// </summary>
    public static class StreamingAssetsUtility
    {
        private static bool s_restored;

        /// <summary>
        /// Restores the defaults once per session; later calls do nothing.
        /// </summary>
        public static void EnsureDefaultAssetsRestored()
        {
            if (s_restored)
            {
                return;
            }

            RestoreDefaultAssetsToPersistentDataPath();
        }

        /// <summary>
        /// Copies every default file that is missing from persistentDataPath. Files already there
        /// are kept, so the user's edits of a default survive.
        /// </summary>
        public static void RestoreDefaultAssetsToPersistentDataPath()
        {
            s_restored = true;
            string source = Application.streamingAssetsPath;
            if (!Directory.Exists(source))
            {
                return;
            }

            string destination = Application.persistentDataPath;
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(destination, Path.GetRelativePath(source, file));
                if (File.Exists(target))
                {
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }
}
