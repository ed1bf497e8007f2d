namespace ValdeDor.Common.Utilities.UI.AssetControls
{
    using ValdeDor.Common.Architecture.Components;
    using ValdeDor.Common.Utilities.UI.ParamControls;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    /// <summary>
    /// Control mediating between a position core component and its UI element.
    /// </summary>
    [RequireComponent(typeof(Vector3TextControl))]
    public class PositionTextControl : ControlConverter<Position, Vector3>
    {
        /// <inheritdoc />
        protected override Position ConvertValue(Vector3 value)
        {
            // Plain field mapping both ways; the Vector3 text control does the parsing and
            // display.
            return new Position(value);
        }

        /// <inheritdoc />
        protected override Vector3 ConvertValue(Position value)
        {
            return value.value;
        }
    }
}
