/*
 * Turns a source file on disk into a content-addressed reference. It picks the first registered
 * normalizer that accepts the path and has it produce normalized bytes. It then writes those bytes
 * through the CAS resolver and wraps the returned URI with media type, extension, byte count and
 * file name. Two static helpers serve callers that already hold bytes: one writes them
 * synchronously and reports success as a bool, and the other appends a reference to a caller's
 * list. Normalizer order matters, because selection stops at the first match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Core;
using Bonfire.CAS.Storage;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Abstractions;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility
{
    public sealed class AssetIngestionPipeline
    {
        /// <summary>
        /// Stores bytes and returns their CasUri. Only the instance path uses it; the static
        /// helpers take their own resolver.
        /// </summary>
        private readonly ICasResolver _resolver;
        /// <summary>
        /// Ordered candidates: when several accept the same path, the earlier entry wins. Null
        /// entries are skipped during selection.
        /// </summary>
        private readonly IReadOnlyList<IAssetNormalizer> _normalizers;

        public AssetIngestionPipeline(ICasResolver resolver, IReadOnlyList<IAssetNormalizer> normalizers)
        {
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            _normalizers = normalizers ?? throw new ArgumentNullException(nameof(normalizers));
        }

        public async Task<CasAssetRef> IngestFileAsync(string sourcePath, CancellationToken ct = default)
        {
            // Validation throws instead of returning null, so each failure kind reaches the caller
            // with its own exception type and message.
            if (string.IsNullOrEmpty(sourcePath)) throw new ArgumentException("Source path is null or empty.", nameof(sourcePath));
            if (!File.Exists(sourcePath)) throw new FileNotFoundException("Source file not found: " + sourcePath, sourcePath);

            var normalizer = SelectNormalizer(sourcePath);
            // For example, a ".txt" path lands here when only the audio and GLB normalizers are
            // registered.
            if (normalizer == null) throw new NotSupportedException("No normalizer registered for file: " + sourcePath);

            var normalized = await normalizer.NormalizeAsync(sourcePath, ct);
            // Empty output is rejected before the write, so nothing zero-length is stored.
            if (normalized == null || normalized.Bytes == null || normalized.Bytes.Length == 0)
                throw new InvalidOperationException("Normalization produced no bytes for: " + sourcePath);

            CasUri uri = await _resolver.WriteAsync(normalized.Bytes, ct);

            return new CasAssetRef(
                uri: uri,
                mediaType: normalized.MediaType,
                fileExtension: normalized.FileExtension,
                byteLength: normalized.Bytes.Length,
                displayName: System.IO.Path.GetFileName(sourcePath)
            );
        }

        /// <summary>
        /// Every failure path returns false instead of throwing, and each one leaves uri at default
        /// so callers never see a partial value.
        /// </summary>
        public static bool TryWriteBytesToCas(ICasResolver resolver, byte[] bytes, out CasUri uri)
        {
            uri = default;

            if (resolver == null) return false;
            if (bytes == null || bytes.Length == 0)
            {
                LogUtility.LogError("[CAS] Bytes cannot be null or empty.");
                return false;
            }

            try
            {
                // sync-wait here for simplicity
                uri = resolver.WriteAsync(bytes, CancellationToken.None).GetAwaiter().GetResult();

                // A URI that prints as empty counts as a failed write, the same as an exception.
                if (string.IsNullOrEmpty(uri.ToString()))
                {
                    uri = default;
                    LogUtility.LogError("[CAS] WriteAsync returned an empty/invalid CasUri.");
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                LogUtility.LogError($"[CAS] Failed to write bytes to CAS: {e}");
                uri = default;
                return false;
            }
        }

        /// <summary>
        /// A null list or missing file name is ignored silently, but a default URI throws. Callers
        /// must therefore pass a URI from a successful write.
        /// </summary>
        public static void AddCasRef(List<CasAssetRef> assetList, CasUri uri, string fileName, string ext, byte[] bytes, string mediaType)
        {
            if (assetList == null) return;
            if (string.IsNullOrEmpty(fileName)) return;


            // note; empty casUri need to use default value
            if (uri.Equals(default(CasUri)))
            {
                LogUtility.LogError($"[CAS] CAS URI is invalid for asset {fileName}.");
                throw new ArgumentException("CAS URI is invalid.", nameof(uri));
            }

            assetList.Add(new CasAssetRef(
                uri: uri,
                mediaType: mediaType,
                fileExtension: ext,
                byteLength: bytes.Length,
                displayName: fileName));
        }

        /// <summary>
        /// Linear scan that returns the first non-null normalizer whose CanNormalize accepts the
        /// path, or null when none does.
        /// </summary>
        private IAssetNormalizer SelectNormalizer(string path)
        {
            for (int i = 0; i < _normalizers.Count; i++)
            {
                var n = _normalizers[i];
                if (n != null && n.CanNormalize(path)) return n;
            }
            return null;
        }
    }
}
