/*
 * Turns image files into PNG payloads no larger than the limit passed to
 * ImageResizer.ResizeToMaxDimension. CanNormalize accepts a path only when its extension passes
 * AssetFileExtensionUtility.IsImageExt. NormalizeAsync reads the bytes, decodes them into a
 * Texture2D, resizes, encodes to PNG and wraps the result as image/png with a .png extension.
 * Nested finally blocks destroy both textures, and every failure is logged or thrown as
 * InvalidOperationException.
 */
using System;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Abstractions;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Internal;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Normalizers
{
    /// <summary>
    /// Image normalizer that decodes PNG/JPG/JPEG, resizes to a bounded max dimension,
    /// and re-encodes as PNG.
    /// </summary>
    public sealed class NormalizerImagePng : IAssetNormalizer
    {
        /// <summary>
        /// This value is used as the limit for every image this normalizer resizes.
        /// </summary>
        public const int DEFAULT_MAX_IMAGE_DIMENSION = 1024;

        private const string MEDIA_TYPE_PNG = "image/png";

        public bool CanNormalize(string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath))
            {
                return false;
            }

            var ext = System.IO.Path.GetExtension(sourcePath);
            // A path with no extension, such as a bare file name, is rejected before the image
            // extension lookup.
            if (string.IsNullOrEmpty(ext))
            {
                return false;
            }

            return AssetFileExtensionUtility.IsImageExt(ext);
        }

        public async Task<NormalizedAsset> NormalizeAsync(
            string sourcePath,
            System.Threading.CancellationToken ct)
        {
            // Checks for cancellation before any file I/O; the read below also observes the token.
            ct.ThrowIfCancellationRequested();

            var bytes = await System.IO.File.ReadAllBytesAsync(sourcePath, ct);
            // An empty file is rejected here so it never reaches the decoder.
            if (bytes == null || bytes.Length == 0)
            {
                LogUtility.LogError($"[CAS] Image file is empty: {sourcePath}");
                throw new InvalidOperationException(
                    $"Image file is empty: {sourcePath}");
            }

            // LoadImage requires the main thread.
            var srcTexture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false, linear: false);
            try
            {
                // LoadImage replaces srcTexture's size and pixels with the decoded image and
                // returns false when the bytes are not a supported image.
                var loadOk = ImageConversion.LoadImage(srcTexture, bytes, markNonReadable: false);

                if (!loadOk)
                {
                    LogUtility.LogError($"[CAS] Failed to decode image: {sourcePath}");
                    throw new InvalidOperationException($"Failed to decode image: {sourcePath}");
                }

                // A null result is treated as a failure; the outer finally still destroys
                // srcTexture.
                var resizedTexture = ImageResizer.ResizeToMaxDimension(srcTexture, DEFAULT_MAX_IMAGE_DIMENSION);

                if (resizedTexture == null)
                {
                    LogUtility.LogError($"[CAS] Failed to resize image: {sourcePath}");
                    throw new InvalidOperationException($"Failed to resize image: {sourcePath}");
                }

                // The resized texture has its own try so that it is released even when PNG
                // encoding throws.
                try
                {
                    var pngBytes = resizedTexture.EncodeToPNG();

                    if (pngBytes == null || pngBytes.Length == 0)
                    {
                        throw new InvalidOperationException(
                            $"Failed to encode PNG for: {sourcePath}");
                    }

                    return new NormalizedAsset(
                        bytes: pngBytes,
                        mediaType: MEDIA_TYPE_PNG,
                        fileExtension: ".png");
                }
                finally
                {
                    UnityEngine.Object.Destroy(resizedTexture);
                }
            }
            finally
            {
                UnityEngine.Object.Destroy(srcTexture);
            }
        }
    }
}
