/*
 * Produces a CPU-readable RGBA32 texture whose longer side is at most the given maximum, keeping
 * the aspect ratio. A texture already within the limit is copied pixel by pixel. A larger one is
 * scaled on the GPU by blitting into a temporary render texture and reading the result back.
 * Either way the caller receives a new texture.
 */
using UnityEngine;

namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Normalizers
{
    public static class ImageResizer
    {
        public static Texture2D ResizeToMaxDimension(Texture2D source, int maxDimension)
        {
            if (source == null) return null;
            if (maxDimension <= 0) return null;

            int srcW = source.width;
            int srcH = source.height;
            if (srcW <= 0 || srcH <= 0) return null;

            int srcMax = (srcW > srcH) ? srcW : srcH;
            if (srcMax <= maxDimension)
            {
                return DuplicateReadable(source);
            }

            // For example, 4000x2000 with a maximum of 1024 gives a scale of 0.256 and a 1024x512
            // result. Each side stays at least 1.
            float scale = (float)maxDimension / (float)srcMax;
            int dstW = Mathf.Max(1, Mathf.RoundToInt(srcW * scale));
            int dstH = Mathf.Max(1, Mathf.RoundToInt(srcH * scale));

            return ResizeGpu(source, dstW, dstH);
        }

        /// <summary>
        /// GetPixels32 needs a source whose pixels are readable on the CPU.
        /// </summary>
        private static Texture2D DuplicateReadable(Texture2D src)
        {
            // Returns a CPU readable RGBA32 copy.
            var dst = new Texture2D(src.width, src.height, TextureFormat.RGBA32, mipChain: false, linear: false);
            dst.SetPixels32(src.GetPixels32());
            dst.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return dst;
        }

        private static Texture2D ResizeGpu(Texture2D src, int w, int h)
        {
            // GPU blit into a RenderTexture, then ReadPixels into a CPU readable Texture2D.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Saved so it can be restored later; ReadPixels reads from whichever render texture is
            // active.
            var prev = RenderTexture.active;

            try
            {
                Graphics.Blit(src, rt);

                RenderTexture.active = rt;

                var dst = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: false, linear: false);
                dst.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                dst.Apply(updateMipmaps: false, makeNoLongerReadable: false);

                return dst;
            }
            finally
            {
                RenderTexture.active = prev;
                // Restore and release sit in finally, so a failed blit or readback does not leave
                // the temporary texture active or unreleased.
                RenderTexture.ReleaseTemporary(rt);
            }
        }


    }
}
