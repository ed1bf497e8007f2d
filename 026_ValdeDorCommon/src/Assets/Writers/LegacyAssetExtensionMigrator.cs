/*
 * Converts assets saved under the legacy file extension. Each file is copied to the current
 * extension, and the legacy file is then moved to a .bak path. The entry point takes a book,
 * collects the Spark and Map GUIDs it references, and searches each content root recursively for
 * files named by GUID plus the legacy extension. At each level exceptions are logged rather than
 * thrown, so a failed migration never stops the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Utilities;
using static ValdeDor.Common.Utilities.Constants;

namespace ValdeDor.Common.Assets.Writers
{
    /// <summary>
    /// Converts asset files that still use the legacy extension. A copy with the current
    /// extension is written before the legacy file is moved aside as a backup.
    /// </summary>
    public static class LegacyAssetExtensionMigrator
    {
        public static void MigrateReferencedAssets(Book book)
        {
            if (book == null) return;

            try
            {
                book.FetchAllAssetGuidsInBook(out List<Guid> spark, out List<Guid> map, true);
                MigrateLegacyAssets(spark, FileLocations.Spark, FileExtensions.FileExtensionKind.Spark);
                MigrateLegacyAssets(map, FileLocations.Map, FileExtensions.FileExtensionKind.Map);
            }
            catch (Exception e)
            {
                LogUtility.LogException(e);
            }
        }

        /// <summary>
        /// Converts referenced Sparks or Maps found anywhere below a single content root.
        /// </summary>
        public static void MigrateLegacyAssets(
            IEnumerable<Guid> guids,
            string rootPath,
            FileExtensions.FileExtensionKind kind)
        {
            if (guids == null || string.IsNullOrEmpty(rootPath) || !Directory.Exists(rootPath))
                return;

            try
            {
                string legacyExtension = FileExtensions.Legacy(kind);
                // Empty and repeated GUIDs are dropped, so each GUID is searched once. One GUID
                // can still match several files in different subfolders.
                foreach (Guid guid in guids.Where(x => x != Guid.Empty).Distinct())
                {
                    foreach (string legacyFile in Directory.GetFiles(
                        rootPath, $"{guid}{legacyExtension}", SearchOption.AllDirectories))
                    {
                        MigrateLegacyAsset(legacyFile, kind);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtility.LogException(e);
            }
        }

        public static bool MigrateLegacyAsset(string legacyFile, FileExtensions.FileExtensionKind kind)
        {
            if (string.IsNullOrEmpty(legacyFile) || !File.Exists(legacyFile))
                return false;

            // The suffix check ignores case. It protects direct callers who pass a path that does
            // not end in the legacy extension.
            if (!legacyFile.EndsWith(FileExtensions.Legacy(kind), StringComparison.OrdinalIgnoreCase))
                return false;

            string currentFile = FileExtensions.WithCurrentExtension(legacyFile, kind);
            try
            {
                // An existing current file is kept, not overwritten. The legacy file is still
                // moved aside, so running again completes a migration that stopped after the copy.
                if (!File.Exists(currentFile))
                    File.Copy(legacyFile, currentFile);

                if (!File.Exists(currentFile))
                {
                    LogUtility.LogWarning(
                        $"Skipped legacy asset backup because current copy was not created: {legacyFile}");
                    return false;
                }

                // Moving the file instead of deleting it keeps the original as a backup. The
                // legacy name is gone afterwards, so later searches do not find the file again.
                File.Move(legacyFile, GetNextBackupPath(legacyFile));
                return true;
            }
            catch (Exception e)
            {
                LogUtility.LogException(e);
                return false;
            }
        }

        private static string GetNextBackupPath(string legacyFile)
        {
            // For example, if name.bak and name.bak.1 already exist, the loop tries name.bak.1,
            // then returns name.bak.2.
            string firstBackupFile = $"{legacyFile}.bak";
            if (!File.Exists(firstBackupFile))
                return firstBackupFile;

            int index = 1;
            string backupFile;
            do { backupFile = $"{firstBackupFile}.{index++}"; }
            while (File.Exists(backupFile));
            return backupFile;
        }
    }
}
