/*
 * Keeps a text dropdown in step with the first entry of the cache's selected sparks, offering the
 * selectable sparks of the selected chapter after a leading "Select..." placeholder.
 * RebuildOptions fills selectableSparks and the dropdown texts side by side, so dropdown option
 * i+1 always stands for selectableSparks[i]. UpdateDropdownValue maps the selection back to that
 * index, and UpdateSelectedSpark maps a user pick forward into the selection. Handlers are
 * attached in OnEnable and removed in OnDisable. Chapter, advanced-mode, collection and name
 * changes each trigger a rebuild followed by a re-sync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    [RequireComponent(typeof(UGUIWrappers.TextDropdown))]
    public class SelectSparkDropdown : UIBehaviour
    {
        private UGUIWrappers.TextDropdown dropdown;
        /// <summary>
        /// Parallel to dropdown.TextValues shifted by one: the placeholder occupies option 0.
        /// </summary>
        private readonly List<Spark> selectableSparks = new List<Spark>();
        /// <summary>
        /// The exact collection instance that OnLoadedSparksChanged is attached to. It is kept so
        /// the handler can be removed from that same instance after SelectedChapter has moved to
        /// another chapter.
        /// </summary>
        private ObservableCollection<Spark> observedSparks;
        private const string TEXT_DEFAULT = "Select...";
        
        private ObservableCollection<Spark> SelectedSparks => AssetCache.Instance.SelectedSparks;
        private ObservableCollection<Spark> LoadedSparks => AssetCache.Instance.SelectedChapter.Sparks;

        protected override void Awake()
        {
            base.Awake();
            dropdown = GetComponent<UGUIWrappers.TextDropdown>();
            dropdown.TextValues.Clear();
            dropdown.TextValues.Add(TEXT_DEFAULT);
        }
        
        
        protected override void OnEnable()
        {
            base.OnEnable();
            // Options must exist before the value is mapped onto them.
            RebuildOptions();
            UpdateDropdownValue();
            dropdown.PropertyChanged += UpdateSelectedSpark;
            SelectedSparks.CollectionChanged += UpdateDropdownValue;
            AssetCache.Instance.OnSelectedChapterChangeDone += OnSelectedChapterChangeDone;
            StateData.Instance.OnAdvancedModeChanged += OnAdvancedModeChanged;
        }

        protected override void OnDisable()
        {
            StateData.Instance.OnAdvancedModeChanged -= OnAdvancedModeChanged;
            AssetCache.Instance.OnSelectedChapterChangeDone -= OnSelectedChapterChangeDone;
            SelectedSparks.CollectionChanged -= UpdateDropdownValue;
            dropdown.PropertyChanged -= UpdateSelectedSpark;
            UnsubscribeFromNameChanges();
            base.OnDisable();
        }

        /// <summary>
        /// The selection is always cleared first, and a spark is added only for a valid option.
        /// Example: options ["Select...", A, C] with Value 2 gives optionIndex 1, which is C. Value
        /// 0 gives -1 and leaves the selection empty. Clearing raises CollectionChanged, which runs
        /// UpdateDropdownValue against the interim empty selection.
        /// </summary>
        private void UpdateSelectedSpark(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(TextDropdown.Value)) return;

            // -1 because the first option is always "Select..."
            int optionIndex = dropdown.Value - 1;

            //Reset the collection
            AssetCache.Instance.SelectedSparks.Clear();

            if (optionIndex < 0) return;
            if (optionIndex >= selectableSparks.Count) return;

            SparkSelectionUtility.TryAddSelected(selectableSparks[optionIndex]);
        }
        
        private void UpdateDropdownValue(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateDropdownValue();
        }

        private void UpdateDropdownValue()
        {
            // The empty selection, a non-selectable first spark (for example after an
            // advanced-mode change) and a spark absent from the options all show the placeholder.
            if (SelectedSparks.Count == 0)
            {
                dropdown.SetValueWithoutNotify(0);
                return;
            }

            if (!SparkSelectionUtility.IsSelectable(SelectedSparks[0]))
            {
                dropdown.SetValueWithoutNotify(0);
                return;
            }

            int index = selectableSparks.IndexOf(SelectedSparks[0]);

            if (index >= 0)
            {
                // +1 because the first option is always "Select..."
                int dropdownValue = index + 1;
                dropdown.SetValueWithoutNotify(dropdownValue);
            }
            else
            {
                dropdown.SetValueWithoutNotify(0);
            }
        }

        /// <summary>
        /// Handlers are removed before the lists are cleared, while selectableSparks still holds
        /// the old sparks. Otherwise repeated rebuilds would stack duplicate handlers. Example:
        /// LoadedSparks [A, B (not selectable), C] yields selectableSparks [A, C] and texts
        /// ["Select...", A, C].
        /// </summary>
        private void RebuildOptions()
        {
            UnsubscribeFromNameChanges();
            selectableSparks.Clear();
            dropdown.TextValues.Clear();
            dropdown.TextValues.Add(TEXT_DEFAULT);
            
            foreach (var spark in LoadedSparks)
            {
                if (!SparkSelectionUtility.IsSelectable(spark)) continue;

                selectableSparks.Add(spark);
                dropdown.TextValues.Add(spark.NameInstance);
                spark.PropertyChanged += OnSparkNameChanged;
            }

            observedSparks = LoadedSparks;
            observedSparks.CollectionChanged += OnLoadedSparksChanged;
        }

        private void OnLoadedSparksChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RebuildOptions();
            UpdateDropdownValue();
        }
        
        private void UnsubscribeFromNameChanges()
        {
            foreach (var spark in selectableSparks)
            {
                spark.PropertyChanged -= OnSparkNameChanged;
            }

            // Guarded because this runs on the first rebuild and in OnDisable before any
            // collection is observed.
            if (observedSparks != null) observedSparks.CollectionChanged -= OnLoadedSparksChanged;
            observedSparks = null;
        }

        private void OnSparkNameChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property changes on a spark are ignored. Only a rename alters the option
            // texts.
            if (e.PropertyName != nameof(Spark.NameInstance)) return;

            RebuildOptions();
            UpdateDropdownValue();
        }

        private void OnSelectedChapterChangeDone(object sender, Chapter chapter)
        {
            RebuildOptions();
            UpdateDropdownValue();
        }
        
        private void OnAdvancedModeChanged(object sender, bool advancedModeEnabled)
        {
            RebuildOptions();
            UpdateDropdownValue();
        }
    }
}
