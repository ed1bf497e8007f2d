/*
 * Spark metadata adding asset-size counts, names of causes, effects and traits, and a byte budget
 * estimate built from them.
 */
using System;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Utilities;
using static ValdeDor.Common.Utilities.Constants;

namespace ValdeDor.Common.Assets.Types.Sparks
{
    public class SparkMetadata : Metadata
    {
        /// <summary>
        /// Lets a JSON string be assigned where SparkMetadata is expected, deserializing it.
        /// </summary>
        public static implicit operator SparkMetadata(string json)
        {
            return Json.Deserialize<SparkMetadata>(json);
        }

        /// <summary>
        /// Copies only the four base fields; the KeyVals reference is assigned, not cloned here,
        /// and the counts keep their defaults.
        /// </summary>
        public static SparkMetadata FromMetadata(Metadata metadata)
        {
            return new SparkMetadata
            {
                Guid = metadata.Guid,
                Type = metadata.Type,
                Name = metadata.Name,
                KeyVals = metadata.KeyVals
            };
        }
        
        /// <summary>
        /// Defaults used when nothing sets the counts, for example when built by FromMetadata.
        /// </summary>
        public int TextureCount { get; set; } = 3;
        public int TriangleCount { get; set; } = 5000;
        public int SupplementalAssetsCount { get; set; } = 5;
        public long SupplementalAssetsTotalSize { get; set; } = 10_000_000;
        
        public string[] Causes = new string[0];
        public string[] Effects = new string[0];
        public string[] Traits = new string[0];

        public string[] EmberCauses = new string[0];
        public string[] EmberEffects = new string[0];
        public string[] EmberTraits= new string[0];

        public long GetUsedBudgetBytes(Platform platform)
        {
            // Counts 30 bytes per triangle. With the defaults: 5000 * 30 = 150,000, giving 3 * the
            // platform's maximum texture size + 10,000,000 + 150,000 bytes.
            long triangleEstimate = TriangleCount * 30;
            return TextureCount * TextureLimit.GetMaxByteSize(platform) + SupplementalAssetsTotalSize + triangleEstimate;
        }
    }
}
