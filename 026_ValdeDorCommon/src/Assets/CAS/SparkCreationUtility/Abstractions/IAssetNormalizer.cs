using System.Threading;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Internal;

namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Abstractions
{
    /// <summary>
    /// Converts one collected source file into a normalized byte payload keyed by media type.
    /// Implementations decide what "normalized" means for their content type.
    /// </summary>
    public interface IAssetNormalizer
    {
        /// <summary>
        /// True if this instance can produce <see cref="NormalizedAsset"/> for the given on-disk path.
        /// </summary>
        bool CanNormalize(string sourcePath);

        /// <summary>
        /// Reads <paramref name="sourcePath"/> and returns normalized bytes and media metadata.
        /// </summary>
        Task<NormalizedAsset> NormalizeAsync(string sourcePath, CancellationToken ct);
    }
}
