/*
 * Base row with a text field and a selection toggle; toggle changes are recorded in IsSelected and
 * forwarded to OnSelected subscribers.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ToggleableDataRow : MonoBehaviour
{
    public Action<bool> OnSelected;

    [SerializeField]
    protected TMP_InputField textField;
    
    [SerializeField]
    public Toggle toggleSelect;
    
    protected bool IsSelected;

    protected virtual void Start ()
    {
        // A row with no toggle assigned never raises OnSelected.
        if(toggleSelect) {
            toggleSelect.onValueChanged.AddListener(OnToggleSelect);}
    }

    public virtual bool IsEmpty()
    {
        return string.IsNullOrEmpty(textField.text);
    }

    private void OnToggleSelect(bool isOn)
    {
        IsSelected = isOn;
        OnSelected?.Invoke(isOn);
    }
}
