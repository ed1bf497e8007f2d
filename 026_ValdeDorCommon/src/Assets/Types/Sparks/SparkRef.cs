/*
 * Spark-typed AssetRef whose Spark property and AsSpark helper return the base class's Asset and
 * AsAsset results.
 */
using UnityEngine;
using ValdeDor.Common.Assets.Types.Common;

namespace ValdeDor.Common.Assets.Types.Sparks
{
    public class SparkRef : AssetRef<Spark, SparkRef>
    {
        public Spark Spark
        {
            get => Asset;
        }

        public static Spark AsSpark(GameObject go) => AsAsset(go);
    }
}
