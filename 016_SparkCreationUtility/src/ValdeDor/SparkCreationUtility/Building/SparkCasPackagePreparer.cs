/*
 * Stores a Spark's primary model and supplemental image, audio and text files in the
 * content-addressed store, records the store URIs in the Spark metadata, and returns a build
 * request whose source list leaves out the files that were stored. The primary file is stored only
 * when it is a top-level .glb that GlbDependencyInspector reports as self-contained; otherwise it
 * stays a loose source file. Images and audio pass through normalizers before their bytes are
 * written, and text is written raw. The resolver comes from CASBootstrapper, so that bootstrapper
 * must be initialized before PrepareAsync runs. The metadata object is changed in place and handed
 * on, so the caller's metadata gains the new keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Core;
using Bonfire.CAS.Storage;
using ValdeDor.Common.Assets.CAS;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Abstractions;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Normalizers;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Utilities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.SparkCreationUtility.Building
{
    /// <summary>
    /// Ingests Spark source assets into CAS, writes resulting URIs into
    /// <see cref="SparkMetadata"/>, and rebuilds source file selection so
    /// loose .glb/.png/.wav files are replaced by their CAS archive entries.
    /// </summary>
    public static class SparkCasPackagePreparer
    {
        /// <summary>
        /// Returns a new request built from the old one; request.Metadata is read and written
        /// directly, and the same metadata instance goes into the result. Failures from the
        /// resolver, the pipeline or a normalizer are not caught here and reach the caller.
        /// </summary>
        public static async Task<SparkPackageBuildRequest> PrepareAsync(
            SparkPackageBuildRequest request,
            string primaryActorPath,
            IReadOnlyCollection<string> supplementalFiles)
        {
            var metadata = request.Metadata;
            // A null list is treated as empty, so the source filter further down can call Contains
            // on it without a null check.
            supplementalFiles ??= Array.Empty<string>();

            var resolver = CASBootstrapper.Resolver;
            if (resolver == null)
            {
                throw new InvalidOperationException(
                    "CAS resolver is not initialized. Check CASBootstrapper initialization.");
            }

            // Each list becomes one metadata entry, and only when it ends up non-empty.
            var imageAssetCasUris = new List<CasAssetRef>();
            var audioAssetCasUris = new List<CasAssetRef>();
            var textAssetCasUris = new List<CasAssetRef>();

            // One image normalizer instance serves every supplemental image in the loop.
            var imageNormalizer = new NormalizerImagePng();

            // Determine the primary source file (could be .glb or another format).
            SparkPackageSourceFile primarySource = request.SourceFiles
                .FirstOrDefault(file =>
                    string.Equals(file.SourcePath, primaryActorPath, StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrEmpty(Path.GetDirectoryName(file.RelativePath)));

            // All three conditions must hold. The entry must match primaryActorPath and sit at the
            // package root, the path must end in .glb, and the file must be self-contained. For
            // example, RelativePath "Actor.glb" qualifies, but "Models/Actor.glb" does not because
            // its directory part is "Models".
            if (primarySource != null &&
                string.Equals(Path.GetExtension(primaryActorPath), ".glb", StringComparison.OrdinalIgnoreCase) &&
                GlbDependencyInspector.IsSelfContained(primarySource.SourcePath))
            {
                // Self-contained GLB: pass through unchanged.
                var glbPipeline = new AssetIngestionPipeline(
                    resolver,
                    new IAssetNormalizer[] { new NormalizerGlbPassthrough() });

                var primaryRef = await glbPipeline.IngestFileAsync(primarySource.SourcePath);

                // A default URI is treated as a failed write, so no empty URI is ever recorded
                // under the primary key.
                if (primaryRef.Uri.Equals(default(CasUri)))
                {
                    throw new InvalidOperationException(
                        "CAS storage returned an invalid primary asset URI.");
                }

                // Expose the canonical CAS URI used for final packaging/loading.
                metadata.KeyVals[SingletonScriptableObject<CasSettings>.Instance.CasUriKeys.PrimaryAssetUriKey] = primaryRef.Uri.ToString();
            }
            else
            {
                // Clearing the match means the filter below keeps the primary file as a loose
                // source, and no primary URI key is written.
                primarySource = null;
            }

            // Audio is decoded through the composite decoder and re-encoded by the Ogg encoder
            // before it is stored.
            var compositeAudioDecoder = new CompositeAudioDecoder(
                new AudioDecoderWav(),
                new UnityAudioDecoder());
            var audioEncoder = new AudioEncoderOgg(0.4f);
            var audioNormalizer = new NormalizerAudioOgg(compositeAudioDecoder, audioEncoder);

            // Ingest supplemental images, audio and text files.
            if (supplementalFiles != null && supplementalFiles.Count > 0)
            {
                foreach (var path in supplementalFiles)
                {
                    // Blank or missing paths are skipped silently and produce no metadata entry.
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    {
                        continue;
                    }

                    var ext = Path.GetExtension(path);

                    // Files of any other extension are not stored, and the filter below keeps them
                    // in the source list.
                    if (AssetFileExtensionUtility.IsImageExt(ext) || AssetFileExtensionUtility.IsAudioExt(ext) || AssetFileExtensionUtility.IsTextExt(ext))
                    {
                        var originalFileName = Path.GetFileName(path);

                        byte[] assetBytes;
                        string normalizedFileName;
                        string normalizedExt;
                        string mediaType;

                        if (AssetFileExtensionUtility.IsImageExt(ext))
                        {
                            var normalized = await imageNormalizer.NormalizeAsync(path, CancellationToken.None);
                            assetBytes = normalized.Bytes;
                            normalizedExt = normalized.FileExtension;
                            mediaType = normalized.MediaType;
                            // The recorded name keeps the original stem and takes the normalized
                            // extension. For example, "icon.jpg" normalized to ".png" is recorded
                            // as "icon.png".
                            normalizedFileName = Path.GetFileNameWithoutExtension(originalFileName) + normalizedExt;
                        }
                        else if (AssetFileExtensionUtility.IsAudioExt(ext))
                        {
                            var normalized = await audioNormalizer.NormalizeAsync(path, CancellationToken.None);
                            assetBytes = normalized.Bytes;
                            normalizedExt = normalized.FileExtension;
                            mediaType = normalized.MediaType;
                            normalizedFileName = Path.GetFileNameWithoutExtension(originalFileName) + normalizedExt;
                        }
                        else
                        {
                            // Plain text files (.txt) are stored as-is without normalization.
                            assetBytes = File.ReadAllBytes(path);
                            // Text keeps its original extension and name because its bytes are not
                            // transformed.
                            normalizedExt = ext;
                            mediaType = "text/plain";
                            normalizedFileName = originalFileName;
                        }

                        // The bytes written are the normalized ones, so the store address refers
                        // to the converted content, not the file on disk.
                        var assetRef = await resolver.WriteAsync(assetBytes);

                        // The branches follow the same extension order as above, so each reference
                        // lands in the list that matches how its bytes were produced.
                        if (AssetFileExtensionUtility.IsImageExt(ext))
                        {
                            AssetIngestionPipeline.AddCasRef(imageAssetCasUris, assetRef, normalizedFileName, normalizedExt, assetBytes, mediaType);
                        }
                        else if (AssetFileExtensionUtility.IsAudioExt(ext))
                        {
                            AssetIngestionPipeline.AddCasRef(audioAssetCasUris, assetRef, normalizedFileName, normalizedExt, assetBytes, mediaType);
                        }
                        else if (AssetFileExtensionUtility.IsTextExt(ext))
                        {
                            AssetIngestionPipeline.AddCasRef(textAssetCasUris, assetRef, normalizedFileName, normalizedExt, assetBytes, mediaType);
                        }
                    }
                }
            }

            // Store CAS asset URI lists in metadata
            if (imageAssetCasUris.Count > 0)
            {
                // Each non-empty list is joined with ";" under a fixed key. When a list is empty,
                // its key is left untouched.
                metadata.KeyVals["ImageAssetCasUris"] = string.Join(";", imageAssetCasUris.ConvertAll(x => x.ToStringSupplemental()));
            }

            if (audioAssetCasUris.Count > 0)
            {
                metadata.KeyVals["AudioAssetCasUris"] = string.Join(";", audioAssetCasUris.ConvertAll(x => x.ToStringSupplemental()));
            }

            if (textAssetCasUris.Count > 0)
            {
                metadata.KeyVals["TextAssetCasUris"] = string.Join(";", textAssetCasUris.ConvertAll(x => x.ToStringSupplemental()));
            }

            // ---- Rebuild source file selection ---------------------------
            // Drop the ingested primary GLB and the raw supplemental image,
            // audio and text files that are now stored in CAS by their URI.
            var updatedSources = request.SourceFiles
                .Where(file =>
                {
                    // This is a reference comparison against the entry found earlier. It can only
                    // match when the primary GLB was actually stored.
                    if (file == primarySource)
                    {
                        return false;
                    }

                    // The primary actor is kept whenever it was not stored. This includes entries
                    // with the same source path but a nested relative path.
                    if (string.Equals(file.SourcePath, primaryActorPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    // Files that were never passed as supplemental stay in the package unchanged.
                    if (!supplementalFiles.Contains(file.SourcePath, StringComparer.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    var ext = Path.GetExtension(file.SourcePath);
                    // Supplemental files of the image, audio or text kinds are dropped because the
                    // store now holds them. Supplemental files of other kinds remain.
                    return !AssetFileExtensionUtility.IsImageExt(ext) && !AssetFileExtensionUtility.IsAudioExt(ext) && !AssetFileExtensionUtility.IsTextExt(ext);
                })
                .ToArray();

            // OutputPath and GeneratedFiles pass through unchanged. Only the metadata contents and
            // the source list differ from the input.
            return new SparkPackageBuildRequest(
                metadata,
                request.OutputPath,
                updatedSources,
                request.GeneratedFiles);
        }
    }
}
