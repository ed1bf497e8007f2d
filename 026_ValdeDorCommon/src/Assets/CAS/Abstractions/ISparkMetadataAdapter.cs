/*
 * Declares a read-only view of a spark's metadata: its type and name, the source of its primary
 * asset, and its audio, image and text CAS references.
 */
using System.Collections.Generic;
using Bonfire.CAS.Core;
using Bonfire.CAS.Storage;
using ValdeDor.Common.Assets.CAS.Internal;

namespace ValdeDor.Common.Assets.CAS.Abstractions
{
    public interface ISparkMetadataAdapter
    {
        string SparkType { get; }

        string SparkName { get; }

        bool HasPrimaryAssetCasUri { get; }
        bool HasLegacyPrimaryAsset { get; }

        CasUri GetPrimaryAssetCasUri();
        string GetLegacyPrimaryAssetName();
        /// <summary>
        /// Returns the chosen mode and hands back the CAS URI through the out parameter.
        /// </summary>
        PrimaryAssetLoadMode GetPrimaryAssetLoadMode(out CasUri casUri);

        IReadOnlyList<CasAssetRef> GetAudioCasRefs();
        IReadOnlyList<CasAssetRef> GetImageCasRefs();
        IReadOnlyList<CasAssetRef> GetTextCasRefs();
    }
}
