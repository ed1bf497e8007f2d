/*
 * Loads a preview image and its metadata from a stored path and returns null, after logging, when
 * the input is malformed. The path is resolved first. Package-format files must pass admission and
 * are read in place through a member reader, while any other file is extracted as a zip into a
 * temporary folder that the finally block deletes. Both routes pick the first Preview.jpg or
 * Preview.png and the first Metadata.txt, matched case-insensitively, and hand them to
 * CreatePreview. CreatePreview builds the Metadata and records whether exactly one metadata file
 * carried a Guid.
 */
using Newtonsoft.Json;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using UnityEngine;

using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Loaders.FileTypes;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;
using static ValdeDor.Common.Utilities.Constants;

namespace ValdeDor.Common.Framework.Assets.Gameplay
{
    internal class PreviewFileLoader : FileLoader<PreviewFileLoader, Preview>
    {
        public override async Task<Preview> Load(Spark.BundledAssetInfo fileInfoPath)
        {
            // Resolution comes first because the stored path may lack an extension that the file
            // on disk has.
            string pathToFile = ResolvePreviewPath(fileInfoPath.Path);

            // The parsed format is discarded and only decides the route, so any package file must
            // be admitted before its members are read.
            if (PackageFormatUtility.TryFromPath(pathToFile, out _))
            {
                PackageAdmissionResult admission = PackageAdmissionService.Admit(pathToFile, true);
                if (!admission.IsSuccess)
                {
                    PackageAdmissionService.LogFailure(pathToFile, admission);
                    return null;
                }

                return LoadPackagePreview(pathToFile);
            }

            ZipReader zipReader = new ZipReader(pathToFile);
            // It starts empty so the cleanup in finally does nothing when Extract fails before
            // setting a folder.
            string extractionFolder = string.Empty;

            try
            {
                var files = zipReader.Extract(out extractionFolder).ToList();
                if (files.Count == 0)
                {
                    Debug.LogError("This file is not a valid Preview package: " + pathToFile);
                    return null;
                }

                // If both a jpg and a png exist, whichever comes first in the extracted list is
                // used.
                FileInfo fileImage = files.FirstOrDefault(x => x.Name.ToLower().Equals("preview.jpg") || x.Name.ToLower().Equals("preview.png"));
                // All matches are kept because their count feeds hasSingleMetadata: with two
                // metadata files the first is read, but the preview is not marked as containing
                // metadata.
                var metadataFiles = files.Where(x => x.Name.ToLower().Equals("metadata.txt")).ToArray();
                FileInfo fileMetadata = metadataFiles.FirstOrDefault();
                if (fileImage != null && fileMetadata != null)
                {
                    var preview = await ImageFileLoader.Instance.Load(new Spark.BundledAssetInfo(fileImage.Name, fileImage.FullName, "LegacyEmbedded"));
                    string metadataJson = await File.ReadAllTextAsync(fileMetadata.FullName);
                    return CreatePreview(preview, metadataJson, pathToFile, metadataFiles.Length == 1);
                }
                else
                {
                    Debug.LogError("Malformed Preview: " + pathToFile);
                    return null;
                }
            }
            finally
            {
                // This runs on every exit, including the early null returns and exceptions, so
                // extracted files never outlive the call.
                DeleteExtractionFolder(extractionFolder);
            }
        }

        private static Preview LoadPackagePreview(string pathToFile)
        {
            try
            {
                // The reader is disposed before returning, and any exception inside is logged and
                // turned into null, whereas exceptions on the zip route propagate after cleanup.
                using (var packageReader = new ArchivePackageMemberReader(pathToFile, NetworkManager.AuthToken))
                {
                    string imagePath = packageReader.MemberPaths.FirstOrDefault(path =>
                        string.Equals(Path.GetFileName(path), "Preview.jpg", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Path.GetFileName(path), "Preview.png", StringComparison.OrdinalIgnoreCase));
                    string[] metadataPaths = packageReader.MemberPaths.Where(path =>
                        string.Equals(Path.GetFileName(path), "Metadata.txt", StringComparison.OrdinalIgnoreCase)).ToArray();
                    string metadataPath = metadataPaths.FirstOrDefault();
                    if (imagePath == null || metadataPath == null)
                    {
                        Debug.LogError("Malformed Preview: " + pathToFile);
                        return null;
                    }

                    if (!packageReader.TryReadBytes(imagePath, out byte[] imageBytes, out string imageError))
                    {
                        Debug.LogError(imageError);
                        return null;
                    }

                    if (!packageReader.TryReadText(metadataPath, out string metadataJson, out string metadataError))
                    {
                        Debug.LogError(metadataError);
                        return null;
                    }

                    // This byte-based overload returns null on undecodable data, which is reported
                    // as a malformed image rather than a missing one.
                    var image = ImageFileLoader.Instance.Load(imageBytes, Path.GetFileName(imagePath));
                    if (image == null)
                    {
                        Debug.LogError("Malformed Preview image: " + pathToFile);
                        return null;
                    }

                    return CreatePreview(image, metadataJson, pathToFile, metadataPaths.Length == 1);
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogException(ex);
                return null;
            }
        }

        private static Preview CreatePreview(UnityEngine.Texture2D image, string metadataJson, string path, bool hasSingleMetadata)
        {
            // The Guid starts empty so JSON without a Guid leaves it empty, because PopulateObject
            // only overwrites properties present in the text.
            var metadata = new Metadata { Guid = Guid.Empty };
            JsonConvert.PopulateObject(metadataJson, metadata);
            // This guarantees consumers a non-null dictionary even when the JSON omits or nulls
            // KeyVals.
            metadata.KeyVals ??= new System.Collections.Generic.Dictionary<string, string>();
            // Example: one metadata file with a Guid gives true; two files with a Guid give false;
            // one file without a Guid gives false and a fresh Guid below.
            bool containsMetadata = hasSingleMetadata && metadata.Guid != Guid.Empty;
            if (metadata.Guid == Guid.Empty)
            {
                metadata.Guid = Guid.NewGuid();
            }

            return new Preview(image, metadata, path, containsMetadata);
        }

        private static void DeleteExtractionFolder(string extractionFolder)
        {
            // Nothing is removed when extraction never produced a folder or it is already gone.
            if (string.IsNullOrEmpty(extractionFolder) || !Directory.Exists(extractionFolder))
            {
                return;
            }

            try
            {
                Directory.Delete(extractionFolder, true);
            }
            catch (Exception ex)
            {
                // A failed cleanup is only warned about, so it cannot turn an already-built
                // preview into a failure.
                Debug.LogWarning($"Unable to clean preview extraction folder '{extractionFolder}': {ex.Message}");
            }
        }

        private static string ResolvePreviewPath(string pathToFile)
        {
            if (string.IsNullOrEmpty(pathToFile) || File.Exists(pathToFile))
            {
                return pathToFile;
            }

            // First pass: if the path already ends in an extension of some kind, it is resolved
            // within that kind and returned even if that file does not exist.
            foreach (FileExtensions.FileExtensionKind kind in Enum.GetValues(typeof(FileExtensions.FileExtensionKind)))
            {
                if (FileExtensions.HasAny(pathToFile, kind))
                {
                    return FileExtensions.ResolveExistingFile(pathToFile, kind);
                }
            }

            // Second pass: each kind is tried in enum order, and the first candidate that exists
            // wins.
            foreach (FileExtensions.FileExtensionKind kind in Enum.GetValues(typeof(FileExtensions.FileExtensionKind)))
            {
                string candidate = FileExtensions.ResolveExistingFile(pathToFile, kind);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            // The unresolved path falls through unchanged, so the later open reports the missing
            // file.
            return pathToFile;
        }
    }
}
