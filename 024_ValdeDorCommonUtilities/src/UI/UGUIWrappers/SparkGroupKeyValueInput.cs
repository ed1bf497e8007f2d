/*
 * Combines a text key input with a growing list of dropdowns as values. Changes to either side are
 * reported as PropertyChanged named KeyInput or ValueInputs. The add button clones the dropdown
 * template under the template's parent and activates the clone. The remove button destroys the
 * last clone. Edit-session events and layout come only from the key input and are passed on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ValdeDor.Common.Utilities.UI.Layout;
using Sirenix.OdinInspector;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.UGUIWrappers
{
    public class SparkGroupKeyValueInput : MonoBehaviour, INotifyPropertyChanged, INotifyEditSession, ILayout, IRectTransform
    {
        public TextInput KeyInput;
        /// <summary>
        /// Kept in creation order; removal always takes the last entry.
        /// </summary>
        public List<TMP_Dropdown> ValueInputs;
        
        [SerializeField] private Button _addButton;
        [SerializeField] private Button _removebutton;
        [SerializeField] private GameObject _dropdownTemplate;
        
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler EditSessionBeginning;
        public event EventHandler EditSessionEnded;
        public RectTransform RT => transform as RectTransform;
        
        private void Awake()
        {
            KeyInput.PropertyChanged += OnKeyPropertyChangedEventHandler;
            KeyInput.EditSessionBeginning += OnEditSessionBeginning;
            KeyInput.EditSessionEnded += OnEditSessionEnded;

            _addButton.onClick.AddListener(AddDropdownEntry);
            _removebutton.onClick.AddListener(RemoveDropdownEntry);
        }
        
        private void AddDropdownEntry()
        {
            AddDropdown();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValueInputs)));
        }

        /// <summary>
        /// Adds one dropdown without raising PropertyChanged; only the add button path through
        /// AddDropdownEntry notifies.
        /// </summary>
        public void AddDropdown()
        {
            var newDropdown = Instantiate(_dropdownTemplate, _dropdownTemplate.transform.parent);
            newDropdown.SetActive(true);
            // The dropdown may sit anywhere inside the clone, so it is searched for in children.
            var dropdownInstance = newDropdown.GetComponentInChildren<TMP_Dropdown>();
            // Captured for the listener below; since removal only takes the last entry, the
            // indices of remaining dropdowns stay valid.
            var dropdownIndex = ValueInputs.Count;
            ValueInputs.Add(dropdownInstance);

            dropdownInstance.onValueChanged.AddListener(value =>
            {
                HandleDropdownValueChanged(value, dropdownIndex);
            });
        }

        private void HandleDropdownValueChanged(int value, int dropDownIndex)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValueInputs)));
        }
        
        private void RemoveDropdownEntry()
        {
            // With no dropdowns the remove button does nothing.
            if (ValueInputs.Count == 0)
            {
                return;
            }

            var lastObject = ValueInputs.Count - 1;
            // Destroys the whole clone, not just the dropdown component's object.
            Destroy(GetCloneRoot(ValueInputs[lastObject]));
            ValueInputs.RemoveAt(lastObject);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValueInputs)));
        }

        private GameObject GetCloneRoot(TMP_Dropdown dropdown)
        {
            var templateParent = _dropdownTemplate.transform.parent;
            var root = dropdown.transform;
            // Walks up to the ancestor that is a direct child of the template's parent; e.g. for
            // Clone/Frame/Dropdown it returns Clone. If that parent is never reached, the
            // dropdown's own object is used.
            while (root.parent != null && root.parent != templateParent)
            {
                root = root.parent;
            }
            return root.parent == templateParent ? root.gameObject : dropdown.gameObject;
        }

        private void OnEditSessionBeginning(object sender, EventArgs e)
        {
            EditSessionBeginning?.Invoke(sender, e);
        }

        private void OnEditSessionEnded(object sender, EventArgs e)
        {
            EditSessionEnded?.Invoke(sender, e);
        }

        private void OnKeyPropertyChangedEventHandler(object sender, PropertyChangedEventArgs args)
        {
            var propertiesArgs = new PropertyChangedEventArgs(nameof(KeyInput));
            // The key input stays the sender; only the property name is replaced with KeyInput.
            PropertyChanged?.Invoke(sender, propertiesArgs);
        }

        private void OnValuePropertyChangedEventHandler(object sender, PropertyChangedEventArgs args)
        {
            var propertiesArgs = new PropertyChangedEventArgs(nameof(ValueInputs));
            PropertyChanged?.Invoke(sender, propertiesArgs);
        }

        public event EventHandler LayoutPerformed;

        public void PerformLayout()
        {
            // Only the key input takes part in layout; the dropdowns are not laid out here.
            KeyInput.PerformLayout();
            LayoutPerformed?.Invoke(this, EventArgs.Empty);
        }
    }
}
