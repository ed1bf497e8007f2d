/*
 * Wipes the app's persistent data folder while keeping chosen subfolders, then restores default
 * assets. PurgeCache raises the flag and generation counter, awaits every PurgeStarting handler,
 * and then runs the synchronous purge. Safe folders are moved to the temporary cache path,
 * everything else at the top level is deleted except Player.log, the folders are moved back, and
 * defaults are restored. PurgeCompleted fires and the flag clears even when a step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace ValdeDor.Common.Utilities
{
    public static class PurgeCacheUtils
    {
        public static event Func<Task> PurgeStarting;
        public static event Action PurgeCompleted;
        public static bool IsPurgeInProgress { get; private set; }
        /// <summary>
        /// Increases by one at the start of each purge, so holders of an earlier value can tell
        /// that a purge has happened since.
        /// </summary>
        public static int PurgeGeneration { get; private set; }

        public static async Task PurgeCache(List<string> safeFolders = null)
        {
            // Both are set before any handler runs, so handlers already see the purge as under
            // way.
            IsPurgeInProgress = true;
            PurgeGeneration++;

            try
            {
                await NotifyPurgeStarting();
                PurgeCacheInternal(safeFolders);
            }
            finally
            {
                IsPurgeInProgress = false;
                // Inside finally, so listeners are told of the end even if a handler or a file
                // operation throws.
                PurgeCompleted?.Invoke();
            }
        }

        private static Task NotifyPurgeStarting()
        {
            var handlers = PurgeStarting?.GetInvocationList()
                .Cast<Func<Task>>()
                .ToList();

            // Handlers run together; a handler that returns a null Task is treated as already
            // complete.
            return handlers is null
                ? Task.CompletedTask
                : Task.WhenAll(handlers.Select(handler => handler() ?? Task.CompletedTask));
        }

        /// <summary>
        /// Purges the cache by deleting all files in the persistent data path except for the safeFolders.
        /// It also restores the default assets to the persistent data path.
        /// This method should be used for testing purposes.
        /// </summary>
        /// <param name="safeFolders">The folders which shouldn't be deleted. List of format {relative path}/{folder name}</param>
        private static void PurgeCacheInternal(List<string> safeFolders)
        {
            var moveLookup = new Dictionary<string, string>();

            if (safeFolders != null)
            {
                foreach (var safeFolder in safeFolders.Select(x => Path.Combine(Application.persistentDataPath, x)))
                {
                    if (Directory.Exists(safeFolder))
                    {
                        // Only the last path segment is kept, so "Data/Saves" is parked as "Saves"
                        // in the cache folder.
                        var targetPath = Path.Combine(Application.temporaryCachePath, Path.GetFileName(safeFolder));
                        var newTargetPath = targetPath;
                        int targetIncrement = 0;
                        // Avoids a clash with an existing folder: "Saves" is tried first, then
                        // "Saves 0", then "Saves 1", and so on.
                        while (Directory.Exists(newTargetPath))
                        {
                            newTargetPath = string.Format("{0} {1}", targetPath, targetIncrement);
                            targetIncrement++;
                        }

                        Directory.Move(safeFolder, newTargetPath);
                        moveLookup.Add(safeFolder, newTargetPath);
                    }
                }
            }
            DirectoryInfo directoryInfo = new DirectoryInfo(Application.persistentDataPath);

            try
            {
                // Only files directly in the folder are deleted here; everything below is removed
                // with its subdirectory.
                foreach (FileInfo file in directoryInfo.GetFiles().Where(x => x.Name != "Player.log"))
                {
                    file.Delete();
                }

                foreach (DirectoryInfo subDirectory in directoryInfo.GetDirectories())
                {
                    subDirectory.Delete(true);
                }
            }
            finally
            {
                // In finally, so parked folders come back even when a delete fails.
                foreach (var pair in moveLookup)
                {
                    var fromFolder = Path.GetDirectoryName(pair.Key);
                    // A nested safe folder such as "Data/Saves" has lost its parent "Data" in the
                    // delete, so the parent is recreated before the move back.
                    if (!Directory.Exists(fromFolder))
                    {
                        Directory.CreateDirectory(fromFolder);
                    }

                    Directory.Move(pair.Value, pair.Key);
                }
            }

            // Runs only after the safe folders are back; if deletion or the move back throws,
            // defaults are not restored.
            RestoreDefaultAssets();
        }

        /// <summary>
        /// Purges the cache and deletes all player prefs.
        /// </summary>
        public static async Task PurgeCacheAndDeletePlayerPrefs(List<string> safeFolders = null)
        {
            // Prefs are cleared and saved before the purge, so they are gone even if the purge
            // fails.
            PlayerPrefs.DeleteAll();
            PlayerPrefs.Save();
            await PurgeCache(safeFolders);
        }

        #region private functions

        private static void RestoreDefaultAssets()
        {
            StreamingAssetsUtility.RestoreDefaultAssetsToPersistentDataPath();
        }

        #endregion
    }
}
