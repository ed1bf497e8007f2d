using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Data;

namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Abstractions
{
    /// <summary>
    /// Encodes normalized PCM audio data into a compressed format (e.g., OGG Vorbis).
    /// </summary>
    public interface IAudioEncoder
    {
        /// <summary>
        /// Encodes PCM samples into OGG Vorbis format bytes.
        /// </summary>
        /// <param name="pcm">AudioPcmData containing interleaved PCM samples in float range [-1.0, 1.0].</param>
        /// <returns>OGG Vorbis encoded bytes.</returns>
        byte[] EncodeOggVorbis(AudioPcmData pcm);
    }
}
