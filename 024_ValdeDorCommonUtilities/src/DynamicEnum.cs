/*
 * Holds a selection among a runtime list of display names, optionally backed by one Guid per
 * option, so a saved choice can follow its option when the list is reordered. Setting CurrentIndex
 * keeps CurrentGuid and LastKnownDisplayName in step with the lists and raises
 * CurrentIndexChanged. RefreshReference copies another instance's options in and rebinds the
 * selection by Guid, adding a placeholder when the option has gone. Only the Guid, option Guids
 * and last name carry Json.NET settings here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Utilities
{
    public class DynamicEnum : ILabel
    {
        /// <summary>
        /// The attribute applies to the event's backing delegate field, keeping subscribers out of
        /// runtime serialization.
        /// </summary>
        [field: NonSerialized]
        public event Action CurrentIndexChanged;
        
        /// <summary>
        /// Can hold an index outside the lists, since the setter stores any value before
        /// range-checking it.
        /// </summary>
        private int _currentIndex;

        /// <summary>
        /// Omitted from JSON when null, so instances without Guid backing serialize without the
        /// list.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<Guid> OptionGuids { get; set; }

        /// <summary>
        /// Guid.Empty is the default and is not written, which reads back as "no identity", the
        /// case RefreshReference migrates.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Guid CurrentGuid { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string LastKnownDisplayName { get; set; }

        public int CurrentIndex
        {
            get => _currentIndex;
            set
            {
                // Change is tracked from both index and Guid, so selecting the same index after
                // the Guid list changed still raises the event.
                var changed = _currentIndex != value;
                _currentIndex = value;

                // Out-of-range or negative indices, or a null Guid list, update only the index and
                // leave CurrentGuid and the saved name as they were.
                if (OptionGuids != null && value >= 0 && value < OptionGuids.Count)
                {
                    var selectedGuid = OptionGuids[value];
                    changed |= CurrentGuid != selectedGuid;
                    CurrentGuid = selectedGuid;

                    if (DisplayNames != null && value < DisplayNames.Count)
                    {
                        LastKnownDisplayName = DisplayNames[value];
                    }
                }

                // Raised only after all fields are updated, so handlers see a consistent state.
                if (changed)
                {
                    CurrentIndexChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Never returns null. Missing or null entries give "".
        /// </summary>
        public string Label
        {
            get
            {
                if (DisplayNames == null) return "";
                if (DisplayNames.Count == 0) return "";
                // Clamping means an index of 5 with 3 names shows names[2], and -1 shows names[0].
                var index = Math.Clamp(CurrentIndex, 0, DisplayNames.Count - 1);
                return DisplayNames[index] == null ? "" : DisplayNames[index];
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<string> DisplayNames { get; set; } = new System.Collections.ObjectModel.ObservableCollection<string>();

        public DynamicEnum()
        {
            DisplayNames = new System.Collections.ObjectModel.ObservableCollection<string>();
        }

        /// <summary>
        /// The index goes through the setter, but OptionGuids is still null, so only the index is
        /// stored.
        /// </summary>
        public DynamicEnum(List<string> displayNames, int currentIndex = 0)
        {
            DisplayNames = new System.Collections.ObjectModel.ObservableCollection<string>(displayNames);
            CurrentIndex = currentIndex;
        }

        /// <summary>
        /// Fails for Guid.Empty or with no Guid list. An index found in OptionGuids also fails when
        /// it is at or beyond DisplayNames.Count.
        /// </summary>
        public bool TryGetOptionIndex(Guid optionGuid, out int index)
        {
            index = optionGuid == Guid.Empty || OptionGuids == null ? -1 : OptionGuids.IndexOf(optionGuid);
            return index >= 0 && index < DisplayNames.Count;
        }

        /// <summary>
        /// Rebinds the selected value to the authored configuration option identity. A missing
        /// option keeps the last saved display name and emits a temporary placeholder option at
        /// the existing index so adding options does not silently change this selection.
        /// </summary>
        public bool RefreshReference(DynamicEnum options)
        {
            var previousIndex = CurrentIndex;
            var selectedGuid = CurrentGuid;
            // The saved name falls back to the current label when none was recorded.
            var savedName = LastKnownDisplayName ?? Label;
            var displayNames = new List<string>(options.DisplayNames);
            var optionGuids = options.OptionGuids == null ? null : new List<Guid>(options.OptionGuids);
            // Without Guids, the selection counts as resolved only when the old index is in range
            // of the new names.
            var resolved = previousIndex >= 0 && previousIndex < displayNames.Count;

            if (optionGuids != null)
            {
                // Migrates a selection saved before Guids existed. With matching list lengths, the
                // Guid at the clamped old index is adopted.
                if (selectedGuid == Guid.Empty && displayNames.Count > 0 && optionGuids.Count == displayNames.Count)
                {
                    previousIndex = Math.Clamp(previousIndex, 0, displayNames.Count - 1);
                    selectedGuid = optionGuids[previousIndex];
                }

                // Looks the Guid up in the source options, not in this instance. A miss sets the
                // index to -1.
                resolved = options.TryGetOptionIndex(selectedGuid, out previousIndex);
                // Example: options [A, B, C] with Guids [g1, g2, g3] and a saved g4 named "D". The
                // index becomes 3, the name "Missing option: D" and the Guid g4 are added, and the
                // method returns false.
                if (!resolved && selectedGuid != Guid.Empty)
                {
                    previousIndex = displayNames.Count;
                    displayNames.Add(string.IsNullOrEmpty(savedName) ? "Missing option" : "Missing option: " + savedName);
                    optionGuids.Add(selectedGuid);
                }
            }

            // Lists must be replaced before CurrentIndex is set, because the setter reads them to
            // pick the Guid and name.
            OptionGuids = optionGuids;
            // Rebuilt only when contents differ, so observers of the collection see no Clear/Add
            // churn on a no-op refresh.
            if (!DisplayNames.SequenceEqual(displayNames))
            {
                DisplayNames.Clear();
                foreach (var name in displayNames)
                {
                    DisplayNames.Add(name);
                }
            }

            // Set before the index so the setter's Guid comparison matches and does not count this
            // assignment as a change.
            CurrentGuid = selectedGuid;
            // With no Guids and an empty selected Guid, the index may be -1 here, and Label then
            // shows the first name.
            CurrentIndex = previousIndex;
            // Must come after CurrentIndex: the setter may have stored the placeholder text, and
            // an unresolved selection keeps the original saved name instead.
            LastKnownDisplayName = resolved ? Label : savedName;
            return resolved;
        }
    }
}
