/*
 * Records a RawImage's texture name, color, UV rect, maskable flag and texture wrap and filter
 * modes, then applies them back. Load changes only the image and the texture it already holds.
 * LoadWithAssets then looks for a bundled file named like the saved texture and hands the loading
 * to an added TextureFetchComponent.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.Data
{
	[Serializable]
	public class RawImageSettings : IComponentSettings, ILoadWithAssets
	{
		public string textureName;
		public Color color;
		public Vector4 uvRect;
		public bool maskable = true;
		public TextureWrapMode wrapMode;
		public FilterMode filterMode;

		public Type Type => typeof(RawImage);
		
		public void SetTexture (RawImage image, Texture2D tex)
		{
			this.textureName = tex == null ? String.Empty : tex.name;
			image.texture = tex;
		}

		public void Save (Component component)
		{
			var image = component as RawImage;
			this.textureName = image.texture == null ? String.Empty : image.texture.name;
			this.color = image.color;
			// The rect is kept as a Vector4 of x, y, width and height; Load reads it back in that
			// order by index.
			this.uvRect = new Vector4(image.uvRect.x, image.uvRect.y, image.uvRect.width, image.uvRect.height);
			this.maskable = image.maskable;
			if (image.texture)
				this.wrapMode = image.texture.wrapMode;
			if (image.texture)
				this.filterMode = image.texture.filterMode;
		}

		public void Load (Component component)
		{
			var image = component as RawImage;
			image.color = this.color;
			image.maskable = this.maskable;
			image.uvRect = new Rect(this.uvRect[0], this.uvRect[1], this.uvRect[2], this.uvRect[3]);
			if(image.texture)
				image.texture.filterMode = this.filterMode;
			if(image.texture)
				image.texture.wrapMode = this.wrapMode;
		}

		public void LoadWithAssets (Component component, string[] bundledAssets)
		{
			Load(component);
			if (bundledAssets == null) return;
			
			var image = component as RawImage;
			// Matches on the file name without its extension, so a saved name of "icon" matches
			// "/bundle/icon.png"; the first match wins.
			var path = bundledAssets.FirstOrDefault((x) => Path.GetFileNameWithoutExtension(x) == textureName);
			if (path == null) return;
			// AddComponent runs on every call, so each call that finds a file adds another fetch
			// component.
			var holder = component.gameObject.AddComponent<TextureFetchComponent>();
			holder.Setup(image, uvRect);
			holder._rawImageSettings = this;
			holder.BeginPullTexture("file://" + path);
		}
	}
}
