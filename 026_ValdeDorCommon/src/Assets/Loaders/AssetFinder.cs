/*
 * Finds asset files for books, chapters, maps and sparks by identifier, either by scanning local
 * folders or by downloading from the network, and reports the resulting path and a message through
 * callbacks. Every public Find overload funnels into the private Find, which merges concurrent
 * requests for the same identifier in _cache, searches the current asset source first and then
 * falls back to the other one. Local searches read a per-type directory listing held in
 * _fileCacheLocal or _fileCacheRemote, which is rebuilt when it is older than one second. Remote
 * searches save into a Downloads subfolder. A downloaded book is first written to a separate
 * validation file and only copied into place after its module id matches the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using Constants = ValdeDor.Common.Utilities.Constants;
using static ValdeDor.Common.Utilities.Constants.FileExtensions;
using static ValdeDor.Common.Utilities.ObderexPlatformMessageUtility;
using static ValdeDor.Common.Utilities.Singleton<ValdeDor.Common.Utilities.StateData>;

namespace ValdeDor.Common.Assets.Loaders
{
    public static class AssetFinder
    {
        /// <summary>
        /// Used both as the subfolder name for remote download targets and as a plain substring
        /// filter in GetFilesLocal, so a match anywhere in a path counts, parent folders included.
        /// </summary>
        private const string Downloads = "Downloads";

        public enum AssetType
        {
            Spark,
            Map,
            Chapter,
            Book,
            /// <summary>
            /// Any other file; no listing is kept for it.
            /// </summary>
            File
        }

        /// <summary>
        /// Callbacks waiting on an in-flight lookup, keyed by identifier string alone and not by
        /// type, so two requests with the same string share one lookup and one result.
        /// </summary>
        private static readonly Dictionary<string, List<Action<string, string>>> _cache = new();
        /// <summary>
        /// Per-type listing used when the asset source is Local: when it was built, how many files
        /// the scan found before mode filtering, and all paths grouped by file name without
        /// extension.
        /// </summary>
        private static readonly Dictionary<AssetType, (DateTime LastRefresh, int Count, Dictionary<string, List<string>> Files)> _fileCacheLocal = new();
        /// <summary>
        /// Same shape as the local listing, used in Remote mode, where only paths containing
        /// Downloads are kept.
        /// </summary>
        private static readonly Dictionary<AssetType, (DateTime LastRefresh, int Count, Dictionary<string, List<string>> Files)> _fileCacheRemote = new();

        /// <summary>
        /// The source set on the chapter being prepared takes precedence over the global state's
        /// source.
        /// </summary>
        private static StateData.AssetSourceType AssetSource => ChapterPreparation.Current?.AssetSource ?? Instance.AssetSource;

        /// <summary>
        /// Optional handler that replaces the network download of remote assets.
        /// Receives the destination asset path and the callback that reports the result.
        /// </summary>
        public delegate void RemoteAssetDownloadHandler(string guid, AssetType type, string targetPath, Action<string, string> callback);
        /// <summary>
        /// When set, SearchRemote hands off to it after it computes the target path and, for books,
        /// deletes any stale validation file. The handler receives the final cache path rather than
        /// the validation path, so no book module-id check runs on that route.
        /// </summary>
        public static RemoteAssetDownloadHandler RemoteAssetDownloadOverride { get; set; }

        public static void FindBook(int moduleId, Action<string> callback)
        {
            // Adapts the one-argument callback by dropping the message. Lookup, merging and
            // fallback are the same as in the two-argument overload.
            Find(moduleId.ToString(), AssetType.Book, (file, _) => callback?.Invoke(file), true);
        }

        public static void FindBook(int moduleId, Action<string, string> callback)
        {
            Find(moduleId.ToString(), AssetType.Book, callback);
        }

        /// <summary>
        /// Turns the callback into a Task by polling a flag every 25 ms. The result is whatever the
        /// callback passes, null on failure. If the lookup completes synchronously, as a local hit
        /// can, isDone is already true and the loop never waits.
        /// </summary>
        public static async Task<string> FindBook(int moduleId)
        {
            var result = "";
            var isDone = false;
            FindBook(moduleId, file =>
            {
                result = file;
                isDone = true;
            });
            while (isDone == false) await Task.Delay(25);
            return result;
        }

        public static void FindBook(string moduleId, Action<string> callback)
        {
            // Non-numeric, zero and negative ids are rejected here with a null result, before any
            // lookup is registered in _cache.
            if(int.TryParse(moduleId, out var id) && id > 0)
            {
                FindBook(id, callback);
                return;
            }
            callback?.Invoke(null);
        }

        public static void FindBook(string moduleId, Action<string, string> callback)
        {
            if(int.TryParse(moduleId, out var id) && id > 0)
            {
                    FindBook(id, callback);
                    return;
            }
            // The two-argument form also explains why no lookup was attempted.
            callback?.Invoke(null, "A valid Module ID is required to locate a remote Book.");
        }

        public static void FindChapter(Guid guid, Action<string> callback)
        {
            Find(guid, AssetType.Chapter, (file, _) => callback?.Invoke(file), true);
        }

        public static void FindChapter(Guid guid, Action<string, string> callback)
        {
            Find(guid, AssetType.Chapter, callback);
        }

        /// <summary>
        /// Same polling wrapper as the Task form of FindBook, over chapter lookups.
        /// </summary>
        public static async Task<string> FindChapter(Guid guid)
        {
            var result = "";
            var isDone = false;
            FindChapter(guid, file =>
            {
                result = file;
                isDone = true;
            });
            while (isDone == false) await Task.Delay(25);
            return result;
        }

        public static void FindMap(Guid guid, Action<string> callback)
        {
            Find(guid, AssetType.Map, (file, _) => callback?.Invoke(file), true);
        }

        public static void FindMap(Guid guid, Action<string, string> callback)
        {
            Find(guid, AssetType.Map, callback);
        }

        public static async Task<string> FindMap(Guid guid)
        {
            var result = "";
            var isDone = false;
            FindMap(guid, file =>
            {
                result = file;
                isDone = true;
            });
            while (isDone == false) await Task.Delay(25);
            return result;
        }

        public static void FindSpark(Guid guid, Action<string> callback)
        {
            Find(guid, AssetType.Spark, (file,_) => callback?.Invoke(file), true);
        }

        public static void FindSpark(Guid guid, Action<string, string> callback)
        {
            Find(guid, AssetType.Spark, callback);
        }

        public static async Task<string> FindSpark(Guid guid)
        {
            var result = "";
            var isDone = false;
            FindSpark(guid, file =>
            {
                result = file;
                isDone = true;
            });
            while (isDone == false) await Task.Delay(25);
            return result;
        }

        private static void Find(Guid guid, AssetType type, Action<string, string> callback, bool doFallback = true)
        {
            // Guid.ToString() produces the lowercase hyphenated form, and local lookups compare
            // that form as an exact dictionary key against file names.
            Find(guid.ToString(), type, callback, doFallback);
        }

        private static void Find(string guid, AssetType type, Action<string, string> callback, bool doFallback = true)
        {
            // A lookup for this identifier is already running, so this callback is queued. The
            // first request's Recurse will serve it with the same result.
            if (_cache.TryGetValue(guid, out var list))
            {
                list.Add(callback);
                return;
            }

            // Registered before the search starts, because a local search can finish synchronously
            // and Recurse needs this list to be present.
            _cache[guid] = new List<Action<string, string>> { callback };

            switch (AssetSource)
            {
                case StateData.AssetSourceType.Local:
                {
                    SearchLocal(guid,type, (file, msg1) =>
                    {
                        // Local miss: the remote search runs next and the two messages are joined.
                        // For example, "Failed to locate Map with GUID … on local file system"
                        // plus a newline and the remote message.
                        if (file is null && doFallback)
                        {
                            SearchRemote(guid,type, (file, msg2) =>
                            {
                                var msg = msg1 + "\n" + msg2;
                                if (file is null)
                                {
                                    LogUtility.LogError(msg);
                                }
                                else
                                {
                                    // When the remote fallback succeeds, only the local failure is
                                    // logged, as a warning.
                                    LogUtility.LogWarning(msg1);
                                }
                                Recurse(file, msg);
                            });
                            return;
                        }

                        if (file is null)
                        {
                            LogUtility.LogError(msg1);
                        }
                        Recurse(file, msg1);
                    });

                    return;
                }
                case StateData.AssetSourceType.Remote:
                {
                    SearchRemote(guid,type, (file, msg1) =>
                    {
                        if (file is null && doFallback)
                        {
                            // In Remote mode the remote failure is logged as a warning before the
                            // local fallback runs.
                            LogUtility.LogWarning(msg1);
                            SearchLocal(guid,type, (file, msg2) =>
                            {
                                var msg = msg1 + "\n" + msg2;
                                if (file is null)
                                {
                                    LogUtility.LogError(msg);
                                }
                                else
                                {
                                    LogUtility.LogWarning(msg1);
                                }
                                Recurse(file, msg);
                            });
                            return;
                        }

                        if (file is null)
                        {
                            LogUtility.LogError(msg1);
                        }
                        Recurse(file, msg1);
                    });
                    return;
                }
                default:
                    // Reached for any AssetSourceType value other than Local or Remote.
                    throw new ArgumentOutOfRangeException();
            }

            // Runs every queued callback in order, then removes the entry so the next request
            // starts a fresh lookup. The loop reads the live list, so a callback that
            // synchronously calls Find for the same identifier is appended and served in the same
            // pass.
            void Recurse(string file, string msg)
            {
                // The entry may already be gone if it was drained earlier.
                if (_cache.TryGetValue(guid, out var list) == false) return;

                while (list.Any())
                {
                    list[0]?.Invoke(file, msg);
                    list.RemoveAt(0);
                }

                _cache.Remove(guid);
            }
        }

        /// <summary>
        /// Drops the map and spark listings in both modes, so the next local search rescans even
        /// inside the one-second reuse window.
        /// </summary>
        internal static void InvalidateRestorationAssetCache()
        {
            _fileCacheLocal.Remove(AssetType.Map);
            _fileCacheLocal.Remove(AssetType.Spark);
            _fileCacheRemote.Remove(AssetType.Map);
            _fileCacheRemote.Remove(AssetType.Spark);
        }

        /// <summary>
        /// Keeps a cached listing valid after a move without a rescan. Add appends the new path, so
        /// the moved file can lose its first place, and SearchLocal returns the first entry.
        /// </summary>
        public static void OnFileMoved(AssetType type, string guid, string previousFilePath, string newFilePath)
        {
            // Only update local asset cache and only for files known to the cache.
            if (!_fileCacheLocal.TryGetValue(type, out var cache)) return;
            if (!cache.Files.TryGetValue(guid, out var files)) return;

            files.Remove(previousFilePath);
            files.Add(newFilePath);
        }

        private static void SearchLocal(Guid guid, AssetType type, Action<string, string> callback)
        {
            SearchLocal(guid.ToString(), type, callback);
        }

        private static void SearchLocal(string guid, AssetType type, Action<string, string> callback)
        {
            List<string> files;
            try
            {
                // The scan can throw, for example when an asset folder does not exist. That
                // exception message is reported instead of a plain miss.
                if (!GetFilesLocal(type).TryGetValue(guid, out files)) files = new List<string>();
            }
            catch (Exception e)
            {
                callback?.Invoke(null, $"Failed to locate {type} with GUID {guid} on local file system: {e.Message}");
                return;
            }
            // Zero paths returns null. One returns that path. Several return the first path in
            // scan order (extension priority, then path) with a message listing all of them.
            switch (files.Count)
            {
                case 0:
                    callback?.Invoke(null, $"Failed to locate {type} with GUID {guid} on local file system");
                    break;
                case 1:
                    callback?.Invoke(files.First(), "Successfully located asset on local file system");
                    break;
                default:
                    callback?.Invoke(files.First(), $"Located multiple {type}s with GUID {guid}:\n{string.Join('\n', files)}");
                    break;
            }
        }

        private static void SearchRemote(Guid guid, AssetType type, Action<string,string> callback)
        {
            SearchRemote(guid.ToString(), type, callback);
        }

        private static void SearchRemote(string guid, AssetType type, Action<string, string> callback)
        {
            // Books use their own identifier as the module id. Every other type uses the id of the
            // currently loaded book.
            if (!TryGetModuleId(guid, type, out var moduleId))
            {
                callback?.Invoke(null, $"A valid Module ID is required to locate remote {type} content.");
                return;
            }

            // The target is the type's folder, then Downloads, then the identifier plus the type
            // extension, for example Map folder/Downloads/<guid> plus the map extension.
            var file = type switch
            {
                AssetType.Book => Path.Combine(Constants.FileLocations.Book, AssetFinder.Downloads, guid + Constants.FileExtensions.Book),
                AssetType.Chapter => Path.Combine(Constants.FileLocations.Chapter, AssetFinder.Downloads, guid + Constants.FileExtensions.Chapter),
                AssetType.Map => Path.Combine(Constants.FileLocations.Map, AssetFinder.Downloads, guid + Constants.FileExtensions.Map),
                AssetType.Spark => Path.Combine(Constants.FileLocations.Spark, AssetFinder.Downloads, guid + Constants.FileExtensions.Spark)
            };
            // Only the file name is passed to the network request as the asset name. The full path
            // is where the file is saved.
            var targetPath = Path.GetFileName(file);
            // A book is downloaded to "<name>.validation" plus the book extension, so an
            // unverified file never replaces the cached book.
            var downloadFile = type == AssetType.Book ? GetBookValidationFilePath(file) : file;

            if (type == AssetType.Book)
            {
                // Clears a leftover validation file from an earlier attempt, so validation only
                // ever reads this download.
                DeleteValidationFile(downloadFile);
            }

            if (RemoteAssetDownloadOverride is not null)
            {
                RemoteAssetDownloadOverride(guid, type, file, callback);
                return;
            }

            NetworkManagerAsset.Instance.DownloadModuleAsset(moduleId, targetPath, downloadFile, null, result =>
                {
                    if (result.isValid)
                    {
                        if (type == AssetType.Book)
                        {
                            // Runs without being awaited. Validation catches its own exceptions
                            // and reports its outcome through the callback.
                            _ = ValidateDownloadedBookAsync(downloadFile, file, moduleId, callback);
                        }
                        else
                        {
                            // Non-book assets are returned at their final path with the network's
                            // message, without further checks.
                            callback?.Invoke(file, result.message);
                        }
                    }
                    else
                    {
                        callback?.Invoke(null, $"Failed to locate {type} with GUID {guid} on remote network: {result.message}");
                    }
                }
            );
        }

        /// <summary>
        /// Loads only the preview of the downloaded bundle and compares its module-id metadata with
        /// the request. For example, a request for 42 and metadata "42" succeeds. Metadata "17",
        /// missing metadata or a missing preview fails, and the validation file is deleted.
        /// </summary>
        private static async Task ValidateDownloadedBookAsync(string validationFile, string cacheFile, int requestedModuleId, Action<string, string> callback)
        {
            try
            {
                var preview = await AssetLoader.LoadPreview(new Spark.BundledAssetInfo(Path.GetFileName(validationFile), validationFile, nameof(Types.Books.Book)));
                if (preview is null
                    || !preview.Metadata.KeyVals.TryGetValue(Types.Books.Constants.MODULE_ID, out var moduleIdString)
                    || !int.TryParse(moduleIdString, out var bundleModuleId)
                    || bundleModuleId != requestedModuleId)
                {
                    DeleteValidationFile(validationFile);
                    callback?.Invoke(null, $"The downloaded Book does not match requested Module ID {requestedModuleId}.");
                    return;
                }

                // Overwrite is enabled, so a previously cached copy of this book is replaced.
                File.Copy(validationFile, cacheFile, true);
                DeleteValidationFile(validationFile);
                callback?.Invoke(cacheFile, "Book module downloaded and validated successfully.");
            }
            catch (Exception e)
            {
                DeleteValidationFile(validationFile);
                // ToUserFacing gets the exception text plus a fallback message naming the module.
                callback?.Invoke(null, ToUserFacing(e.Message, $"Book module {requestedModuleId} could not be validated."));
            }
        }

        /// <summary>
        /// For example, the cache path Downloads/42 plus the book extension becomes
        /// Downloads/42.validation plus the book extension, in the same directory.
        /// </summary>
        private static string GetBookValidationFilePath(string cacheFile)
        {
            var directory = Path.GetDirectoryName(cacheFile) ?? string.Empty;
            var fileName = Path.GetFileNameWithoutExtension(cacheFile);
            return Path.Combine(directory, fileName + ".validation" + Constants.FileExtensions.Book);
        }

        /// <summary>
        /// Does nothing when the file is absent, so it can run before any download exists.
        /// </summary>
        private static void DeleteValidationFile(string validationFile)
        {
            if (File.Exists(validationFile))
            {
                File.Delete(validationFile);
            }
        }

        private static bool TryGetModuleId(string identifier, AssetType type, out int moduleId)
        {
            // Assigned first so the out value is 0 on every failing path.
            moduleId = 0;

            if (type == AssetType.Book)
            {
                // For example, "42" gives 42 and true, while "0" or "abc" gives false.
                return int.TryParse(identifier, out moduleId) && moduleId > 0;
            }

            // Non-book lookups depend on a loaded book. With none loaded, the remote search fails
            // with the module-id message.
            var book = AssetCache.Instance.LoadedBook;
            return book is not null && book.TryGetModuleId(out moduleId);
        }

        private static Dictionary<string, List<string>> GetFilesLocal(AssetType type)
        {
            // The listing is chosen by the current source, so Local and Remote keep separate,
            // differently filtered listings for each type.
            var localMode = AssetSource == StateData.AssetSourceType.Local;
            var fileCache = localMode ? _fileCacheLocal : _fileCacheRemote;

            // Use the existing cache if it exists for this type and its not stale.
            if (fileCache.TryGetValue(type, out var tuple1))
            {
                // A listing built less than one second ago is returned as is. This lets lookups
                // that arrive close together skip rescanning the folders.
                if (DateTime.Now - tuple1.LastRefresh < TimeSpan.FromSeconds(1))
                {
                    return tuple1.Files;
                }
            }

            // Scans the folder recursively once per search pattern, skips empty files and removes
            // duplicates case-insensitively. It then sorts by the index of the first matching
            // extension, and then by path.
            static string[] GetFilesLocal(string path, FileExtensionKind kind)
            {
                // Multiple SearchPatterns can return the same file. Keep the most specific matching
                // extension first, then remove any duplicate path before type-specific discovery.
                return SearchPatterns(kind)
                    .SelectMany(pattern => Directory.GetFiles(path, pattern, SearchOption.AllDirectories))
                    .Where(IsDiscoverableAssetFile)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(file => GetExtensionPriority(file, kind))
                    .ThenBy(file => file, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }

            // Build files cache for the type
            var files = type switch
            {
                AssetType.Book => GetFilesLocal(Constants.FileLocations.Book, FileExtensionKind.Book),
                AssetType.Chapter => GetFilesLocal(Constants.FileLocations.Chapter, FileExtensionKind.SelfContainedAssetPackage),
                AssetType.Map => GetFilesLocal(Constants.FileLocations.Map, FileExtensionKind.Map),
                AssetType.Spark => GetFilesLocal(Constants.FileLocations.Spark, FileExtensionKind.Spark),
                _ => Array.Empty<string>()
            };

            // tuple2 is a copy of a value tuple, so its LastRefresh and Count changes only take
            // effect through the write-back below. Files is a shared dictionary reference.
            if (fileCache.TryGetValue(type, out var tuple2))
            {
                tuple2.LastRefresh = DateTime.Now;
            }
            else
            {
                tuple2 = (DateTime.Now, 0, new Dictionary<string, List<string>>());
                fileCache[type] = tuple2;
            }

            // Count holds the number of scanned files before the Downloads filter, not the number
            // kept.
            tuple2.Count = files.Length;
            // Cleared in place, so any dictionary returned earlier, and any OnFileMoved edits to
            // it, now reflect this rescan.
            tuple2.Files.Clear();

            foreach (var file in files)
            {
                // local/ remote only caching here
                if (localMode)
                {
                    // in local mode skip files present in "Downloads"
                    if (file.Contains(Downloads)) continue;
                }
                else
                {
                    // in remote mode skip files not present in "Downloads"
                    if (!file.Contains(Downloads)) continue;
                }

                // The key drops only the last extension. For example, "abc.validation" plus the
                // book extension becomes key "abc.validation", which does not collide with "abc".
                var key = Path.GetFileNameWithoutExtension(file);
                // Files with the same name in different subfolders gather under one key, in the
                // scan's sorted order.
                if(!tuple2.Files.ContainsKey(key))
                    tuple2.Files[key] = new List<string>();
                tuple2.Files[key].Add(file);
            }

            // Stores the updated copy, including the refreshed timestamp and count.
            fileCache[type] = tuple2;
            return tuple2.Files;
        }

        /// <summary>
        /// Returns the index of the first listed extension that the file ends with. With three
        /// listed extensions, a file that matches only the third gets 2, and a file that matches
        /// none gets 3, which sorts it last.
        /// </summary>
        private static int GetExtensionPriority(string file, FileExtensionKind kind)
        {
            var extensions = All(kind);
            for (var i = 0; i < extensions.Length; i++)
            {
                if (file.EndsWith(extensions[i], StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return extensions.Length;
        }

        private static bool IsDiscoverableAssetFile(string file)
        {
            try
            {
                // Zero-byte files are incomplete extractions or interrupted downloads.
                // Loading them produces warnings/errors while scanning,
                // so skip them during discovery instead of logging an avoidable failure.
                return new FileInfo(file).Length > 0;
            }
            catch
            {
                // A stale file may disappear between directory enumeration and metadata lookup.
                return false;
            }
        }
    }
}
