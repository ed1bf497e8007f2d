using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Loaders.Common
{
    /// <summary>
    /// Base of the per-type file loaders, one shared instance each. Package loaders extract their
    /// archive, hand the files to ParseFiles and read the book, chapter, map and spark JSON
    /// members by id ("&lt;guid&gt;.json") through the Get helpers.
    /// </summary>
    public abstract class FileLoader<TSelf, T> : Singleton<TSelf> where TSelf : class
    {
        private Dictionary<string, FileInfo> _files = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);

        public abstract Task<T> Load(Spark.BundledAssetInfo assetInfoPath);

        /// <summary>
        /// Loads every file at once; the result keeps the input order.
        /// </summary>
        public virtual async Task<T[]> Load(IEnumerable<Spark.BundledAssetInfo> assetInfoPaths)
        {
            return await Task.WhenAll((assetInfoPaths ?? Enumerable.Empty<Spark.BundledAssetInfo>()).Select(info => Load(info)));
        }

        /// <summary>
        /// Fire-and-forget form: the callback gets the result on the caller's context; a fault is
        /// logged and the callback is not called.
        /// </summary>
        public async void Load(Spark.BundledAssetInfo assetInfoPath, Action<T> callback)
        {
            try
            {
                var result = await Load(assetInfoPath);
                callback?.Invoke(result);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        public async void Load(IEnumerable<Spark.BundledAssetInfo> assetInfoPaths, Action<T[]> callback)
        {
            try
            {
                var result = await Load(assetInfoPaths);
                callback?.Invoke(result);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Indexes the extracted files by name for the Get helpers; a later file of the same name
        /// (in any folder or case) replaces an earlier one.
        /// </summary>
        protected void ParseFiles(List<FileInfo> files)
        {
            var index = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
                index[file.Name] = file;
            _files = index;
        }

        protected Task<Book.Json> GetJsonBook() => ReadJson<Book.Json>("Book.json");

        /// <summary>
        /// Chapters whose file is missing or unreadable are logged and left out.
        /// </summary>
        protected async Task<List<Chapter.Json>> GetJsonChapters(IEnumerable<Guid> guids)
        {
            var chapters = await Task.WhenAll(guids.Select(guid => ReadJson<Chapter.Json>($"{guid}.json")));
            return chapters.Where(chapter => chapter != null).ToList();
        }

        protected Task<Map.Json> GetJsonMap(Guid guid) => ReadJson<Map.Json>($"{guid}.json");

        /// <summary>
        /// Sparks whose file is missing or unreadable are logged and left out, in chapter order.
        /// </summary>
        protected async Task<List<Spark.Json>> GetJsonSparks(IEnumerable<Guid> guids)
        {
            var sparks = await Task.WhenAll(guids.Select(guid => ReadJson<Spark.Json>($"{guid}.json")));
            return sparks.Where(spark => spark != null).ToList();
        }

        private async Task<TJson> ReadJson<TJson>(string fileName) where TJson : class
        {
            if (!_files.TryGetValue(fileName, out var file))
            {
                Debug.LogWarning($"{GetType().Name}: '{fileName}' is not in the package.");
                return null;
            }

            try
            {
                return Json.Deserialize<TJson>(await File.ReadAllTextAsync(file.FullName));
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"{GetType().Name}: '{fileName}' could not be read: {exception.Message}");
                return null;
            }
        }
    }
}
