/*
 * Finds a book by the share code in its one param, first over the network and then among local
 * book files. It loads the first existing file it finds into AssetCache.Instance.LoadedBook and
 * raises OnChangeBookStart just before loading. Both lookups report back through callbacks, so the
 * whole chain may finish after OnEffect returns.
 */
using System;
using System.IO;
using System.Linq;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using Constants = ValdeDor.Common.Utilities.Constants;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers
{
    [Deprecated("Changing books from inside a book is no longer allowed.")]
    [DisplayName("Change Book")]
    [Guid("029b81fb-0fa2-468d-9d40-a6a57a0157ab")]
    public class ModifierChangeBook : Common.Modifier
    {
        public static Action OnChangeBookStart;
        public static Action<float> OnChangeBookUpdate;

        /// <summary>
        /// Read from param 0 on every use, not cached.
        /// </summary>
        private string ShareCode => GetParams()[0].GetValue<string>();

        public ModifierChangeBook(Spark spark) : base(spark, 0, new Param<string>("Share Code", null, "Share Code of the new book"))
        {
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            // The local search runs only if the network step yields no existing file. If both
            // fail, only an error is logged and no output fires.
            FindBookNetwork(file =>
            {
                if (!string.IsNullOrEmpty(file) && File.Exists(file))
                {
                    OnChangeBookStart?.Invoke();
                    LoadBook(file);
                    return;
                }

                FindBookLocal(a =>
                {
                    if (!string.IsNullOrEmpty(a) && File.Exists(a))
                    {
                        OnChangeBookStart?.Invoke();
                        LoadBook(a);
                        return;
                    }

                    Debug.LogError("Failed to locate Book " + ShareCode + " for ModifierChangeBook");
                });
            });
        }

        private void FindBookLocal(Action<string> callback)
        {
            var folder = Constants.FileLocations.Book;
            // Collects every file under the book folder, searching subfolders, that matches any
            // book search pattern. Distinct with case-insensitive comparison drops paths matched
            // by more than one pattern, so the counter below counts each file once.
            var bookFilePaths = Constants.FileExtensions.SearchPatterns(Constants.FileExtensions.FileExtensionKind.Book)
                .SelectMany(pattern => Directory.GetFiles(folder, pattern, SearchOption.AllDirectories))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // accumulator counts outstanding preview loads and found stops work after a match. The
            // callback runs at most once: with the matching path, or with null when there are no
            // files or the last preview finishes without a match.
            var accumulator = bookFilePaths.Length;
            var found = false;

            if (accumulator == 0)
            {
                Debug.LogWarning("Failed to locate Book '" + ShareCode + "' on local device.");
                callback?.Invoke(null);
                return;
            }

            foreach (var filePath in bookFilePaths)
            {
                AssetLoader.LoadPreview(new Spark.BundledAssetInfo(Path.GetFileName(filePath), filePath, nameof(Book)), preview =>
                {
                    // Decremented before the found check, so the count stays correct even for
                    // previews that arrive after a match.
                    accumulator--;

                    if (found)
                    {
                        return;
                    }

                    // A missing key leaves shareCode null, which matches only if the share code
                    // param is also null. The comparison ignores case using the current culture.
                    preview.Metadata.KeyVals.TryGetValue(Books.Constants.SHARECODE, out var shareCode);
                    if (string.Equals(shareCode, ShareCode, StringComparison.CurrentCultureIgnoreCase))
                    {
                        found = true;
                        callback?.Invoke(preview.FilePath);
                        return;
                    }

                    // For example, with three files and none matching, the first two callbacks
                    // return here with 2 and then 1 left, and the third, at 0, logs and reports
                    // null.
                    if (accumulator != 0)
                    {
                        return;
                    }

                    Debug.LogWarning("Failed to locate Book " + ShareCode + " on local device");
                    callback?.Invoke(null);
                });
            }
        }

        private void FindBookNetwork(Action<string> callback)
        {
            // Counts as found only if the returned path exists on disk; otherwise it reports null
            // so the caller falls back to the local search.
            AssetFinder.FindBook(ShareCode, file =>
            {
                if (File.Exists(file))
                {
                    Debug.Log("Successfully download Book " + ShareCode + " from network");
                    callback?.Invoke(file);
                    return;
                }

                Debug.LogWarning("Failed to download Book " + ShareCode + " from network");
                callback?.Invoke(null);
            });
        }

        /// <summary>
        /// The loaded book replaces AssetCache.Instance.LoadedBook when the load callback runs.
        /// </summary>
        private static void LoadBook(string file)
        {
            AssetLoader.LoadBook(new Spark.BundledAssetInfo(Path.GetFileName(file), file, nameof(Book)), book =>
            {
                AssetCache.Instance.LoadedBook = book;
            });
        }
    }
}
