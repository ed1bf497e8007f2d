using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Loaders.Common
{
    /// <summary>
    /// Loads PNG and JPEG files into textures named after the file.
    /// </summary>
    public class ImageFileLoader : FileLoader<ImageFileLoader, Texture2D>
    {
        /// <summary>
        /// Returns null, with an error logged, when the file is missing or is not an image.
        /// </summary>
        public override async Task<Texture2D> Load(Spark.BundledAssetInfo assetInfoPath)
        {
            if (string.IsNullOrEmpty(assetInfoPath.Path) || !File.Exists(assetInfoPath.Path))
            {
                LogUtility.LogError($"Image file '{assetInfoPath.Path}' was not found.");
                return null;
            }

            var bytes = await File.ReadAllBytesAsync(assetInfoPath.Path);
            return Load(bytes, string.IsNullOrEmpty(assetInfoPath.Name) ? Path.GetFileName(assetInfoPath.Path) : assetInfoPath.Name);
        }

        /// <summary>
        /// Decodes image bytes read from a package member; null when they are not an image.
        /// </summary>
        public Texture2D Load(byte[] bytes, string name)
        {
            var texture = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(name ?? string.Empty) };
            if (bytes == null || !texture.LoadImage(bytes))
            {
                LogUtility.LogError($"Image '{name}' could not be decoded.");
                UnityEngine.Object.Destroy(texture);
                return null;
            }

            Validate(texture);
            return texture;
        }

        /// <summary>
        /// Textures above the desktop edge limit are reported, since they exceed the memory budget
        /// content is sized for.
        /// </summary>
        public bool Validate(Texture texture)
        {
            if (texture == null) return false;
            if (texture.width <= Constants.TextureLimit.Desktop && texture.height <= Constants.TextureLimit.Desktop)
                return true;

            LogUtility.LogWarning(
                $"Texture '{texture.name}' is {texture.width}x{texture.height}, above the {Constants.TextureLimit.Desktop} pixel limit.");
            return false;
        }
    }
}
