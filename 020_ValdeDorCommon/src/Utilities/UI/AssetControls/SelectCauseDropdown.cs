using System;
using System.Linq;

using UnityEngine;

using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    using ElementDefinition = System.ValueTuple<System.Type, string>;

    /// <summary>
    /// Control for selecting the Cause of a <see cref="Command"/> that has only a single Cause.
    /// </summary>
    public class SelectCauseDropdown : SelectBehaviorDropdown
    {
        /// <summary>
        /// Gets the definition of the seelected Cause.
        /// </summary>
        public (Type type, string name) CauseDefinition => this.Definition;

        /// <summary>
        /// Gets the name of the selected Cause.
        /// </summary>
        public string CauseTypeName => this.TypeName;

        /// <inheritdoc />
        protected override void GenerateDropdownTextToDefinition()
        {
            this._dropdownTextToDefinition?.Clear();
            // ToDictionary throws if two definitions share a display name. Only the first selected
            // spark is asked for definitions.
            this._dropdownTextToDefinition = SelectedSparks[0]
                .GetCauseDefinitions(false, StateData.Instance.AdvancedModeEnabled)
                .ToDictionary(DisplayNameUtility.GetDisplayName,
                              t => t);
        }
    }
}
