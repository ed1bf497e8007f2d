/*
 * Loads a chapter either from a packaged file or, when no path is given, from the default book's
 * starting chapter. A packaged chapter is resolved to an existing file, admitted by
 * PackageAdmissionService and extracted as a zip. Its chapter.json is then deserialized and
 * applied to a new Chapter, and the chapter's map and sparks JSON are filled from the entries it
 * names. The default book is requested before the first scene loads and is cached in a static
 * field when that task completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Loaders.Gameplay;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;
using Constants = ValdeDor.Common.Utilities.Constants;
using Newtonsoft.Json;
using UnityEngine;
using File = System.IO.File;

namespace ValdeDor.Common.Framework.Assets.Gameplay
{
    class ChapterFileLoader : FileLoader<ChapterFileLoader, Chapter>
    {
        private static Book _defaultBook;
        private static Task<Book> _defaultBookTask;

        /// <summary>
        /// Unity runs this once before the first scene loads, so the default book is already
        /// loading before any Load call.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void LoadDefaultChapter()
        {
            StreamingAssetsUtility.EnsureDefaultAssetsRestored();

            _defaultBookTask = BookFileLoader.Instance.Load(
                new Spark.BundledAssetInfo(Path.GetFileName(Constants.Files.DefaultBook), Constants.Files.DefaultBook, "Book")
            );
            
            //Keep default book customized for the project in memory during a session per avatar per project
            _defaultBookTask.ContinueWith(bookTask =>
            {
                // If the book load faulted, Result throws here, and the dispose and clearing below
                // are skipped.
                _defaultBook = bookTask.Result;
                _defaultBookTask?.Dispose();
                _defaultBookTask = null;
            });
        }
        
        public override async Task<Chapter> Load(Spark.BundledAssetInfo fileInfoPath)
        {
            if (!string.IsNullOrEmpty(fileInfoPath.Path))
            {
                var resolvedPath = Constants.FileExtensions.ResolveExistingFile(
                    fileInfoPath.Path,
                    Constants.FileExtensions.FileExtensionKind.SelfContainedAssetPackage
                );
                // A rejected package is logged and yields null, while a missing chapter.json
                // further down throws instead.
                var admissionResult = PackageAdmissionService.Admit(resolvedPath);
                if (!admissionResult.IsSuccess)
                {
                    PackageAdmissionService.LogFailure(resolvedPath, admissionResult);
                    return null;
                }

                var zipReader = new ZipReader(resolvedPath);
                var files = zipReader.Extract()
					.ToList();

				ParseFiles(files);

				// The entry name is compared after lower-casing, so "Chapter.JSON" also matches;
				// the first match wins.
				var fileChapter = files.FirstOrDefault(x => x.Name.ToLower().Equals("chapter.json"));
				if (fileChapter == null)
				{
					throw new FileNotFoundException($"[Chapter Load] Failed to locate Chapter file in {fileInfoPath}");
				}

				var jsonText = await File.ReadAllTextAsync(fileChapter.FullName);
				var jsonChapter = JsonConvert.DeserializeObject<Chapter.Json>(jsonText);
				if(jsonChapter == null)
				{
					throw new TypeLoadException($"[Chapter Load] Unable to deserialize file {fileChapter} to Chapter.Json.");
				}

				var chapter = new Chapter();
				jsonChapter.Apply(chapter);
				
				chapter.MapJson = await GetJsonMap(jsonChapter.Map);
                chapter.SparksJson = await GetJsonSparks(jsonChapter.Sparks);
				
				return chapter;
            }

            // Covers calls that arrive before the default book has finished loading; after that
            // the task is cleared and the cached book is used directly.
            if (_defaultBook == null && _defaultBookTask != null)
            {
                await _defaultBookTask;
            }

            // Returns a clone of the cached start chapter rather than the cached object itself; if
            // there is no book or no start chapter, it returns a new empty Chapter.
            return _defaultBook?.ChapterStart?.Clone() ?? new Chapter();
		}

		/// <summary>
		/// Only single loads are supported; this overload always throws.
		/// </summary>
		public override Task<Chapter[]> Load(IEnumerable<Spark.BundledAssetInfo> assetPaths)
		{
			throw new NotImplementedException("Chapters do not support loading multiple at once.");
		}
	}
}
