/*
 * Serializes a book into a package archive. The book JSON, a preview image, every chapter, the
 * metadata and any registered extra files are written into a fresh folder under the temporary
 * cache, and PackageArchiveWriter then packs that folder into the destination file. Save wraps
 * SaveWithResultAsync: it logs failures and cleanup warnings and reduces the result to a Boolean.
 * Other code can add extra files by registering functions that return a relative file name and its
 * text; these functions run on every save. A save holds BookOperationGate while it runs and is
 * refused when the gate is already busy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders.Gameplay;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Writers.Gameplay
{
    public class BookWriter : Singleton<BookWriter>
    {
        /// <summary>
        /// Each registered function yields a pair of a file name relative to the staging folder and
        /// the text to write there.
        /// </summary>
        private readonly List<Func<(string, string)>> _onWriteMisc = new List<Func<(string, string)>>();

        public void RegisterWriteMisc(Func<(string, string)> func) => _onWriteMisc.Add(func);

        /// <summary>
        /// List.Remove drops only the first matching delegate, so a function registered twice stays
        /// registered once after a single call.
        /// </summary>
        public void UnregisterWriteMisc(Func<(string, string)> func) => _onWriteMisc.Remove(func);

        /// <summary>
        /// [Bonfire] Preserves the established Boolean contract. A saved archive may
        /// additionally report that its temporary staging folder could not be removed.
        /// </summary>
        public async Task<bool> Save(Book book, string pathToFile)
        {
            PackageWriteResult result = await SaveWithResultAsync(book, pathToFile);
            if (!result.IsSuccess)
                LogUtility.LogError(result.ErrorMessage);

            // Cleanup runs after the write result is known, so a warning can come with either a
            // success or a failure.
            if (!string.IsNullOrEmpty(result.CleanupWarning))
                Debug.LogWarning(result.CleanupWarning);

            return result.IsSuccess;
        }

        public async Task<PackageWriteResult> SaveWithResultAsync(Book book, string pathToFile)
        {
            // The gate is checked here and then entered below. The book must exist and hold
            // serialization authority.
            if (book == null || !book.HasSerializationAuthority || BookOperationGate.IsBusy)
                return PackageWriteResult.Failed(
                    "Only a complete, idle book session may be serialized.",
                    PackageWriteFailureStage.Preparation);

            using IDisposable operation = BookOperationGate.Enter();

            // [Bonfire] Every module member path of the loaded package must be owned by an
            // available book-data module before the book is serialized.
            if (book.PackageEnvelope != null &&
                book.PackageEnvelope.ModuleMemberPaths.Any(path =>
                    !BookReader.Instance.Modules.Any(module => module.Owns(path))))
                return PackageWriteResult.Failed(
                    "A required book-data module is unavailable for serialization.",
                    PackageWriteFailureStage.Preparation);

            // This is checked before staging starts, and the flag is passed to the archive writer.
            bool destinationExisted = File.Exists(pathToFile);
            // A new GUID for each save gives every save its own staging folder, so saves do not
            // share or reuse a folder.
            string pathToTmpDir = Path.Combine(Application.temporaryCachePath, Guid.NewGuid().ToString());

            PackageWriteResult result;
            try
            {
                Directory.CreateDirectory(pathToTmpDir);
                await SaveBook(book, pathToTmpDir);
                await SaveMetadata(book.Metadata, pathToTmpDir);
                await SaveMiscellaneous(pathToTmpDir);

                // [Bonfire] The staging folder is packed into the archive at the destination path.
                result = PackageArchiveWriter.Write(
                    pathToTmpDir, pathToFile, book.PackageEnvelope, destinationExisted);
            }
            catch (Exception e)
            {
                // An exception from staging or from packing becomes a Preparation-stage failure
                // that carries the exception message.
                result = PackageWriteResult.Failed(
                    $"The book could not be prepared for saving. {e.Message}",
                    PackageWriteFailureStage.Preparation);
            }

            // Cleanup runs whether staging succeeded or not. A failure here is added through
            // WithCleanupWarning and does not replace the result.
            try
            {
                if (Directory.Exists(pathToTmpDir))
                    Directory.Delete(pathToTmpDir, true);
            }
            catch (Exception e)
            {
                result = result.WithCleanupWarning(
                    $"Could not remove temporary folder '{pathToTmpDir}': {e.Message}");
            }

            return result;
        }

        private async Task SaveBook(Book book, string pathToDir)
        {
            string pathToPreview = Path.Combine(pathToDir, "Preview.png");
            // The preview is always Unity's built-in white texture, encoded as PNG.
            byte[] previewBytes = Texture2D.whiteTexture.EncodeToPNG();
            await File.WriteAllBytesAsync(pathToPreview, previewBytes);

            string pathToJson = Path.Combine(pathToDir, "Book.json");
            string serializedJson = Common.Utilities.Json.Serialize(new Book.Json(book));
            await File.WriteAllTextAsync(pathToJson, serializedJson);

            List<Task> tasks = new List<Task>();
            // Chapters are written into the same folder concurrently. SaveBook completes only once
            // every chapter write has completed.
            foreach (var chapter in book.Chapters)
                tasks.Add(ChapterWriter.Save(chapter, pathToDir));

            await Task.WhenAll(tasks);
        }

        private async Task SaveMetadata(Types.Common.Metadata metadata, string pathToDir)
        {
            // The metadata is written as JSON even though the file name ends in .txt.
            string pathToJson = Path.Combine(pathToDir, "Metadata.txt");
            string serializedJson = Common.Utilities.Json.Serialize(metadata);

            await File.WriteAllTextAsync(pathToJson, serializedJson);
        }

        private async Task SaveMiscellaneous(string pathToDir)
        {
            List<Task> tasks = new List<Task>();
            foreach (Func<(string, string)> fnc in _onWriteMisc)
            {
                (string inner, string output) = fnc.Invoke();
                string pathToJson = Path.Combine(pathToDir, inner);
                tasks.Add(File.WriteAllTextAsync(pathToJson, output));
            }

            await Task.WhenAll(tasks);
        }
    }
}
