/*
 * Tries the primary decoder and, when it returns null, asks the fallback with the same path and
 * token. A non-null primary result is returned without calling the fallback. Exceptions from
 * either decoder propagate, so only a null result triggers the fallback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Abstractions;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Data;

namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Normalizers
{
    public sealed class CompositeAudioDecoder : IAudioDecoder
    {
        private readonly IAudioDecoder _primary;
        private readonly IAudioDecoder _fallback;

        public CompositeAudioDecoder(IAudioDecoder primary, IAudioDecoder fallback)
        {
            _primary = primary ?? throw new ArgumentNullException(nameof(primary));
            _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        }

        public async Task<AudioPcmData> DecodeToPcmFloatAsync(string sourcePath, CancellationToken ct)
        {
            var primary = await _primary.DecodeToPcmFloatAsync(sourcePath, ct);
            if (primary != null) return primary;
            return await _fallback.DecodeToPcmFloatAsync(sourcePath, ct);
        }
    }
}
