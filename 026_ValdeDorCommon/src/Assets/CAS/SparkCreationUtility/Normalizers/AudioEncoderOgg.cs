/*
 * Encodes interleaved float PCM into Ogg Vorbis bytes through Unity. The samples are loaded into a
 * temporary AudioClip, the clip is passed to the Vorbis plugin at the configured quality, and the
 * clip is then destroyed. Every failure, from bad input to a failed SetData or empty plugin
 * output, returns an empty array instead of throwing; callers treat that as a failed encode.
 */
using System;
using UnityEngine;                 // AudioClip, Application, Object
using OggVorbis;                   // VorbisPlugin
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Abstractions;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Data;

namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Normalizers
{
    public class AudioEncoderOgg : IAudioEncoder
    {
        /// <summary>
        /// The constructor clamps values outside 0..1, e.g. 1.5 becomes 1.
        /// </summary>
        public const float DEFAULT_QUALITY = 0.4f;          // Vorbis quality [0..1], higher = better

        private readonly float _quality;

        public AudioEncoderOgg(float quality = DEFAULT_QUALITY)
        {
            static float Clamp01(float value)
            {
                if (value < 0f) return 0f;
                if (value > 1f) return 1f;
                return value;
            }

            _quality = Clamp01(quality);
        }

        public byte[] EncodeOggVorbis(AudioPcmData pcm)
        {
            if (pcm == null) return Array.Empty<byte>();
            float[] samples = pcm.SamplesInterleaved;
            if (samples == null || samples.Length == 0) return Array.Empty<byte>();

            int channels = pcm.Channels;
            int sampleRate = pcm.SampleRateHz;

            if (channels <= 0 || sampleRate <= 0) return Array.Empty<byte>();

            // Frames = samples / channels
            int frames = samples.Length / channels;
            if (frames <= 0) return Array.Empty<byte>();

            // ensure length is exact multiple of channels (Unity needs matching channel count)
            int expected = frames * channels;
            float[] data = samples;
            // Copies only when trimming is needed. Otherwise the caller's array goes straight to
            // the clip.
            if (expected != samples.Length)
            {
                var trimmed = new float[expected];
                Array.Copy(samples, trimmed, expected);
                data = trimmed;
            }

            // Create AudioClip
            string name = $"cas_ogg_{Guid.NewGuid():N}";
            AudioClip clip = AudioClip.Create(name, frames, channels, sampleRate, false);

            try
            {
                bool ok = clip.SetData(data, 0);
                if (!ok) return Array.Empty<byte>();

                byte[] ogg = VorbisPlugin.GetOggVorbis(clip, _quality, 1024);

                if (ogg == null || ogg.Length == 0) return Array.Empty<byte>();
                return ogg;
            }
            finally
            {
                // The finally block runs on every return path, so the clip is released even when
                // SetData or encoding fails. Outside play mode, Unity's deferred Destroy is not
                // allowed, so DestroyImmediate is used there.
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(clip);
                }    
                else
                {
                    UnityEngine.Object.DestroyImmediate(clip);
                }
                    
            }
        }
    }
}
