using System;
using System.Collections.Generic;
using System.Linq;

using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;

using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    using ElementDefinition = System.ValueTuple<System.Type, string>;

    /// <summary>
    /// A dropdown control for selecting Modifier effects.
    /// </summary>
    [RequireComponent(typeof(TextDropdown))]
    public class SelectModifierDropdown : UnityEngine.EventSystems.UIBehaviour
    {
        /// <summary>
        /// The attached dropdown.
        /// </summary>
        private TextDropdown dropdown;

        /// <summary>
        /// The modifiers spark for this control.
        /// </summary>
        private Modifiers modSpark;

        /// <summary>
        /// Maps the dropdown texts to the modifier definitions.
        /// </summary>
        private Dictionary<string, (Type type, string name)> _dropdownTextToDefinition;

        /// <summary>
        /// Gets the definition of the selected modifier.
        /// </summary>
        /// <value>The modifier definition.</value>
        public (Type type, string name) ModifierDefinition
        {
            get
            {
                // ModifierDefinition is read before modSpark is refreshed, so it resolves against
                // the previous spark's map.
                if (this.modSpark == null || this.ModifierTypeName == null)
                {
                    return (null, null);
                }

                if (this._dropdownTextToDefinition == null)
                {
                    this.GenerateDropdownTextToDefinition();
                }

                if (this._dropdownTextToDefinition != null
                    && this._dropdownTextToDefinition.TryGetValue(this.ModifierTypeName,
                        out (Type type, string name) result))
                {
                    return result;
                }

                LogUtility.LogInfo($"Unable to find modifier {this.ModifierTypeName} in SelectModifierDropdown",
                    memberName: nameof(this.ModifierDefinition));
                return (null, null);
            }
        }

        /// <summary>
        /// Gets the type name of the selected modifier.
        /// </summary>
        /// <value>The type name.</value>
        public string ModifierTypeName
        {
            get
            {
                if (this.dropdown != null && this.dropdown.Value >= 0
                    && this.dropdown.Value < this.dropdown.TextValues.Count)
                {
                    return this.dropdown.TextValues[this.dropdown.Value];
                }

                return null;
            }
        }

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

            StateData.Instance.OnAdvancedModeChanged += this.OnAdvancedModeChanged;

            this.RefreshDropdown();
            // Polls every 0.5 seconds from now on, because there is no event for a Modifiers spark
            // appearing or being replaced.
            this.InvokeRepeating(nameof(this.UpdateDropdownTextValues), 0.0f, 0.5f);
        }

        /// <inheritdoc />
        protected override void OnDisable()
        {
            this.CancelInvoke(nameof(this.UpdateDropdownTextValues));
            StateData.Instance.OnAdvancedModeChanged -= this.OnAdvancedModeChanged;

            base.OnDisable();
        }

        /// <summary>
        /// Responds to advanced mode in settings changing.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="advancedModeEnabled">If set to <c>true</c> advanced mode enabled.</param>
        private void OnAdvancedModeChanged(object sender, bool advancedModeEnabled)
        {
            this.RefreshDropdown();
        }

        /// <summary>
        /// Updates the drop down texts if the modifier spark has changed.
        /// </summary>
        private void UpdateDropdownTextValues()
        {
            // Compares references, so only a different Modifiers instance, or its removal,
            // triggers a rebuild.
            if (this.modSpark == GetModifiersSpark())
            {
                return;
            }

            this.RefreshDropdown();
        }

        /// <summary>
        /// Refreshes the dropdown.
        /// </summary>
        private void RefreshDropdown()
        {
            (Type type, string name) selectedDefinition = this.ModifierDefinition;
            // The old selection was captured against the previous spark before this line; it is
            // restored only if an equal definition exists.
            this.modSpark = GetModifiersSpark();

            this.dropdown.TextValues.Clear();
            this._dropdownTextToDefinition?.Clear();
            // Stays disabled until entries exist, so an empty or missing spark leaves the dropdown
            // inert.
            this.dropdown.SetInteractable(false);

            if (this.modSpark == null)
            {
                return;
            }

            this.GenerateDropdownTextToDefinition();
            this.dropdown.TextValues.AddRange(this._dropdownTextToDefinition.Keys.OrderBy(x => x));

            string selectedDropdownIndex =
                this._dropdownTextToDefinition.FirstOrDefault(x => x.Value == selectedDefinition).Key;

            int index = selectedDropdownIndex == null ? -1 : this.dropdown.TextValues.IndexOf(selectedDropdownIndex);
            this.dropdown.SetValueWithoutNotify(Mathf.Max(0, index));
            this.dropdown.SetInteractable(this.dropdown.TextValues.Count > 0);
        }

        /// <summary>
        /// Gets the modifiers spark.
        /// </summary>
        /// <returns>The modifiers spark.</returns>
        private static Modifiers GetModifiersSpark()
        {
            // Only the first Modifiers spark in load order is used.
            foreach (Spark spark in StateManager.Instance.Assets.LoadedSparks)
            {
                if (spark is Modifiers mod)
                {
                    return mod;
                }
            }

            return null;
        }

        /// <summary>
        /// Generates the drop down text to definition.
        /// </summary>
        private void GenerateDropdownTextToDefinition()
        {
            this._dropdownTextToDefinition?.Clear();
            // Keeps only effect definitions whose type derives from Modifier; duplicate display
            // names make ToDictionary throw.
            this._dropdownTextToDefinition = this.modSpark.GetEffectDefinitions(false, StateData.Instance.AdvancedModeEnabled)
                .Where(t => typeof(Modifier).IsAssignableFrom(t.type))
                .ToDictionary(DisplayNameUtility.GetDisplayName,
                              t => t);
        }
    }
}
