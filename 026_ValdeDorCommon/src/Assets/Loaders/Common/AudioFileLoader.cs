using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Loaders.Common
{
    /// <summary>
    /// Loads audio files (WAV, Ogg Vorbis, MP3, AIFF) into clips named after the file, through
    /// Unity's multimedia request.
    /// </summary>
    public class AudioFileLoader : FileLoader<AudioFileLoader, AudioClip>
    {
        /// <summary>
        /// Returns null, with an error logged, when the file cannot be decoded; a missing file or
        /// one of another type gives null as well.
        /// </summary>
        public override async Task<AudioClip> Load(Spark.BundledAssetInfo assetInfoPath)
        {
            var audioType = GetAudioType(assetInfoPath.Path);
            if (audioType == AudioType.UNKNOWN || !File.Exists(assetInfoPath.Path))
                return null;

            using var request = UnityWebRequestMultimedia.GetAudioClip(
                "file://" + Path.GetFullPath(assetInfoPath.Path), audioType);
            var completion = new TaskCompletionSource<bool>();
            request.SendWebRequest().completed += _ => completion.TrySetResult(true);
            await completion.Task;

            if (request.result != UnityWebRequest.Result.Success)
            {
                LogUtility.LogError($"Audio file '{assetInfoPath.Path}' could not be loaded: {request.error}");
                return null;
            }

            var clip = DownloadHandlerAudioClip.GetContent(request);
            if (clip != null)
                clip.name = Path.GetFileNameWithoutExtension(assetInfoPath.Name ?? assetInfoPath.Path);
            return clip;
        }

        /// <summary>
        /// A spark's bundled assets mix audio with images and scripts; only the audio files are
        /// loaded, in their order.
        /// </summary>
        public override Task<AudioClip[]> Load(IEnumerable<Spark.BundledAssetInfo> assetInfoPaths)
        {
            return base.Load((assetInfoPaths ?? Enumerable.Empty<Spark.BundledAssetInfo>())
                .Where(info => GetAudioType(info.Path) != AudioType.UNKNOWN));
        }

        private static AudioType GetAudioType(string path)
        {
            switch (Path.GetExtension(path ?? string.Empty).ToLowerInvariant())
            {
                case ".wav": return AudioType.WAV;
                case ".ogg": return AudioType.OGGVORBIS;
                case ".mp3": return AudioType.MPEG;
                case ".aif":
                case ".aiff": return AudioType.AIFF;
                default: return AudioType.UNKNOWN;
            }
        }
    }
}
