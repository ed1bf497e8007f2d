using System;

namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Data
{
    /// <summary>
    /// Normalized interleaved PCM audio data for downstream export operations.
    /// Represents audio in a codec-agnostic format suitable for OGG Vorbis encoding.
    /// Channels are interleaved: frame = [ch0, ch1, ..., chN].
    /// </summary>
    public sealed class AudioPcmData
    {
        /// <summary>
        /// No validation: the array length is expected to be a multiple of channels, and channels
        /// and rate are expected to be positive.
        /// </summary>
        public AudioPcmData(
            float[] samplesInterleaved,
            int channels,
            int sampleRateHz)
        {
            // The array is stored as passed, so later changes by the caller show through.
            SamplesInterleaved = samplesInterleaved;
            Channels = channels;
            // Interleaving example: stereo with 3 frames has a length of 6, laid out as L0 R0 L1
            // R1 L2 R2.
            SampleRateHz = sampleRateHz;
        }

        /// <summary>
        /// Interleaved PCM samples in range [-1.0, 1.0].
        /// Array length = total samples = (frames × channels).
        /// Layout: [frame0_ch0, frame0_ch1, ..., frame0_chN, frame1_ch0, ...].
        /// </summary>
        public float[] SamplesInterleaved { get; }

        /// <summary>
        /// Number of interleaved channels.
        /// </summary>
        public int Channels { get; }

        /// <summary>
        /// Sampling rate in Hz (e.g., 44100, 48000).
        /// </summary>
        public int SampleRateHz { get; }
    }
}
