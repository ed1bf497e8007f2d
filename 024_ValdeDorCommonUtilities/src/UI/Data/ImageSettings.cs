/*
 * Saves an Image's sprite description and display options. Load restores only the options.
 * LoadWithAssets restores them too, then finds the sprite's file among bundled asset paths and
 * hands it to a TextureFetchComponent to fetch. SetTexture builds a sprite from a loaded texture
 * using the saved SpriteSettings and assigns it to the image.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
	[Serializable]
	public class ImageSettings : IComponentSettings, ILoadWithAssets
	{
		public SpriteSettings spriteSettings;
		public Color color;
		public float pixelsPerUnitSlicingMultiplier;
		public Image.Type imageType;
		public bool maskable = true;
		public Image.FillMethod fillMethod;
		public int fillOrigin;
		public float fillAmount;

		public void SetTexture(Image image, Texture2D tex)
		{
			var sprite = spriteSettings.CreateSprite(tex);
			image.sprite = sprite;
		}

		public Type Type => typeof(Image);

		public void Save(Component component)
		{
			var image = component as Image;
			// Sprite settings are captured only when the image has a sprite; otherwise
			// spriteSettings keeps its earlier value.
			if (image.sprite)
				spriteSettings = new(image.sprite);

			color = image.color;
			pixelsPerUnitSlicingMultiplier = image.pixelsPerUnitMultiplier;
			imageType = image.type;
			maskable = image.maskable;
			fillMethod = image.fillMethod;
			fillOrigin = image.fillOrigin;
			fillAmount = image.fillAmount;
		}

		public void Load(Component component)
		{
			(component as Image).pixelsPerUnitMultiplier = pixelsPerUnitSlicingMultiplier;
			(component as Image).color = color;
			(component as Image).type = imageType;
			(component as Image).maskable = maskable;
			(component as Image).fillMethod = fillMethod;
			(component as Image).fillOrigin = fillOrigin;
			(component as Image).fillAmount = fillAmount;
		}

		public void LoadWithAssets(Component component, string[] bundledAssets)
		{
			Load(component);

			if (bundledAssets == null)
				return;

			var image = component as Image;

			// A bundled path matches when its file name without extension equals the saved sprite
			// name. For example, a path ending in icon.png matches spriteName icon.
			var filePath =
				bundledAssets.FirstOrDefault(x => Path.GetFileNameWithoutExtension(x) == spriteSettings.spriteName);

			if (filePath == null)
				return;

			var tex = spriteSettings;

			var tag = component.gameObject.AddComponent<TextureFetchComponent>();
			tag.Setup(image, tex);
			
			tag.BeginPullTexture($"file://{filePath}");
		}
	}
}
