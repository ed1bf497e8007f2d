/*
 * Wraps the UnityEngine.UI.Toggle on the same object, exposing isOn as Value and raising
 * PropertyChanged named Value whenever the toggle's onValueChanged fires, including when Value is
 * set in code.
 */
using System.ComponentModel;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.UGUIWrappers
{
    [RequireComponent(typeof(UnityEngine.UI.Toggle))]
    public class Toggle : MonoBehaviour, INotifyPropertyChanged
    {
        /// <summary>
        /// One args object, reused for every notification.
        /// </summary>
        private readonly PropertyChangedEventArgs propertyChangedEventArgs = new(nameof(Value));

        private UnityEngine.UI.Toggle toggle;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Value { get => toggle.isOn; set => toggle.isOn = value; }

        private void Awake()
        {
            // Cached in Awake; Value can only be used after Awake has run.
            toggle = GetComponent<UnityEngine.UI.Toggle>();
            toggle.onValueChanged.AddListener(InvokePropertyChanged);
        }

        private void OnDestroy()
        {
            // The toggle may already be destroyed, so it is checked before unsubscribing.
            if (toggle)
            {
                toggle.onValueChanged.RemoveListener(InvokePropertyChanged);
            }
        }

        private void InvokePropertyChanged(bool value)
        {
            PropertyChanged?.Invoke(this, propertyChangedEventArgs);
        }
    }
}
