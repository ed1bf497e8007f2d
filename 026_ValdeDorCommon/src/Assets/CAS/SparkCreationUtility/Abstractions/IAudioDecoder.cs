using System.Threading;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Data;

namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Abstractions
{
    /// <summary>
    /// Decoder interface for converting audio source files into normalized PCM format.
    /// </summary>
    public interface IAudioDecoder
    {
        /// <summary>
        /// Decodes an audio source file to normalized interleaved PCM float format.
        /// </summary>
        /// <param name="sourcePath">Path to the source audio file.</param>
        /// <param name="ct">Cancellation token for the async operation.</param>
        /// <returns>
        /// A task that completes with decoded audio samples in interleaved format,
        /// or null if the file cannot be decoded.
        /// </returns>
        Task<AudioPcmData> DecodeToPcmFloatAsync(string sourcePath, CancellationToken ct);
    }
}
