/*
 * Wraps a key TextInput and a value TextInput as one component and re-raises their events to a
 * single set of subscribers. Property changes arrive named "KeyInput" or "ValueInput" with the
 * child as sender. Edit-session events from either field pass through unchanged. Both fields must
 * be assigned before Awake, which subscribes to them.
 */
using System;
using System.ComponentModel;
using ValdeDor.Common.Utilities.UI.Layout;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.UGUIWrappers
{
    /// <summary>
    /// The wrapper for input from a key value pair
    /// </summary>
    public class KeyValueInput : MonoBehaviour, INotifyPropertyChanged, INotifyEditSession, ILayout, IRectTransform
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public TextInput KeyInput;
        public TextInput ValueInput;

        public RectTransform RT => transform as RectTransform;

        public event EventHandler EditSessionBeginning;
        public event EventHandler EditSessionEnded;

        private void Awake()
        {
            KeyInput.PropertyChanged += OnKeyPropertyChangedEventHandler;
            ValueInput.PropertyChanged += OnValuePropertyChangedEventHandler;
            KeyInput.EditSessionBeginning += OnEditSessionBeginning;
            ValueInput.EditSessionBeginning += OnEditSessionBeginning;
            KeyInput.EditSessionEnded += OnEditSessionEnded;
            ValueInput.EditSessionEnded += OnEditSessionEnded;
        }

        private void OnKeyPropertyChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            // The child's own property name is dropped, so listeners learn only which field
            // changed; for example, any edit of the key arrives as "KeyInput".
            PropertyChangedEventArgs args = new PropertyChangedEventArgs("KeyInput");
            PropertyChanged?.Invoke(sender, args);
        }

        private void OnValuePropertyChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            PropertyChangedEventArgs args = new PropertyChangedEventArgs("ValueInput");
            PropertyChanged?.Invoke(sender, args);
        }

        private void OnEditSessionBeginning(object sender, EventArgs e)
        {
            EditSessionBeginning?.Invoke(sender, e);
        }

        private void OnEditSessionEnded(object sender, EventArgs e)
        {
            EditSessionEnded?.Invoke(sender, e);
        }

        public event EventHandler LayoutPerformed;

        public void PerformLayout()
        {
            // Lays out the key and then the value, and raises LayoutPerformed only after both are
            // done.
            KeyInput.PerformLayout();
            ValueInput.PerformLayout();
            LayoutPerformed?.Invoke(this, EventArgs.Empty);
        }
    }
}
