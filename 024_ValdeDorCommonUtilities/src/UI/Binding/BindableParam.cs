/*
 * A Param that raises Mutated whenever a builder option flag actually changes, or whenever Value
 * is assigned. The flag setters ignore assignments that match the current value, while the Value
 * setter raises on every assignment, equal or not. Listeners therefore get one Mutated event per
 * value write and per real flag change.
 */
using System;

namespace ValdeDor.Common.Utilities.UI.Binding
{
    /// <summary>
    /// A template for passing settings to a class that displays data around in the UI
    /// </summary>
    public class BindableParam<T> : Param<T>, IBindableParam<T>, IBuilderAxisMappingOptions, IBuilderAxisColorOptions
    {
        /// <summary>
        /// Raised with this parameter as sender for flag and value changes; NotifyMutated also lets
        /// other code raise it with its own sender and arguments.
        /// </summary>
        public event EventHandler Mutated;

        private bool _useBuilderAxisMapping;
        private bool _useBuilderAxisColors;

        public bool UseBuilderAxisMapping
        {
            get => _useBuilderAxisMapping;
            set
            {
                // Same-value assignments return early, so toggling to the current state raises no
                // Mutated.
                if (_useBuilderAxisMapping == value)
                {
                    return;
                }

                _useBuilderAxisMapping = value;
                NotifyMutated(this, EventArgs.Empty);
            }
        }

        public bool UseBuilderAxisColors
        {
            get => _useBuilderAxisColors;
            set
            {
                if (_useBuilderAxisColors == value)
                {
                    return;
                }

                _useBuilderAxisColors = value;
                NotifyMutated(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Writes the base backing field directly, with no equality check, so assigning the same
        /// value still raises Mutated.
        /// </summary>
        public override T Value
        {
            set
            {
                _value = value;
                NotifyMutated(this, EventArgs.Empty);
            }
        }

        /// <inheritdoc />
        public BindableParam() { }
        /// <inheritdoc />
        public BindableParam(string displayName) : base(displayName) { }
        /// <inheritdoc />
        public BindableParam(string displayName, T initialValue) : base(displayName, initialValue) { }
        /// <summary>
        /// Invokes the <see cref="Mutated"/> event
        /// </summary>
        public void NotifyMutated(object sender, EventArgs args) => Mutated?.Invoke(sender, args);
    }
}
