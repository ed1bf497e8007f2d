/*
 * Guards deletions in the asset browser while the system is in the authoring state. Before scene
 * load, Initialize installs two callbacks on BrowserDisplay. GetBlockReason returns a message that
 * refuses the delete, or null to allow it, by comparing Spark GUIDs with those the open book uses.
 * PrepareItemDeletion returns an action that closes the current undo group and clears undo and
 * redo history when the item is or contains a Spark. Folders are checked by scanning every file
 * beneath them recursively.
 */
using ValdeDor.Builder.Manager;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using static ValdeDor.Common.Utilities.Constants.FileExtensions;

namespace ValdeDor.Builder.Modalities.Browsers
{
    internal static class SparkDeletionGuard
    {
        /// <summary>
        /// A Spark is recognised by file extension alone, not by its contents.
        /// </summary>
        private static bool IsSparkFile(string path) => HasAny(path, FileExtensionKind.Spark);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            BrowserDisplay.GetDeletionBlockReason = GetBlockReason;
            BrowserDisplay.PrepareItemDeletion = PrepareItemDeletion;
        }

        private static Action PrepareItemDeletion(string path, bool isFolder)
        {
            // Outside authoring, returning null means no history reset is requested.
            if (Singleton<StateData>.Instance.CurrentState != Constants.SystemState.Authoring) return null;
            // For a folder, Any stops at the first Spark file found in any subdirectory.
            bool containsSpark = isFolder
                ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Any(IsSparkFile)
                : IsSparkFile(path);
            return containsSpark ? ClearHistoryAfterSparkDeletion : null;
        }

        private static void ClearHistoryAfterSparkDeletion()
        {
            // The pending group is submitted before the history is cleared, so no half-built group
            // is left behind.
            UndoManager.SubmitGroup();
            UndoManager.ClearUndoAndRedo();
        }

        private const string BOOK_OPERATION_IN_PROGRESS_MESSAGE = "Wait for the current book operation to finish before deleting this item.";
        private const string SPARK_USAGE_CHECK_FAILED_MESSAGE = "A Spark in this item could not be checked against the open book. Nothing was deleted.";
        private const string INVALID_SPARK_IDENTITY_MESSAGE = "A Spark in this item has no valid source identifier. Nothing was deleted.";
        private const string FOLDER_IN_USE_MESSAGE = "This folder contains a Spark used in the open book and cannot be deleted.";
        private const string SPARK_IN_USE_MESSAGE = "This Spark is used in the open book and cannot be deleted.";

        private static string GetBlockReason(object displayedObject, string path)
        {
            if (Singleton<StateData>.Instance.CurrentState != Constants.SystemState.Authoring) return null;
            bool isDirectory = Directory.Exists(path);
            // A non-directory without the Spark extension is never blocked, even if the path does
            // not exist.
            if (!isDirectory && !HasAny(path, FileExtensionKind.Spark)) return null;
            // While a book operation, a play-mode change or an authoring import is pending, the
            // usage set may be stale, so deletion is refused outright.
            if (BookSessionController.IsBusy || Singleton<StateData>.Instance.PlayModeTransitioning ||
                Singleton<StateData>.Instance.PlayModeRestorationPending || BrowserUtility.HasPendingAuthoringImports)
                return BOOK_OPERATION_IN_PROGRESS_MESSAGE;
            HashSet<Guid> used = BookSessionController.GetUsedSparkFileGuids();
            // With no Sparks in use, nothing can conflict, so identity checks are skipped
            // entirely.
            if (used.Count == 0) return null;

            if (!isDirectory)
            {
                // For a file, the identity comes from the displayed Preview rather than from
                // reading the package.
                if (displayedObject is not Preview preview || preview.Metadata == null || preview.Metadata.Guid == Guid.Empty)
                    return INVALID_SPARK_IDENTITY_MESSAGE;
                if (!preview.HasVerifiedSourceGuid) return SPARK_USAGE_CHECK_FAILED_MESSAGE;
                return used.Contains(preview.Metadata.Guid) ? SPARK_IN_USE_MESSAGE : null;
            }

            // The loop returns at the first problem it finds, so one unreadable Spark blocks the
            // folder even if no Spark in it is in use.
            foreach (string sparkPath in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Where(IsSparkFile))
            {
                if (!PackageAdmissionService.TryReadMemberText(sparkPath, "Metadata.txt",
                    out string json, out string memberError, true))
                {
                    Debug.LogWarning($"Cannot check Spark '{sparkPath}' for deletion: {memberError}");
                    return SPARK_USAGE_CHECK_FAILED_MESSAGE;
                }
                SparkIdentity identity = Json.Deserialize<SparkIdentity>(json);
                if (identity == null || identity.Guid == Guid.Empty) return INVALID_SPARK_IDENTITY_MESSAGE;
                if (used.Contains(identity.Guid)) return FOLDER_IN_USE_MESSAGE;
            }
            return null;
        }

        /// <summary>
        /// Only the Guid is read from the metadata JSON; the Guid.Empty default makes a missing
        /// value count as invalid.
        /// </summary>
        private sealed class SparkIdentity { public Guid Guid = Guid.Empty; }
    }
}
