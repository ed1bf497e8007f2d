// Stand-in for UnityEngine.Networking's download and upload handlers, UnityWebRequestTexture,
// UnityWebRequestMultimedia and UnityEngine.WWWForm (Unity is not available here): bodies are kept
// as bytes, written to files, decoded to textures (StbImageSharp) or to audio clips (WAV, and Ogg
// Vorbis through NVorbis).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        byte[] m_Data;

        public bool isDone { get; private set; }

        /// <summary>Why the body could not be used, or null.</summary>
        public string error { get; protected set; }

        public byte[] data => m_Data;

        /// <summary>
        /// This stub always decodes as UTF-8 and gives null before any body is in; Unity's handler
        /// follows the charset in the response Content-Type and gives an empty string when there is
        /// no data.
        /// </summary>
        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);

        /// <summary>Where the body is written while it arrives (off the main thread).</summary>
        internal virtual Stream OpenSink() => new MemoryStream();

        /// <summary>On the main thread, once the body is in.</summary>
        internal void Receive(byte[] body)
        {
            m_Data = body;
            try
            {
                Decode(body);
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            isDone = true;
        }

        internal virtual void Decode(byte[] body)
        {
        }

        public virtual void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string m_Path;

        public DownloadHandlerFile(string path)
        {
            m_Path = path;
        }

        /// <summary>
        /// This stub stores the flag but never reads it, so an aborted download leaves its file in
        /// place; Unity deletes the partial file when the flag is true.
        /// </summary>
        public bool removeFileOnAbort { get; set; }

        internal override Stream OpenSink()
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(m_Path));
            Directory.CreateDirectory(dir);
            return new FileStream(m_Path, FileMode.Create, FileAccess.Write);
        }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        readonly bool m_Readable;
        Texture2D m_Texture;

        public DownloadHandlerTexture() : this(true)
        {
        }

        public DownloadHandlerTexture(bool readable)
        {
            m_Readable = readable;
        }

        public Texture2D texture => m_Texture;

        internal override void Decode(byte[] body)
        {
            var tex = new Texture2D(2, 2);
            if (body == null || !tex.LoadImage(body, !m_Readable))
            {
                Object.DestroyImmediate(tex);
                error = "Failed to decode texture: the data is no PNG or JPEG image.";
                return;
            }

            m_Texture = tex;
        }

        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string m_Name;

        /// <summary>
        /// The stub ignores audioType: Decode picks WAV or Ogg Vorbis from the first bytes, and any
        /// other content fails. Unity decodes by the given type and also reads formats such as MP3.
        /// </summary>
        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            m_Name = Path.GetFileNameWithoutExtension(url ?? "");
        }

        public AudioClip audioClip { get; private set; }

        /// <summary>WAV (PCM or float) and Ogg Vorbis are read, by their content.</summary>
        internal override void Decode(byte[] body)
        {
            if (body != null && body.Length > 12 && Encoding.ASCII.GetString(body, 0, 4) == "RIFF" && Encoding.ASCII.GetString(body, 8, 4) == "WAVE")
                audioClip = Wav(body);
            else if (body != null && body.Length > 4 && Encoding.ASCII.GetString(body, 0, 4) == "OggS")
                audioClip = Ogg(body);
            else
                error = "Error: Cannot create FMOD::Sound instance for clip \"" + m_Name + "\" (no decoder for this audio format here)";
        }

        AudioClip Ogg(byte[] body)
        {
            using var reader = new NVorbis.VorbisReader(new MemoryStream(body), true);
            var samples = new List<float>();
            var buffer = new float[reader.Channels * 4096];
            int n;
            while ((n = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                samples.AddRange(buffer.Take(n));
            return Clip(samples.ToArray(), reader.Channels, reader.SampleRate);
        }

        AudioClip Wav(byte[] body)
        {
            int channels = 0, rate = 0, bits = 0, format = 0;
            for (int pos = 12; pos + 8 <= body.Length;)
            {
                string id = Encoding.ASCII.GetString(body, pos, 4);
                int size = BitConverter.ToInt32(body, pos + 4);
                int start = pos + 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToInt16(body, start);
                    channels = BitConverter.ToInt16(body, start + 2);
                    rate = BitConverter.ToInt32(body, start + 4);
                    bits = BitConverter.ToInt16(body, start + 14);
                }
                else if (id == "data" && channels > 0)
                {
                    int bytes = bits / 8, count = Math.Min(size, body.Length - start) / bytes;
                    var samples = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        int at = start + i * bytes;
                        samples[i] = format == 3 && bits == 32 ? BitConverter.ToSingle(body, at)
                            : bits == 8 ? (body[at] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(body, at) / 32768f
                            : bits == 24 ? ((body[at] | body[at + 1] << 8 | (sbyte)body[at + 2] << 16) / 8388608f)
                            : BitConverter.ToInt32(body, at) / 2147483648f;
                    }

                    return Clip(samples, channels, rate);
                }

                pos = start + size + (size & 1);
            }

            error = "The WAV data has no sound.";
            return null;
        }

        AudioClip Clip(float[] samples, int channels, int rate)
        {
            AudioClip clip = AudioClip.Create(m_Name, Math.Max(1, samples.Length / channels), channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }

        public string contentType { get; set; }

        public virtual void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);

        public static UnityWebRequest GetTexture(string uri, bool nonReadable) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }
}

namespace UnityEngine
{
    /// <summary>Form fields sent url-encoded, or as multipart/form-data once a file is added.</summary>
    public class WWWForm
    {
        readonly List<(string name, byte[] data, string fileName, string mimeType)> m_Fields = new List<(string, byte[], string, string)>();
        readonly string m_Boundary = "----UnityFormBoundary" + Guid.NewGuid().ToString("N").Substring(0, 16);
        bool m_Multipart;

        public void AddField(string fieldName, string value) => m_Fields.Add((fieldName, Encoding.UTF8.GetBytes(value ?? ""), null, null));

        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture));

        public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null)
        {
            m_Multipart = true;
            m_Fields.Add((fieldName, contents ?? new byte[0], fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream"));
        }

        public Dictionary<string, string> headers => new Dictionary<string, string>
        {
            ["Content-Type"] = m_Multipart ? "multipart/form-data; boundary=\"" + m_Boundary + "\"" : "application/x-www-form-urlencoded"
        };

        public byte[] data
        {
            get
            {
                if (!m_Multipart)
                    return Encoding.UTF8.GetBytes(string.Join("&", m_Fields.Select(f =>
                        Uri.EscapeDataString(f.name) + "=" + Uri.EscapeDataString(Encoding.UTF8.GetString(f.data)))));
                var stream = new MemoryStream();
                void Write(string s)
                {
                    byte[] b = Encoding.UTF8.GetBytes(s);
                    stream.Write(b, 0, b.Length);
                }

                foreach (var f in m_Fields)
                {
                    Write("--" + m_Boundary + "\r\n");
                    if (f.fileName == null)
                        Write("Content-Disposition: form-data; name=\"" + f.name + "\"\r\nContent-Type: text/plain; charset=\"utf-8\"\r\n\r\n");
                    else
                        Write("Content-Disposition: form-data; name=\"" + f.name + "\"; filename=\"" + f.fileName + "\"\r\nContent-Type: " + f.mimeType + "\r\n\r\n");
                    stream.Write(f.data, 0, f.data.Length);
                    Write("\r\n");
                }

                Write("--" + m_Boundary + "--\r\n");
                return stream.ToArray();
            }
        }
    }
}
