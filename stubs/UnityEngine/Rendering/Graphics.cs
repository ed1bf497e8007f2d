// Stand-in for UnityEngine.Graphics and GL (Unity is not available here): copies between textures'
// pixels; nothing is drawn on a GPU.
namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>Copies the source into the destination (or the screen, nothing here), scaled to its size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest != null && source != null)
                dest.CopyScaled(source);
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (src.width != dst.width || src.height != dst.height)
                throw new System.ArgumentException("Graphics.CopyTexture called with mismatching sizes.");
            System.Array.Copy(src.m_Pixels, dst.m_Pixels, src.m_Pixels.Length);
        }
    }

    public static class GL
    {
        /// <summary>Clears RenderTexture.active to the colour (the screen shows nothing here).</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor && RenderTexture.active != null)
                RenderTexture.active.Clear(backgroundColor);
        }
    }
}
