/*
 * Rebuilds a DropdownMenu's options from an Inspector list at the end of the first frame. It then
 * maps each selection back to its list entry by text and invokes that entry's UnityEvent. On every
 * click on this object, divider and disabled styling is applied at end of frame, once the popup
 * rows exist.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.UI
{
    [RequireComponent(typeof(DropdownMenu))]
    public class DropdownMenuItems : MonoBehaviour, IPointerClickHandler
    {
        [Header("Will override DropdownMenu Options")]
        [SerializeField]
        List<DropdownMenuItem> _menuItems = new List<DropdownMenuItem>();
        
        [Header("Divider")]
        [SerializeField]
        Sprite _spriteDivider;
        
        [SerializeField]
        Color _colorDivider = Color.gray;
        
        [SerializeField]
        Color _disabledItemColor = Color.gray;
        
        DropdownMenu _dropdown;
        
        void Awake()
        {
            _dropdown = GetComponent<DropdownMenu>(); 
        }
        IEnumerator Start()
        {
            // Waiting for end of frame means this list replaces whatever options the dropdown
            // holds by then.
            yield return new WaitForEndOfFrame();
            PopulateDropdown();   
        }

        private void PopulateDropdown()
        {
            // Any options set on the dropdown itself are discarded here.
            _dropdown.options.Clear();

            foreach (var item in _menuItems)
            {
                if (item.isDivider)
                {
                    _dropdown.AddDivider();
                }
                else
                {
                    _dropdown.AddItem(item.text, item.isDisabled);
                }
            }

            // Listen for value changes
            _dropdown.onValueChanged.AddListener(OnDropdownValueChanged);

            // Start with no selection so that picking the first entry also raises a change
            _dropdown.SetValueWithoutNotify(-1);

            // Refresh to reflect options while instance is inactive
            _dropdown.RefreshShownValue();
        }

        void OnDropdownValueChanged(int index)
        {
            var selectedItem = _dropdown.options[index];

            // PopulateDropdown adds only DropdownMenuOptionData, so other option types appear only
            // if other code adds them.
            if (selectedItem is DropdownMenuOptionData optionData)
            {
                if (!optionData.isDivider && !optionData.isDisabled)
                {
                    // Find and invoke the corresponding onClick event
                    var menuItem = _menuItems.Find(item => item.text == optionData.text);
                    // The first entry with the same text is used. Divider and disabled options
                    // never reach here, and an entry without an action does nothing.
                    menuItem?.action?.Invoke();
                }
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // CustomizeItems needs the popup, so styling waits until the end of the frame in which
            // the dropdown handled the click and built its list.
            StartCoroutine(SetOptionsRoutine());
        }
        
        IEnumerator SetOptionsRoutine()
        {
            yield return new WaitForEndOfFrame();
            _dropdown.CustomizeItems(_spriteDivider, _colorDivider, _disabledItemColor);
        }
    }

    /// <summary>
    /// Serializable so the list can be edited in the Inspector; the constructor serves code that
    /// builds entries directly.
    /// </summary>
    [System.Serializable]
    internal class DropdownMenuItem
    {
        public bool isDivider;
        public string text;
        public bool isDisabled;
        public UnityEngine.Events.UnityEvent action;

        public DropdownMenuItem(string text, UnityEngine.Events.UnityEvent action, bool isDivider = false, bool isDisabled = false)
        {
            this.isDivider = isDivider;
            this.text = text;
            this.isDisabled = isDisabled;
            this.action = action;
        }
    }
}
