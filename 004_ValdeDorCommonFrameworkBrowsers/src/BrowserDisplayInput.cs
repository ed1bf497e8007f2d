using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Framework.Browsers
{
    /// <summary>
    /// The pointer on a browser tile: a click selects its object (a folder's opens the folder); a drag
    /// carries it, with the rest of the browser's selection, onto a panel, whose handler of browser
    /// drops under the pointer receives them.
    /// </summary>
    [RequireComponent(typeof(IconDisplay))]
    public class BrowserDisplayInput : MonoBehaviour, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private IReadOnlyList<object> _draggedObjects;

        private IconDisplay Display => GetComponent<IconDisplay>();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
                Display.OnClick();
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            Browser browser = GetComponentInParent<Browser>();
            _draggedObjects = browser != null
                ? browser.GetObjectsToDrag(Display.DisplayedObject)
                : new[] { Display.DisplayedObject };
        }

        public void OnDrag(PointerEventData eventData)
        {
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            GameObject over = eventData.pointerCurrentRaycast.gameObject;
            IHandleBrowserDrop target = over != null ? over.GetComponentInParent<IHandleBrowserDrop>() : null;
            if (target == null || ReferenceEquals(target, Display))
                return;
            target.OnBrowserDrop(new DropArgs(Display.DisplayedObject, (Component)target, eventData.position, _draggedObjects));
        }
    }
}
