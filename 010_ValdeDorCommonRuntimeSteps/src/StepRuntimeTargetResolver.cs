/*
 * Finds the spark that a target reference or a scene component points at. Guid references match a
 * spark's Guid and Instance references match its GuidInstance. Both are searched only in the
 * chapter currently selected in AssetCache. Component lookups instead walk up the hierarchy to the
 * nearest SparkRef.
 */
using System;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Runtime.Steps
{
    /// <summary>
    /// Resolves spark targets in the current chapter.
    /// </summary>
    public sealed class StepRuntimeTargetResolver
    {
        /// <summary>
        /// Returns the first spark in chapter order that matches. An empty GuidId, no selected
        /// chapter or a null spark list gives false.
        /// </summary>
        public bool TryResolveSpark(TargetRef target, out Spark spark)
        {
            spark = null;

            if (target.GuidId == Guid.Empty)
            {
                return false;
            }

            Chapter chapter = AssetCache.Instance.SelectedChapter;
            if (chapter?.Sparks == null)
            {
                return false;
            }

            for (int i = 0; i < chapter.Sparks.Count; i++)
            {
                Spark currentSpark = chapter.Sparks[i];
                if (MatchesTarget(currentSpark, target))
                {
                    spark = currentSpark;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts only Instance references; a Guid reference returns false even if some spark
        /// would match it.
        /// </summary>
        public bool TryResolveInstanceSpark(TargetRef target, out Spark spark)
        {
            spark = null;

            if (target.RefType != RefTypes.Instance)
            {
                return false;
            }

            return TryResolveSpark(target, out spark);
        }

        /// <summary>
        /// GetComponentInParent checks the component's own GameObject before its parents. A
        /// SparkRef with a null Spark still yields false.
        /// </summary>
        public bool TryResolveSpark(Component component, out Spark spark)
        {
            spark = null;

            if (component == null)
            {
                return false;
            }

            SparkRef sparkRef = component.GetComponentInParent<SparkRef>();
            if (sparkRef == null)
            {
                return false;
            }

            spark = sparkRef.Spark;
            return spark != null;
        }

        public bool MatchesTarget(Spark spark, TargetRef target)
        {
            if (spark == null)
            {
                return false;
            }

            if (target.GuidId == Guid.Empty)
            {
                return false;
            }

            // A RefTypes value other than Guid or Instance never matches.
            return target.RefType switch
                {
                    RefTypes.Guid => spark.Guid == target.GuidId,
                    RefTypes.Instance => spark.GuidInstance == target.GuidId,
                    _ => false,
                };
        }
    }
}
