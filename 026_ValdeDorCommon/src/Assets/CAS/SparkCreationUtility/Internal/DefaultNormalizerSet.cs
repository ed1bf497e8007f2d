using System.Collections.Generic;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Abstractions;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Normalizers;

namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Internal
{
    /// <summary>
    /// Provides a standard set of asset normalizers for SparkCreationUtility.
    /// Central composition root for internal normalizer wiring.
    /// </summary>
    public static class DefaultNormalizerSet
    {
        /// <summary>
        /// Creates a new set of standard normalizers with pre-wired dependencies.
        /// </summary>
        /// <returns>List of normalizers: glb passthrough, png, and ogg audio.</returns>
        public static IReadOnlyList<IAssetNormalizer> Create()
        {
            // Composite decoder: tries the WAV parser first, falls back to Unity AudioClip.
            var audioDecoder = new CompositeAudioDecoder(
                new AudioDecoderWav(),
                new UnityAudioDecoder());

            // OGG Vorbis encoder at quality 0.4.
            var audioEncoder = new AudioEncoderOgg(quality: 0.4f);

            // Order may matter if callers pick the first normalizer whose CanNormalize returns
            // true.
            return new List<IAssetNormalizer>
            {
                new NormalizerGlbPassthrough(),
                new NormalizerImagePng(),
                new NormalizerAudioOgg(audioDecoder, audioEncoder),
            };
        }
    }
}
