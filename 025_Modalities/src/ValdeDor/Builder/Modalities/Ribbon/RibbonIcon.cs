/*
 * Fades a ribbon button's label in while the pointer is over it and out when it leaves, blending
 * the icon color along with it, and shows the button's disabled color on the icon whenever the
 * button is not interactable.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValdeDor.Builder.Modalities.Ribbon
{
    public class RibbonIcon : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private Image _icon = null;
        [SerializeField] private TMP_Text _label = null;
        [SerializeField] private float _alphaMin = 0.1f;
        [SerializeField] private Button button = null;
        private bool _doFadeIn, _doFadeOut;
        private Color _colorIn, _colorOut;
        private bool? _lastInteractableState;
        private const float _duration = 0.25f;

        /// <summary>
        /// Start is called before the first frame update.
        /// </summary>
        private void Start()
        {
            // Both target colors are captured at full opacity; the icon blends from its own color
            // toward the label color as the label fades in.
            _colorIn = _label.color;
            _colorIn.a = 1;
            _colorOut = _icon.color;
            _colorOut.a = 1;
            _label.alpha = Mathf.Max(_label.alpha, _alphaMin);
        }

        private void Update()
        {
            // The nullable last state is null on the first frame, so the icon color is set once at
            // start and afterwards only when interactable changes.
            if (_lastInteractableState == button.interactable)
                return;

            _lastInteractableState = button.interactable;
            _icon.color = _lastInteractableState.Value ? _colorOut : button.colors.disabledColor;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            StartCoroutine(FadeIn());
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            StartCoroutine(FadeOut());
        }

        private System.Collections.IEnumerator FadeIn()
        {
            // Setting its own flag and clearing the other makes a running opposite fade stop at
            // its next step; alpha moves by deltaTime / 0.25 per frame, so crossing the whole
            // 0-to-1 range takes about a quarter second.
            _doFadeIn = true;
            _doFadeOut = false;
            Color color = _label.color;
            while (_doFadeIn && color.a < 1.0f)
            {
                color.a += Time.deltaTime / _duration;
                SetIconAndLabelColors(color);
                yield return null;
            }
        }

        private System.Collections.IEnumerator FadeOut()
        {
            _doFadeIn = false;
            _doFadeOut = true;
            Color color = _label.color;
            while (_doFadeOut && color.a > 0.0f)
            {
                color.a -= Time.deltaTime / _duration;
                SetIconAndLabelColors(color);
                yield return null;
            }
        }

        private void SetIconAndLabelColors(Color color)
        {
            // The icon is left alone while the button is disabled so the disabled color from
            // Update stays; the label alpha is floored at _alphaMin, but the icon blend uses the
            // unclamped value.
            if (button.interactable)
                _icon.color = Color.Lerp(_colorOut, _colorIn, color.a);
            if (_alphaMin > 0.0f)
                color.a = Mathf.Max(color.a, _alphaMin);
            _label.color = color;
        }
    }
}
