/*
 * Shows one step as a list row: Init binds a step's id and its single-line display name and hides
 * the outline, ApplyStepContent relabels the row only when the update carries the same id, and
 * Select broadcasts the bound id through a static event that every row shares.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValdeDor.Common.Runtime.Steps;

namespace ValdeDor.Builder.Panels.StepManager
{
    /// <summary>
    /// ステップを一つ表示するUIクラスです。
    /// </summary>
    public class StepItemUI : MonoBehaviour
    {
        [SerializeField] private TMP_Text _labelText;
        [SerializeField] private Image _outlineImage;
        /// <summary>
        /// Static, so a single subscriber hears selections from every row, and each subscriber must
        /// detach itself.
        /// </summary>
        public static event Action<Guid> OnStepItemSelected;

        private Guid _boundStepId;
        private string _boundDisplayName = string.Empty;

        public Guid StepId => _boundStepId;

        internal void Init(StepDefinition step)
        {
            _boundStepId = step.StepId;
            BindDisplayName(step.DisplayName);
            SetOutineActive(false);
        }

        public void Select()
        {
            OnStepItemSelected?.Invoke(_boundStepId);
        }

        internal void SetOutineActive(bool enabled)
        {
            _outlineImage.gameObject.SetActive(enabled);
        }

        private void BindDisplayName(string value)
        {
            _boundDisplayName = StepManagerHelpers.NormalizeSingleLine(value);
            _labelText.SetText(_boundDisplayName);
        }

        internal void ApplyStepContent(StepDefinition stepDefinition)
        {
            // Updates for other steps are ignored, so one content change can be sent to every row
            // and only the row bound to that id relabels.
            if (stepDefinition == null || stepDefinition.StepId != _boundStepId)
            {
                return;
            }

            BindDisplayName(stepDefinition.DisplayName);
        }
    }
}
