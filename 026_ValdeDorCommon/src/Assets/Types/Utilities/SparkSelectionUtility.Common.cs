/*
 * Guards the shared selected-spark list in AssetCache so that it only gains sparks that pass
 * IsSelectable. It also purges sparks that no longer pass, e.g. reflection probes once advanced
 * mode is off.
 */
using System.Collections.Generic;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Entities.Environments;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Utilities
{
    public static class SparkSelectionUtility
    {
        public static bool IsSelectable(this Spark spark)
        {
            // Null is never selectable; reflection probes are selectable only in advanced mode,
            // and every other spark always is.
            return spark != null && (Singleton<StateData>.Instance.AdvancedModeEnabled || spark is not ReflectionProbe);
        }

        /// <summary>
        /// Filters lazily, so selectability is checked when the result is enumerated, not when this
        /// method is called.
        /// </summary>
        public static IEnumerable<T> Selectable<T>(IEnumerable<T> sparks) where T : Spark
        {
            foreach (T spark in sparks)
            {
                if (IsSelectable(spark))
                {
                    yield return spark;
                }
            }
        }

        public static bool TryAddSelected(this Spark spark)
        {
            if (!IsSelectable(spark))
            {
                return false;
            }
            
            // Avoids duplicates; a spark that is already selected still returns true.
            if (!Singleton<AssetCache>.Instance.SelectedSparks.Contains(spark))
            {
                Singleton<AssetCache>.Instance.SelectedSparks.Add(spark);
            }

            return true;
        }

        /// <summary>
        /// For an unselectable spark this returns false and leaves the list untouched; otherwise it
        /// flips the spark's membership.
        /// </summary>
        public static bool TryToggleSelected(Spark spark)
        {
            if (!IsSelectable(spark))
            {
                return false;
            }

            if (Singleton<AssetCache>.Instance.SelectedSparks.Contains(spark))
            {
                Singleton<AssetCache>.Instance.SelectedSparks.Remove(spark);
            }
            else
            {
                Singleton<AssetCache>.Instance.SelectedSparks.Add(spark);
            }

            return true;
        }

        public static void RemoveUnselectableSelectedSparks()
        {
            // Walks backwards so that RemoveAt does not shift entries that are still to be
            // checked.
            for (int i = Singleton<AssetCache>.Instance.SelectedSparks.Count - 1; i >= 0; i--)
            {
                if (!IsSelectable(Singleton<AssetCache>.Instance.SelectedSparks[i]))
                {
                    Singleton<AssetCache>.Instance.SelectedSparks.RemoveAt(i);
                }
            }
        }
    }
}
