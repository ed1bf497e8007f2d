/*
 * Keeps an autocomplete combo box's popup sized to its widest option and held inside the visible
 * canvas, but only while the control sits under an enabled BehaviorDropdownContext. The combo box
 * drives layout through its PopupLayout event, which measures the option width once and caches it
 * until PopupLayoutInvalidated or OnDisable clears the flag. Between those events, a
 * willRenderCanvases hook re-applies the cached width on every render while the panel is active.
 * Opening the popup arms a one-shot scroll to the selected option. That scroll runs on the first
 * render after the combo box stops rebuilding, and any change to the selection text cancels it.
 */
using System;
using ValdeDor.Common.Utilities.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Utilities.UI
{
    /// <summary>
    /// Aligns the popup and list surface with the retained text input.
    /// </summary>
    public sealed class BehaviorAutoCompleteLayout : MonoBehaviour
    {
        [SerializeField] private AutoCompleteComboBox _comboBox;
        [SerializeField] private TMP_Text _itemText;
        [SerializeField] private RectTransform _popup;
        [SerializeField] private RectTransform _field;
        [SerializeField] private RectTransform _content;
        [SerializeField] private AssetControls.SparkAutoComplete _spark;
        [SerializeField] private UnityEngine.UI.ScrollRect _scrollRect;
        private float _padding;
        private float _preferredWidth;
        private bool _hasMeasuredWidth;
        private bool _nodeScoped;
        private bool _scrollPending;

        private void Awake()
        {
            var rect = _itemText.rectTransform;
            // Padding is the label's left inset minus its right offset, floored at zero, plus the
            // combo box's popup padding. For example, offsetMin.x 8 and offsetMax.x -4 give 12
            // plus PopupContentPadding.
            _padding = Mathf.Max(0f, rect.offsetMin.x - rect.offsetMax.x) + _comboBox.PopupContentPadding;
        }

        private void OnEnable()
        {
            _comboBox.PopupLayout += LayoutPopup;
            _comboBox.PopupLayoutInvalidated += InvalidateWidth;
            _comboBox.PopupVisibilityChanged += OnPopupVisibilityChanged;
            _comboBox.OnSelectionTextChanged.AddListener(CancelPendingScroll);
            Canvas.willRenderCanvases += LayoutVisiblePopup;
        }

        private void OnDisable()
        {
            _comboBox.PopupLayout -= LayoutPopup;
            _comboBox.PopupLayoutInvalidated -= InvalidateWidth;
            // Clearing the measured flag here means the width is measured again from the current
            // options after the component is re-enabled.
            InvalidateWidth();
            _comboBox.PopupVisibilityChanged -= OnPopupVisibilityChanged;
            _comboBox.OnSelectionTextChanged.RemoveListener(CancelPendingScroll);
            _scrollPending = false;
            Canvas.willRenderCanvases -= LayoutVisiblePopup;
        }

        private void LayoutVisiblePopup()
        {
            if (!_comboBox.IsPanelActive)
                return;

            if (!_nodeScoped)
                return;

            var oldWidth = _popup.rect.width;
            // The pending scroll waits until the combo box has finished rebuilding. On that pass
            // the full LayoutPopup runs, which can re-measure. On every other pass only the cached
            // width is re-applied.
            var scrollAfterRebuild = _scrollPending && !_comboBox.IsRebuilding;
            if (scrollAfterRebuild)
                LayoutPopup(_field, _popup);
            else
                BehaviorDropdownContext.Layout(_field, _popup, _preferredWidth);
            // The flyout grows outside the retained shell; expand the
            // clipped content by the same width while the item is visible.
            _content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                _content.rect.width + _popup.rect.width - oldWidth);
            // The flag is cleared before the lookup, so the scroll is tried once per opening even
            // when no rect is found for the selected name.
            if (scrollAfterRebuild)
            {
                _scrollPending = false;
                if (_spark && _comboBox.TryGetOptionRect(_spark.SelectedDisplayName, out var selected))
                    BehaviorDropdownContext.ScrollToSelection(_scrollRect, selected);
            }
        }

        private void OnPopupVisibilityChanged(bool visible)
        {
            // Scope is resolved only when the popup opens; a close keeps the last value.
            if (visible)
                _nodeScoped = BehaviorDropdownContext.Contains(this);
            // A close always disarms the scroll; an open arms it only for a control inside a
            // context.
            _scrollPending = visible && _nodeScoped;
        }

        private void CancelPendingScroll(string text)
        {
            _scrollPending = false;
        }

        private void InvalidateWidth()
        {
            _hasMeasuredWidth = false;
        }

        private void LayoutPopup(RectTransform field, RectTransform popup)
        {
            // Storing the result here also lets LayoutVisiblePopup skip a control that has left
            // its context.
            _nodeScoped = BehaviorDropdownContext.Contains(this);
            if (!_nodeScoped)
                return;

            if (!_hasMeasuredWidth)
            {
                // Measurement runs once per invalidation. Later layouts reuse _preferredWidth.
                _preferredWidth = BehaviorDropdownContext.Measure(_itemText, _comboBox.AvailableOptions,
                    _padding);
                _hasMeasuredWidth = true;
            }
            BehaviorDropdownContext.Layout(field, popup, _preferredWidth);
        }
    }
}
