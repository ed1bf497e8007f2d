/*
 * Draws a StepPlanGraphNodeAsset as a graph node with type and name labels, a color swatch and
 * buttons to add an input, remove an input or remove the node. On the first bind it caches the
 * prefab's label and swatch colors, so an outcome's tint can be undone on unbind or when bound to
 * a non-matching target. Outcome nodes take their outcome color, while other nodes keep the cached
 * colors. The buttons are visible only for multi-input, non-outcome nodes. Clicks call the
 * callbacks on the asset, which change the data; listeners are added in InnerBind and removed in
 * InnerUnbind.
 */
using ValdeDor.Common.Runtime.Steps;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Builder.UI.NodeGraph;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Panels.StepManager
{
    public sealed class StepPlanGraphNodeUI : Node
    {
        [SerializeField] private TMP_Text _typeLabel;
        [SerializeField] private TMP_Text _nameLabel;
        [SerializeField] private Image _colorSwatch;
        [SerializeField] private Button _addInputButton;
        [SerializeField] private Button _removeInputButton;
        [SerializeField] private Button _removeNodeButton;
        private StepPlanGraphNodeAsset _asset;
        private Color _originalTypeLabelColor;
        private Color _originalNameLabelColor;
        private Color _originalBackgroundColor;
        private bool _hasOriginalColors;

        protected override void InnerBind()
        {
            // Colors are captured on the first bind only, so later binds never cache an outcome
            // tint as the original.
            if (!_hasOriginalColors)
            {
                if (_typeLabel != null) _originalTypeLabelColor = _typeLabel.color;
                if (_nameLabel != null) _originalNameLabelColor = _nameLabel.color;
                if (_colorSwatch != null) _originalBackgroundColor = _colorSwatch.color;
                _hasOriginalColors = true;
            }
            _asset = Target as StepPlanGraphNodeAsset;
            // For a null or other target, colors are restored but button visibility and listeners
            // are left as they are.
            if (_asset == null)
            {
                RestoreColors();
                return;
            }

            var multiInput = !_asset.IsOutcome && _asset.NodeType == StepPlanGraphNodeType.MultiInputCompletion;
            var outcomeTextColor = StepManagerHelpers.GetOutcomeTextColor(_asset.Color);
            if (_typeLabel != null)
            {
                _typeLabel.text = multiInput ? "All Inputs" : _asset.TypeLabel;
                _typeLabel.color = _asset.IsOutcome ? outcomeTextColor : _originalTypeLabelColor;
            }
            if (_nameLabel != null)
            {
                // Multi-input nodes show a count instead of the label, e.g. 3 port ids gives
                // "Requires all 3 inputs".
                _nameLabel.text = multiInput ? $"Requires all {_asset.InputPortIds.Count} inputs" : _asset.Label;
                _nameLabel.color = _asset.IsOutcome ? outcomeTextColor : _originalNameLabelColor;
            }
            if (_colorSwatch != null)
            {
                // The swatch is always shown, with the outcome color for outcomes and the cached
                // color otherwise.
                _colorSwatch.gameObject.SetActive(true);
                _colorSwatch.color = _asset.IsOutcome ? _asset.Color : _originalBackgroundColor;
            }
            var editable = multiInput;
            if (_addInputButton != null)
            {
                _addInputButton.gameObject.SetActive(editable);
                // Each bind adds a listener, and the matching InnerUnbind removes it.
                _addInputButton.onClick.AddListener(AddInput);
            }
            if (_removeInputButton != null)
            {
                _removeInputButton.gameObject.SetActive(editable);
                // Enabled only above two inputs, matching the floor of 2 in RemoveInput.
                _removeInputButton.interactable = _asset.InputPortIds.Count > 2;
                _removeInputButton.onClick.AddListener(RemoveInput);
            }
            if (_removeNodeButton != null)
            {
                _removeNodeButton.gameObject.SetActive(editable);
                _removeNodeButton.onClick.AddListener(RemoveNode);
            }
        }

        protected override void InnerUnbind()
        {
            if (_addInputButton != null) _addInputButton.onClick.RemoveListener(AddInput);
            if (_removeInputButton != null) _removeInputButton.onClick.RemoveListener(RemoveInput);
            if (_removeNodeButton != null) _removeNodeButton.onClick.RemoveListener(RemoveNode);
            RestoreColors();
            _asset = null;
            // Base cleanup runs after this class has detached listeners and restored colors.
            base.InnerUnbind();
        }

        private void RestoreColors()
        {
            if (!_hasOriginalColors)
                return;

            if (_typeLabel != null) _typeLabel.color = _originalTypeLabelColor;
            if (_nameLabel != null) _nameLabel.color = _originalNameLabelColor;
            if (_colorSwatch != null) _colorSwatch.color = _originalBackgroundColor;
        }
        /// <summary>
        /// Asks the owner for one more input. The asset is not changed here and gets its new count
        /// only through the callback.
        /// </summary>
        private void AddInput() => _asset?.ChangeInputCount?.Invoke(_asset.InputPortIds.Count + 1);
        /// <summary>
        /// Never requests fewer than 2, e.g. 2 inputs gives Max(2, 1) = 2.
        /// </summary>
        private void RemoveInput() => _asset?.ChangeInputCount?.Invoke(Mathf.Max(2, _asset.InputPortIds.Count - 1));
        private void RemoveNode() => _asset?.RemoveNode?.Invoke();
    }
}
