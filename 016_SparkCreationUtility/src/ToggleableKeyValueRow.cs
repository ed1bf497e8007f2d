/*
 * Row pairing the inherited key field with a value field; it counts as empty when either side is
 * empty.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class ToggleableKeyValueRow : ToggleableDataRow
{
    [SerializeField]
    protected TMP_InputField valueTextField;
    
    public KeyValuePair<string,string> GetKeyValuePair()
    {
        return new KeyValuePair<string, string>(textField.text, valueTextField.text);
    }

    public void SetKeyValuePair( string key, string val)
    {
        // Assigning text, unlike SetTextWithoutNotify, raises the fields' change events.
        textField.text = key;
        valueTextField.text = val;
    }

    public override bool IsEmpty()
    {
        return string.IsNullOrEmpty(textField.text) || string.IsNullOrEmpty(valueTextField.text);
    }
}
