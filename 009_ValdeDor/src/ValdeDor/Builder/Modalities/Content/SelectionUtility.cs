using System.Collections.Generic;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.Modalities.Content
{
    public static partial class SelectionUtility
    {
        /// <summary>
        /// Returns selected sparks of the specified type from the AssetCache
        /// </summary>
        public static IEnumerable<T> GetSelectedSparks<T>()
        {
            // Lazily evaluated; enumerate before changing the selection, as changes during
            // iteration affect the results.
            foreach (var spark in Singleton<AssetCache>.Instance.SelectedSparks)
            {
                // Non-selectable sparks are excluded even when present in the selection list.
                if (SparkSelectionUtility.IsSelectable(spark) && spark is T typed)
                {
                    yield return typed;
                }
            }
        }

        /// <summary>
        /// Returns all sparks of the specified type loaded in AssetCache
        /// </summary>
        public static IEnumerable<T> GetLoadedSparks<T>()
        {
            foreach(var spark in Singleton<AssetCache>.Instance.LoadedSparks)
            {
                if (spark is T typed)
                {
                    yield return typed;
                }
            }
        }

        /// <summary>
        /// Counts the selected sparks of the specified type
        /// </summary>
        public static int CountSelectedSparks<T>()
        {
            var count = 0;
            foreach (var spark in Singleton<AssetCache>.Instance.SelectedSparks)
            {
                // Uses the same filter as GetSelectedSparks so the count matches that enumeration.
                if (SparkSelectionUtility.IsSelectable(spark) && spark is T)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Adds the spark to the selection when it is loaded and selectable.
        /// </summary>
        /// <param name="spark">Spark to add to the current selection.</param>
        /// <returns>True when the spark is added.</returns>
        public static bool TryAddSelectedSpark(Spark spark)
        {
            return SparkSelectionUtility.TryAddSelected(spark);
        }

        /// <summary>
        /// Toggles the spark in the selection when it is loaded and selectable.
        /// </summary>
        /// <param name="spark">Spark to toggle in the current selection.</param>
        /// <returns>True when the spark selection state changes.</returns>
        public static bool TryToggleSelectedSpark(Spark spark)
        {
            return SparkSelectionUtility.TryToggleSelected(spark);
        }

        public static void ClearSelectedSparks<T>()
        {
            // Iterates backwards so RemoveAt does not shift entries not yet visited. Unlike the
            // getters, this ignores selectability.
            for (var i = Singleton<AssetCache>.Instance.SelectedSparks.Count - 1; i >= 0; i--)
            {
                if (Singleton<AssetCache>.Instance.SelectedSparks[i] is T)
                {
                    Singleton<AssetCache>.Instance.SelectedSparks.RemoveAt(i);
                }
            }
        }

        public static void DeleteSelectedSparks()
        {
            DeleteSelectedSparks<Spark>();
        }

    }
}
