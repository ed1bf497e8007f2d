/*
 * Runs a two-step log submission modal: first a picker with a session dropdown, then a receipt
 * showing an identifier with a copy button. ShowPicker passes the caller a flag that is true when
 * the dropdown's second option is chosen. ShowReceipt hides the picker panel, shows the receipt
 * panel and sets up the shared dialog again with a single Done button.
 */
using System.Collections.Generic;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Builder.Modals
{
    public sealed class LogSessionDropdown : TMP_Dropdown
    {
        public bool PreviousAvailable { get; set; }

        protected override GameObject CreateDropdownList(GameObject template)
        {
            // Reset on every list build, so CreateItem counts from the first item each time the
            // dropdown opens.
            _itemIndex = 0;
            return base.CreateDropdownList(template);
        }

        protected override DropdownItem CreateItem(DropdownItem itemTemplate)
        {
            var item = base.CreateItem(itemTemplate);
            // Items are created in order after the counter is reset, so index 1 is the second
            // option. When PreviousAvailable is false, that option stays visible but can't be
            // toggled, and its text alpha drops to 0.45.
            if (_itemIndex++ == 1 && !PreviousAvailable)
            {
                item.toggle.interactable = false;
                item.text.alpha = 0.45f;
            }
            return item;
        }

        private int _itemIndex;
    }

    public sealed class SubmitLogsDialog : MonoBehaviour
    {
        [SerializeField] private ModalDialog _dialog;
        [SerializeField] private LogSessionDropdown _sessions;
        [SerializeField] private GameObject _picker, _receipt;
        [SerializeField] private TMP_Text _identifier;
        [SerializeField] private Button _copy;

        public void ShowPicker(bool previousAvailable, System.Action<bool> submit)
        {
            _sessions.PreviousAvailable = previousAvailable;
            // The Submit callback reads the dropdown value when it is pressed, not when the picker
            // is shown. Value 1 maps to true, which is the same item CreateItem can disable.
            _dialog.Setup(null, null, buttons: new List<ModalDialogButton>
            {
                new ModalDialogButton { Text = "Cancel" },
                new ModalDialogButton { Text = "Submit", OnButtonPressed = () => submit(_sessions.value == 1) }
            });
        }

        public void ShowReceipt(string id)
        {
            _picker.SetActive(false);
            _receipt.SetActive(true);
            _identifier.text = id;
            // The listener captures this id and puts it on the system clipboard when clicked.
            _copy.onClick.AddListener(() => GUIUtility.systemCopyBuffer = id);
            _dialog.BlockRaycasts = false;
            _dialog.Setup("Log submitted", buttons: new List<ModalDialogButton>
            {
                new ModalDialogButton { Text = "Done" }
            });
        }
    }
}
