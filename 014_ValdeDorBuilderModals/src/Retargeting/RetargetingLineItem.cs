/*
 * One row of the retargeting dialog that shows the original item's name and holds the autocomplete
 * box and an Identifier the dialog uses to match the row to its remapping entry.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities.UI.AssetControls;
using TMPro;
using UnityEngine;

namespace ValdeDor.Builder.Modals.Retargeting {
    public class RetargetingLineItem : MonoBehaviour {
        public string Identifier;
        public TMP_Text InitialItemLabel;
        public SparkAutoComplete SparkAutoCompleteBox;

        private Spark _initialSpark;

        public void Setup(Spark initialSpark, bool selectSpark) {
            // Set InitialItemLabel
            Identifier = initialSpark.GuidInstance.ToString();
            _initialSpark = initialSpark;
            InitialItemLabel.text = _initialSpark.NameInstance;
            SparkAutoCompleteBox.gameObject.SetActive(selectSpark);
        }


        /// <summary>
        /// Placeholder rows use the marker as Identifier, which CheckIfAllPlaceholdersAssigned
        /// looks up, and always show the autocomplete box.
        /// </summary>
        public void Setup(string name, Type type, string identifier) {
            Identifier = identifier;
            InitialItemLabel.text = name;
            SparkAutoCompleteBox.gameObject.SetActive(true);
        }
    }
}
