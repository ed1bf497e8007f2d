// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture and ImageConversion (Unity is not
// available here): textures hold their pixels (bottom row first, as in Unity); PNG/JPEG decoding is
// handed on to StbImageSharp and encoding to StbImageWriteSharp. Nothing is drawn on a GPU.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        R8 = 63
    }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Shadowmap = 3,
        RGB565 = 4,
        ARGB4444 = 5,
        ARGB1555 = 6,
        Default = 7,
        ARGB2101010 = 8,
        DefaultHDR = 9,
        ARGBFloat = 11,
        RGFloat = 12,
        RGHalf = 13,
        RFloat = 14,
        RHalf = 15,
        R8 = 16
    }

    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;
        /// <summary>The pixels, bottom row first.</summary>
        internal Color32[] m_Pixels = new Color32[0];

        protected Texture()
        {
        }

        public virtual int width
        {
            get => m_Width;
            set => throw new NotSupportedException("Texture.width can't be set on this kind of texture.");
        }

        public virtual int height
        {
            get => m_Height;
            set => throw new NotSupportedException("Texture.height can't be set on this kind of texture.");
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; }

        public int anisoLevel { get; set; } = 1;

        public virtual bool isReadable => true;

        internal void Allocate(int w, int h)
        {
            m_Width = Math.Max(0, w);
            m_Height = Math.Max(0, h);
            m_Pixels = new Color32[m_Width * m_Height];
        }

        /// <summary>The pixel nearest to the normalized point (u, v).</summary>
        internal Color32 Sample(float u, float v)
        {
            if (m_Width == 0 || m_Height == 0)
                return default;
            int x = Mathf.Clamp((int)(u * m_Width), 0, m_Width - 1);
            int y = Mathf.Clamp((int)(v * m_Height), 0, m_Height - 1);
            return m_Pixels[y * m_Width + x];
        }

        /// <summary>Fills this texture from the source, scaled to this size (Graphics.Blit).</summary>
        internal void CopyScaled(Texture source)
        {
            for (int y = 0; y < m_Height; y++)
            for (int x = 0; x < m_Width; x++)
                m_Pixels[y * m_Width + x] = source.Sample((x + 0.5f) / m_Width, (y + 0.5f) / m_Height);
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture)base.CloneAsset();
            copy.m_Pixels = (Color32[])m_Pixels.Clone();
            return copy;
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D s_White;
        bool m_Readable = true;

        Texture2D()
        {
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Allocate(width, height);
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!s_White)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    s_White.Fill(Color.white);
                }

                return s_White;
            }
        }

        public TextureFormat format { get; private set; }

        public int mipmapCount { get; private set; }

        public override bool isReadable => m_Readable;

        internal void Fill(Color32 c)
        {
            for (int i = 0; i < m_Pixels.Length; i++)
                m_Pixels[i] = c;
        }

        /// <summary>
        /// Pixels stay readable in this stub even after Apply with makeNoLongerReadable or
        /// LoadImage with markNonReadable. Neither these get/set methods nor EncodeToPNG and
        /// EncodeToJPG check isReadable, unlike Unity, which throws for a texture that is not
        /// readable.
        /// </summary>
        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_Pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data.");
            Array.Copy(colors, m_Pixels, colors.Length);
        }

        public Color[] GetPixels() => Array.ConvertAll(m_Pixels, c => (Color)c);

        public void SetPixels(Color[] colors) => SetPixels32(Array.ConvertAll(colors, c => (Color32)c));

        /// <summary>
        /// Coordinates out of range are always clamped to the edge here, whatever wrapMode is set.
        /// Unity instead repeats them when the wrap mode is TextureWrapMode.Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) =>
            m_Width == 0 ? default : m_Pixels[Mathf.Clamp(y, 0, m_Height - 1) * m_Width + Mathf.Clamp(x, 0, m_Width - 1)];

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height)
                m_Pixels[y * m_Width + x] = color;
        }

        public void Apply() => Apply(true, false);

        /// <summary>
        /// Nothing is uploaded and no mip levels are built, while Unity copies the pixels to the
        /// GPU and, with updateMipmaps, recomputes the smaller levels. Here only
        /// makeNoLongerReadable has an effect, and all it does is turn isReadable false.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable)
                m_Readable = false;
        }

        public bool Reinitialize(int width, int height)
        {
            Allocate(width, height);
            return true;
        }

        /// <summary>Copies the pixels of the rect of RenderTexture.active (or the screen's, blank here) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Texture from = RenderTexture.active;
            int x0 = (int)source.x, y0 = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
            for (int x = 0; x < (int)source.width; x++)
            {
                int tx = destX + x, ty = destY + y;
                if (tx < 0 || ty < 0 || tx >= m_Width || ty >= m_Height)
                    continue;
                int sx = x0 + x, sy = y0 + y;
                m_Pixels[ty * m_Width + tx] = from != null && sx < from.m_Width && sy < from.m_Height
                    ? from.m_Pixels[sy * from.m_Width + sx]
                    : new Color32(0, 0, 0, 255);
            }
        }

        internal void SetDecoded(int w, int h, byte[] rgbaTopFirst)
        {
            Allocate(w, h);
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int s = ((h - 1 - y) * w + x) * 4;
                m_Pixels[y * w + x] = new Color32(rgbaTopFirst[s], rgbaTopFirst[s + 1], rgbaTopFirst[s + 2], rgbaTopFirst[s + 3]);
            }
        }

        internal byte[] RgbaTopFirst()
        {
            var data = new byte[m_Width * m_Height * 4];
            for (int y = 0; y < m_Height; y++)
            for (int x = 0; x < m_Width; x++)
            {
                Color32 c = m_Pixels[y * m_Width + x];
                int d = ((m_Height - 1 - y) * m_Width + x) * 4;
                data[d] = c.r;
                data[d + 1] = c.g;
                data[d + 2] = c.b;
                data[d + 3] = c.a;
            }

            return data;
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_Free = new List<RenderTexture>();
        bool m_Created;

        RenderTexture()
        {
        }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Allocate(width, height);
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }

        public override int width
        {
            get => m_Width;
            set => Allocate(value, m_Height);
        }

        public override int height
        {
            get => m_Height;
            set => Allocate(m_Width, value);
        }

        public int depth { get; set; }

        public RenderTextureFormat format { get; set; }

        public int antiAliasing { get; set; } = 1;

        public bool Create() => m_Created = true;

        public bool IsCreated() => m_Created;

        /// <summary>
        /// Only clears the created flag; the pixels stay allocated and keep their values, whereas
        /// Unity frees the texture's GPU memory.
        /// </summary>
        public void Release() => m_Created = false;

        /// <summary>
        /// The readWrite argument and antiAliasing are ignored, so a pooled buffer is reused
        /// whenever only its size, depth and format match. A texture handed back stays in s_Free
        /// until a later request reuses it; nothing else ever removes it.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            RenderTexture rt = s_Free.Find(t => t && t.m_Width == width && t.m_Height == height && t.depth == depthBuffer && t.format == format);
            if (rt != null)
            {
                s_Free.Remove(rt);
                return rt;
            }

            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp && !s_Free.Contains(temp))
                s_Free.Add(temp);
        }

        internal void Clear(Color color)
        {
            Color32 c = color;
            for (int i = 0; i < m_Pixels.Length; i++)
                m_Pixels[i] = c;
        }
    }

    /// <summary>PNG/JPEG decoding and encoding of a Texture2D's pixels.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>Decodes PNG or JPEG data into the texture, which takes the image's size. False when the data is no image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null)
                throw new NullReferenceException("The texture is null.");
            if (data == null || data.Length == 0)
                return false;
            StbImageSharp.ImageResult image;
            try
            {
                image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }

            if (image == null)
                return false;
            tex.SetDecoded(image.Width, image.Height, image.Data);
            tex.Apply(false, markNonReadable);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(tex.RgbaTopFirst(), tex.width, tex.height,
                StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(tex.RgbaTopFirst(), tex.width, tex.height,
                StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
            return stream.ToArray();
        }
    }
}
