/*
 * Wraps a TMP_Dropdown so its options follow the TextValues collection and its selected index is
 * exposed as Value. A CollectionBond created in Awake links TextValues to dropdown.options,
 * converting each string to OptionData and passing a callback that refreshes the shown label. The
 * bond is disposed in OnDestroy. Selection changes in the dropdown raise PropertyChanged named
 * Value.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ValdeDor.Common.Utilities.UI.Layout;
using Sirenix.OdinInspector;
using TMPro;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.UGUIWrappers
{
    public class TextDropdown : MonoBehaviour, INotifyPropertyChanged
    {
        [SerializeField] private TMP_Dropdown dropdown;
        private readonly PropertyChangedEventArgs propertyChangedEventArgs = new(nameof(Value));

        /// <summary>
        /// Edit this collection rather than dropdown.options; the bond carries the changes across.
        /// </summary>
        public ObservableCollection<string> TextValues { get; } = new();

        private CollectionBond<string, TMP_Dropdown.OptionData> optionsBond;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// An index into the options; setting it goes through the dropdown, whose onValueChanged
        /// then raises PropertyChanged.
        /// </summary>
        public int Value { get => dropdown.value; set => dropdown.value = value; }

        private void Awake()
        {
            Check.Dependency(this, dropdown);

            // Falls back to a dropdown among the children when none is assigned.
            if (!dropdown)
            {
                dropdown = GetComponentInChildren<TMP_Dropdown>();
            }
            
            Check.Dependency(this, dropdown);

            dropdown.onValueChanged.AddListener(InvokePropertyChanged);

            optionsBond = new CollectionBond<string, TMP_Dropdown.OptionData>(TextValues, dropdown.options, Convert, null,
                (_, _) => { dropdown.RefreshShownValue(); });
        }

        private void OnDestroy()
        {
            optionsBond?.Dispose();

            if (dropdown)
            {
                // The dropdown may already be destroyed, so it is checked before unsubscribing.
                dropdown.onValueChanged.RemoveListener(InvokePropertyChanged);
            }
        }

        // Use only when the source of the value change does not require dispatching onValueChanged events. This is usually the case for the inspectors.
        public void SetValueWithoutNotify(int value)
        {
            // Skips onValueChanged, so no PropertyChanged is raised.
            dropdown.SetValueWithoutNotify(value);
        }

        private void InvokePropertyChanged(int value)
        {
            PropertyChanged?.Invoke(this, propertyChangedEventArgs);
        }

        private static TMP_Dropdown.OptionData Convert(string text)
        {
            return new TMP_Dropdown.OptionData(text);
        }

        public void SetInteractable(bool isEnabled)
        {
            dropdown.interactable = isEnabled;
        }
    }
}
