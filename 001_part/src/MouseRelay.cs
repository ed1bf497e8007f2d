/*
 * Relays pointer input from the object showing a rendered canvas into that canvas's own UI. Each
 * handler maps the pointer position to 0–1 coordinates within this RectTransform, scales them to
 * the target canvas rect, raycasts there with the serialized GraphicRaycaster and sends the same
 * kind of event to every hit. Start must run before events are relayed, since it captures the
 * EventSystem used for the new event data.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public class MouseRelay : MonoBehaviour, IPointerClickHandler, IPointerUpHandler, IPointerDownHandler, IPointerMoveHandler
{
 

    /// <summary>
    /// Raycaster of the canvas whose UI receives the relayed events.
    /// </summary>
    [SerializeField] private GraphicRaycaster _raycaster;
    [SerializeField] private Camera _camera;
    [SerializeField] private Canvas _canvas;

    [SerializeField] private Vector2 raycastPoint;
    [SerializeField] private Image _debugImage;

    private EventSystem _eventSystem;
    
    
    // Start is called before the first frame update
    void Start()
    {
        _eventSystem = EventSystem.current;
    }

    // Update is called once per frame
    void Update()
    {
      
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // The press event camera converts the screen point into this rect's local space.
        var uv = GetUVCoords(eventData.position, eventData.pressEventCamera);
        var (newEventData, raycast) = GetExecuteObjects(uv);

        if (raycast.Count == 0)
        {
            return;
        }
        
        foreach (var raycastResult in raycast)
        {
            // Every hit receives the click, not only the topmost one, all sharing the same new
            // event data.
            ExecuteEvents.Execute(raycastResult.gameObject, newEventData, ExecuteEvents.pointerClickHandler);
        }
    }
    
    
    Vector2 GetUVCoords(Vector2 position, Camera camera)
    {
        // localPoint is relative to the pivot; subtracting the lower-left corner and dividing by
        // size gives 0–1 inside the rect, e.g. width 200, centred pivot, x 50 gives (50+100)/200 =
        // 0.75.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(transform as RectTransform, position, camera, out var localPoint);

        var rect = transform as RectTransform;

        return new Vector2((localPoint.x - rect.rect.x) / rect.rect.width, (localPoint.y - rect.rect.y) / rect.rect.height);
    }

    private (PointerEventData newEventData, List<RaycastResult>) GetExecuteObjects(Vector2 uv)
    {
        var rect = _canvas.GetComponent<RectTransform>();
        // Scaling gives a position in the canvas's pixel space, e.g. u 0.75 on a 1920-wide canvas
        // gives 1440.
        var point = new Vector2(uv.x * rect.rect.width, uv.y * rect.rect.height);

        // Only position is set, so the press, drag and delta fields of each relayed event start
        // empty.
        PointerEventData ped = new PointerEventData(_eventSystem)
        {
            position = point
        };
        List<RaycastResult> raycast = new List<RaycastResult>();
        _raycaster.Raycast(ped, raycast);
        return (ped, raycast);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        var uv = GetUVCoords(eventData.position, eventData.pressEventCamera);
        var (newEventData, raycast) = GetExecuteObjects(uv);

        if (raycast.Count == 0)
        {
            return;
        }
        
        foreach (var raycastResult in raycast)
        {
            ExecuteEvents.Execute(raycastResult.gameObject, newEventData, ExecuteEvents.pointerUpHandler);
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        var uv = GetUVCoords(eventData.position, eventData.pressEventCamera);
        var (newEventData, raycast) = GetExecuteObjects(uv);

        if (raycast.Count == 0)
        {
            return;
        }
        
        foreach (var raycastResult in raycast)
        {
            ExecuteEvents.Execute(raycastResult.gameObject, newEventData, ExecuteEvents.pointerDownHandler);
        }
    }

    public void OnPointerMove(PointerEventData eventData)
    {
        var uv = GetUVCoords(eventData.position, eventData.pressEventCamera);
        var (newEventData, raycast) = GetExecuteObjects(uv);

        if (raycast.Count == 0)
        {
            return;
        }
        
        foreach (var raycastResult in raycast)
        {
            ExecuteEvents.Execute(raycastResult.gameObject, newEventData, ExecuteEvents.pointerMoveHandler);
        }
    }
}
