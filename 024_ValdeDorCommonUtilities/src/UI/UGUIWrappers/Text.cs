/*
 * Wraps the TMP_Text on the same object, exposing its string as Value and raising PropertyChanged
 * named Value whenever Value is assigned.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.UGUIWrappers
{
    [RequireComponent(typeof(TMP_Text))]
    public class Text : MonoBehaviour, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Cached in Awake, so Value can only be used after Awake has run.
        /// </summary>
        private TMP_Text text;
        public string Value 
        { 
            get => text.text;
            set
            {
                text.text = value;
                // Notifies on every assignment, even when the new string equals the old one.
                OnPropertyChanged();
            }
        }
        
        private void Awake()
        {
            text = GetComponent<TMP_Text>();
        }
        
        /// <summary>
        /// CallerMemberName fills in "Value" when called from the setter.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Returns false and raises nothing when the new value equals the current one.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
