// Stand-in for Unity UI Extensions' tooltips (UnityEngine.UI.Extensions.ToolTip and TooltipTrigger), as the
// project's fork uses them: one ToolTip in the scene shows a text at a position (its object is active while
// shown, and its first Text or TMP_Text child holds the text); a TooltipTrigger on a UI object shows its
// text there while the pointer is over it.
using System.Collections;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI.Extensions
{
    public class ToolTip : MonoBehaviour
    {
        public static ToolTip Instance { get; private set; }

        private Text _text;
        private TMP_Text _tmpText;

        /// <summary>The text shown now, or null while hidden.</summary>
        public string CurrentText { get; private set; }

        protected virtual void Awake()
        {
            Instance = this;
            _text = GetComponentInChildren<Text>(true);
            _tmpText = GetComponentInChildren<TMP_Text>(true);
            HideTooltip();
        }

        protected virtual void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Shows <paramref name="text"/> at <paramref name="basePosition"/> (screen space).</summary>
        public void SetTooltip(string text, Vector3 basePosition, bool refreshCanvasesBeforeGetSize = false)
        {
            CurrentText = text;
            if (_text != null) _text.text = text;
            if (_tmpText != null) _tmpText.text = text;
            transform.position = basePosition;
            gameObject.SetActive(true);
        }

        public void HideTooltip()
        {
            CurrentText = null;
            gameObject.SetActive(false);
        }
    }

    public class TooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public enum TooltipPositioningType
        {
            mousePosition,
            mousePositionAndFollow,
            transformPosition,
            RightOfPointer
        }

        [TextArea]
        public string text;

        public TooltipPositioningType tooltipPositioningType = TooltipPositioningType.mousePosition;

        private bool _hovered;
        private Coroutine _follow;

        /// <summary>Changes the text, and the shown tooltip too while this trigger shows it.</summary>
        public void UpdateTooltip(string newText)
        {
            text = newText;
            if (_hovered) Show();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            Show();
            if (tooltipPositioningType == TooltipPositioningType.mousePositionAndFollow && isActiveAndEnabled)
                _follow = StartCoroutine(Follow());
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_follow != null)
            {
                StopCoroutine(_follow);
                _follow = null;
            }
            if (!_hovered) return;
            _hovered = false;
            if (ToolTip.Instance != null) ToolTip.Instance.HideTooltip();
        }

        protected virtual void OnDisable()
        {
            OnPointerExit(null);
        }

        private void Show()
        {
            if (ToolTip.Instance == null) return;
            ToolTip.Instance.SetTooltip(text, Position());
        }

        private Vector3 Position() =>
            tooltipPositioningType == TooltipPositioningType.transformPosition ? transform.position : UIExtensionsInputManager.MousePosition;

        private IEnumerator Follow()
        {
            while (_hovered)
            {
                yield return null;
                if (ToolTip.Instance != null && ToolTip.Instance.CurrentText == text)
                    ToolTip.Instance.transform.position = Position();
            }
        }
    }
}
