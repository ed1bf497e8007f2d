/*
 * Applies a stored value through a setter delegate: Do passes the current value and Undo the
 * previous one, with no done-state check, so repeated calls reapply the same value.
 */
using System;

namespace ValdeDor.Common.Manager.Utilities
{
    public class ModifyValueCommand<T> : ICommand
    {
        private T _previousValue;
        private T _currentValue;
        private Action<T> _valueFunction;

        public ModifyValueCommand(T previousValue, T currentValue, Action<T> valueFunction)
        {
            _previousValue = previousValue;
            _currentValue = currentValue;
            _valueFunction = valueFunction;
        }
        
        public void Do() => _valueFunction.Invoke(_currentValue);
        public void Undo() => _valueFunction.Invoke(_previousValue);
    }
}
