/*
 * Changes the sample rate of interleaved PCM by linear interpolation between neighbouring frames.
 * Each channel is handled separately within the same interleaved layout. Invalid input returns
 * null, and equal rates return the source object itself rather than a copy.
 */
using System;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Data;

namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Normalizers
{
    public class AudioResampler
    {
        public static AudioPcmData ResampleLinear(AudioPcmData source, int targetSampleRateHz)
        {
            if (source == null) return null;
            if (source.SamplesInterleaved == null || source.SamplesInterleaved.Length == 0) return null;
            if (source.SampleRateHz <= 0 || targetSampleRateHz <= 0) return null;

            if (source.SampleRateHz == targetSampleRateHz) return source;

            // A channel count of zero or less is treated as mono.
            int channels = Math.Max(1, source.Channels);
            int srcTotalFrames = source.SamplesInterleaved.Length / channels;
            if (srcTotalFrames <= 0) return null;

            double ratio = (double)targetSampleRateHz / (double)source.SampleRateHz;
            // For example, 22050 frames at 22050 Hz resampled to 44100 Hz give a ratio of 2.0 and
            // 44100 frames. At least one frame is always kept.
            int dstTotalFrames = Math.Max(1, (int)Math.Round(srcTotalFrames * ratio));

            var dst = new float[dstTotalFrames * channels];

            // per-channel resampling on interleaved buffer
            for (int ch = 0; ch < channels; ch++)
            {
                for (int i = 0; i < dstTotalFrames; i++)
                {
                    // Maps the output frame back to a fractional source position. At ratio 2,
                    // output frame 3 reads position 1.5, halfway between source frames 1 and 2.
                    double srcPos = i / ratio;
                    int i0 = (int)Math.Floor(srcPos);
                    double t = srcPos - i0;

                    // clamp sources
                    if (i0 >= srcTotalFrames - 1)
                    {
                        int last = srcTotalFrames - 1;
                        dst[i * channels + ch] = source.SamplesInterleaved[last * channels + ch];
                        continue;
                    }

                    float s0 = source.SamplesInterleaved[i0 * channels + ch];
                    float s1 = source.SamplesInterleaved[(i0 + 1) * channels + ch];
                    dst[i * channels + ch] = (float)(s0 * (1.0 - t) + s1 * t);
                }
            }

            return new AudioPcmData(dst, channels, targetSampleRateHz);
        }
    }
}
