/*
 * Keeps every object in a serialized list active or inactive together, following one shared flag
 * that can be flipped from code or by an input action. Start enables the action, subscribes to its
 * performed event and applies the flag once. OnDestroy removes that subscription again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Toggles the state of a list of GameObjects between Active and Inactive
    /// </summary>
    public class ActiveStateToggler : MonoBehaviour
    {
        [SerializeField]
        private List<GameObject> gameObjects = new List<GameObject>();
        [SerializeField]
        private UnityEngine.InputSystem.InputActionReference action;
        [SerializeField]
        private bool value;

        private void Start()
        {
            if (action)
            {
                action.action.Enable();
                action.action.performed += ToggleActiveState;
            }
            // Runs even when no input action is assigned, so the objects match the serialized flag
            // from the first frame.
            SetActiveStatesOfGameObjects();
        }

        private void OnDestroy()
        {
            if (action)
            {
                action.action.performed -= ToggleActiveState;
            }
        }

        public void ToggleActiveState()
        {
            value = !value;
            SetActiveStatesOfGameObjects();
        }
        public void SetActiveState(bool value)
        {
            this.value = value;
            SetActiveStatesOfGameObjects();        
        }
        private void ToggleActiveState(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            ToggleActiveState();
        }
        private void SetActiveStatesOfGameObjects()
        {
            foreach (var obj in gameObjects)
            {
                // Skips list entries that are null or destroyed, so an empty slot in the list
                // doesn't throw.
                if (obj)
                {
                    obj.SetActive(value);
                }
            }
        }
    }
}
