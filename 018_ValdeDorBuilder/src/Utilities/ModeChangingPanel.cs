/*
 * Holds an enum mode and raises OnModeChange with the new value only when ChangeMode receives a
 * value different from CurrentMode.
 */
using System;
using UnityEngine.Events;

namespace ValdeDor.Builder.Utilities
{
    public class ModeChangingPanel<T> where T : Enum
    {
        public T CurrentMode;
        public UnityEvent<T> OnModeChange = new();

        public void ChangeMode(T newMode)
        {
            if (Equals(newMode, CurrentMode))
                return;

            CurrentMode = newMode;
            OnModeChange.Invoke(CurrentMode);
        }
    }
}
