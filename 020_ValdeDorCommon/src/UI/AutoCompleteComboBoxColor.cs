/*
 * Tints an image with an "open" color while the parent AutoCompleteComboBox's panel is active,
 * then puts back the color the image had in Awake. Each click stops any running tint coroutine and
 * starts a new one, so only one loop drives the color at a time.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.UI
{
    public class AutoCompleteComboBoxColor : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField]
        Color _colorOpen = Color.gray;
        
        [SerializeField]
        Image _comboBoxImage;
        AutoCompleteComboBox _comboBox;
        Color _colorDefault;
        Coroutine _colorCoroutine;

        void Awake()
        {
            _comboBox = GetComponentInParent<AutoCompleteComboBox>();
            _colorDefault = _comboBoxImage.color;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (_comboBoxImage == null) return;

            if (_colorCoroutine != null)
                StopCoroutine(_colorCoroutine);

            _colorCoroutine = StartCoroutine(HandleExpandedUpdate());
        }

        System.Collections.IEnumerator HandleExpandedUpdate()
        {
            yield return new WaitForEndOfFrame();
            ChangeComboBoxColor(_colorOpen);

            // The tint is applied at end of frame and the panel state is then polled once per
            // frame. If the panel is already inactive at that point, the default color is restored
            // in the same frame, so the open color is never rendered.
            while (_comboBox.IsPanelActive)
                yield return null;

            ChangeComboBoxColor(_colorDefault);
        }

        void ChangeComboBoxColor(Color color)
        {
            if (_comboBoxImage != null)
                _comboBoxImage.color = color;
        }
    }
}
