/*
 * Shows the selected option's display name in the shared ToolTip while the pointer hovers a
 * behavior control inside an enabled context and its popup is closed. The parameter's own
 * description is suppressed for that time. Pointer enter starts a coroutine that refreshes the
 * tooltip every frame, and exit, disable or the popup opening stop it through Hide. The static
 * _owner records which instance last wrote the tooltip, so only that instance hides it.
 * Suppression is also held while the popup is open and is released by Hide once it closes.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI.Extensions;
using ValdeDor.Common.Utilities.UI.AssetControls;
using ValdeDor.Common.Utilities.UI.ParamControls;

namespace ValdeDor.Common.Utilities.UI
{
    /// <summary>
    /// Replaces a behavior parameter's stable description with its selected
    /// label only while the pointer is inside that control; closed non-hover cases use the
    /// shared parameter tooltip.
    /// </summary>
    public sealed class BehaviorSelectedValueTooltip : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler
    {
        static BehaviorSelectedValueTooltip _owner;

        [SerializeField] AssetControls.SparkAutoComplete _spark;
        [SerializeField] UnityEngine.UI.Extensions.AutoCompleteComboBox _comboBox;
        Coroutine _hover;
        ParamControl _control;
        TooltipTrigger _descriptionTooltip;
        /// <summary>
        /// Set from the combo box's visibility event. While true, Hide keeps the description
        /// suppressed.
        /// </summary>
        bool _popupOpen;

        void OnEnable()
        {
            if (_comboBox)
                _comboBox.PopupVisibilityChanged += OnPopupVisibilityChanged;
        }

        void OnDisable()
        {
            if (_comboBox)
                _comboBox.PopupVisibilityChanged -= OnPopupVisibilityChanged;
            _popupOpen = false;
            Hide();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Stops any earlier hover first, so re-entering never runs two coroutines.
            Hide();
            if (!BehaviorDropdownContext.Contains(this) || IsOpen()) return;

            _control = GetComponentInParent<ParamControl>();
            // With no label, for example on an unbound control, nothing is shown and the
            // description is not suppressed.
            if (string.IsNullOrEmpty(SelectedLabel()))
            {
                return;
            }
            if (_control)
            {
                _descriptionTooltip = _control.GetComponent<TooltipTrigger>();
                _control.SuppressDescription(this);
            }

            _hover = StartCoroutine(ShowWhileHovered());
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Captured before Hide clears the field.
            var description = _descriptionTooltip;
            Hide();
            // If the pointer left the selector but is still over the parameter's description
            // trigger, that trigger is re-entered so its tooltip appears without another pointer
            // move.
            if (description && description.enabled && eventData != null && !IsOpen()
                && RectTransformUtility.RectangleContainsScreenPoint(
                    (RectTransform)description.transform, eventData.position, eventData.enterEventCamera))
            {
                description.OnPointerEnter(eventData);
            }
        }

        IEnumerator ShowWhileHovered()
        {
            yield return null;
            var previousLabel = string.Empty;
            while (BehaviorDropdownContext.Contains(this) && !IsOpen())
            {
                var selectedLabel = SelectedLabel();
                var tooltip = ToolTip.Instance;
                if (string.IsNullOrEmpty(selectedLabel) || !tooltip) break;

                _owner = this;
                tooltip.SetTooltip(selectedLabel, UIExtensionsInputManager.MousePosition,
                    selectedLabel != previousLabel);
                previousLabel = selectedLabel;
                yield return null;
            }
            // Cleared before Hide, so Hide does not call StopCoroutine on this coroutine as it
            // ends.
            _hover = null;
            Hide();
        }

        string SelectedLabel()
        {
            // Placeholder text has not bound a real option value yet, so a selected-value
            // overlay would incorrectly present that placeholder as a semantic choice.
            if (_control && !_control.IsBound) return string.Empty;
            if (!_spark || !_spark.isActiveAndEnabled) return string.Empty;
            return _spark.SelectedDisplayName;
        }

        bool IsOpen()
        {
            return _popupOpen
                || (_comboBox && _comboBox.IsPanelActive);
        }

        void OnPopupVisibilityChanged(bool visible)
        {
            // An open event is ignored when this component is disabled or outside a context; a
            // close event is always applied.
            if (visible && (!isActiveAndEnabled || !BehaviorDropdownContext.Contains(this))) return;

            _popupOpen = visible;
            if (visible && !_control) _control = GetComponentInParent<ParamControl>();
            if (visible && _control) _control.SuppressDescription(this);
            Hide();
        }

        public void Hide()
        {
            if (_hover != null)
            {
                StopCoroutine(_hover);
                _hover = null;
            }
            if (_owner == this)
            {
                var tooltip = ToolTip.Instance;
                if (tooltip) tooltip.HideTooltip();
                _owner = null;
            }
            // While the popup is open, the suppression and the cached trigger are kept.
            if (!_popupOpen)
            {
                if (_control)
                {
                    _control.ReleaseDescription(this);
                }
                _descriptionTooltip = null;
            }
        }
    }
}
