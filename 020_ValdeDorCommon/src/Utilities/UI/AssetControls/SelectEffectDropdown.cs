using System;
using System.Linq;

using UnityEngine;

using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Utilities.UI.UGUIWrappers;

namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    using ElementDefinition = System.ValueTuple<System.Type, string>;

    /// <summary>
    /// Control for selecting the Effect of a <see cref="Command"/>
    /// that has only a single Effect.
    /// </summary>
    [RequireComponent(typeof(TextDropdown))]
    public class SelectEffectDropdown : SelectBehaviorDropdown
    {
        /// <summary>
        /// Gets the definition of the selected Effect.
        /// </summary>
        public (Type type, string name) EffectDefinition => this.Definition;

        /// <summary>
        /// Gets the name of the selected Effect.
        /// </summary>
        public string EffectTypeName => this.TypeName;

        /// <inheritdoc />
        protected override void GenerateDropdownTextToDefinition()
        {
            this._dropdownTextToDefinition?.Clear();
            // Same as the cause dropdown but for effects; duplicate display names make
            // ToDictionary throw.
            this._dropdownTextToDefinition = SelectedSparks[0]
                .GetEffectDefinitions(false, StateData.Instance.AdvancedModeEnabled)
                .ToDictionary(DisplayNameUtility.GetDisplayName,
                              t => t);
        }
    }
}
