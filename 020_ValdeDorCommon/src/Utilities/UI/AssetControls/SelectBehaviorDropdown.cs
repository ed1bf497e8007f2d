using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;

using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    /// <summary>
    /// Control for selecting the Behavior of a <see cref="Command"/>
    /// that has only a single Behavior.
    /// </summary>
    [RequireComponent(typeof(TextDropdown))]
    public class SelectBehaviorDropdown : UIBehaviour
    {
        /// <summary>
        /// The dropdown we're populating and wrapping.
        /// </summary>
        protected TextDropdown dropdown;

        /// <summary>
        /// Maps the dropdown texts to the Behavior definitions.
        /// </summary>
        protected Dictionary<string, (Type type, string name)> _dropdownTextToDefinition;

        /// <summary>
        /// Gets the definition of the selected Behavior.
        /// </summary>
        /// <value>The definition.</value>
        public (Type type, string name) Definition
        {
            get
            {
                // No selection, or a Modifiers spark selected first, means no behaviour can be
                // chosen.
                if (SelectedSparks.Count == 0 || SelectedSparks[0] is Modifiers || this.TypeName == null)
                {
                    return (null, null);
                }

                // Generated lazily because RefreshDropdown reads Definition before it builds the
                // map.
                if (this._dropdownTextToDefinition == null)
                {
                    this.GenerateDropdownTextToDefinition();
                }

                if (this._dropdownTextToDefinition != null
                    && this._dropdownTextToDefinition.TryGetValue(this.TypeName, out (Type type, string name) result))
                {
                    return result;
                }

                LogUtility.LogInfo($"Unable to find {this.TypeName} in {this.GetType().Name}",
                    memberName: nameof(this.Definition));
                return (null, null);
            }
        }

        /// <summary>
        /// Gets the name of the selected Behavior.
        /// </summary>
        /// <value>The name of the type.</value>
        public string TypeName
        {
            get
            {
                // Bounds check covers an empty list and an out-of-range value, both giving null.
                if (this.dropdown != null && this.dropdown.Value >= 0
                    && this.dropdown.Value < this.dropdown.TextValues.Count)
                {
                    return this.dropdown.TextValues[this.dropdown.Value];
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the selected Sparks list.
        /// </summary>
        /// <value>The selected Sparks list.</value>
        protected static ObservableCollection<Spark> SelectedSparks => AssetCache.Instance.SelectedSparks;

        /// <inheritdoc />
        protected override void Awake()
        {
            base.Awake();

            this.dropdown = this.GetComponent<TextDropdown>();
        }

        /// <inheritdoc />
        protected override void OnEnable()
        {
            base.OnEnable();

            SelectedSparks.CollectionChanged += this.UpdateDropdownTextValues;
            StateData.Instance.OnAdvancedModeChanged += this.OnAdvancedModeChanged;

            // Keeps the user's choice when re-enabled; a change of selection instead resets it in
            // UpdateDropdownTextValues.
            this.RefreshDropdown(preserveSelection: true);
        }

        /// <inheritdoc />
        protected override void OnDisable()
        {
            SelectedSparks.CollectionChanged -= this.UpdateDropdownTextValues;
            StateData.Instance.OnAdvancedModeChanged -= this.OnAdvancedModeChanged;

            base.OnDisable();
        }

        /// <summary>
        /// Called when advanced mode changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="advancedModeEnabled">If set to <c>true</c> advanced mode enabled.</param>
        private void OnAdvancedModeChanged(object sender, bool advancedModeEnabled)
        {
            this.RefreshDropdown(preserveSelection: true);
        }

        /// <summary>
        /// Updates the drop down texts when Sparks collection changes.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        private void UpdateDropdownTextValues(object sender, EventArgs e)
        {
            // A new selection means a different spark with other definitions, so the old choice is
            // dropped.
            this.RefreshDropdown(preserveSelection: false);
        }

        /// <summary>
        /// Refreshes the dropdown.
        /// </summary>
        /// <param name="preserveSelection">If set to <c>true</c> preserve selection.</param>
        private void RefreshDropdown(bool preserveSelection)
        {
            (Type type, string name) selectedDefinition = preserveSelection ? this.Definition : (null, null);

            // Keys are the display texts, so clearing both together stops stale texts from
            // resolving.
            this.dropdown.TextValues.Clear();
            this._dropdownTextToDefinition?.Clear();

            if (SelectedSparks.Count == 0 || SelectedSparks[0] is Modifiers)
            {
                this.dropdown.SetInteractable(false);
                return;
            }

            this.GenerateDropdownTextToDefinition();
            // Entries are sorted by display text, so a dropdown index is only meaningful against
            // this sorted list.
            this.dropdown.TextValues.AddRange(this._dropdownTextToDefinition.Keys.OrderBy(x => x));

            // Reverse lookup by definition, because the display text can change with advanced mode
            // while the definition does not; with no match, Key is null.
            string selectedDropdownIndex = this._dropdownTextToDefinition
                .FirstOrDefault(x => x.Value == selectedDefinition).Key;

            int index = selectedDropdownIndex == null ? -1 : this.dropdown.TextValues.IndexOf(selectedDropdownIndex);
            // With no match, the first entry is selected.
            this.dropdown.SetValueWithoutNotify(Mathf.Max(0, index));
            this.dropdown.SetInteractable(this.dropdown.TextValues.Count > 0);
        }

        /// <summary>
        /// Generates the drop down text to definition.
        /// </summary>
        protected virtual void GenerateDropdownTextToDefinition()
        {
        }
    }
}
