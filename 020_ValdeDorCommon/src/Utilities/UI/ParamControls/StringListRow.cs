/*
 * Holds references to one row's text input and remove button, which StringListControl reads when
 * it creates and syncs rows.
 */
using ValdeDor.Common.Utilities.UI.UGUIWrappers;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
    public class StringListRow : MonoBehaviour
    {
        [SerializeField]
        private TextInput _textInput;

        [SerializeField]
        private Button _removeButton;

        public TextInput TextInput => _textInput;
        public Button RemoveButton => _removeButton;
    }
}
