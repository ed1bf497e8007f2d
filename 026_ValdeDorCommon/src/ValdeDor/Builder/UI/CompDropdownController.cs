/*
 * Builds a dropdown from an option template: each option is a cloned toggle whose label holds its
 * text, kept in list order, with one selected index shown on the main label. Clicking an option
 * selects it, notifies OnOptionChanged and closes the list. Options can also be added, renamed,
 * removed, swapped or cleared, either by index or by text. Text lookups match the first option
 * whose label equals the given string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.UI
{
    public class CompDropdownController : MonoBehaviour
    {
        // Variables
        [SerializeField] private Image _background;
        [SerializeField] private TMP_Text _label;
        [SerializeField] private GameObject _dropdownList;
        [SerializeField] private GameObject _optionTemplate;

        private List<GameObject> _options = new List<GameObject>();
        /// <summary>
        /// -1 means nothing is selected; SelectOption ignores a request for the index already held,
        /// so code that must reapply the current index sets this to -1 first.
        /// </summary>
        private int _selectedOption = -1;

        // Events
        public Action<int> OnOptionChanged;

        //// Properties
        // Getters
        public List<string> Options
        {
            // Builds a new list from the labels on every read, so editing the returned list does
            // not change the dropdown.
            get
            {
                List<string> options = new List<string>();

                foreach (GameObject option in _options)
                {
                    options.Add(option.GetComponentInChildren<TMP_Text>(true).text);
                }

                return options;
            }
        }

        private TMP_Text OptionTemplateText => _optionTemplate.GetComponentInChildren<TMP_Text>(true);
        /// <summary>
        /// Returns the main label and the template's text, not the clones; RefreshFontSettings
        /// copies the template's size settings onto the existing options.
        /// </summary>
        public TMP_Text[] FontTextComponents => new TMP_Text[] { _label, OptionTemplateText };

        // Methods
        public void SetBackgroundColor(Color color) => _background.color = color;

        public void AddOption(string option)
        {
            GameObject newOption = Instantiate(_optionTemplate, _optionTemplate.transform.parent);
            newOption.SetActive(true);

            Toggle toggle = newOption.GetComponent<Toggle>();
            toggle.isOn = false;

            // Listener
            toggle.onValueChanged.AddListener((bool value) => 
            {
                // Ignores the event raised when a toggle is turned off.
                if (!value) return;

                // Looks the index up at click time so it stays correct after earlier options are
                // removed; this path notifies OnOptionChanged.
                SelectOption(_options.IndexOf(newOption), false);
                ShowDropdown(false);
            });


            TMP_Text text = newOption.GetComponentInChildren<TMP_Text>(true);
            text.text = option;

            _options.Add(newOption);

            // The first option added is selected automatically, which also notifies
            // OnOptionChanged.
            if (_options.Count == 1)
            {
                SelectOption(0);
            }
        }

        public void UpdateOption(string oldOption, string newOption)
        {
            int index = -1;

            var foundOption = _options.FirstOrDefault(o => o.GetComponentInChildren<TMP_Text>(true)
                .text.Equals(oldOption));

            if (foundOption == null)
            {
                // When the old text is not found, newOption is appended instead and ends up at the
                // last index.
                AddOption(newOption);

            }

            // With no match the appended option is the last one, and the rename below writes the
            // same text again.
            index = foundOption == null ? _options.Count - 1 : _options.IndexOf(foundOption);



            if (index == -1) return;

            _options[index].GetComponentInChildren<TMP_Text>(true).text = newOption;


            // Keeps the main label in step when the renamed option is the selected one.
            if (index == _selectedOption)
            {
                _label.text = GetOptionText(_selectedOption);
            }
        }

        public void UpdateOption(int index, string option)
        {
            if (index < 0 || index >= _options.Count) return;
            // Unlike the text-based overload, this one does not refresh the main label.
            _options[index].GetComponentInChildren<TMP_Text>(true).text = option;
        }

        public void ShowDropdown(bool isVisible)
        {
            _dropdownList.SetActive(isVisible);
        }

        public bool IsDropdownListVisible() => _dropdownList.gameObject.activeInHierarchy;

        public void SelectOption(int index, bool invokeWithoutNotify = false)
        {
            // Reselecting the current index does nothing and sends no event.
            if (index == _selectedOption) return;

            // The old toggle is turned off and the new one on without notification, so their
            // listeners do not call back into SelectOption.
            UpdateToggle(_selectedOption, false);
            _selectedOption = index;
            UpdateToggle(_selectedOption, true);

            _label.text = GetOptionText(_selectedOption);

            if (!invokeWithoutNotify)
            {
                OnOptionChanged?.Invoke(index);
            }
        }

        private void UpdateToggle(int index, bool isOn)
        {
            if (index < 0 || index >= _options.Count) return;

            Toggle toggle = _options[index].GetComponentInChildren<Toggle>(true);
            toggle.SetIsOnWithoutNotify(isOn);
        }

        private string GetOptionText(int index)
        {
            if (index < 0 || index >= _options.Count) return null;

            return _options[index].GetComponentInChildren<TMP_Text>(true).text;
        }

        public void RemoveOption(int index)
        {
            if (index < 0 || index >= _options.Count) return;
            DestroyOption(index);
            _options.RemoveAt(index);

            // Runs before the selection adjustment: when the last option goes, the selection is
            // already -1, so neither branch below applies.
            ValidateDropdown();

            // Runs after the removal: an option removed before the selection shifts it down; if
            // the removed option was selected, the first option is selected instead.
            if (index < _selectedOption)
            {
                // With options A, B, C and C selected at index 2, removing A leaves C selected at
                // index 1.
                _selectedOption--;
            }
            else if (index == _selectedOption)
            {
                _selectedOption = -1;
                // Cleared first because SelectOption skips an unchanged index; this selects the
                // new first option and notifies OnOptionChanged.
                SelectOption(0);
            }
        }

        public void RemoveOption(string value)
        {
            var foundOption = _options.FirstOrDefault(o =>
                o.GetComponentInChildren<TMP_Text>(true).text.Equals(value));

            if (foundOption == null) return;

            RemoveOption(_options.IndexOf(foundOption));
        }

        private void ValidateDropdown()
        {
            // Update label if no options
            if (_options.Count == 0)
            {
                _label.text = "EMPTY";
                _selectedOption = -1;
            }
        }

        private void DestroyOption(int index)
        {
            var option = _options[index];
            // Listeners are removed first because Destroy only takes effect at the end of the
            // frame.
            option.GetComponentInChildren<Toggle>(true).onValueChanged.RemoveAllListeners();
            Destroy(option);
        }

        public void ClearOptions()
        {
            for (int i = 0; i < _options.Count; i++)
            {
                // Destroy defers the actual removal, so the indices stay valid through this loop
                // until the list is cleared.
                DestroyOption(i);
            }
                

            _options.Clear();
            ValidateDropdown();
        }

        public void SwapOptions(int index1, int index2)
        {
            TMP_Text text1 = _options[index1].GetComponentInChildren<TMP_Text>(true);
            TMP_Text text2 = _options[index2].GetComponentInChildren<TMP_Text>(true);

            (text2.text, text1.text) = (text1.text, text2.text);

            // Only the labels swap and the selected index stays put, so the selected position is
            // selected again to refresh the main label, which notifies OnOptionChanged.
            if (index1 == _selectedOption)
            {
                _selectedOption = -1;
                SelectOption(index1);
            }

            if (index2 == _selectedOption)
            {
                _selectedOption = -1;
                SelectOption(index2);
            }
        }

        public void RefreshFontSettings()
        {
            TMP_Text template = OptionTemplateText;

            foreach (GameObject option in _options)
            {
                TMP_Text text = option.GetComponentInChildren<TMP_Text>(true);
                // Only the size settings are copied; font and color are left as they are.
                text.fontSize = template.fontSize;
                text.enableAutoSizing = template.enableAutoSizing;
                text.fontSizeMin = template.fontSizeMin;
                text.fontSizeMax = template.fontSizeMax;
            }
        }
    }
}
