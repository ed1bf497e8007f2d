/*
 * Value type holding a spark's GUID, with implicit conversions to and from Spark.
 */
using System;
using ValdeDor.Common.Utilities;
using UnityEngine;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;

#pragma warning disable IDE0079, IDE0001
#pragma warning disable IDE1006 // Naming Styles

namespace ValdeDor.Common.Assets.Types.Sparks
{
    public struct SparkPtr : IGuid
    {
        public Guid Guid { get; set; }
        
        public static SparkPtr Empty => new SparkPtr { Guid = Guid.Empty };

        /// <summary>
        /// An empty GUID gives null at once. Otherwise every spark of every loaded chapter is
        /// scanned; no match gives null, and several matches log an error and return the last one
        /// found.
        /// </summary>
        public static implicit operator Spark(SparkPtr ptr)
        {
            if (ptr.Guid == Guid.Empty)
            {
                return null;
            }
            var count = 0;
            Spark foundSpark = null;
            foreach (var chapter in Singleton<AssetCache>.Instance.LoadedChapters)
            {
                foreach (var spark in chapter.Sparks)
                {
                    if (spark.GuidInstance == ptr.Guid)
                    {
                        count++;
                        foundSpark = spark;
                    }
                }
            }
            if (count > 0)
            {
                if (count > 1)
                {
                    LogUtility.LogError($"Found multiple matches for given SparkPtr: {ptr}");
                }
            }

            return foundSpark;
        }
        /// <summary>
        /// A null spark becomes the empty pointer.
        /// </summary>
        public static implicit operator SparkPtr(Spark ptr) => new SparkPtr { Guid = ptr?.GuidInstance ?? Guid.Empty };
        
        public override string ToString() { return Guid.ToString(); }
    }
}
