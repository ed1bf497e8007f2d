/*
 * Extends TMP_Dropdown into an action menu whose options may be DropdownMenuOptionData carrying
 * divider and disabled flags. Every in-range value change schedules ResetRoutine, which a frame
 * later clears the selection to -1 without notifying. As a result no choice stays shown, and
 * picking the same entry again still raises onValueChanged. CustomizeItems styles the open popup
 * by matching its active rows to options by label text. DisableItem and EnableItem flip an
 * option's flag and restyle its row through RefreshDropdownItem.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.UI
{
    public class DropdownMenu : TMP_Dropdown
    {
        Color _disabledItemColor;
        protected override void Awake()
        {
            base.Awake();
            onValueChanged.AddListener(OnDropdownValueChanged);
        }

        private void OnDropdownValueChanged(int value)
        {
            // Out-of-range values, including -1 for "nothing selected", are ignored.
            if (value < 0 || value >= options.Count)
                return;

            if (options[value] is DropdownMenuOptionData optionData && optionData.isDisabled)
            {
                // Reset the dropdown to show the default text
                StartCoroutine(ResetRoutine());
                return;
            }
            StartCoroutine(ResetRoutine());
        }

        protected override void OnDestroy()
        {
            onValueChanged.RemoveListener(OnDropdownValueChanged);
            base.OnDestroy();
        }
        
        internal void CustomizeItems(Sprite dividerSprite, Color dividerColor, Color disabledColor)
        {
            // The popup list exists as a child with its own Canvas only while the dropdown is
            // open, so calling this while closed logs a warning and changes nothing.
            var popup = transform.GetComponentInChildren<Canvas>();
            if (popup == null)
            {
                Debug.LogWarning($"Can't find dropdown menu's popup canvas in '{transform.name}'");
                return;
            }

            // Kept for RefreshDropdownItem; until this method has run once it holds
            // default(Color), which is transparent black.
            _disabledItemColor = disabledColor;
            var itemContainer = popup.transform.Find("Viewport/Content");
            // Only active rows are taken, which leaves out the inactive item template.
            var enabledItems = GetEnabledChildren(itemContainer);

            foreach (var item in enabledItems)
            {
                if (item.TryGetComponent<DropdownItem>(out var dropdownItem))
                {
                    // Rows are matched by label text and the first option with that text wins, so
                    // duplicate labels all get the first option's styling. Plain OptionData
                    // entries cast to null and their rows stay untouched.
                    var itemData = options.Find(x => x.text == dropdownItem.text.text) as DropdownMenuOptionData;
                    if (itemData != null)
                    {
                        if (itemData.isDivider)
                        {
                            // A divider row hides its "DIVIDER" label, cannot be picked, and gets
                            // a child image in its place.
                            dropdownItem.text.enabled = false;
                            dropdownItem.toggle.interactable = false;

                            var divider = new GameObject("Item Divider");
                            divider.transform.SetParent(dropdownItem.transform, false);

                            var dividerImage = divider.AddComponent<Image>();
                            dividerImage.sprite = dividerSprite;
                            dividerImage.color = dividerColor;

                            var rect = dividerImage.rectTransform;
                            // Anchors spanning 0 to 1 with zero offsets make the divider image
                            // fill the row exactly.
                            rect.anchorMin = new Vector2(0f, 0f);
                            rect.anchorMax = new Vector2(1f, 1f);
                            rect.offsetMin = Vector2.zero;
                            rect.offsetMax = Vector2.zero;
                            
                            if (dropdownItem.TryGetComponent<DropdownItemHighlighter>(out var highlighter))
                            {
                                // Removing the highlighter stops the divider row from changing
                                // color on hover.
                                Destroy(highlighter);
                            }
                        }

                        // Checked independently of isDivider, so a divider flagged as disabled
                        // gets both treatments.
                        if (itemData.isDisabled)
                        {
                            dropdownItem.text.color = disabledColor;
                            dropdownItem.toggle.interactable = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every divider carries the same label "DIVIDER", which CustomizeItems hides.
        /// </summary>
        internal void AddDivider() => options.Add(new DropdownMenuOptionData("DIVIDER", true));
        internal void AddItem(string text, bool isDisabled = false) => options.Add(new DropdownMenuOptionData(text, false, isDisabled));
        
        /// <summary>
        /// activeSelf reads each child's own flag, not whether its parents are active.
        /// </summary>
        private List<GameObject> GetEnabledChildren(Transform parent)
        {
            var enabledChildren = new List<GameObject>();

            foreach (Transform child in parent)
            {
                if (child.gameObject.activeSelf)
                {
                    enabledChildren.Add(child.gameObject);
                }
            }

            return enabledChildren;
        }

        /// <summary>
        /// An invalid index logs a warning, and a plain OptionData entry is skipped silently. The
        /// flag is stored either way, but the row is only restyled while the popup is open;
        /// otherwise CustomizeItems applies it the next time it runs.
        /// </summary>
        public void DisableItem(int index)
        {
            if (index < 0 || index >= options.Count)
            {
                Debug.LogWarning($"Invalid index: {index}. Cannot disable item.");
                return;
            }

            if (options[index] is DropdownMenuOptionData optionData)
            {
                optionData.isDisabled = true;
                RefreshDropdownItem(index);
            }
        }

        public void EnableItem(int index)
        {
            if (index < 0 || index >= options.Count)
            {
                Debug.LogWarning($"Invalid index: {index}. Cannot enable item.");
                return;
            }

            if (options[index] is DropdownMenuOptionData optionData)
            {
                optionData.isDisabled = false;
                RefreshDropdownItem(index);
            }
        }

        private void RefreshDropdownItem(int index)
        {
            var popup = transform.GetComponentInChildren<Canvas>();
            if (popup == null)
                return;

            var itemContainer = popup.transform.Find("Viewport/Content");
            // Only active children are counted, which skips the inactive item template, so this
            // index lines up with the options index.
            var enabledItems = GetEnabledChildren(itemContainer);
            if (index < 0 || index >= enabledItems.Count)
                return;

            if (enabledItems[index].TryGetComponent<DropdownItem>(out var dropdownItem))
            {
                if (options[index] is not DropdownMenuOptionData optionData)
                    return;

                if (optionData.isDisabled)
                {
                    dropdownItem.text.color = _disabledItemColor;
                    dropdownItem.toggle.interactable = false;
                }
                else
                {
                    // Re-enabled rows take the caption's text color as their normal color.
                    dropdownItem.text.color = captionText.color;
                    dropdownItem.toggle.interactable = true;
                }
            }
        }
        
        /// <summary>
        /// Clearing waits one frame, so it runs after the current selection and its onValueChanged
        /// callbacks have finished. Setting -1 and then calling RefreshShownValue leaves no option
        /// shown in the caption.
        /// </summary>
        IEnumerator ResetRoutine()
        {
            yield return null;
            SetValueWithoutNotify(-1);
            RefreshShownValue();
        }
    }

    /// <summary>
    /// The menu reads these flags with pattern matching, so options of the base type count as
    /// neither divider nor disabled.
    /// </summary>
    class DropdownMenuOptionData : TMP_Dropdown.OptionData
    {
        public bool isDivider;
        public bool isDisabled;
        public DropdownMenuOptionData(string text, bool isDivider = false, bool isDisabled = false) : base(text)
        {
            this.isDivider = isDivider;
            this.isDisabled = isDisabled;
        }
    }
}
