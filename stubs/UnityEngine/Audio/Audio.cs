// Stand-in for UnityEngine.AudioClip and AudioSource (Unity is not available here): clips keep their
// samples; sources keep their settings and play on the player's clock; no sound is made.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioType
    {
        UNKNOWN = 0,
        ACC = 1,
        AIFF = 2,
        IT = 10,
        MOD = 12,
        MPEG = 13,
        OGGVORBIS = 14,
        S3M = 17,
        WAV = 20,
        XM = 21,
        XMA = 22,
        VAG = 23,
        AUDIOQUEUE = 24
    }

    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        float[] m_Data = new float[0];

        AudioClip()
        {
        }

        /// <summary>Frames per channel.</summary>
        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        /// <summary>
        /// The stream flag is ignored here, and the Unity Create overloads that take PCM reader
        /// callbacks are absent.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples <= 0)
                throw new ArgumentException("Length of created clip must be larger than 0, channels and frequency must be positive.");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_Data = new float[lengthSamples * channels]
            };
        }

        /// <summary>Writes interleaved samples from the frame offset on; false when they do not fit.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start > m_Data.Length)
                return false;
            int n = Math.Min(data.Length, m_Data.Length - start);
            Array.Copy(data, 0, m_Data, start, n);
            return true;
        }

        /// <summary>Reads interleaved samples from the frame offset on.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start > m_Data.Length)
                return false;
            int n = Math.Min(data.Length, m_Data.Length - start);
            Array.Copy(m_Data, start, data, 0, n);
            return true;
        }

        internal override Object CloneAsset()
        {
            var copy = (AudioClip)base.CloneAsset();
            copy.m_Data = (float[])m_Data.Clone();
            return copy;
        }
    }

    public class AudioSource : Behaviour
    {
        bool m_Playing;
        bool m_Paused;
        float m_StartedAt;
        float m_Offset;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool mute { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public AudioRolloffMode rolloffMode { get; set; }

        /// <summary>True from Play until the clip's end (never ends while looping), unless stopped or paused.</summary>
        public bool isPlaying => m_Playing && !m_Paused && clip != null && (loop || Elapsed < clip.length);

        /// <summary>
        /// The position comes from Time.time, so Time.timeScale speeds it up, slows it or stops it,
        /// whereas Unity's audio keeps its own pace regardless of time scale.
        /// </summary>
        float Elapsed => m_Paused || !m_Playing ? m_Offset : m_Offset + (Time.time - m_StartedAt) * pitch;

        /// <summary>The playback position in seconds.</summary>
        public float time
        {
            get
            {
                if (clip == null || clip.length <= 0f)
                    return 0f;
                float t = Elapsed;
                return loop ? t % clip.length : Mathf.Min(t, clip.length);
            }
            set
            {
                m_Offset = Mathf.Max(0f, value);
                m_StartedAt = Time.time;
            }
        }

        public void Play()
        {
            m_Playing = true;
            m_Paused = false;
            m_Offset = 0f;
            m_StartedAt = Time.time;
        }

        public void Stop()
        {
            m_Playing = false;
            m_Paused = false;
            m_Offset = 0f;
        }

        public void Pause()
        {
            if (!m_Playing || m_Paused)
                return;
            m_Offset = Elapsed;
            m_Paused = true;
        }

        public void UnPause()
        {
            if (!m_Paused)
                return;
            m_Paused = false;
            m_StartedAt = Time.time;
        }

        internal override void OnBecameEnabled()
        {
            base.OnBecameEnabled();
            if (playOnAwake && clip != null)
                Play();
        }

        internal override void OnBecameDisabled()
        {
            Stop();
            base.OnBecameDisabled();
        }
    }
}
