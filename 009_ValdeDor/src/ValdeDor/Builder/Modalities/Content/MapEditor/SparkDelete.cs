/*
 * Deletes the selected sparks in response to a button click or a bound input action. The button
 * calls SelectionUtility.DeleteSelectedSparks directly. The input action goes through Delete,
 * which first skips the deletion during play-mode restoration, while behaviors are selected, or
 * while the event system has a selected UI object. Listeners are added in OnEnable and removed in
 * OnDisable.
 */
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ValdeDor.Builder.Modalities.Content.MapEditor
{
    internal class SparkDelete : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private InputActionReference inputActionReference;

        private void OnEnable() {
            if (button != null) {
                button.onClick.AddListener(SelectionUtility.DeleteSelectedSparks);
            }
            if (inputActionReference != null) {
                // The action must be enabled for its performed event to fire.
                inputActionReference.action.Enable();
                inputActionReference.action.performed += Delete;
            }
        }

        private void OnDisable() {
            if (button != null) {
                button.onClick.RemoveListener(SelectionUtility.DeleteSelectedSparks);
            }
            if (inputActionReference != null) {
                inputActionReference.action.performed -= Delete;
            }
        }
        
        private void Delete() {
            if (StateData.Instance.PlayModeRestorationPending) // no sparks during play mode restoration
                return;
            
            // With behaviors selected, the key press is left for behavior deletion and sparks stay
            // untouched.
            if (AssetCache.Instance.SelectedBehaviors.Count > 0) // Behaviors' Delete take priority
                return;
            
            // A UI object holding the event-system selection blocks deletion, so a key press aimed
            // at that element does not remove sparks.
            if (EventSystem.current.currentSelectedGameObject != null) // if anything is selected otherwise i.e noting is selected
                return;
            
            SelectionUtility.DeleteSelectedSparks();
        }

        /// <summary>
        /// Adapts the parameterless Delete to the performed callback signature, so the same
        /// delegate can be both added and removed.
        /// </summary>
        private void Delete(InputAction.CallbackContext context) {
            Delete();
        }
    }
}
