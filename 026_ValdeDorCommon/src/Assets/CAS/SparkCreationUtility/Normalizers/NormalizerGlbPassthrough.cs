/*
 * Accepts .glb files by extension and passes their bytes through unchanged, tagged with the glTF
 * binary media type. An empty file is rejected here, before the pipeline's own empty-output check.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Abstractions;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Internal;

namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Normalizers
{
    public class NormalizerGlbPassthrough : IAssetNormalizer
    {
        private const string MEDIA_TYPE_GLB = "model/gltf-binary";
        private const string MEDIA_TYPE_EXT = ".glb";

        public bool CanNormalize(string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath)) return false;
            string ext = Path.GetExtension(sourcePath);
            if (string.IsNullOrEmpty(ext)) return false;
            return ext.Equals(MEDIA_TYPE_EXT, StringComparison.OrdinalIgnoreCase);
        }

        public async Task<NormalizedAsset> NormalizeAsync(string sourcePath, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Reads the whole file into memory. A missing file surfaces as the exception from
            // File.ReadAllBytesAsync.
            byte[] bytes = await File.ReadAllBytesAsync(sourcePath, ct);

            if (bytes == null || bytes.Length == 0)
                throw new InvalidOperationException("GLB file is empty: " + sourcePath);
            
            return new NormalizedAsset(bytes, MEDIA_TYPE_GLB, MEDIA_TYPE_EXT);
        }
    }
}
