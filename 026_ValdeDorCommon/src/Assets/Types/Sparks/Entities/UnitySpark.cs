/*
 * After base initialization, instantiates the prefabs from each bundled asset's path as children
 * of the spark's actor transform.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Entities
{
    public class UnitySpark : Entity
    {
        protected override void Initialize()
        {
            base.Initialize();

            foreach (var bundledAssetInfo in BundledAssetInfos)
            {
                AssetBundleUtility.InstantiatePrefabs(bundledAssetInfo.Path, Actor.transform);
            }
        }
    }
}
