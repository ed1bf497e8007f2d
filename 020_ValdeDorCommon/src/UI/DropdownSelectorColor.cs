/*
 * Tints the TMP_Dropdown's own Image with an open color while the dropdown is expanded. The color
 * goes back to the default captured when the Image was first cached. The default is also restored
 * on enable, disable and deselect. A single tracked coroutine drives the tint, and each click
 * restarts it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace ValdeDor.Common.UI
{
    [RequireComponent(typeof(TMP_Dropdown))]
    public class DropdownSelectorColor : MonoBehaviour, IPointerClickHandler, IDeselectHandler
    {
        [SerializeField]
        Color _colorOpen = Color.gray;
        
        TMP_Dropdown _dropdown;
        Color _colorDefault;
        Image _dropdownImage;
        Coroutine _colorCoroutine;

        void Awake()
        {
            CacheComponents();
        }

        void OnEnable()
        {
            CacheComponents();
            ResetDropdownColor();
        }

        void OnDisable()
        {
            // Disabling only the component does not stop its coroutines in Unity, so the loop is
            // stopped before the reset to keep it from writing the color again.
            StopColorCoroutine();
            ResetDropdownColor();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            // This restores the default at once but leaves a running loop alone; that loop ends
            // when the list closes.
            ResetDropdownColor();
        }

        private void CacheComponents()
        {
            // Once both components are found, caching is skipped. Without an Image it retries on
            // each OnEnable, and _colorDefault keeps default(Color) until an Image is found.
            if (_dropdown != null && _dropdownImage != null)
                return;

            _dropdown = GetComponent<TMP_Dropdown>();
            if (_dropdown.TryGetComponent<Image>(out _dropdownImage))
                _colorDefault = _dropdownImage.color;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (_dropdownImage == null) return;

            if (_colorCoroutine != null)
                StopColorCoroutine();

            _colorCoroutine = StartCoroutine(HandleExpandedUpdate());
        }

        System.Collections.IEnumerator HandleExpandedUpdate()
        {
            // The tint is set at end of frame and IsExpanded is then polled each frame. If the
            // list is already closed, the default is restored in the same frame.
            yield return new WaitForEndOfFrame();
            ChangeDropdownColor(_colorOpen);

            while (_dropdown.IsExpanded)
                yield return null;

            ChangeDropdownColor(_colorDefault);
            // Clearing the handle marks that no loop is running, so the next click has nothing to
            // stop.
            _colorCoroutine = null;
        }

        void ChangeDropdownColor(Color color)
        {
            if (_dropdownImage != null)
                _dropdownImage.color = color;
        }

        void ResetDropdownColor()
        {
            ChangeDropdownColor(_colorDefault);
        }

        void StopColorCoroutine()
        {
            if (_colorCoroutine == null) return;
            StopCoroutine(_colorCoroutine);
            _colorCoroutine = null;
        }
    }
}
