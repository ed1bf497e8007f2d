// Stand-in for UnityEngine.Video.VideoPlayer (Unity is not available here): the player's settings and
// play state as data on the player's clock. No video is decoded: a url to an existing file (or an
// http(s) url) prepares, frames count up at 30 a second while playing, and the length is unknown.
using System;
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }

    public enum VideoAspectRatio { NoScaling, FitVertically, FitHorizontally, FitInside, FitOutside, Stretch }

    public enum VideoSource { VideoClip, Url }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        const float k_FrameRate = 30f;

        bool m_Prepared;
        bool m_Playing;
        bool m_Paused;
        long m_Frame = -1;
        float m_FrameTime;
        string m_Url;

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event ErrorEventHandler errorReceived;

        public VideoSource source { get; set; } = VideoSource.Url;

        public string url
        {
            get => m_Url;
            set
            {
                if (m_Url == value)
                    return;
                m_Url = value;
                Stop();
            }
        }

        public RenderTexture targetTexture { get; set; }

        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.RenderTexture;

        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitVertically;

        public bool playOnAwake { get; set; } = true;

        public bool isLooping { get; set; }

        public bool skipOnDrop { get; set; } = true;

        public float playbackSpeed { get; set; } = 1f;

        public bool isPrepared => m_Prepared;

        public bool isPlaying => m_Playing && !m_Paused;

        public bool isPaused => m_Paused;

        public double frameRate => k_FrameRate;

        /// <summary>-1 until the first frame is shown.</summary>
        public long frame
        {
            get
            {
                if (m_Frame < 0 || !isPlaying)
                    return m_Frame;
                return m_Frame + (long)((Time.time - m_FrameTime) * k_FrameRate * playbackSpeed);
            }
            set
            {
                m_Frame = value;
                m_FrameTime = Time.time;
            }
        }

        public double time
        {
            get => frame < 0 ? 0.0 : frame / k_FrameRate;
            set => frame = (long)(value * k_FrameRate);
        }

        /// <summary>Prepared at the end of this frame when the url names an existing file or an http(s) address.</summary>
        public void Prepare()
        {
            if (m_Prepared)
                return;
            string target = m_Url;
            Host.Player.EndOfFrame(() =>
            {
                if (!IsAlive(this) || target != m_Url)
                    return;
                if (Reachable(target))
                {
                    m_Prepared = true;
                    prepareCompleted?.Invoke(this);
                }
                else
                {
                    string message = $"VideoPlayer cannot play url : {target}";
                    Debug.LogError(message, this);
                    errorReceived?.Invoke(this, message);
                }
            });
        }

        static bool Reachable(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                return true;
            return File.Exists(url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url);
        }

        /// <summary>Prepares if needed; the first frame and `started` come at the end of this frame.</summary>
        public void Play()
        {
            if (m_Paused)
            {
                m_Paused = false;
                m_FrameTime = Time.time;
                return;
            }

            m_Playing = true;
            if (!m_Prepared)
                Prepare();
            Host.Player.EndOfFrame(StartWhenPrepared);
        }

        void StartWhenPrepared()
        {
            // Preparation was queued before this, so a player still unprepared here failed to prepare.
            if (!IsAlive(this) || !m_Playing || !m_Prepared)
                return;

            if (m_Frame < 0)
                frame = 0;
            started?.Invoke(this);
        }

        public void Pause()
        {
            if (!m_Playing)
                m_Playing = true;
            m_Frame = Math.Max(frame, 0);
            m_FrameTime = Time.time;
            m_Paused = true;
        }

        public void Stop()
        {
            m_Playing = false;
            m_Paused = false;
            m_Prepared = false;
            m_Frame = -1;
        }

        internal override void OnBecameEnabled()
        {
            base.OnBecameEnabled();
            if (playOnAwake && !string.IsNullOrEmpty(m_Url))
                Play();
        }

        internal override void OnBecameDisabled()
        {
            Stop();
            base.OnBecameDisabled();
        }
    }
}
