/*
 * Builds a modal list of rows that lets the user map existing sparks, or unresolved spark
 * placeholders, to replacement sparks, then hands that mapping to a subscriber. One of the two
 * Setup overloads fills the rows and fixes the mode. Each row's autocomplete events write into the
 * dictionary for that mode. Submit invokes the matching callback with that dictionary and closes
 * the dialog.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ValdeDor.Builder.Modals.Retargeting.DataStructures;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Modals.Retargeting {
    public class RetargetingDialog : ModalDialog {
        /// <summary>
        /// Rows in creation order; in placeholder mode each row's Identifier is the key looked up
        /// in _placeholderRemapping.
        /// </summary>
        private List<RetargetingLineItem> lines = new List<RetargetingLineItem>();
        /// <summary>
        /// Maps each original spark GuidInstance to its replacement; Guid.Empty means the user
        /// cleared the row.
        /// </summary>
        private Dictionary<Guid, Guid> _guidRemapping = new Dictionary<Guid, Guid>();
        /// <summary>
        /// Keyed by placeholder marker; Guid.Empty marks a placeholder that has no spark assigned
        /// yet.
        /// </summary>
        private Dictionary<string, Guid> _placeholderRemapping = new Dictionary<string, Guid>();

        [SerializeField] private Transform content;
        [SerializeField] private RetargetingLineItem retargetingLineItemPrefab;
        [SerializeField] private Button submitButton;

        /// <summary>
        /// Set only by the placeholder Setup; Submit reads it to choose which callback and
        /// dictionary to send.
        /// </summary>
        private bool _isPlaceholderRetargeting;

        public Action<Dictionary<Guid, Guid>> OnRetargetSubmit;
        public Action<Dictionary<string, Guid>> OnPlaceholderRetargetSubmit;

        // Regular setup method
        public void Setup(IEnumerable<IBehavior> behaviorsRetargeted) {
            // Check for Spark params and add them as well
            var paramSparks = behaviorsRetargeted.SelectMany(x =>
                x.GetParams().Where(y =>
                    y.WrappedType == typeof(SparkPtr) &&
                    y.GetValue<SparkPtr>().Guid != Guid.Empty).Select(z => Singleton<AssetCache>.Instance.LoadedSparks.FirstOrDefault(a => a.GuidInstance == z.GetValue<SparkPtr>().Guid)).Where(s => s != null));
            // And add all behaviors' sparks and add them to the dialog
            foreach (var spark in behaviorsRetargeted.Select(x => x.Spark as Spark).Concat(paramSparks).Distinct()) {
                // Param sparks whose Guid matches no loaded spark were dropped above. Distinct
                // removes sparks that compare equal, so a spark that is both a behavior's own
                // spark and a param value gets one row.
                CreateRemappingLine(spark);
            }
            base.Setup();
        }

        // Placeholder retargeting setup
        public void Setup(List<SparkPlaceholder> placeholdersRetargeted) {
            _isPlaceholderRetargeting = true;
            // For every type of placeholder
            foreach (var placeholder in placeholdersRetargeted)
            {
                CreateRemappingLine(placeholder);
            }

            // The submit button will be enabled once all placeholders have been assigned
            if (lines.Count > 0)
            {
                // With no rows the button keeps its current state; otherwise it stays disabled
                // until CheckIfAllPlaceholdersAssigned finds every marker mapped to a non-empty
                // Guid.
                submitButton.interactable = false;
            }
            base.Setup();
        }

        // Regular retargeting line
        private void CreateRemappingLine(Spark spark) {
            // Create a new line for this spark in Content of ScrollView
            var newLine = Instantiate(retargetingLineItemPrefab, content);
            newLine.Setup(spark, true);
            // Identity entry: if the user never touches this row, Submit maps the spark to itself.
            _guidRemapping[spark.GuidInstance] = spark.GuidInstance;

            // Track the spark chosen in the SparkAutoCompleteBox
            newLine.SparkAutoCompleteBox.OnSparkSelected += x => { _guidRemapping[spark.GuidInstance] = x.GuidInstance;
            };
            // Clearing maps the spark to Guid.Empty rather than back to itself.
            newLine.SparkAutoCompleteBox.OnSparkCleared += () => { _guidRemapping[spark.GuidInstance] = Guid.Empty;
            };
            lines.Add(newLine);
        }

        // Placeholder-specific retargeting line
        private void CreateRemappingLine(SparkPlaceholder placeholder) {
            // Prevent duplicate placeholders (i.e. missing getter and setter for a spark)
            if (_placeholderRemapping.ContainsKey(placeholder.PlaceholderMarker)) {
                // Markers already seen are skipped, so markers A, A, B yield two rows and two
                // dictionary entries.
                return;
            }

            var newLine = Instantiate(retargetingLineItemPrefab, content);
            newLine.Setup(placeholder.PlaceholderOriginalName, placeholder.PlaceholderType, placeholder.PlaceholderMarker);

            // Initialize remapping for placeholders with Guid.Empty as default
            _placeholderRemapping[placeholder.PlaceholderMarker] = Guid.Empty;

            // Each change rechecks every row, so the submit button tracks the current assignment
            // state.
            newLine.SparkAutoCompleteBox.OnSparkSelected += x => {
                _placeholderRemapping[placeholder.PlaceholderMarker] = x.GuidInstance;
                CheckIfAllPlaceholdersAssigned();
            };
            newLine.SparkAutoCompleteBox.OnSparkCleared += () => {
                _placeholderRemapping[placeholder.PlaceholderMarker] = Guid.Empty;
                CheckIfAllPlaceholdersAssigned();
            };

            lines.Add(newLine);
        }

        private void CheckIfAllPlaceholdersAssigned()
        {
            // A row's Identifier is its placeholder marker, so each row finds its own entry; for
            // example A mapped to a spark and B still Guid.Empty gives false.
            var allAssigned = lines.All(x =>
                _placeholderRemapping.TryGetValue(x.Identifier, out var guid) && guid != Guid.Empty
            );

            submitButton.interactable = allAssigned;
        }

        public void Submit() {
            if (_isPlaceholderRetargeting) {
                // The dialog's own dictionary object is passed to the subscriber.
                OnPlaceholderRetargetSubmit?.Invoke(_placeholderRemapping);
            } else {
                OnRetargetSubmit?.Invoke(_guidRemapping);
            }
            // Closes after the invoke, even when no subscriber is attached.
            CloseDialog();
        }
    }
}
