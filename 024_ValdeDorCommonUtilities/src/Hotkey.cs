using System;
using UnityEngine.InputSystem;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Being a struct, copies hold the same delegate subscription, so Dispose must be called on a
    /// copy with the same reference.
    /// </summary>
    [Serializable]
    public struct Hotkey
    {
        public InputActionReference inputActionReference;
        public Action callback;

        public Hotkey(InputActionReference inputActionReference, Action callback)
        {
            this.inputActionReference = inputActionReference;
            this.callback = callback;
            
            // Unity's overloaded bool check also rejects a destroyed reference.
            if (!inputActionReference) return;
            
            // The action is enabled here, but Dispose only unsubscribes and leaves it enabled.
            this.inputActionReference.action.Enable();
            // Perform is an instance method of this struct, so the handler captures a boxed copy
            // of the struct.
            this.inputActionReference.action.performed += Perform;
        }

        public void Dispose()
        {
            if (!inputActionReference)
            {
                return;
            }
            
            // Removal goes through a new delegate built from the current value; it must compare
            // equal to the one added in the constructor for the unsubscribe to work.
            inputActionReference.action.performed -= Perform;
        }
        
        private void Perform(InputAction.CallbackContext context)
        {
            // Hotkeys are suppressed while the state in StateData.PlayModeRestorationPending is
            // set.
            if (Singleton<StateData>.Instance.PlayModeRestorationPending)
            {
                return;
            }

            if (!context.performed)
            {
                return;
            }
            
            callback?.Invoke();
        }
    }
}
