/*
 * Fetches localized content by id through a chain of callbacks: the LocalizationConfig, found
 * lazily among AssetCache's loaded sparks, turns an id into a download link, DownloadFile saves
 * that link's response to a temporary file, and the result is read as text, decoded as audio, or
 * handed back as a file path for images. A failure at any step ends the chain with a false result.
 * Temporary files are deleted after text and audio are loaded; image files stay on disk for the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Loaders.FileTypes;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace ValdeDor.Common.Assets
{
    public class LocalizationUtility
    {
        private LocalizationConfig _localization;
        /// <summary>
        /// Maps a response's Content-Type to the temp file's extension; both wave spellings give
        /// .wav, and unlisted or missing types fall back to .error.
        /// </summary>
        private readonly Dictionary<string, string> _mimeTypesToExtension = new Dictionary<string, string>()
        {
            {"image/jpeg", ".jpg"},
            {"image/png", ".png"},
            {"image/gif", ".gif"},
            {"text/plain", ".txt"},
            {"audio/mpeg", ".mp3"},
            {"audio/wave", ".wav"},
            {"audio/wav", ".wav"}
        };

        public void GetLocalizedText(string id, Action<bool, string> callback)
        {
            if (!ValidateLocalizationConfig())
            {
                callback?.Invoke(false, null);
                return;
            }

            _localization.GetContent(id, (contenSuccess, downloadLink) =>
            {
                if (!contenSuccess)
                {
                    callback?.Invoke(false, null);
                    return;
                }

                DownloadFile(downloadLink, (downloadSuccess, filePath) =>
                {
                    if (!downloadSuccess)
                    {
                        callback?.Invoke(false, null);
                        return;
                    }

                    LoadText(filePath, (imageLoadSuccess, image) =>
                    {
                        // The temp file is removed whether or not reading worked; the caller
                        // receives the text itself, never the path.
                        File.Delete(filePath);
                        callback?.Invoke(imageLoadSuccess, image);
                        return;
                    });
                });
            });
        }
        
        public void GetLocalizedImage(string id, Action<bool, string> callback)
        {
            if (!ValidateLocalizationConfig())
            {
                callback?.Invoke(false, null);
                return;
            }
            
            _localization.GetContent(id, (contenSuccess, downloadLink) =>
            {
                if (!contenSuccess)
                {
                    callback?.Invoke(false, null);
                    return;
                }
                
                DownloadFile(downloadLink, (downloadSuccess, filePath) =>
                {
                    if (!downloadSuccess)
                    {
                        callback?.Invoke(false, null);
                        return;
                    }

                    // Unlike the text path, the downloaded file is not deleted; the caller gets
                    // its path in temporaryCachePath and owns the file from then on.
                    callback?.Invoke(downloadSuccess, filePath);
                });
            });
        }

        public void GetLocalizedAudioClips((int key, string value)[] ids, Action<bool, (int key, AudioClip value)> callback)
        {
            if (!ValidateLocalizationConfig())
            {
                callback?.Invoke(false, (-1, null));
                return;
            }

            var count = ids.Length;
            // Each pair's value is the id looked up and its key is echoed back with the clip.
            // Results gather here in completion order, so the callback's calls need not follow the
            // input order.
            var results = new List<(bool success, (int id, AudioClip clip))>();
            if (count == 0)
            {
                // An empty array reports one failure with key -1; the loop below then does
                // nothing.
                callback?.Invoke(false, (-1, null));
            }
            
            foreach (var (id, value) in ids)
            {
                _localization.GetContent(value, (contenSuccess, downloadLink) =>
                {
                    if (!contenSuccess)
                    {
                        // Failures at this stage and after a failed download are recorded with key
                        // -1 and no clip, not with the requested key.
                        results.Add((false, (-1, null)));
                        InvokeResultsCallback(count, results);
                        return;
                    }
                    
                    DownloadFile(downloadLink, (downloadSuccess, filePath) =>
                    {
                        if (!downloadSuccess)
                        {
                            results.Add((false, (-1, null)));
                            InvokeResultsCallback(count, results);
                            return;
                        }
                        
                        // The temp file is wrapped as an Audio BundledAssetInfo named after its
                        // file name so the shared audio loader can read it.
                        var fileInfoPath = new Types.Sparks.Spark.BundledAssetInfo(Path.GetFileName(filePath), filePath, "Audio");
                        LoadAudio(fileInfoPath, (audioSuccess, clip) =>
                        {
                            File.Delete(filePath);
                            results.Add((audioSuccess, (id, clip)));
                            InvokeResultsCallback(count, results);
                        });
                    });
                });
            }

            void InvokeResultsCallback(int count, List<(bool success, (int id, AudioClip clip))> results)
            {
                // Nothing is reported until every id has a result; then the callback runs once per
                // entry. Example: three ids with one failed download give three calls after the
                // last completion, one of them (false, (-1, null)).
                if (results.Count != count)
                {
                    return;
                }
                
                foreach (var result in results)
                {
                    callback?.Invoke(result.success, result.Item2);
                }
            }
        }
        
        private async void LoadImage(Types.Sparks.Spark.BundledAssetInfo fileInfoPath, Action<bool, Texture2D> callback)
        {
            if (!File.Exists(fileInfoPath.Path))
            {
                callback?.Invoke(false, null);
                return;
            }

            var image = await FileLoader<ImageFileLoader, Texture2D>.Instance.Load(fileInfoPath);
            callback?.Invoke(image != null, image);
        }

        private async void LoadText(string filePath, Action<bool, string> callback)
        {
            if (!File.Exists(filePath))
            {
                // A missing file is a failure with an empty string, not null.
                callback?.Invoke(false, string.Empty);
                return;
            }

            var text = await File.ReadAllTextAsync(filePath);
            callback?.Invoke(true, text);
        }
        
        private async void LoadAudio(Types.Sparks.Spark.BundledAssetInfo fileInfoPath, Action<bool, AudioClip> callback)
        {
            if (!File.Exists(fileInfoPath.Path))
            {
                callback?.Invoke(false, null);
                return;
            }

            // A null clip from the loader counts as failure.
            var audio = await FileLoader<AudioFileLoader, AudioClip>.Instance.Load(fileInfoPath);
            callback?.Invoke(audio != null, audio);
        }

        /// <summary>
        /// The file name takes realtimeSinceStartupAsDouble, so overlapping downloads should get
        /// distinct temp paths. Success is reported as false when the request or the write fails.
        /// </summary>
        private async void DownloadFile(string downloadLink, Action<bool, string> callback)
        {
            // Stays empty if the request fails before a path is chosen; callers only use the path
            // on success.
            var filePath = string.Empty;
            var success = true;
            
            try
            {
                using (var client = new HttpClient())
                {
                    var response = await client.GetAsync(downloadLink);
                    // A non-success HTTP status throws here and is reported through the catch as a
                    // failed download.
                    response.EnsureSuccessStatusCode();

                    var mgmtExtension = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
                    var extension = _mimeTypesToExtension.TryGetValue(mgmtExtension, out var result)
                        ? result
                        : ".error";

                    filePath = Path.Combine(Application.temporaryCachePath,
                        $"localizationTempFile{Time.realtimeSinceStartupAsDouble}{extension}");
                    // FileMode.Create overwrites any file of that name; the stream is disposed
                    // before the callback, so the file is complete and closed when loaders open
                    // it.
                    await using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await response.Content.CopyToAsync(stream);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtility.LogError(e.Message);
                success = false;
            }

            callback?.Invoke(success, filePath);
        }

        private bool ValidateLocalizationConfig()
        {
            if (_localization == null)
            {
                // The first LocalizationConfig among the loaded sparks is cached; a failed search
                // is not cached, so each later call searches and logs again.
                _localization = Singleton<AssetCache>.Instance.LoadedSparks
                    .FirstOrDefault(s => s is LocalizationConfig) as LocalizationConfig;
                if (_localization == null)
                {
                    LogUtility.LogError("Missing LocalizationConfig; Was this added to the chapter?");
                }
            }

            return _localization != null;
        }
    }
}
