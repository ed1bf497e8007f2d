/*
 * Keeps a Toggle and StateData.AdvancedModeEnabled in sync in both directions while enabled:
 * toggle changes write to StateData, and StateData change events move the toggle.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Toggle to turn Advanced Mode in the Backstage on and off
    /// </summary>
    public class AdvancedModeToggle : MonoBehaviour
    {
        [SerializeField]
        Toggle _toggle; // Reference to the Toggle UI component
        private void Awake()
        {
            if (_toggle == null)
            {
                // Passing true also searches inactive children.
                _toggle = GetComponentInChildren<Toggle>(true);
            }
        }
        private void OnEnable()
        {
            if (_toggle == null) return;
            // Setting the value without notifying keeps this start-up sync from writing back to
            // StateData.
            _toggle.SetIsOnWithoutNotify(Singleton<StateData>.Instance.AdvancedModeEnabled);
            _toggle.onValueChanged.AddListener(OnToggleValueChanged);
            Singleton<StateData>.Instance.OnAdvancedModeChanged += OnAdvancedModeChanged;
        }
        
        private void OnDisable()
        {
            if (_toggle != null)
            {
                _toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
            }
            
            // Unsubscribing even when no toggle was found is harmless, since removing a handler
            // that was never added does nothing in C#.
            Singleton<StateData>.Instance.OnAdvancedModeChanged -= OnAdvancedModeChanged;
        } 
        private void OnToggleValueChanged(bool value)
        {
            Singleton<StateData>.Instance.AdvancedModeEnabled = value;
        }
        private void OnAdvancedModeChanged(object sender, bool value)
        {
            if (_toggle != null)
            {
                // Setting without notifying stops the change from firing OnToggleValueChanged and
                // writing the same value back.
                _toggle.SetIsOnWithoutNotify(value);
            }
        }
    }
}
