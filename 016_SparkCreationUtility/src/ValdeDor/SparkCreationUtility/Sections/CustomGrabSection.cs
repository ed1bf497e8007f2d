using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.SparkCreationUtility.Sections {
    /// <summary>
    /// Section for optional custom grab points, shown only for Entity types and hidden in batch
    /// mode.
    /// </summary>
    public class CustomGrabSection : SparkCreationUtilitySection {
        [SerializeField]
        private Toggle useCustomGrabPoints;
        [SerializeField]
        private AutoCompleteComboBox grabPointPrimaryPath;
        [SerializeField]
        private AutoCompleteComboBox grabPointAlternatePath;

        private System.Type _loadedSparkType;

        protected override void Awake() {
            base.Awake();

            // Set to actor changed so that we can store what options are available so that the path fields are consistent with what's in scene
            _window.OnActorChanged += PopulateGrabPointField;
        }

        private void OnDestroy() {
            if (_window == null)
                return;

            _window.OnActorChanged -= PopulateGrabPointField;
        }

        protected override void OnSparkTypeLoaded(System.Type typeLoaded) {
            _loadedSparkType = typeLoaded;
            // Non-entity types and batch mode both hide the section, so neither condition can show
            // it alone.
            if (!typeof(ValdeDor.Common.Assets.Types.Sparks.Entities.Entity).IsAssignableFrom(typeLoaded) || _window.IsBatchMode) {
                Disable();
                return;
            }

            Enable();
        }

        protected override void OnBatchModeChanged(bool isBatchMode) {
            if (isBatchMode || (_loadedSparkType != null && !typeof(ValdeDor.Common.Assets.Types.Sparks.Entities.Entity).IsAssignableFrom(_loadedSparkType))) {
                Disable();
                return;
            }

            Enable();
        }

        /// <summary>
        /// A null actor empties both combo boxes, so no paths from a previous actor stay
        /// selectable.
        /// </summary>
        private void PopulateGrabPointField(GameObject obj) {
            if (obj == null) {
                ClearGrabPointFields();
                return;
            }
            
            // Get all available grab points paths
            var namesOfDesc = new System.Collections.Generic.List<string>();
            // Both fields share one option list, so primary and alternate paths always offer the
            // same choices.
            GatherDescendentNames(namesOfDesc, obj.transform);
            
            // Set those available options to the grab point results
            grabPointPrimaryPath.SetAvailableOptions(namesOfDesc);
            grabPointAlternatePath.SetAvailableOptions(namesOfDesc);

            // Have them rebuild their panels
            grabPointPrimaryPath.RebuildPanel(true);
            grabPointAlternatePath.RebuildPanel(true);
        }

        private void ClearGrabPointFields() {
            grabPointPrimaryPath.ClearItems();
            grabPointAlternatePath.ClearItems();
        }

        /// <summary>
        /// Rebuilding only on activation refreshes options that may have changed while the section
        /// was hidden.
        /// </summary>
        protected override void SetActive(bool isActive) {
            base.SetActive(isActive);

            if (!isActive)
                return;

            RefreshGrabPointFields();
        }

        /// When the section is active, refresh the data in the grab point paths
        /// For example, if the user makes the section active before loading a file in, we need to refresh the lists
        /// so they get the new information
        private void RefreshGrabPointFields() {
            if (grabPointPrimaryPath != null)
                grabPointPrimaryPath.RebuildPanel(true);
            if (grabPointAlternatePath != null)
                grabPointAlternatePath.RebuildPanel(true);
        }

        public void ResetGrabPoints() {
            if (useCustomGrabPoints != null) 
                useCustomGrabPoints.isOn = false;
            if (grabPointPrimaryPath != null) {
                grabPointPrimaryPath.Text = string.Empty;
                grabPointPrimaryPath.ClearItems();
            }
            if (grabPointAlternatePath != null) {
                grabPointAlternatePath.Text = string.Empty;
                grabPointAlternatePath.ClearItems();
            }
        }
        
        /// <summary>
        /// Paths use a forward slash separator on every platform, e.g. root "Model" with child
        /// "Hand" gives "Model/Hand".
        /// </summary>
        private void GatherDescendentNames(System.Collections.Generic.List<string> names, Transform obj, string pathSoFar = "") {
            pathSoFar = string.IsNullOrEmpty(pathSoFar) ? obj.name : pathSoFar + "/" + obj.name;
            names.Add(pathSoFar);
            foreach (Transform child in obj.transform) {
                GatherDescendentNames(names, child, pathSoFar);
            }
        }

        protected override SparkCreationUtility.Utilities.SparkBuildResult OnSparkBuild(SparkifyDialog window) {
            // With the toggle off no grab keys are written, even if the path fields still hold
            // text.
            if (!useCustomGrabPoints.isOn)
                return SparkCreationUtility.Utilities.SparkBuildResult.Successful;

            // The alternate path is resolved first because its result decides the key the primary
            // path is stored under.
            if (grabPointAlternatePath.FetchValidOption(out var grabPointAlt)) {
                window.SparkMetadata.KeyVals["GrabPointRight"] = grabPointAlt;
            }
            else if (!string.IsNullOrEmpty(grabPointAlternatePath.Text)) {
                Debug.LogWarning("Could not find autocomplete value " + grabPointAlternatePath.Text +
                                 ". Adding alt grab point literally which may not function properly");
                grabPointAlt = grabPointAlternatePath.Text;
                window.SparkMetadata.KeyVals["GrabPointRight"] = grabPointAlt;
            }

            if (grabPointPrimaryPath.FetchValidOption(out var grabPoint)) {
                // With an alternate present the primary becomes "GrabPointLeft", otherwise the
                // single "GrabPoint".
                var mainGrabPointKey = string.IsNullOrEmpty(grabPointAlt) ? "GrabPoint" : "GrabPointLeft";
                window.SparkMetadata.KeyVals[mainGrabPointKey] = grabPoint;
            }
            else if (!string.IsNullOrEmpty(grabPointPrimaryPath.Text)) {
                // A literal alternate also counts, so the primary then uses "GrabPointLeft".
                var mainGrabPointKey = string.IsNullOrEmpty(grabPointAlt) ? "GrabPoint" : "GrabPointLeft";
                Debug.LogWarning("Could not find autocomplete value " + grabPointPrimaryPath.Text +
                                 ". Adding " + mainGrabPointKey + " key literally which may not function properly");
                window.SparkMetadata.KeyVals[mainGrabPointKey] = grabPointPrimaryPath.Text;
            }
            
            return SparkCreationUtility.Utilities.SparkBuildResult.Successful;
        }

        protected override void OnSparkLoaded(ValdeDor.Common.Assets.Types.Sparks.Spark spark) {
            // Populate the grab point fields with the current options. Note that we have to do this EVEN IF
            // populateGrabPointFields() is also called on actor changed because those options
            // become stale after the loaded actor is replaced.
            PopulateGrabPointField(spark.Actor);

            OnLoadMetadata(spark.Metadata);
        }

        protected override void OnTemplateLoaded(SparkCreationUtility.Utilities.TemplateMetadata metadata) {
            // Do nothing
        }

        /// <summary>
        /// "GrabPoint" takes precedence; the left and right keys are read only when it is absent.
        /// </summary>
        private void OnLoadMetadata(ValdeDor.Common.Assets.Types.Sparks.SparkMetadata metadata) {
            bool useCustomGrabPoint = false;
            string toSet;
            // Look for grab point definitions
            if (metadata.KeyVals.TryGetValue("GrabPoint", out var grabPoint)) {
                useCustomGrabPoint = true;
                // "GLB Root" is swapped for the item name so stored paths match the root name
                // shown in the field options.
                toSet = grabPoint.Replace("GLB Root", metadata.Name);

                // For just "GrabPoint" entries, that goes on the Primary Path
                grabPointPrimaryPath.Text = toSet;
            }
            else {
                if (metadata.KeyVals.TryGetValue("GrabPointLeft", out var grabPointLeft)) {
                    useCustomGrabPoint = true;
                    toSet = grabPointLeft.Replace("GLB Root", metadata.Name);

                    // For GrabPointLeft on the Primary Path
                    grabPointPrimaryPath.Text = toSet;
                }

                if (metadata.KeyVals.TryGetValue("GrabPointRight", out var grabPointRight)) {
                    useCustomGrabPoint = true;
                    toSet = grabPointRight.Replace("GLB Root", metadata.Name);

                    // For just GrabPointRight then that goes on the Secondary path
                    grabPointAlternatePath.Text = toSet;
                }
            }

            // The toggle is set last so it reflects whether any grab key was found, and is cleared
            // when none was.
            useCustomGrabPoints.isOn = useCustomGrabPoint;
        }
    }
}
