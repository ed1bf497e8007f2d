/*
 * Records a sprite's name, slicing border, pixels per unit and texture sampling modes so an
 * equivalent sprite can be rebuilt from a loaded texture.
 */
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data
{
    [System.Serializable]
    public struct SpriteSettings
    {
        public SpriteSettings(Sprite sprite)
        {
            this.spriteName = sprite.name;
            this.slicingBorder = sprite.border;
            this.pixelsPerUnit = sprite.pixelsPerUnit;
            this.filterMode = sprite.texture.filterMode;
            this.wrapMode = sprite.texture.wrapMode;
        }

        public Sprite CreateSprite(Texture2D tex)
        {
            // Changes the passed texture itself, so every other user of that texture sees the new
            // filter and wrap modes.
            tex.filterMode = this.filterMode;
            tex.wrapMode = this.wrapMode;

            var rect = new Rect(0, 0, tex.width, tex.height);

            // The rect always spans the whole texture, with the pivot at the bottom-left corner,
            // so a 64x32 texture gives a 64x32 sprite. The stored border restores nine-slice
            // scaling.
            return Sprite.Create(tex, rect, Vector2.zero, this.pixelsPerUnit, 0, SpriteMeshType.FullRect, this.slicingBorder);
        }

        public string spriteName;
        public Vector4 slicingBorder;
        public float pixelsPerUnit;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }
}
