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
        private Action<InputAction.CallbackContext> handler;

        public Hotkey(InputActionReference inputActionReference, Action callback)
        {
            this.inputActionReference = inputActionReference;
            this.callback = callback;
            handler = null;
            
            // Unity's overloaded bool check also rejects a destroyed reference.
            if (!inputActionReference) return;
            
            // The action is enabled here, but Dispose only unsubscribes and leaves it enabled.
            this.inputActionReference.action.Enable();
            // Perform is an instance method of this struct, so the handler captures a boxed copy
            // of the struct; the handler is kept so Dispose removes that same delegate.
            handler = Perform;
            this.inputActionReference.action.performed += handler;
        }

        public void Dispose()
        {
            if (!inputActionReference)
            {
                return;
            }
            
            inputActionReference.action.performed -= handler;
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
