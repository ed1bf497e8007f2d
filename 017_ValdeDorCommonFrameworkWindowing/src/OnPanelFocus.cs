/*
 * Makes a panel selectable when the pointer presses it, and passes the event system's select and
 * deselect notifications on to UnityEvents assigned in the inspector.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class OnPanelFocus : MonoBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
{
    [SerializeField]
    internal UnityEngine.Events.UnityEvent OnSelectPanel = new();
    [SerializeField]
    internal UnityEngine.Events.UnityEvent OnDeselectPanel = new();

    public void OnPointerDown(PointerEventData eventData)
    {
        // Setting this through the event data makes the EventSystem select the panel, which calls
        // OnSelect below and deselects the previously selected object.
        eventData.selectedObject = gameObject;
    }

    public void OnSelect(BaseEventData eventData)
    {
        OnSelectPanel.Invoke();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        OnDeselectPanel.Invoke();
    }
}
