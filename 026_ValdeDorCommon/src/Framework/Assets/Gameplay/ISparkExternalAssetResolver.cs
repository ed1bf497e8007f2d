/*
 * Declares the asynchronous step that resolves a spark's external assets from its metadata and
 * path.
 */
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Types.Sparks;

namespace ValdeDor.Common.Framework.Assets.Gameplay
{
    public interface ISparkExternalAssetResolver
    {
        Task<SparkExternalAssetResolution> ResolveAsync(SparkMetadata metadata, string sparkPath);
    }
}
