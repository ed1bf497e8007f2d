using UnityEngine;
using UnityEngine.UI;
using ValdeDor.Common.Utilities.UI.Binding;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using Color = UnityEngine.Color;

namespace ValdeDor.Common.UI.ModalDialogs
{
    public class ProgressReportDialog : ModalDialog
    {
        [SerializeField]
        Color errorBodyTextColor = Color.red;
        [SerializeField]
        private Image progressFillBar;

        /// <summary>
        /// The label's original color is captured lazily on the first UpdateBody call, so it can be
        /// restored after an error message.
        /// </summary>
        Color? _defaultBodyColor = null;
        
        /// <summary>
        /// Update the Dialog's title
        /// </summary>
        /// <param name="newTitle">New title to display</param>
        public void UpdateTitle(string newTitle)
        {
            TitleLabel.text = newTitle;
        }
        
        /// <summary>
        /// Update the Dialog's body text
        /// </summary>
        /// <param name="newBody">New body text</param>
        /// <param name="isError">Whether this is an error message, in which case we display it accordingly</param>
        public void UpdateBody(string newBody, bool isError = false)
        {
            // This capture must happen before any error color is applied. Otherwise red would be
            // remembered as the default.
            if (!_defaultBodyColor.HasValue)
                _defaultBodyColor = BodyLabel.color;
            
            BodyLabel.color = isError ? errorBodyTextColor : _defaultBodyColor.Value;
            BodyLabel.text = newBody;
        }
        
        /// <summary>
        /// Update the amount of progress the progress bar is showing
        /// </summary>
        /// <param name="decimalPercentageComplete">Percentage of 100% complete (between 0.0f and 1.0f)</param>
        public void UpdateLoading(float decimalPercentageComplete)
        {
            // The value is passed through unclamped, so callers must keep it within 0 to 1.
            progressFillBar.fillAmount = decimalPercentageComplete;
        }
    }
}
