/*
 * Shows a resize cursor while the pointer is over a thin boundary strip and restores the default
 * cursor afterwards. Pointer down marks a drag, and exit restores the cursor only when no button
 * is held. Pointer up restores it after a drag, so the resize cursor stays for the whole drag even
 * if the pointer leaves the strip. The flags belong to each component, so every strip tracks its
 * own press.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Framework.Windowing.Utilities.Unity
{
    /// <summary>
    /// Sets the mouse cursor when it hovers over boundaries.
    /// </summary>
    public class BoundaryDynamicCursor : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        private RectTransform _rectTransform;
        
        private bool _isCustomCursorSet;
        private bool _isMouseButtonDown;
        
        private void Start()
        {
            if(!TryGetComponent(out _rectTransform))
                Debug.LogError("[BoundaryDynamicCursor] requires a RectTransform component!", this);
        }
        
        public void OnPointerEnter(PointerEventData eventData)
        {
            // While this strip is pressed, the cursor is left as it is. A missing RectTransform,
            // already logged in Start, also skips.
            if(_isCustomCursorSet || _rectTransform == null)
                return;
            
            // Set the appropriate cursor based on width or height.
            if(Mathf.Approximately(_rectTransform.rect.width, 10f))
            {
                // A strip 10 units wide gets the horizontal texture; failing that, one 10 units
                // high gets the vertical texture. The hotspot sits at the texture centre by
                // integer division, e.g. a 32 by 32 texture gives (16, 16). Any other size leaves
                // the cursor unchanged.
                Cursor.SetCursor(BoundaryCursorConfigSO.Instance.cursorHorizontal, new Vector2(BoundaryCursorConfigSO.Instance.cursorHorizontal.width / 2, BoundaryCursorConfigSO.Instance.cursorHorizontal.height / 2), CursorMode.Auto);
            }
            else if(Mathf.Approximately(_rectTransform.rect.height, 10f))
            {
                Cursor.SetCursor(BoundaryCursorConfigSO.Instance.cursorVertical, new Vector2(BoundaryCursorConfigSO.Instance.cursorVertical.width / 2, BoundaryCursorConfigSO.Instance.cursorVertical.height / 2), CursorMode.Auto);
            }
        }
        
        public void OnPointerExit(PointerEventData eventData)
        {
            // With a button held, exit keeps the resize cursor, and OnPointerUp restores the
            // default instead.
            if (_isMouseButtonDown)
                return;
            
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }
        
        public void OnPointerDown(PointerEventData eventData)
        {
            _isCustomCursorSet = true;
            _isMouseButtonDown = true;
        }
        
        public void OnPointerUp(PointerEventData eventData)
        {
            _isMouseButtonDown = false;
            
            if(!_isCustomCursorSet)
                return;
            
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            _isCustomCursorSet = false;
        }
    }
}
