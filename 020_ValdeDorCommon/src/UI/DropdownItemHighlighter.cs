/*
 * Swaps a background image to a highlight color while the pointer is over this object, and back to
 * the image's Start color when the pointer leaves. DropdownMenu destroys this component on divider
 * rows, so dividers never highlight.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValdeDor.Common.UI
{
    public class DropdownItemHighlighter : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        Color _colorHighlight = Color.blue;
        
        [SerializeField]
        Image _backgroundImage;
        Color _colorNormal;
        
        void Start()
        {
            // The restore color is read once here, so any later change to the image's color is
            // overwritten on the next pointer exit.
            _colorNormal = _backgroundImage.color;
        }
        
        public void OnPointerEnter(PointerEventData eventData)
        {
            SetColor(_colorHighlight);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            SetColor(_colorNormal);
        }

        void SetColor(Color color)
        {
            if (_backgroundImage != null)
                _backgroundImage.color = color;
        }
    }
}
