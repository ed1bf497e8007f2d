/*
 * Extends TMP_Dropdown so that, under an enabled BehaviorDropdownContext, the generated list is
 * moved beside the dropdown, widened to fit its longest option, kept inside the canvas and
 * scrolled to the checked item. CreateDropdownList measures once and hooks LayoutPopup onto
 * willRenderCanvases. CreateItem collects the items the base class builds. DestroyDropdownList and
 * OnDisable unhook that callback and drop all popup state.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI
{
    /// <summary>
    /// Dropdown that measures and clamps its generated popup to the rendered canvas.
    /// </summary>
    public sealed class BehaviorDropdown : TMP_Dropdown
    {
        private readonly List<DropdownItem> _items = new();

        private RectTransform _popup;
        private float _preferredWidth;
        private ScrollRect _scrollRect;
        private bool _scrollPending;

        protected override GameObject CreateDropdownList(GameObject source)
        {
            var popupObject = base.CreateDropdownList(source);
            // Outside a context, or without an item label to measure, the base popup is returned
            // unchanged.
            if (!BehaviorDropdownContext.Contains(this) || !itemText) return popupObject;

            _popup = (RectTransform)popupObject.transform;
            _items.Clear();
            _scrollRect = popupObject.GetComponent<ScrollRect>();
            _scrollPending = true;
            // worldPositionStays is false, so the popup keeps its local layout values under the
            // dropdown's parent.
            _popup.SetParent(source.transform.parent, false);

            // Padding is the template's width minus the label's width. For example, 200 and 160
            // add 40 to the widest option text.
            var padding = Mathf.Max(0f, template.rect.width - itemText.rectTransform.rect.width);
            _preferredWidth = BehaviorDropdownContext.Measure(itemText,
                options.Select(option => option.text), padding);
            LayoutPopup();
            Canvas.willRenderCanvases += LayoutPopup;
            return popupObject;
        }

        protected override DropdownItem CreateItem(DropdownItem source)
        {
            var item = base.CreateItem(source);
            if (_popup)
            {
                _items.Add(item);
                if (item.text)
                    item.text.enableAutoSizing = false;
            }
            return item;
        }

        protected override void DestroyDropdownList(GameObject popup)
        {
            Canvas.willRenderCanvases -= LayoutPopup;
            _popup = null;
            _scrollPending = false;
            _scrollRect = null;
            _items.Clear();
            base.DestroyDropdownList(popup);
        }

        protected override void OnDisable()
        {
            Canvas.willRenderCanvases -= LayoutPopup;
            _popup = null;
            _scrollPending = false;
            _scrollRect = null;
            _items.Clear();
            base.OnDisable();
        }

        private void LayoutPopup()
        {
            if (_popup)
            {
                BehaviorDropdownContext.Layout((RectTransform)transform, _popup, _preferredWidth);
                // The call made inside CreateDropdownList finds _items empty, so the scroll
                // happens on a later render once the base class has created the toggles.
                if (_scrollPending && _items.Count > 0)
                {
                    _scrollPending = false;
                    var selected = _items.Find(item => item && item.toggle && item.toggle.isOn);
                    if (selected)
                        BehaviorDropdownContext.ScrollToSelection(_scrollRect, selected.rectTransform);
                }
            }
        }
    }
}
