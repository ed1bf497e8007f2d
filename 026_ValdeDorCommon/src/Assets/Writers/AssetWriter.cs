/*
 * Saves a Book to a package file. The callback, string-returning and PackageWriteResult entry
 * points all funnel into SaveBookWithResultAsync, which checks preconditions, settles the file
 * extension, migrates legacy asset references, and hands the book to the BookWriter singleton.
 * Without an explicit path the file goes to temporaryCachePath, named by the book's module id when
 * it has one and by its guid otherwise. Failures are logged once there and surface as onFailed, an
 * empty string, or a failed result.
 */
using System;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Utilities;
using Constants = ValdeDor.Common.Utilities.Constants;
using UnityEngine;
using System.IO;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Utilities;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Writers.Gameplay;

namespace ValdeDor.Common.Assets.Writers 
{
    /// <summary>
    /// Save books, modules, and other sharable assets back to disk.
    /// </summary>
    public class AssetWriter
    {
        #region Book
        /// <summary>
        /// Writes the Book to a book package. If no path is specified, writes the Book to the temporary cache folder with its module id or guid as the filename.
        /// Callback returns the path to the saved file
        /// callback: creates a path string to the saved file data
        /// onFailed: What do do when the save was Cancelled or an error occurs somewhere else in the process
        /// </summary>
        public static void SaveBook(Book book, Action<string> callback = null, Action onFailed = null)
        {
            // A null book is rejected here, synchronously, because naming the default file needs
            // it.
            if (book == null)
            {
                LogUtility.LogError("Cannot save a null Book.");
                onFailed?.Invoke();
                return;
            }

            var fileName = GetTemporaryBookFileName(book);
            var fileExtension = Constants.FileExtensions.Book;
            // Example: a book with module id 42 is saved as 42 plus the book extension under
            // temporaryCachePath.
            var filenameToSave = Path.Combine(Application.temporaryCachePath, fileName + fileExtension);
            SaveBook(book, filenameToSave, callback, onFailed);
        }
        
        public static async void SaveBook(Book book, string pathToFile, Action<string> callback = null, Action onFailed = null)
        {
            var path = await SaveBookAsync(book, pathToFile);

            // An empty path is the only failure signal; the reason was already logged.
            if (!string.IsNullOrEmpty(path))
            {
                callback?.Invoke(path);
            }
            else
            {
                onFailed?.Invoke();
            }
        }

        public static Task<string> SaveBookAsync(Book book)
        {
            if (book == null)
            {
                LogUtility.LogError("Cannot save a null Book.");
                return Task.FromResult(string.Empty);
            }

            var fileName = GetTemporaryBookFileName(book);
            var fileExtension = Constants.FileExtensions.Book;
            var filenameToSave = Path.Combine(Application.temporaryCachePath, fileName + fileExtension);
            return SaveBookAsync(book, filenameToSave);
        }

        public static Task<string> SaveBookForModuleAsync(Book book, int moduleId)
        {
            // Zero and negative ids are rejected; a valid id names the file even if the book
            // carries another module id or none.
            if (moduleId <= 0)
            {
                LogUtility.LogError("Cannot save Book for publishing because the Module ID is invalid.");
                return Task.FromResult(string.Empty);
            }

            var fileExtension = Constants.FileExtensions.Book;
            var filenameToSave = Path.Combine(Application.temporaryCachePath, $"{moduleId}{fileExtension}");
            return SaveBookAsync(book, filenameToSave);
        }

        private static string GetTemporaryBookFileName(Book book)
        {
            // Callers check for null first; this method assumes a non-null book.
            if (book.TryGetModuleId(out var existingModuleId))
            {
                return existingModuleId.ToString();
            }
            return book.Guid.ToString();
        }

        public static async Task<string> SaveBookAsync(Book book, string pathToFile)
        {
            var writeResult = await SaveBookWithResultAsync(book, pathToFile);
            // The returned path is PackagePath from the result, which may differ from pathToFile
            // because the written path is resolved inside.
            return writeResult.IsSuccess
                ? writeResult.PackagePath
                : string.Empty;
        }

        public static async void SaveBookWithResult(Book book, string pathToFile, Action<PackageWriteResult> onCompleted)
        {
            var writeResult = await SaveBookWithResultAsync(book, pathToFile);
            // The handler runs with the result whatever the outcome; errors have been logged by
            // then.
            onCompleted?.Invoke(writeResult);
        }

        public static async Task<PackageWriteResult> SaveBookWithResultAsync(Book book, string pathToFile)
        {
            var writeResult = await WriteBookAsync();
            if (!writeResult.IsSuccess)
            {
                LogUtility.LogError(writeResult.ErrorMessage);
            }

            // A cleanup warning is logged even when the save succeeded.
            if (!string.IsNullOrEmpty(writeResult.CleanupWarning))
            {
                Debug.LogWarning(writeResult.CleanupWarning);
            }

            return writeResult;

            async Task<PackageWriteResult> WriteBookAsync()
            {
                try
                {
                    // Checked before everything else, so while restoration is pending even a null
                    // book reports this message.
                    if (Singleton<StateData>.Instance.PlayModeRestorationPending)
                    {
                        return PackageWriteResult.Failed(
                            "Cannot save a Book until its pre-Play state has been restored.",
                            PackageWriteFailureStage.Preparation);
                    }

                    if (book == null)
                    {
                        return PackageWriteResult.Failed(
                            "Cannot save a null Book.",
                            PackageWriteFailureStage.Preparation);
                    }

                    if (string.IsNullOrWhiteSpace(pathToFile))
                    {
                        return PackageWriteResult.Failed(
                            "Cannot save Book because the target path is empty.",
                            PackageWriteFailureStage.Preparation);
                    }

                    // The path actually written is the one WithCurrentExtension returns, not
                    // pathToFile as given.
                    var resolvedPath = Constants.FileExtensions.WithCurrentExtension(
                        pathToFile,
                        Constants.FileExtensions.FileExtensionKind.Book);

                    // Migration runs on the book before BookWriter sees it, so its changes are
                    // part of the saved package.
                    LegacyAssetExtensionMigrator.MigrateReferencedAssets(book);
                    return await Singleton<BookWriter>.Instance.SaveWithResultAsync(book, resolvedPath);
                }
                catch (Exception exception)
                {
                    // Any exception in this block, including one escaping BookWriter, is turned
                    // into a Preparation-stage failure whose message starts with a fixed sentence.
                    return PackageWriteResult.Failed(
                        $"The book could not be saved. {exception.Message}",
                        PackageWriteFailureStage.Preparation);
                }
            }
        }

        #endregion
    }
}
