/*
 * Imports chapters from package files and exports the selected chapters as package files, one
 * button for each direction. Import admits each chosen file, loads it, and clones it with fresh
 * GUIDs. It then raises the listeners with the old-to-new GUID map and adds the clone to the
 * loaded chapters. Failures from all files are gathered into one report. Export asks for a path
 * for each selected chapter and starts a coroutine. That coroutine waits on a task that stages the
 * chapter in a temporary directory, archives it to the destination and deletes the directory.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using static ValdeDor.Common.Utilities.Constants;
using ValdeDor.Common.Utilities.Files;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public class ChapterExporter : MonoBehaviour
    {
        /// <summary>
        /// These are static, so handlers added through the Subscribe methods are shared by every
        /// instance. Import handlers receive the clone together with the map from old GUIDs to new
        /// ones.
        /// </summary>
        private static Action<Chapter, Dictionary<Guid, Guid>> _onChapterImport;
        private static Action<Chapter> _onChapterExport;
        /// <summary>
        /// Raised before _onChapterImport, with the source path, the chapter as loaded and its
        /// clone.
        /// </summary>
        public static event Action<string, Chapter, Chapter, Dictionary<Guid, Guid>> ChapterImporting;
        
        [SerializeField]
        private Button _buttonImport;
        [SerializeField]
        private Button _buttonExport;
        
        private void Awake()
        {
            _buttonImport.onClick.AddListener(ImportChapter);
            _buttonExport.onClick.AddListener(ExportChapter);
        }

        public static void SubscribeToChapterExport(Action<Chapter> chapter) => _onChapterExport += chapter;
        public static void SubscribeToChapterImport(Action<Chapter, Dictionary<Guid, Guid>> chapter) => _onChapterImport += chapter;

        /// <summary>
        /// Exceptions from loading are caught per file. A failing file therefore only adds a
        /// rejection, and the remaining files still import.
        /// </summary>
        private async void ImportChapter()
        {
            var paths = FileBrowser.OpenFiles(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Import Chapter", true, FileExtensions.Filters(FileExtensions.FileExtensionKind.SelfContainedAssetPackage));
            
            // Stops when there is no result and also when the result is an empty array.
            if (paths is not { Length: > 0 })
                return;

            var rejections = new System.Collections.Generic.List<PackageRejection>();
            
            foreach (string path in paths)
            {
                if (string.IsNullOrEmpty(path))
                    continue;

                // Admission runs before any load. A file that fails it is recorded with the
                // admission result as its reason.
                PackageAdmissionResult admission = PackageAdmissionService.Admit(path);
                if (!admission.IsSuccess)
                {
                    rejections.Add(new PackageRejection(path, admission));
                    continue;
                }

                try
                {
                    Chapter chapter = await AssetLoader.LoadChapter(path);
                    if (chapter == null)
                    {
                        rejections.Add(new PackageRejection(path, "Chapter could not be loaded."));
                        continue;
                    }

                    // The clone is what gets added, not the loaded chapter, so imported chapters
                    // always get new GUIDs.
                    Chapter newChapter = chapter.Clone(out Dictionary<Guid, Guid> newGuids);
                    ChapterImporting?.Invoke(path, chapter, newChapter, newGuids);
                    _onChapterImport?.Invoke(newChapter, newGuids);
                    Singleton<AssetCache>.Instance.LoadedChapters.Add(newChapter);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception, this);
                    rejections.Add(new PackageRejection(path, exception.Message));
                }
            }

            // Runs once after all files, so every failure appears in one report.
            PackageRejectionReporter.Report("Some chapters couldn't be imported", rejections, true);
        }

        private void ExportChapter()
        {
            foreach (Chapter chapter in Singleton<AssetCache>.Instance.ChaptersSelectedInUI)
            {
                // There is one save dialog and one coroutine for each selected chapter. A null or
                // empty path makes that coroutine stop without reporting.
                string path = FileBrowser.SaveFile(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Export Chapter", chapter.Name, FileExtensions.Chapter);
                StartCoroutine(SaveChapterInternal(path, chapter));
            }
        }

        /// <summary>
        /// Checks the task once per frame until it completes, then reports the result from the
        /// coroutine.
        /// </summary>
        private IEnumerator SaveChapterInternal(string pathToFile, Chapter chapter)
        {
            if (string.IsNullOrEmpty(pathToFile))
                yield break;

            PackageWriteResult result = null;
            Task<PackageWriteResult> task = null;
            try
            {
                // Export handlers run synchronously before packaging starts. If they throw, or if
                // starting the task throws, task stays null and result becomes a Staging failure.
                _onChapterExport?.Invoke(chapter);
                task = SavePackagedChapter(pathToFile, chapter);
            }
            catch (Exception exception)
            {
                result = PackageWriteResult.Failed(
                    "Could not prepare the chapter export: " + exception.Message,
                    PackageWriteFailureStage.Staging);
            }

            while (task is { IsCompleted: false })
                yield return null;

            if (task != null)
            {
                // A faulted task becomes a Staging failure that uses the innermost exception's
                // message. Otherwise the task's own result is used, and SavePackagedChapter never
                // returns null.
                result = task.IsFaulted
                    ? PackageWriteResult.Failed(
                        "Could not prepare the chapter export: " + (task.Exception?.GetBaseException().Message ?? "Unknown error."),
                        PackageWriteFailureStage.Staging)
                    : task.Result;
            }

            PackageRejectionReporter.ShowExportResult(result, "Chapter", pathToFile);

            if (result.IsSuccess)
                Debug.Log("[Chapter Export] Export successful!");
        }
        
        private async Task<PackageWriteResult> SavePackagedChapter(string pathToFile, Chapter chapter)
        {
            // The extension is fixed first, so the existence check and the archive both use the
            // final file name.
            pathToFile = FileExtensions.WithCurrentExtension(pathToFile, FileExtensions.FileExtensionKind.SelfContainedAssetPackage);
            bool destinationExisted = File.Exists(pathToFile);
            // A new GUID folder gives each export its own staging directory.
            string pathToTmpDir = Path.Combine(Application.temporaryCachePath, Guid.NewGuid().ToString());
            PackageWriteResult result = null;

            try
            {
                Directory.CreateDirectory(pathToTmpDir);
                await ChapterWriter.Save(chapter, pathToTmpDir);
                // ChapterWriter names the file after the chapter GUID. Renaming it to Chapter.json
                // gives the package a fixed entry name.
                File.Move(Path.Combine(pathToTmpDir, $"{chapter.Guid}.json"), Path.Combine(pathToTmpDir, "Chapter.json"));
                result = PackageArchiveWriter.Write(pathToTmpDir, pathToFile, destinationWasOverwritten: destinationExisted);
            }
            catch (Exception exception)
            {
                result = PackageWriteResult.Failed(
                    "Could not create the chapter package: " + exception.Message,
                    PackageWriteFailureStage.Staging);
            }
            finally
            {
                // Runs on success and on failure. If deletion fails, a warning is attached to the
                // result, or it becomes a failure when no result was set.
                if (Directory.Exists(pathToTmpDir))
                {
                    try
                    {
                        Directory.Delete(pathToTmpDir, true);
                    }
                    catch (Exception exception)
                    {
                        string warning = $"Could not clean up temporary Chapter export directory '{pathToTmpDir}': {exception.Message}";
                        result = result == null
                            ? PackageWriteResult.Failed(warning, PackageWriteFailureStage.Staging)
                            : result.WithCleanupWarning(warning);
                    }
                }
            }

            return result ?? PackageWriteResult.Failed("The chapter package could not be created.", PackageWriteFailureStage.Staging);
        }
    }
}
