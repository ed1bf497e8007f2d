/*
 * Keeps the combo box in step with the shared AssetCache.SelectedSparks collection. While enabled,
 * it shows the first selected spark, or nothing when the collection is empty. Clearing the combo
 * box empties the collection. Picking a spark may replace the shared selection or add to it.
 */
using System;
using System.Collections.Specialized;
using ValdeDor.Common.Assets.Types.Sparks;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    public class SelectSparkAutoComplete : SparkAutoComplete
    {
        private System.Collections.ObjectModel.ObservableCollection<Spark> SelectedSparks => Singleton<Assets.Types.Utilities.AssetCache>.Instance.SelectedSparks;

        protected override void OnEnable()
        {
            base.OnEnable();
            SelectedSparks.CollectionChanged += UpdateDropdownValue;
            OnSparkCleared += ClearSelectedSparks;
            // Syncs once on enable, because the collection may already hold sparks before any
            // change event fires.
            UpdateDropdownValue(this, null);
        }

        protected override void OnDisable()
        {
            SelectedSparks.CollectionChanged -= UpdateDropdownValue;
            OnSparkCleared -= ClearSelectedSparks;
            base.OnDisable();
        }

        protected override void UpdateDropdownValue(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (SelectedSparks.Count == 0)
            {
                SetSelectedSpark(Guid.Empty);
                return;
            }

            // Only the first element is shown; with three sparks selected, the combo box shows
            // SelectedSparks[0].
            SetSelectedSpark(SelectedSparks[0].GuidInstance);
        }

        public override void UpdateSparkSelected(string selected)
        {
            (Spark spark, bool isHardSelection) = GetSparkByName(selected);
            if (spark == null)
                return;

            // A hard selection is an exact, case-insensitive match on a dropdown key. It replaces
            // the shared selection, while a match on a raw spark name adds to it.
            if (isHardSelection)
                Singleton<Assets.Types.Utilities.AssetCache>.Instance.SelectedSparks.Clear();

            SelectedSpark = spark;
            SetSelectedSpark(SelectedSpark.GuidInstance);

            // If this adds to SelectedSparks, UpdateDropdownValue runs again and re-syncs the
            // combo box to the first element. Unlike the base method, OnSparkSelected is not
            // raised here.
            Assets.Types.Utilities.SparkSelectionUtility.TryAddSelected(spark);
        }

        private void ClearSelectedSparks()
        {
            SelectedSparks.Clear();
        }
    }
}
