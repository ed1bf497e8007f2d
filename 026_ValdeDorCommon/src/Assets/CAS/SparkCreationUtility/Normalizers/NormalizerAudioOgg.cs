/*
 * Normalizes audio files into Ogg Vorbis at 44.1 kHz. It decodes the source to float PCM with the
 * injected decoder, resamples linearly to the fixed rate, and encodes with the injected encoder.
 * When any stage yields null or no bytes, an InvalidOperationException names the stage and the
 * path. CanNormalize accepts every extension in the shared audio list, so whether a given format
 * decodes is decided by the injected decoder, and a failure there surfaces as the decode
 * exception.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Abstractions;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Internal;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Utilities;

namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Normalizers
{
    public class NormalizerAudioOgg : IAssetNormalizer
    {
        public const int DEFAULT_AUDIO_SAMPLE_RATE_HZ = 44100; // 44.1 kHz
        private const string MEDIA_TYPE_OGG = "audio/ogg";
        private const string MEDIA_TYPE_EXT = ".ogg";

        private readonly IAudioDecoder _decoder;
        private readonly IAudioEncoder _encoder;

        public NormalizerAudioOgg(IAudioDecoder decoder, IAudioEncoder encoder)
        {
            _decoder = decoder ?? throw new ArgumentNullException(nameof(decoder));
            _encoder = encoder ?? throw new ArgumentNullException(nameof(encoder));
        }

        /// <summary>
        /// Decides by extension alone; the file contents are not examined.
        /// </summary>
        public bool CanNormalize(string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath)) return false;

            string ext = Path.GetExtension(sourcePath);
            if (string.IsNullOrEmpty(ext)) return false;

            return AssetFileExtensionUtility.IsAudioExt(ext);
        }

        public async Task<NormalizedAsset> NormalizeAsync(string sourcePath, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            var pcm = await _decoder.DecodeToPcmFloatAsync(sourcePath, ct)
                      ?? throw new InvalidOperationException("Audio decode failed (unsupported format?): " + sourcePath);

            // When the rate already matches, the resampler returns the same object, so 44.1 kHz
            // input is not copied.
            var resampled = AudioResampler.ResampleLinear(pcm, DEFAULT_AUDIO_SAMPLE_RATE_HZ)
                            ?? throw new InvalidOperationException("Audio resample failed: " + sourcePath);

            byte[] oggBytes = _encoder.EncodeOggVorbis(resampled);
            if (oggBytes == null || oggBytes.Length == 0)
                throw new InvalidOperationException("OGG encode failed: " + sourcePath);
            
            return new NormalizedAsset(oggBytes, MEDIA_TYPE_OGG, MEDIA_TYPE_EXT);
        }
    }
}
