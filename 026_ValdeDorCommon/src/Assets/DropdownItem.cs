using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Assets
{
    /// <summary>
    /// This component should be attached to all Dropdown Items
    /// It will take care of the selection logic for all items using the OnPointerEnter interface and the EventSystem.SetSelectedGameObject function
    /// </summary>
    public class DropdownItem : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
    {
        /// <summary>
        /// Hovering selects the item, so keyboard or controller navigation continues from the item
        /// under the pointer.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// Selection on click matches hover, which covers input without hover, such as touch.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }
}
