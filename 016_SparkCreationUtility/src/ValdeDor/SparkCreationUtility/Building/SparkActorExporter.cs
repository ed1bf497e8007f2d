/*
 * Turns the actor chosen for a Spark package into lists of files: existing files to copy, each
 * with a package-relative path, and files produced in memory along with their bytes. Export picks
 * one route from the model and the path: an image file, a UI model rebuilt as Kindling output, or
 * a plain actor file copied as is. The Kindling route encodes each texture as PNG through
 * TryEncodeTexture, which copies unreadable textures on the GPU with DuplicateTexture and destroys
 * those copies before returning. Missing files and Kindling errors come back as a failed result
 * carrying a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GLTFast;
using GLTFast.Export;
using ValdeDor.Common.Utilities.UI.Data;
using ValdeDor.SparkCreationUtility.Controls;
using UnityEngine;

namespace ValdeDor.SparkCreationUtility.Building
{
    /// <summary>
    /// Failed always carries empty file arrays, so callers can enumerate either collection without
    /// null checks; Successful sets ErrorMessage to an empty string.
    /// </summary>
    public sealed class SparkActorExportResult
    {
        public bool IsSuccess { get; }
        public IReadOnlyCollection<SparkPackageSourceFile> SourceFiles { get; }
        public IReadOnlyCollection<SparkPackageGeneratedFile> GeneratedFiles { get; }
        public string ErrorMessage { get; }

        private SparkActorExportResult(
            bool isSuccess,
            IReadOnlyCollection<SparkPackageSourceFile> sourceFiles,
            IReadOnlyCollection<SparkPackageGeneratedFile> generatedFiles,
            string errorMessage)
        {
            IsSuccess = isSuccess;
            SourceFiles = sourceFiles;
            GeneratedFiles = generatedFiles;
            ErrorMessage = errorMessage;
        }

        public static SparkActorExportResult Successful(
            IReadOnlyCollection<SparkPackageSourceFile> sourceFiles,
            IReadOnlyCollection<SparkPackageGeneratedFile> generatedFiles) =>
            new SparkActorExportResult(true, sourceFiles, generatedFiles, string.Empty);

        public static SparkActorExportResult Failed(string errorMessage) =>
            new SparkActorExportResult(
                false,
                Array.Empty<SparkPackageSourceFile>(),
                Array.Empty<SparkPackageGeneratedFile>(),
                errorMessage);
    }

    public sealed class SparkActorExporter
    {
        private const string ASSETS_DIRECTORY_NAME = "Assets";
        private const string KINDLING_EXTENSION = ".kindling";
        private const int PREVIEW_TEXTURE_SIZE = 512;

        public SparkActorExportResult Export(GameObject actorModel, string actorPath)
        {
            // Choosing nothing at all is a success with no files, not an error.
            if (actorModel == null && string.IsNullOrWhiteSpace(actorPath))
                return SparkActorExportResult.Successful(
                    Array.Empty<SparkPackageSourceFile>(),
                    Array.Empty<SparkPackageGeneratedFile>());

            // Image paths are checked before the UI test, so an image is always packaged as a
            // source file under Assets; for example, C:/Art/Logo.png becomes Assets/Logo.png with
            // the platform separator.
            if (IsImageFile(actorPath))
            {
                if (!File.Exists(actorPath))
                    return SparkActorExportResult.Failed($"The selected image file does not exist: {actorPath}");

                var sourceFiles = new[]
                {
                    new SparkPackageSourceFile(
                        actorPath,
                        Path.Combine(ASSETS_DIRECTORY_NAME, Path.GetFileName(actorPath)))
                };

                // An image plus a UI element packages both the image and the generated Kindling
                // files; the image source is dropped if Kindling export fails. A PNG's texture,
                // named after the file, is the image itself and is written once.
                if (actorModel != null && actorModel.transform is RectTransform)
                {
                    var kindlingExport = ExportKindling(actorModel);
                    return kindlingExport.IsSuccess
                        ? SparkActorExportResult.Successful(sourceFiles, kindlingExport.GeneratedFiles
                            .Where(file => !string.Equals(file.RelativePath, sourceFiles[0].RelativePath, StringComparison.OrdinalIgnoreCase))
                            .ToArray())
                        : kindlingExport;
                }

                return SparkActorExportResult.Successful(sourceFiles, Array.Empty<SparkPackageGeneratedFile>());
            }

            // A UI model, meaning one whose transform is a RectTransform, is rebuilt as Kindling
            // even when the path is blank or missing. Only a path ending in .kindling sends it
            // down the copy route below.
            if (actorModel != null &&
                actorModel.transform is RectTransform &&
                !string.Equals(Path.GetExtension(actorPath), KINDLING_EXTENSION, StringComparison.OrdinalIgnoreCase))
            {
                return ExportKindling(actorModel);
            }

            // From here the chosen file is copied unchanged, so it must exist.
            if (string.IsNullOrWhiteSpace(actorPath) || !File.Exists(actorPath))
                return SparkActorExportResult.Failed($"The selected actor file does not exist: {actorPath}");

            var extension = Path.GetExtension(actorPath);
            var fileName = Path.GetFileName(actorPath);
            // glTF and Kindling files go to the package root under their own name, while any other
            // file goes under Assets; for example, model.fbx becomes Assets/model.fbx.
            var packageRelativePath = string.Equals(extension, ".glb", StringComparison.OrdinalIgnoreCase) ||
                                      string.Equals(extension, ".gltf", StringComparison.OrdinalIgnoreCase) ||
                                      string.Equals(extension, KINDLING_EXTENSION, StringComparison.OrdinalIgnoreCase)
                ? fileName
                : Path.Combine(ASSETS_DIRECTORY_NAME, fileName);

            return SparkActorExportResult.Successful(
                new[] { new SparkPackageSourceFile(actorPath, packageRelativePath) },
                Array.Empty<SparkPackageGeneratedFile>());
        }

        /// <summary>
        /// Matches on the extension alone, in any letter case; a null or extensionless path is not
        /// an image.
        /// </summary>
        static bool IsImageFile(string path)
        {
            var extension = Path.GetExtension(path);
            return string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase);
        }

        public bool TryEncodePreviewTexture(
            Texture2D texture,
            out byte[] data,
            out string errorMessage)
        {
            // A null texture falls through so that TryEncodeTexture reports the missing image, and
            // a texture that is already the preview size is encoded without a copy.
            if (texture == null || (texture.width == PREVIEW_TEXTURE_SIZE && texture.height == PREVIEW_TEXTURE_SIZE))
                return TryEncodeTexture(texture, out data, out errorMessage);

            Texture2D resizedTexture = null;
            try
            {
                // Any other size is blitted into a square copy, so the image is scaled without
                // keeping its aspect ratio; for example, 1024x256 is stretched to 512x512.
                resizedTexture = DuplicateTexture(
                    texture,
                    PREVIEW_TEXTURE_SIZE,
                    PREVIEW_TEXTURE_SIZE);
                return TryEncodeTexture(resizedTexture, out data, out errorMessage);
            }
            catch (Exception exception)
            {
                data = null;
                errorMessage = $"The preview image '{texture.name}' could not be encoded: {exception.Message}";
                return false;
            }
            finally
            {
                // This method owns the resized copy and destroys it whether encoding succeeded,
                // failed or threw.
                if (resizedTexture != null) UnityEngine.Object.Destroy(resizedTexture);
            }
        }

        /// <summary>
        /// Produces PNG bytes for the texture. On any failure, data stays null and errorMessage
        /// names the texture.
        /// </summary>
        public bool TryEncodeTexture(Texture2D texture, out byte[] data, out string errorMessage)
        {
            data = null;
            errorMessage = string.Empty;
            if (texture == null)
            {
                errorMessage = "No preview image was provided.";
                return false;
            }

            var readableTexture = texture;
            var ownsReadableTexture = false;
            try
            {
                // EncodeToPNG needs pixels the CPU can read, so a non-readable texture is first
                // copied through the GPU at its own size.
                if (!texture.isReadable)
                {
                    readableTexture = DuplicateTexture(texture);
                    ownsReadableTexture = true;
                }

                data = readableTexture.EncodeToPNG();
                if (data == null || data.Length == 0)
                {
                    errorMessage = $"The image '{texture.name}' could not be encoded as PNG.";
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                errorMessage = $"The image '{texture.name}' could not be encoded: {exception.Message}";
                return false;
            }
            finally
            {
                // Only a copy made here is destroyed; the caller's texture is left alone.
                if (ownsReadableTexture && readableTexture != null)
                    UnityEngine.Object.Destroy(readableTexture);
            }
        }

        /// <summary>
        /// Writes one PNG under Assets for each Texture2D the Kindling object reports, then the
        /// Kindling JSON at the package root, named after the model. The first texture that fails
        /// to encode fails the whole export, and any exception becomes a failed result.
        /// </summary>
        private SparkActorExportResult ExportKindling(GameObject actorModel)
        {
            try
            {
                var generatedFiles = new List<SparkPackageGeneratedFile>();
                var kindling = new Kindling(actorModel);
                // Only Texture2D instances are kept; other texture kinds returned by GetTextures
                // are not packaged.
                var textures = kindling.GetTextures().OfType<Texture2D>();

                foreach (var texture in textures)
                {
                    if (!TryEncodeTexture(texture, out var textureData, out var textureError))
                        return SparkActorExportResult.Failed(textureError);

                    var textureFileName = GetSafeFileName(texture.name, "Texture");
                    generatedFiles.Add(new SparkPackageGeneratedFile(
                        Path.Combine(ASSETS_DIRECTORY_NAME, $"{textureFileName}.png"),
                        textureData));
                }

                var actorFileName = GetSafeFileName(actorModel.name, "Symbol");
                // Encoding.UTF8.GetBytes writes no byte-order mark ahead of the JSON.
                generatedFiles.Add(new SparkPackageGeneratedFile(
                    actorFileName + KINDLING_EXTENSION,
                    System.Text.Encoding.UTF8.GetBytes(kindling.ToJson())));

                return SparkActorExportResult.Successful(Array.Empty<SparkPackageSourceFile>(), generatedFiles);
            }
            catch (Exception exception)
            {
                return SparkActorExportResult.Failed(
                    $"The Symbol actor could not be exported as Kindling: {exception.Message}");
            }
        }

        /// <summary>
        /// Replaces each character the current platform forbids in file names with an underscore,
        /// so UI/Button becomes UI_Button; a blank value uses the fallback instead.
        /// </summary>
        static string GetSafeFileName(string value, string fallback)
        {
            var result = string.IsNullOrWhiteSpace(value) ? fallback : value;
            foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
                result = result.Replace(invalidCharacter, '_');

            return result;
        }

        /// <summary>
        /// Copies the texture at the source's own width and height.
        /// </summary>
        static Texture2D DuplicateTexture(Texture source)
        {
            return DuplicateTexture(source, source.width, source.height);
        }

        /// <summary>
        /// Copies any texture into a new readable Texture2D of the given size. It blits into a
        /// temporary linear render target with no depth buffer and reads the pixels back, and the
        /// blit scales the source to fit.
        /// </summary>
        static Texture2D DuplicateTexture(Texture source, int width, int height)
        {
            var temporary = RenderTexture.GetTemporary(
                width,
                height,
                0,
                RenderTextureFormat.Default,
                RenderTextureReadWrite.Linear);
            // ReadPixels reads from whatever render target is active, so the caller's active
            // target is saved here and restored in finally. The temporary target is released on
            // every path.
            var previous = RenderTexture.active;

            try
            {
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                var copy = new Texture2D(width, height);
                copy.ReadPixels(new Rect(0, 0, temporary.width, temporary.height), 0, 0);
                // Apply uploads the pixels just read, so the copy is complete before it is encoded
                // or returned.
                copy.Apply();
                return copy;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }
    }
}
